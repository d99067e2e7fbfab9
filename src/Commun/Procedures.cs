namespace ZalriTix.Commun;

/// <summary>Procédures globales du démarrage.</summary>
public static class Procedures
{
    /// <summary>Après la mise à jour du schéma : la ligne unique des paramètres du dossier
    /// (PARAMDOSSIER) et celle de l'accès des téléphones (PARAMTEL), que les fenêtres modifient.</summary>
    public static void CreationBases()
    {
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PARAMDOSSIER")) == 0)
            Bdd.Ajoute("PARAMDOSSIER", new Dictionary<string, object> { ["TERMEAFFAIRE"] = TermeAffaire.Defaut });
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PARAMTEL")) == 0)
            Bdd.Ajoute("PARAMTEL", new Dictionary<string, object> { ["DISTANCE"] = 0 });
    }
}
