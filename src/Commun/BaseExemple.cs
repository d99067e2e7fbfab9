namespace ZalriTix.Commun;

/// <summary>Le dossier EXEMPLE, installé au premier lancement sur ce PC (aucun dossier encore) :
/// un paramétrage prêt à essayer, dont les mots de passe sont la lettre D (Fen_Login le rappelle).</summary>
public static class BaseExemple
{
    public const string Nom = "EXEMPLE";

    public static void InstalleSiPremierLancement()
    {
        if (Dossiers.Liste().Count > 0)
            return;
        try
        {
            Dossiers.Cree(Nom, "MN");
            Dossiers.Ouvre(Nom);
            Bdd.MetAJourBase();
            if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE")) == 0)
                Remplit();
        }
        catch (Exception)
        {
            // Firebird pas prêt (mot de passe de connexion.ini) : ce sera au prochain lancement.
            try { Directory.Delete(Dossiers.Rep(Nom), true); } catch (Exception) { }
        }
    }

    private static void Remplit()
    {
        long techniciens = Bdd.AjouteId("GROUPE", new() { ["GROUPE_RESSOURCE"] = "TECHNICIENS" }, "GRCLEUNIK");
        long bureau = Bdd.AjouteId("GROUPE", new() { ["GROUPE_RESSOURCE"] = "BUREAU" }, "GRCLEUNIK");
        foreach (var (nom, civilite, groupe) in new[] { ("MARTIN PAUL", 3, techniciens), ("DURAND SOPHIE", 1, bureau), ("PETIT LUC", 3, techniciens) })
            Bdd.Ajoute("PERSONNE", new() { ["NOMPRENOM"] = nom, ["CIVILITE"] = civilite, ["GRCLEUNIK"] = groupe, ["LOGIN"] = Demarrage.LoginEnregistre("D") });
        Bdd.Ajoute("PERSONNE", new() { ["NOMPRENOM"] = "CAMIONNETTE", ["CIVILITE"] = 4, ["MATERIELLE"] = 1, ["GRCLEUNIK"] = techniciens });
        foreach (var (type, fond, duree) in new[] { ("RDV CLIENT", 16180511, 6), ("INTERVENTION", 12648384, 8), ("DEVIS", 16777152, 4), ("RÉUNION", 14737632, 4) })
            Bdd.Ajoute("TYPETACHE", new() { ["LIBTACHE"] = type, ["COULEURFOND"] = fond, ["COULEURTEXTE"] = 0, ["DUREEPARDEFAUT"] = duree });
        foreach (var (code, nom, cp, ville) in new[] { ("C001", "BOULANGERIE LEBLANC", "69001", "LYON"), ("C002", "GARAGE DU CENTRE", "38000", "GRENOBLE"), ("C003", "MAIRIE DE VILLEFRANCHE", "69400", "VILLEFRANCHE-SUR-SAONE") })
            Bdd.Ajoute("CLIENT", new() { ["CODE"] = code, ["NOM"] = nom, ["CODEPOSTAL"] = cp, ["VILLE"] = ville, ["DATEMODIF"] = DateTime.Now });
    }
}
