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

    /// <summary>Répertoire des bases des dossiers, tel que le serveur Firebird le voit : il doit
    /// pouvoir y écrire (sous Linux, le serveur tourne sous l'utilisateur firebird).</summary>
    public static string DossierBases { get; private set; } = BasesParDefaut;

    private static string BasesParDefaut => Environment.OSVersion.Platform == PlatformID.Unix
        ? "/var/lib/firebird/3.0/data" : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bases");

    /// <summary>Où sont publiées les mises à jour (adresse web ou répertoire) ; vide : aucune.</summary>
    public static string MiseAJour { get; private set; } = "";

    public static string DossierImages { get; private set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");

    public static bool NePasUtiliserClavierVirtuel { get; private set; }

    /// <summary>Code admin des réglages des téléphones (Fen_AccesParamMobile) ; vide : aucun.</summary>
    public static string CodeAdmin { get; private set; } = "";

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
        string bases = Outils.IniLit("FIREBIRD", "DossierBases", "", Fichier).Trim();
        DossierBases = bases != "" ? bases : BasesParDefaut;
        MiseAJour = Outils.IniLit("POSTE", "MiseAJour", "", Fichier).Trim();
        string images = Outils.IniLit("POSTE", "DossierImages", "", Fichier).Trim();
        if (images != "") DossierImages = images;
        NePasUtiliserClavierVirtuel = Outils.IniLit("POSTE", "NePasUtiliserClavierVirtuel", "0", Fichier).Trim() == "1";
        CodeAdmin = Outils.IniLit("POSTE", "CodeAdmin", "", Fichier).Trim();
    }
}
