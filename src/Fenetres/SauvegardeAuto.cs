using System.Data;
using System.IO.Compression;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Sauvegarde automatique d'un dossier client/serveur, réglée dans la première ligne de
/// PARAMDOSSIER : le poste SAUVEPOSTE range une sauvegarde dans SAUVEREP à la fermeture du
/// programme, tous les SAUVEJOURS jours (SAUVEDATE : la dernière). SAUVEENCOURS marque une
/// sauvegarde en cours.
/// </summary>
public static class SauvegardeAuto
{
    private static readonly string RC = Environment.NewLine;

    /// <summary>Au-delà, une sauvegarde marquée en cours est tenue pour interrompue.</summary>
    private static readonly TimeSpan DureeMaxSauvegarde = TimeSpan.FromHours(2);

    /// <summary>Nom de ce poste dans SAUVEPOSTE.</summary>
    public static string Poste => Environment.MachineName;

    private static DataRow? Reglage() => Bdd.Requete("SELECT FIRST 1 * FROM PARAMDOSSIER ORDER BY IDPARAMDOSSIER").Rows.Cast<DataRow>().FirstOrDefault();

    private static string Texte(DataRow? r, string colonne) => r == null || r[colonne] is DBNull ? "" : Convert.ToString(r[colonne]).Trim();

    /// <summary>Écrit des colonnes dans la ligne de réglage, créée au besoin.</summary>
    internal static void Ecrit(Dictionary<string, object> valeurs)
    {
        object? id = Bdd.Valeur("SELECT FIRST 1 IDPARAMDOSSIER FROM PARAMDOSSIER ORDER BY IDPARAMDOSSIER");
        if (id == null) Bdd.Ajoute("PARAMDOSSIER", valeurs);
        else Bdd.Modifie("PARAMDOSSIER", valeurs, "IDPARAMDOSSIER", id);
    }

    /// <summary>Vrai dans un dossier client/serveur dont ce poste fait la sauvegarde automatique.</summary>
    public static bool Concerne => Globales.ModeFonctionnement == "CS" && Texte(Reglage(), "SAUVEPOSTE").Equals(Poste, StringComparison.OrdinalIgnoreCase);

    /// <summary>Répertoire de la sauvegarde automatique, "" s'il n'est pas réglé.</summary>
    public static string Dossier() => Texte(Reglage(), "SAUVEREP");

    /// <summary>Vrai si le répertoire est celui de la sauvegarde automatique de ce poste.</summary>
    public static bool EstDossierRegle(string repertoire)
    {
        string regle = Dossier();
        return Concerne && regle != "" && repertoire.Trim() != ""
            && Path.GetFullPath(repertoire.Trim()).TrimEnd('\\', '/').Equals(Path.GetFullPath(regle).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Une sauvegarde vient d'être faite dans le répertoire réglé.</summary>
    public static void NoteSauvegarde() => Ecrit(new Dictionary<string, object> { ["SAUVEDATE"] = DateTime.Now });

    /// <summary>
    /// Avant l'ouverture du dossier : refusée pendant la sauvegarde automatique d'un autre poste ;
    /// sur le poste réglé, une sauvegarde restée marquée en cours (programme arrêté pendant la
    /// sauvegarde) est signalée et sera refaite à la prochaine fermeture, et un répertoire devenu
    /// introuvable (disque débranché...) est à régler à nouveau.
    /// </summary>
    public static bool ControleOuverture()
    {
        DataRow? r = Reglage();
        if (r != null && r["SAUVEENCOURS"] is DateTime debut)
        {
            string poste = Texte(r, "SAUVEPOSTE");
            if (!poste.Equals(Poste, StringComparison.OrdinalIgnoreCase))
            {
                if (DateTime.Now - debut <= DureeMaxSauvegarde)
                {
                    Outils.Info("Une sauvegarde automatique des données est en cours sur le poste " + poste + " (depuis " + debut.ToString("HH:mm") + ")." + RC + RC
                                + "Relancez le logiciel dans quelques minutes.");
                    return false;
                }
            }
            else
            {
                Ecrit(new Dictionary<string, object> { ["SAUVEENCOURS"] = DBNull.Value });
                Outils.Info("La dernière sauvegarde automatique des données (" + debut.ToString("dd/MM/yyyy HH:mm") + ") ne s'est pas terminée." + RC + RC
                            + "Elle sera refaite à la prochaine fermeture du logiciel.");
            }
        }
        if (Concerne && Dossier() != "" && !Directory.Exists(Dossier()))
        {
            using var f = new FEN_SauvegardeAuto(true);
            f.ShowDialog();
        }
        return true;
    }

    /// <summary>
    /// À la fermeture du logiciel sur le poste réglé : la sauvegarde automatique est faite quand
    /// la dernière date d'au moins SAUVEJOURS jours, puis le logiciel s'arrête.
    /// </summary>
    public static void Fermeture(Form fenetre)
    {
        DataRow? r = Reglage();
        int jours = r == null || r["SAUVEJOURS"] is DBNull ? 1 : Math.Max(1, Convert.ToInt32(r["SAUVEJOURS"]));
        if (r != null && r["SAUVEDATE"] is DateTime derniere && (DateTime.Today - derniere.Date).Days < jours) return;
        string fichier = Path.Combine(Dossier(), SauvegardeFirebird.NomArchive());
        Ecrit(new Dictionary<string, object> { ["SAUVEENCOURS"] = DateTime.Now });
        var attente = FEN_AttenteSauvegarde.OuvreFille(fenetre);
        try
        {
            using (var flux = new FileStream(fichier, FileMode.Create, FileAccess.ReadWrite))
            using (var zip = new ZipArchive(flux, ZipArchiveMode.Create))
            {
                SauvegardeFirebird.Sauvegarde(zip);
                IniDossier.Ajoute(zip);
            }
            NoteSauvegarde();
        }
        catch (Exception ex)
        {
            // Archive incomplète : pas de sauvegarde datée d'aujourd'hui.
            try { File.Delete(fichier); } catch (Exception) { }
            attente.Close();
            Outils.Erreur("La sauvegarde automatique des bases de données dans " + Dossier() + " n'a pas pu se faire." + RC + RC + ex.Message);
        }
        finally
        {
            attente.Dispose();
            Ecrit(new Dictionary<string, object> { ["SAUVEENCOURS"] = DBNull.Value });
        }
    }
}
