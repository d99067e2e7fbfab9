using System.Data;
using System.Net;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>La base Firebird du dossier ouvert : requêtes paramétrées (@X) et mise à jour du
/// schéma. Chaque appel prend une connexion du pool de FirebirdClient.</summary>
public static class Bdd
{
    private const int ErreurFichierAbsent = 335544344;

    /// <summary>Les clés uniques sur lesquelles le programme compte (connexion par le nom de la
    /// ressource, libellés des types de tâche).</summary>
    private static readonly (string Nom, string Table, string Colonnes)[] ClesUniques =
    [
        ("UQ_PERSONNE_NOMPRENOM", "PERSONNE", "NOMPRENOM"),
        ("UQ_TYPETACHE_LIBTACHE", "TYPETACHE", "LIBTACHE"),
    ];

    /// <summary>Les clés uniques que la dernière mise à jour n'a pas pu créer (doublons).</summary>
    public static List<string> IndexNonCrees { get; } = new List<string>();

    /// <summary>Dossier du Firebird embarqué livré avec le programme.</summary>
    public static string DossierFirebirdEmbarque => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firebird");

    private static string BibliothequeEmbarquee => Path.Combine(DossierFirebirdEmbarque,
        Environment.OSVersion.Platform == PlatformID.Unix ? "libfbclient.so" : "fbclient.dll");

    /// <summary>La base est sur ce PC : dossier monoposte, ou serveur du dossier sur ce PC.</summary>
    public static bool BaseLocale => Globales.ModeFonctionnement != "CS" || EstCePC(Globales.gsAdresseServeur);

    /// <summary>Dossier monoposte ouvert par le Firebird embarqué, quand il est livré.</summary>
    public static bool Embarque => Globales.ModeFonctionnement == "MN" && File.Exists(BibliothequeEmbarquee);

    internal static bool EstCePC(string adresse)
    {
        adresse = (adresse ?? "").Trim();
        if (adresse == "" || adresse.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || adresse.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(adresse, out IPAddress ip) && IPAddress.IsLoopback(ip);
    }

    public static string ChaineConnexion()
    {
        var b = new FbConnectionStringBuilder
        {
            Database = Globales.gsCheminBaseServeur,
            UserID = "SYSDBA",
            Password = Parametres.MotDePasse,
            Charset = "UTF8",
            Dialect = 3,
            // Les licences flottantes reconnaissent les postes du programme à ce nom (MON$ATTACHMENTS).
            ApplicationName = AccesDistant.NomProgramme ?? Licence.Programme,
        };
        if (Embarque)
        {
            b.ServerType = FbServerType.Embedded;
            b.ClientLibrary = BibliothequeEmbarquee;
        }
        else
        {
            // Par le relais, vers la porte locale de l'accès à distance.
            (b.DataSource, b.Port) = AccesDistant.Cible(Globales.gsAdresseServeur.Trim() == "" ? "localhost" : Globales.gsAdresseServeur.Trim(),
                Globales.gnPort > 0 ? Globales.gnPort : Parametres.Port);
        }
        return b.ToString();
    }

    private static FbConnection Ouvre()
    {
        var cnx = new FbConnection(ChaineConnexion());
        cnx.Open();
        return cnx;
    }

    private static FbCommand Commande(FbConnection cnx, string sql, (string, object)[] parametres)
    {
        var cmd = new FbCommand(sql, cnx);
        foreach (var (nom, valeur) in parametres)
            cmd.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
        return cmd;
    }

    public static DataTable Requete(string sql, params (string, object)[] parametres)
    {
        using var cnx = Ouvre();
        using var cmd = Commande(cnx, sql, parametres);
        using var da = new FbDataAdapter(cmd);
        var dt = new DataTable();
        da.Fill(dt);
        return dt;
    }

    /// <summary>Première colonne de la première ligne ; null sans ligne, DBNull pour une valeur
    /// nulle.</summary>
    public static object? Valeur(string sql, params (string, object)[] parametres)
    {
        using var cnx = Ouvre();
        using var cmd = Commande(cnx, sql, parametres);
        return cmd.ExecuteScalar();
    }

    public static void Execute(string sql, params (string, object)[] parametres)
    {
        using var cnx = Ouvre();
        using var cmd = Commande(cnx, sql, parametres);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Première ligne de la table dont la colonne vaut la valeur, ou null.</summary>
    public static DataRow? LitRecherchePremier(string table, string colonne, object valeur)
    {
        var dt = Requete("SELECT FIRST 1 * FROM " + table + " WHERE " + colonne + " = @V", ("@V", valeur));
        return dt.Rows.Count > 0 ? dt.Rows[0] : null;
    }

    public static void Ajoute(string table, Dictionary<string, object> valeurs)
    {
        var (sql, parametres) = Insertion(table, valeurs);
        Execute(sql, parametres);
    }

    /// <summary>Insère la ligne et retourne sa clé, donnée par la base.</summary>
    public static long AjouteId(string table, Dictionary<string, object> valeurs, string colonneId)
    {
        var (sql, parametres) = Insertion(table, valeurs);
        return Convert.ToInt64(Valeur(sql + " RETURNING " + colonneId, parametres));
    }

    private static (string, (string, object)[]) Insertion(string table, Dictionary<string, object> valeurs)
    {
        var colonnes = valeurs.Keys.ToList();
        string sql = "INSERT INTO " + table + " (" + string.Join(", ", colonnes) + ") VALUES ("
            + string.Join(", ", colonnes.Select((_, i) => "@P" + i)) + ")";
        return (sql, colonnes.Select((c, i) => ("@P" + i, valeurs[c])).ToArray());
    }

    /// <summary>Met à jour la ligne de clé donnée (la clé elle-même peut être dans les valeurs).</summary>
    public static void Modifie(string table, Dictionary<string, object> valeurs, string colonneCle, object cle)
    {
        var colonnes = valeurs.Keys.ToList();
        if (colonnes.Count == 0) return;
        var parametres = colonnes.Select((c, i) => ("@P" + i, valeurs[c])).Append(("@CLE", cle)).ToArray();
        Execute("UPDATE " + table + " SET " + string.Join(", ", colonnes.Select((c, i) => c + " = @P" + i))
            + " WHERE " + colonneCle + " = @CLE", parametres);
    }

    /// <summary>Libère les connexions tenues par le pool, avant un changement de structure.</summary>
    public static void FermeLecture() => FbConnection.ClearAllPools();

    /// <summary>Crée la base si elle manque, puis chaque table et index de ScriptBase absent, et
    /// les clés uniques ; celles que des doublons empêchent sont notées dans IndexNonCrees.</summary>
    public static void MetAJourBase()
    {
        IndexNonCrees.Clear();
        string cs = ChaineConnexion();
        try
        {
            using var essai = new FbConnection(cs);
            essai.Open();
        }
        catch (FbException ex) when (ex.ErrorCode == ErreurFichierAbsent)
        {
            FbConnection.CreateDatabase(cs, 16384, true, false);
        }

        FermeLecture();
        using var cnx = new FbConnection(cs);
        cnx.Open();
        var tables = Noms(cnx, "SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0");
        var index = Noms(cnx, "SELECT TRIM(RDB$INDEX_NAME) FROM RDB$INDICES");
        var nomIndex = new Regex(@"CREATE\s+(?:UNIQUE\s+)?(?:(?:ASC|ASCENDING|DESC|DESCENDING)\s+)?INDEX\s+(\w+)", RegexOptions.IgnoreCase);
        foreach (var (nom, requetes) in ScriptBase.Tables)
        {
            bool tableAbsente = !tables.Contains(nom);
            foreach (string sql in requetes)
            {
                Match m = nomIndex.Match(sql);
                if (m.Success ? index.Contains(m.Groups[1].Value.ToUpperInvariant()) : !tableAbsente) continue;
                using var cmd = new FbCommand(sql, cnx);
                cmd.ExecuteNonQuery();
            }
        }
        foreach (var (nom, table, colonnes) in ClesUniques)
        {
            if (index.Contains(nom)) continue;
            try
            {
                using var cmd = new FbCommand("CREATE UNIQUE INDEX " + nom + " ON " + table + " (" + colonnes + ")", cnx);
                cmd.ExecuteNonQuery();
            }
            catch (FbException)
            {
                IndexNonCrees.Add(table + " (" + colonnes + ")");
            }
        }
    }

    private static HashSet<string> Noms(FbConnection cnx, string sql)
    {
        var noms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new FbCommand(sql, cnx);
        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read()) noms.Add(lecteur.GetString(0));
        return noms;
    }
}
