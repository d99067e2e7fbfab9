using System.Data;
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
    /// sauvegarde) est signalée et sera refaite à la prochaine fermeture.
    /// </summary>
    public static bool ControleOuverture()
    {
        DataRow? r = Reglage();
        if (r == null || r["SAUVEENCOURS"] is DBNull) return true;
        var debut = (DateTime)r["SAUVEENCOURS"];
        string poste = Texte(r, "SAUVEPOSTE");
        if (!poste.Equals(Poste, StringComparison.OrdinalIgnoreCase))
        {
            if (DateTime.Now - debut > DureeMaxSauvegarde) return true;
            Outils.Info("Une sauvegarde automatique des données est en cours sur le poste " + poste + " (depuis " + debut.ToString("HH:mm") + ")." + RC + RC
                        + "Relancez le logiciel dans quelques minutes.");
            return false;
        }
        Ecrit(new Dictionary<string, object> { ["SAUVEENCOURS"] = DBNull.Value });
        Outils.Info("La dernière sauvegarde automatique des données (" + debut.ToString("dd/MM/yyyy HH:mm") + ") ne s'est pas terminée." + RC + RC
                    + "Elle sera refaite à la prochaine fermeture du logiciel.");
        return true;
    }
}
