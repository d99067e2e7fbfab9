using System.Diagnostics;
using System.Net;

namespace ZalriTix.Commun;

/// <summary>Les mises à jour du programme, publiées à l'adresse du réglage MiseAJour de
/// connexion.ini (adresse web ou répertoire) : {canal}.txt y donne la dernière version, {msi}
/// l'installe. Sans réglage, rien n'est vérifié.</summary>
public static class MiseAJour
{
    private static Version _proposee;

    /// <summary>Vérifie à l'ouverture de la fenêtre, puis toutes les 4 heures tant qu'elle est ouverte.</summary>
    public static void Surveille(Form fenetre, string canal, string msi)
    {
        if (Parametres.MiseAJour == "")
            return;
        var minuterie = new System.Windows.Forms.Timer { Interval = 4 * 3600 * 1000 };
        minuterie.Tick += async (_, _) => await Verifie(fenetre, canal, msi);
        fenetre.Shown += async (_, _) => { minuterie.Start(); await Verifie(fenetre, canal, msi); };
        fenetre.FormClosed += (_, _) => minuterie.Dispose();
    }

    private static Uri Adresse(string fichier) => new Uri(new Uri(Parametres.MiseAJour.TrimEnd('/', '\\') + "/"), fichier);

    private static async Task Verifie(Form fenetre, string canal, string msi)
    {
        Version publiee;
        try
        {
            using var client = new WebClient();
            publiee = Version.Parse((await client.DownloadStringTaskAsync(Adresse(canal + ".txt"))).Trim());
        }
        catch (Exception)
        {
            return;                 // adresse injoignable : on réessaiera
        }
        if (publiee <= typeof(MiseAJour).Assembly.GetName().Version || publiee == _proposee || fenetre.IsDisposed)
            return;
        _proposee = publiee;
        if (!Outils.OuiNon("Une nouvelle version de SoftyGest Planning est disponible (" + publiee + ")." + Environment.NewLine + Environment.NewLine
            + "Voulez-vous l'installer maintenant ? Le logiciel sera fermé."))
            return;
        try
        {
            string fichier = Path.Combine(Path.GetTempPath(), msi);
            using (var client = new WebClient())
                await client.DownloadFileTaskAsync(Adresse(msi), fichier);
            Process.Start(new ProcessStartInfo(fichier) { UseShellExecute = true });
            Application.Exit();
        }
        catch (Exception ex)
        {
            Outils.Erreur("Impossible d'installer la mise à jour." + Environment.NewLine + Environment.NewLine + ex.Message);
        }
    }
}
