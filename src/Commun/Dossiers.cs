namespace ZalriTix.Commun;

/// <summary>Les dossiers de ce PC : un répertoire de réglages par dossier, sous « Dossiers » à
/// côté du programme, dont DOSSIER.ini donne le mode (MN monoposte, CS client/serveur), le
/// serveur, le port et le chemin de la base.</summary>
public static class Dossiers
{
    public static string Racine => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dossiers");

    private static string FichierPC => Path.Combine(Racine, "DOSSIERS.ini");

    private static string Fichier(string dossier) => Path.Combine(Rep(dossier), "DOSSIER.ini");

    /// <summary>Répertoire des réglages du dossier (Globales.RepDossier).</summary>
    public static string Rep(string dossier) => Path.Combine(Racine, dossier);

    /// <summary>Les dossiers de ce PC, par ordre alphabétique.</summary>
    public static List<string> Liste() => !Directory.Exists(Racine) ? new List<string>()
        : Directory.GetDirectories(Racine).Select(Path.GetFileName).Where(n => File.Exists(Fichier(n)))
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Un dossier de ce nom existe déjà (à la casse près).</summary>
    public static bool Existe(string nom) => Liste().Contains((nom ?? "").Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Crée les réglages du dossier ; une base monoposte est prévue dans DossierBases.</summary>
    public static void Cree(string nom, string mode)
    {
        Directory.CreateDirectory(Rep(nom));
        if (mode == "MN")
        {
            // Le répertoire des bases peut appartenir au serveur Firebird : il existe alors déjà.
            try { Directory.CreateDirectory(Parametres.DossierBases); } catch (Exception) { }
            Outils.IniEcrit("DOSSIER", "BASE", BaseSurServeur(nom), Fichier(nom));
        }
        if (!Outils.IniEcrit("DOSSIER", "MODE", mode, Fichier(nom)))
            throw new IOException("Impossible d'écrire les réglages du dossier dans " + Rep(nom) + ".");
    }

    /// <summary>Chemin de la base du dossier sur le PC qui la sert.</summary>
    public static string BaseSurServeur(string nom) => Path.Combine(Parametres.DossierBases, nom + ".FDB");

    /// <summary>Le mode, le serveur, le port (0 : celui de connexion.ini) et la base du dossier.</summary>
    public static (string Mode, string Serveur, int Port, string Chemin) Connexion(string nom)
    {
        string f = Fichier(nom);
        string mode = Outils.IniLit("DOSSIER", "MODE", "MN", f) == "CS" ? "CS" : "MN";
        string chemin = Outils.IniLit("DOSSIER", "BASE", "", f);
        return (mode, mode == "CS" ? Outils.IniLit("DOSSIER", "SERVEUR", "", f) : "",
            (int)Outils.Val(Outils.IniLit("DOSSIER", "PORT", "0", f)), chemin != "" ? chemin : BaseSurServeur(nom));
    }

    /// <summary>Ouvre le dossier : son nom, ses réglages et sa base deviennent ceux du programme.</summary>
    public static void Ouvre(string nom)
    {
        var (mode, serveur, port, chemin) = Connexion(nom);
        Bdd.FermeLecture();
        Globales.gsNomBase = nom;
        Globales.RepDossier = Rep(nom);
        Globales.ModeFonctionnement = mode;
        Globales.gsAdresseServeur = serveur;
        Globales.gnPort = port;
        Globales.gsCheminBaseServeur = chemin;
    }

    /// <summary>Enregistre le serveur, le port et la base (Globales) du dossier client/serveur.</summary>
    public static void EnregistreConnexionClientServeur(string nom)
    {
        Outils.IniEcrit("DOSSIER", "SERVEUR", Globales.gsAdresseServeur, Fichier(nom));
        Outils.IniEcrit("DOSSIER", "PORT", Globales.gnPort.ToString(), Fichier(nom));
        Outils.IniEcrit("DOSSIER", "BASE", Globales.gsCheminBaseServeur, Fichier(nom));
    }

    /// <summary>La base du dossier est servie par ce PC (monoposte, ou serveur désignant ce PC).</summary>
    public static bool ServeurSurCePC(string nom)
    {
        var c = Connexion(nom);
        return c.Mode != "CS" || Bdd.EstCePC(c.Serveur);
    }

    /// <summary>Le dossier ouvert sans question au démarrage ; vide : aucun.</summary>
    public static string DossierAuto
    {
        get => Outils.IniLit("DOSSIERS", "AUTO", "", FichierPC);
        set => Outils.IniEcrit("DOSSIERS", "AUTO", value ?? "", FichierPC);
    }

    /// <summary>Note la version du programme dans la base du dossier ouvert ; un poste plus ancien
    /// que celui qui l'a déjà ouverte est refusé, ses tables seraient en retard.</summary>
    public static void EcritVersion()
    {
        Version poste = typeof(Dossiers).Assembly.GetName().Version;
        Version.TryParse(Convert.ToString(Bdd.Valeur("SELECT RDB$DESCRIPTION FROM RDB$DATABASE")).Trim(), out Version versionBase);
        if (versionBase > poste)
            throw new VersionPosteException("Ce poste a une version de SoftyGest Planning (" + poste + ") plus ancienne que celle qui a déjà ouvert le dossier "
                + Globales.gsNomBase + " (" + versionBase + ")." + Environment.NewLine + Environment.NewLine + "Installez la dernière version sur ce poste.");
        if (versionBase != poste)
            Bdd.Execute("COMMENT ON DATABASE IS '" + poste + "'");
    }
}
