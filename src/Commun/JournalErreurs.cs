using System.Text;

namespace ZalriTix.Commun;

/// <summary>Journal des erreurs inattendues : une ligne datée dans Erreurs.log à côté du
/// programme, puis le message à l'écran.</summary>
public static class JournalErreurs
{
    public static string Fichier => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Erreurs.log");

    public static void Affiche(Exception ex, string contexte)
    {
        try
        {
            File.AppendAllText(Fichier, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + contexte + Environment.NewLine
                + ex + Environment.NewLine + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception) { }
        Outils.Erreur(contexte + Environment.NewLine + Environment.NewLine + ex.Message);
    }
}
