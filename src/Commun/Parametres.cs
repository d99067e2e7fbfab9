namespace ZalriTix.Commun;

/// <summary>Réglages du poste, lus dans connexion.ini à côté du programme.</summary>
public static class Parametres
{
    public const string MotDePasseAbsent = "METTRE_MOT_DE_PASSE_ICI";

    /// <summary>Mot de passe SYSDBA du serveur Firebird de ce PC.</summary>
    public static string MotDePasse { get; private set; } = MotDePasseAbsent;

    /// <summary>Adresse du PC serveur proposée pour un dossier client/serveur.</summary>
    public static string Serveur { get; private set; } = "localhost";

    /// <summary>Port du serveur Firebird.</summary>
    public static int Port { get; private set; } = 3080;

    public static string DossierImages { get; private set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");

    public static bool NePasUtiliserClavierVirtuel { get; private set; }

    public static string Fichier => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connexion.ini");

    /// <summary>Lit connexion.ini ; un fichier absent est écrit avec les valeurs par défaut, à
    /// compléter par le mot de passe.</summary>
    public static void Charger()
    {
        if (!File.Exists(Fichier))
        {
            Outils.IniEcrit("FIREBIRD", "MotDePasse", MotDePasseAbsent, Fichier);
            Outils.IniEcrit("FIREBIRD", "Serveur", Serveur, Fichier);
            Outils.IniEcrit("FIREBIRD", "Port", Port.ToString(), Fichier);
        }
        MotDePasse = Outils.IniLit("FIREBIRD", "MotDePasse", MotDePasseAbsent, Fichier).Trim();
        Serveur = Outils.IniLit("FIREBIRD", "Serveur", "localhost", Fichier).Trim();
        Port = (int)Outils.Val(Outils.IniLit("FIREBIRD", "Port", "3080", Fichier));
        if (Port <= 0) Port = 3080;
        string images = Outils.IniLit("POSTE", "DossierImages", "", Fichier).Trim();
        if (images != "") DossierImages = images;
        NePasUtiliserClavierVirtuel = Outils.IniLit("POSTE", "NePasUtiliserClavierVirtuel", "0", Fichier).Trim() == "1";
    }
}
