/*
 * Imports a folder of semicolon-separated CSV files, one per table, into a Firebird database whose
 * TACHE table is empty, and writes a text report of the run. Importe checks that TACHE has no rows
 * and that every required file is present, reads column types and foreign keys from the Firebird
 * system tables, empties the imported tables, then loads each table through ImporteTable with one
 * prepared INSERT and one transaction per table. As each table loads, the key values written to
 * every link target are collected in shared sets, so that link values in tables loaded later can
 * be checked, re-cased or emptied. After loading, ComplementsPlanningTeam merges extra file data
 * into existing rows, identity counters are restarted past the largest identifier and index
 * statistics are recomputed. Counts, details and remarks are gathered in a Resultat, which
 * EcritCompteRendu writes out.
 */
using System.Globalization;
using System.IO;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>
/// Reprise des données d'un dossier SelviVia Planning WinDev : un fichier CSV (séparateur « ; ») par table.
///
/// L'import vide les tables reprises, les remplit dans l'ordre de ScriptBase.Tables puis recale les compteurs
/// sur le plus grand identifiant repris. Les liens entre tables repris sont vérifiés : une valeur absente de la
/// table liée est vidée et signalée dans le compte rendu, ainsi que toute ligne refusée.
/// </summary>
public static class ImportWinDev
{
    /// <summary>Compte rendu écrit dans le dossier importé, à côté des fichiers d'origine.</summary>
    public const string NomCompteRendu = "Import_donnees_WinDev.txt";

    /// <summary>
    /// Cap on detail lines kept per table by BilanTable.Note; further events are only counted in
    /// DetailsNonNotes and summarised as one "... et N autre(s)" line in the report.
    /// </summary>
    private const int MaxDetailsParTable = 30;

    /// <summary>
    /// Set as Resultat.Erreur by Importe when BaseSansTache finds at least one TACHE row, before
    /// anything is deleted.
    /// </summary>
    public const string MessageBaseNonVide = "La reprise des données n'est possible que sur une base sans aucune tâche : "
        + "elle efface toutes les données du dossier avant l'import.";

    /// <summary>
    /// One column of a user table as read by LitColonnes; TypeParametre and Convertit choose the
    /// parameter type and the parsing rule from these fields.
    /// </summary>
    private sealed class Colonne
    {
        public string Nom = null!;
        /// <summary>
        /// Raw RDB$FIELD_TYPE code; TypeParametre maps it to a FbDbType and Convertit switches on
        /// it.
        /// </summary>
        public int Type;
        public int SousType;
        /// <summary>
        /// Scale from the system tables, 0 when null; a nonzero scale on an integer-family code
        /// turns the column into a Decimal parameter.
        /// </summary>
        public int Echelle;
        /// <summary>
        /// Declared character length, 0 when none; Convertit cuts text longer than this, and 0
        /// disables the cut.
        /// </summary>
        public int Longueur;
        /// <summary>
        /// True when RDB$IDENTITY_TYPE is not null; RecaleCompteurs restarts only these columns.
        /// </summary>
        public bool Identite;
    }

    /// <summary>
    /// One column pair of a foreign key: the referencing column in the owning table and the column
    /// it points to in TableLiee. A multi-column key yields one Lien per pair.
    /// </summary>
    private sealed class Lien
    {
        public string Colonne = null!;
        public string TableLiee = null!;
        public string ColonneLiee = null!;
    }

    /// <summary>Bilan d'import d'une table.</summary>
    public sealed class BilanTable
    {
        /// <summary>
        /// Detail lines for the report, filled only through Note so that at most MaxDetailsParTable
        /// are kept.
        /// </summary>
        public readonly List<string> Details = [];
        public string Table = null!;
        /// <summary>
        /// Data lines read, not counting blank lines; also drives the progress message every 2000
        /// lines.
        /// </summary>
        public int Lues;
        public int Importees;
        public int Rejetees;
        /// <summary>
        /// Link values emptied because the key was missing from the linked table, excluding empty,
        /// "0" and negative values.
        /// </summary>
        public int LiensVides;
        /// <summary>
        /// Link values that matched a linked key only when case is ignored and were rewritten with
        /// the linked row's spelling.
        /// </summary>
        public int Casse;
        /// <summary>
        /// Text values cut to the column's declared length.
        /// </summary>
        public int Coupees;
        public int ValeursInvalides;
        /// <summary>
        /// Number of details dropped once the cap was reached.
        /// </summary>
        internal int DetailsNonNotes;

        /// <summary>
        /// Keeps the first MaxDetailsParTable texts; for example with a cap of 30 the 31st and
        /// later calls only increment DetailsNonNotes.
        /// </summary>
        internal void Note(string texte)
        {
            if (Details.Count < MaxDetailsParTable)
            {
                Details.Add(texte);
                return;
            }
            DetailsNonNotes++;
        }
    }

    /// <summary>
    /// Outcome of Importe: one BilanTable per table in import order, free-form remarks, and an
    /// error message that stays empty on success.
    /// </summary>
    public sealed class Resultat
    {
        public readonly List<BilanTable> Tables = [];
        public readonly List<string> Remarques = [];
        /// <summary>
        /// Empty string means success; Reussi depends on this staying "" rather than null.
        /// </summary>
        public string Erreur = "";
        /// <summary>
        /// Path actually written, which may be in the temp folder if the imported folder could not
        /// be written.
        /// </summary>
        public string FichierCompteRendu = "";

        public bool Reussi => Erreur == "";
        public int TotalImportees => Tables.Sum(t => t.Importees);
        public int TotalRejetees => Tables.Sum(t => t.Rejetees);
    }

    /// <summary>Tables propres à la version C# : ni effacées ni importées.</summary>
    public static readonly HashSet<string> TablesCSharpSeul = new(StringComparer.OrdinalIgnoreCase)
    {
        "VERROU", "TELEPHONE", "PARAMTEL", "DOCUMENT", "PARAMDOSSIER", "POSTECONNECTE", "NUMEROPIECE"
    };

    /// <summary>Tables propres à Telralor : leurs fichiers ne sont exigés que si le dossier en contient au moins un.</summary>
    public static readonly HashSet<string> TablesTelralorSeul = new(StringComparer.OrdinalIgnoreCase)
    {
        "APPELLATION", "CEPAGE", "CLASSEMENT", "COULEUR", "CRITIQUE_PRODUIT", "DEGRE", "DOMAINE", "FORMAT", "METS",
        "MILLESIME", "NOMPLANSALLE", "NOM_CRITIQUE", "PARAMETRAGE_VERRE", "PAYS", "PLANSALLE", "PRODUIT_CEPAGE",
        "PRODUIT_METS", "REGION", "SALLES", "SOUSREGION", "VERRE"
    };

    /// <summary>
    /// Keeps the order of ScriptBase.Tables, which Importe relies on both for filling and,
    /// reversed, for emptying.
    /// </summary>
    public static List<string> TablesAImporter() =>
        ScriptBase.Tables.Select(t => t.Nom).Where(t => !TablesCSharpSeul.Contains(t)).ToList();

    // Renommages propres à chaque table pour les colonnes au nom différent.
    // CRV : le compte rendu PlanningTeam Pro (RAPPORT) vient au nom AutoPlan (COMMENTAIRE).
    private static readonly Dictionary<(string Table, string Colonne), string> Renommages = new()
    {
        [("CLIENT", "SOCIETE")] = "NOM",
        [("CRV", "IDRAPPORT")] = "IDCRV",
        [("CRV", "RAPPORT")] = "COMMENTAIRE",
        [("CRV", "CREE_LE")] = "DATE_",
        [("GROUPWARE", "A_RAPPORT")] = "A_CRV",
        [("GROUPWARE", "M_RAPPORT")] = "M_CRV",
        [("GROUPWARE", "S_RAPPORT")] = "S_CRV",
    };

    // Fichier de PlanningTeam Pro repris pour une table quand le fichier au nom de la table manque.
    private static readonly (string Nom, string Repli)[] FichiersPlanningTeam =
    [
        ("GROUPE", "GROUPE_RESSOURCE"),
        ("CRV", "RAPPORT"),
    ];

    /// <summary>Fichiers du dossier : un nom de fichier (sans son extension) par nom de table retenu.</summary>
    private static Dictionary<string, string> FichiersCsv(string dossier)
    {
        // Case-insensitive, so "client.csv" and "CLIENT.csv" both serve table CLIENT; when two
        // files differ only by case, the last one enumerated wins.
        var trouves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing folder gives an empty map, so FichiersManquants then reports every required
        // table.
        if (!Directory.Exists(dossier))
        {
            return trouves;
        }
        foreach (var fichier in Directory.GetFiles(dossier, "*.csv"))
        {
            trouves[Path.GetFileNameWithoutExtension(fichier)] = fichier;
        }
        // The fallback file is used only when no file carries the table's own name; the map then
        // holds the fallback path, which ComplementsPlanningTeam later recognises by its file
        // name.
        foreach (var (nom, repli) in FichiersPlanningTeam)
        {
            if (!trouves.ContainsKey(nom) && trouves.TryGetValue(repli, out var siRepli))
            {
                trouves[nom] = siRepli;
            }
        }
        return trouves;
    }

    /// <summary>Vrai quand le dossier ne contient aucun des fichiers propres à Telralor.</summary>
    public static bool ExportBoutilog(string dossier)
    {
        // Same test as the one FichiersManquants uses to decide whether the TablesTelralorSeul
        // tables are required.
        return !TablesTelralorSeul.Any(FichiersCsv(dossier).ContainsKey);
    }

    public static List<string> FichiersManquants(string dossier)
    {
        var presents = FichiersCsv(dossier);
        // A single Telralor-only file makes every Telralor-only table required; with none, they are
        // all optional.
        var boutilog = !TablesTelralorSeul.Any(presents.ContainsKey);
        // Returns names with ".csv" added, in import order, ready to be joined into the error
        // message.
        return TablesAImporter()
            .Where(t => !presents.ContainsKey(t) && (!boutilog || !TablesTelralorSeul.Contains(t)))
            .Select(t => t + ".csv")
            .ToList();
    }

    /// <summary>Vrai quand la base ne contient aucune tâche.</summary>
    public static bool BaseSansTache(string chaineConnexion)
    {
        // Opens its own connection, so it can be called before Importe opens the import
        // connection.
        using var cnx = new FbConnection(chaineConnexion);
        cnx.Open();
        using var cmd = new FbCommand("SELECT FIRST 1 1 FROM TACHE", cnx);
        // FIRST 1 returns at most one row; with no rows ExecuteScalar gives null, which means the
        // table is empty.
        var v = cmd.ExecuteScalar();
        return v == null || v is DBNull;
    }

    /// <summary>
    /// The etat callback receives status texts and table names, and jauge receives the current
    /// table index and the table count; both are optional.
    /// </summary>
    public static Resultat Importe(string chaineConnexion, string dossier,
        Action<string>? etat = null, Action<int, int>? jauge = null)
    {
        var res = new Resultat();
        // Start time shown in the report, taken before the checks so the duration covers the whole
        // call.
        var debut = DateTime.Now;
        Bdd.FermeLecture();
        // The checks run before the try block, so these early returns produce no report file.
        if (!BaseSansTache(chaineConnexion))
        {
            res.Erreur = MessageBaseNonVide;
            return res;
        }
        var manquants = FichiersManquants(dossier);
        if (manquants.Count > 0)
        {
            res.Erreur = "Fichiers absents du dossier : " + string.Join(", ", manquants);
            return res;
        }
        // Re-read here because FichiersManquants does not return the map.
        var fichiers = FichiersCsv(dossier);
        var tables = TablesAImporter();
        try
        {
            using var cnx = new FbConnection(chaineConnexion);
            cnx.Open();
            // Schema is read once for all user tables; colonnesParTable[table] below assumes each
            // imported table exists in the database, otherwise the lookup throws and the import
            // stops with that message.
            var colonnesParTable = LitColonnes(cnx);
            var liensParTable = LitLiens(cnx);
            // Clés déjà importées de chaque cible de lien, telles qu'écrites et sans tenir compte de la casse.
            var cles = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // For each link target, maps a key ignoring case to the first spelling stored, so a
            // link written with other capitals can be rewritten to match.
            var clesMaj = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Creates an empty set for every column any foreign key points to; ImporteTable only
            // records keys for columns present here.
            foreach (var lien in liensParTable.Values.SelectMany(x => x))
            {
                var cible = lien.TableLiee + "." + lien.ColonneLiee;
                if (!cles.ContainsKey(cible))
                {
                    cles[cible] = new HashSet<string>(StringComparer.Ordinal);
                    clesMaj[cible] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
            }
            etat?.Invoke("Effacement des données actuelles...");
            // Emptying happens before any insert and in its own transaction, so a failure while
            // loading leaves the tables partly filled.
            VideTables(cnx, tables);
            var importees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Tables are loaded one by one, each in its own transaction; a table is added to
            // importees only after it is processed, so links to itself or to later tables are not
            // checked.
            for (var i = 0; i < tables.Count; i++)
            {
                var table = tables[i];
                jauge?.Invoke(i, tables.Count);
                etat?.Invoke(table);
                // A table with no file, allowed for the optional tables, still counts as imported
                // with an empty key set, so non-empty links into it are emptied in later tables.
                if (!fichiers.ContainsKey(table))
                {
                    res.Tables.Add(new BilanTable { Table = table });
                    importees.Add(table);
                    continue;
                }
                // Tables without foreign keys get an empty list.
                var bilan = ImporteTable(cnx, table, fichiers[table],
                    colonnesParTable[table], liensParTable.TryGetValue(table, out var l) ? l : [],
                    cles, clesMaj, importees, res, etat);
                res.Tables.Add(bilan);
                importees.Add(table);
            }
            jauge?.Invoke(tables.Count, tables.Count);
            // Runs after all tables are loaded because it updates rows in TACHE and CLIENT and
            // reads TACHE dates.
            ComplementsPlanningTeam(cnx, fichiers, res, etat);
            etat?.Invoke("Remise à niveau des compteurs...");
            // Counters are restarted after all inserts, which carry their own identifiers from the
            // files.
            RecaleCompteurs(cnx, colonnesParTable);
            etat?.Invoke("Calcul des statistiques des index...");
            RecalculeStatistiques(cnx);
        }
        catch (Exception ex)
        {
            // Any exception, including Firebird errors outside single-row inserts, stops the
            // remaining steps; the tables already committed stay filled.
            res.Erreur = ex.Message;
        }
        // The report is written on success and after a caught error alike.
        res.FichierCompteRendu = EcritCompteRendu(dossier, res, debut);
        return res;
    }

    private static Dictionary<string, List<Colonne>> LitColonnes(FbConnection cnx)
    {
        var resultat = new Dictionary<string, List<Colonne>>(StringComparer.OrdinalIgnoreCase);
        // TRIM removes the padding of the fixed-length names in the system tables; system tables
        // and views are excluded, and columns come in their declared order.
        using var cmd = new FbCommand("""
            SELECT TRIM(RF.RDB$RELATION_NAME), TRIM(RF.RDB$FIELD_NAME), F.RDB$FIELD_TYPE,
                   COALESCE(F.RDB$FIELD_SUB_TYPE, 0), COALESCE(F.RDB$FIELD_SCALE, 0),
                   COALESCE(F.RDB$CHARACTER_LENGTH, 0), RF.RDB$IDENTITY_TYPE
            FROM RDB$RELATION_FIELDS RF
            JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = RF.RDB$FIELD_SOURCE
            JOIN RDB$RELATIONS R ON R.RDB$RELATION_NAME = RF.RDB$RELATION_NAME
            WHERE COALESCE(R.RDB$SYSTEM_FLAG, 0) = 0 AND R.RDB$VIEW_BLR IS NULL
            ORDER BY RF.RDB$RELATION_NAME, RF.RDB$FIELD_POSITION
            """, cnx);
        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
        {
            var table = lecteur.GetString(0);
            if (!resultat.TryGetValue(table, out var liste))
            {
                resultat[table] = liste = [];
            }
            // Missing subtype, scale and length arrive as 0 through COALESCE.
            liste.Add(new Colonne
            {
                Nom = lecteur.GetString(1),
                Type = Convert.ToInt32(lecteur[2]),
                SousType = Convert.ToInt32(lecteur[3]),
                Echelle = Convert.ToInt32(lecteur[4]),
                Longueur = Convert.ToInt32(lecteur[5]),
                Identite = !lecteur.IsDBNull(6),
            });
        }
        return resultat;
    }

    /// <summary>
    /// Maps each referencing table to its foreign-key column pairs, matching the referencing and
    /// referenced index segments by position.
    /// </summary>
    private static Dictionary<string, List<Lien>> LitLiens(FbConnection cnx)
    {
        var resultat = new Dictionary<string, List<Lien>>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new FbCommand("""
            SELECT TRIM(RC.RDB$RELATION_NAME), TRIM(S.RDB$FIELD_NAME), TRIM(RC2.RDB$RELATION_NAME),
                   TRIM(S2.RDB$FIELD_NAME)
            FROM RDB$RELATION_CONSTRAINTS RC
            JOIN RDB$REF_CONSTRAINTS RF ON RF.RDB$CONSTRAINT_NAME = RC.RDB$CONSTRAINT_NAME
            JOIN RDB$RELATION_CONSTRAINTS RC2 ON RC2.RDB$CONSTRAINT_NAME = RF.RDB$CONST_NAME_UQ
            JOIN RDB$INDEX_SEGMENTS S ON S.RDB$INDEX_NAME = RC.RDB$INDEX_NAME
            JOIN RDB$INDEX_SEGMENTS S2 ON S2.RDB$INDEX_NAME = RC2.RDB$INDEX_NAME
                AND S2.RDB$FIELD_POSITION = S.RDB$FIELD_POSITION
            WHERE RC.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'
            """, cnx);
        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
        {
            var table = lecteur.GetString(0);
            if (!resultat.TryGetValue(table, out var liste))
            {
                resultat[table] = liste = [];
            }
            liste.Add(new Lien { Colonne = lecteur.GetString(1), TableLiee = lecteur.GetString(2), ColonneLiee = lecteur.GetString(3) });
        }
        return resultat;
    }

    /// <summary>Vide les tables dans l'ordre inverse de leur remplissage.</summary>
    private static void VideTables(FbConnection cnx, List<string> tables)
    {
        // All deletes share one transaction, committed only after every table is emptied; an
        // exception before Commit leaves the deletions uncommitted.
        using var t = cnx.BeginTransaction();
        // Reverse order empties the tables filled last first.
        for (var i = tables.Count - 1; i >= 0; i--)
        {
            using var cmd = new FbCommand("DELETE FROM " + tables[i], cnx, t);
            cmd.ExecuteNonQuery();
        }
        t.Commit();
    }

    /// <summary>
    /// Loads one CSV file into one table inside a single transaction, converting each field to its
    /// column type, checking links against keys loaded earlier, and recording the keys of this
    /// table's link-target columns for later tables.
    /// </summary>
    private static BilanTable ImporteTable(FbConnection cnx, string table, string fichier,
        List<Colonne> colonnesTable, List<Lien> liens,
        Dictionary<string, HashSet<string>> cles, Dictionary<string, Dictionary<string, string>> clesMaj,
        HashSet<string> importees, Resultat res, Action<string>? etat)
    {
        var bilan = new BilanTable { Table = table };
        using var lecteur = new LecteurCsv(fichier);
        // The first record is the header; an empty file gives an empty bilan and no inserts.
        var entete = lecteur.LigneSuivante();
        if (entete == null)
        {
            return bilan;
        }
        var parNom = colonnesTable.ToDictionary(c => c.Nom, StringComparer.OrdinalIgnoreCase);
        // One slot per header field: the column it feeds, or null when the field is ignored.
        var utiles = new Colonne?[entete.Count];
        for (var i = 0; i < entete.Count; i++)
        {
            // Header names are matched without accents, spaces or case; for example "Référence "
            // becomes "REFERENCE".
            var rubrique = SansAccents(entete[i]).Trim().ToUpperInvariant();
            // PRODUIT.COMMENTAIRE devient COMMENTAIRECAVISTE quand le fichier n'a pas cette rubrique.
            if (rubrique == "COMMENTAIRE" && table.Equals("PRODUIT", StringComparison.OrdinalIgnoreCase)
                && !entete.Any(e => SansAccents(e).Trim().Equals("COMMENTAIRECAVISTE", StringComparison.OrdinalIgnoreCase)))
            {
                rubrique = "COMMENTAIRECAVISTE";
            }
            // Renommages keys use upper-case table names, hence the conversion.
            if (Renommages.TryGetValue((table.ToUpperInvariant(), rubrique), out var renomme))
            {
                rubrique = renomme;
            }
            // A field also matches a column named with a trailing underscore, so a header "DATE"
            // feeds column "DATE_".
            if (parNom.TryGetValue(rubrique, out var col) || parNom.TryGetValue(rubrique + "_", out col))
            {
                utiles[i] = col;
            }
            else
            {
                // Unmatched fields only produce a remark; their values are skipped on every line.
                res.Remarques.Add(table + " : rubrique « " + entete[i] + " » sans colonne correspondante, ignorée.");
            }
        }
        // Distinct keeps one INSERT column when two header fields map to the same column; the
        // later field's value then overwrites the earlier one in valeurs.
        var colonnesUtiles = utiles.Where(c => c != null).Distinct().ToList()!;
        // With no usable field nothing is inserted and the lines are not even counted.
        if (colonnesUtiles.Count == 0)
        {
            return bilan;
        }
        // Liens vers les tables déjà importées : une valeur absente de la table liée est vidée plutôt que la ligne rejetée.
        var liensUtiles = liens.Where(l => importees.Contains(l.TableLiee)
            && colonnesUtiles.Any(c => c.Nom.Equals(l.Colonne, StringComparison.OrdinalIgnoreCase)))
            .ToDictionary(l => l.Colonne, StringComparer.OrdinalIgnoreCase);
        // Columns of this table that some foreign key points to; their inserted values feed cles
        // and clesMaj.
        var colonnesIdentifiantes = colonnesUtiles.Where(c => cles.ContainsKey(table + "." + c.Nom)).ToList();
        using var t = cnx.BeginTransaction();
        // Column names are joined in the same order as the @P0..@Pn placeholders, so parameter i
        // matches colonnesUtiles[i].
        using var ecrit = new FbCommand($"INSERT INTO {table} ({string.Join(", ", colonnesUtiles.Select(c => c.Nom))}) "
            + $"VALUES ({string.Join(", ", colonnesUtiles.Select((c, i) => "@P" + i))})", cnx, t);
        var parametres = new Dictionary<string, FbParameter>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < colonnesUtiles.Count; i++)
        {
            // Parameters are indexed by column name so each value in valeurs can find its
            // parameter.
            parametres[colonnesUtiles[i].Nom] = ecrit.Parameters.Add("@P" + i, TypeParametre(colonnesUtiles[i]));
        }
        // Prepared once and reused for every line, only the parameter values change.
        ecrit.Prepare();
        var valeurs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        while (lecteur.LigneSuivante() is { } champs)
        {
            // A blank line reads as one empty field; it is skipped unless the header itself has a
            // single field, where it stands for an empty value.
            if (champs.Count == 1 && champs[0] == "" && entete.Count > 1)
            {
                continue;
            }
            bilan.Lues++;
            valeurs.Clear();
            for (var i = 0; i < utiles.Length; i++)
            {
                var c = utiles[i];
                if (c == null)
                {
                    continue;
                }
                // Lines with fewer fields than the header give "" for the missing ones, which
                // Convertit treats like an empty field.
                var brut = i < champs.Count ? champs[i] : "";
                valeurs[c.Nom] = Convertit(c, brut, table, bilan, lecteur.NumeroLigne);
            }
            // Le LOGIN des personnes n'est pas repris.
            if (table.Equals("PERSONNE", StringComparison.OrdinalIgnoreCase) && valeurs.ContainsKey("LOGIN"))
            {
                valeurs["LOGIN"] = "";
            }
            // Null values are left alone; only values that Cle does not find exactly in the target
            // set are rewritten or emptied.
            foreach (var lien in liensUtiles.Values)
            {
                var v = valeurs[lien.Colonne];
                if (v == null)
                {
                    continue;
                }
                var cible = lien.TableLiee + "." + lien.ColonneLiee;
                // Cle normalises the value as it was normalised when the target keys were
                // recorded, for example trailing spaces dropped and decimals without trailing
                // zeros.
                var cle = Cle(v);
                if (!cles[cible].Contains(cle))
                {
                    // Only text keys can be re-cased; for example "abc" with a stored key "ABC" is
                    // replaced by "ABC" and counted in Casse rather than emptied.
                    if (v is string && clesMaj[cible].TryGetValue(cle, out var exact))
                    {
                        valeurs[lien.Colonne] = exact;
                        bilan.Casse++;
                        continue;
                    }
                    // The line is still inserted with the link column null; only meaningful keys
                    // are reported.
                    valeurs[lien.Colonne] = null;
                    // Une valeur sans sens ou vide n'est pas un lien cassé.
                    if (cle != "" && cle != "0" && !cle.StartsWith('-'))
                    {
                        bilan.LiensVides++;
                        bilan.Note($"ligne {lecteur.NumeroLigne} : {lien.Colonne} = « {cle} » absent de {lien.TableLiee}, lien vidé");
                    }
                }
            }
            foreach (var (nom, valeur) in valeurs)
            {
                // Every parameter is set on each line because every useful column has an entry in
                // valeurs; null becomes DBNull.
                parametres[nom].Value = valeur ?? DBNull.Value;
            }
            try
            {
                ecrit.ExecuteNonQuery();
                bilan.Importees++;
                // Keys are recorded only after a successful insert, so rows refused by the
                // database never satisfy a later link.
                foreach (var col in colonnesIdentifiantes)
                {
                    var v = valeurs[col.Nom];
                    if (v == null)
                    {
                        continue;
                    }
                    var cible = table + "." + col.Nom;
                    var cle = Cle(v);
                    cles[cible].Add(cle);
                    if (v is string)
                    {
                        // TryAdd keeps the first spelling seen for a key that differs only by
                        // case.
                        clesMaj[cible].TryAdd(cle, cle);
                    }
                }
            }
            catch (FbException ex)
            {
                // A refused row is counted and noted with the value of its first column to help
                // find it, and the loop goes on with the next line.
                bilan.Rejetees++;
                bilan.Note($"ligne {lecteur.NumeroLigne} ({colonnesUtiles[0].Nom} = « {Cle(valeurs[colonnesUtiles[0].Nom])} ») refusée : {RaisonRefus(ex)}");
            }
            if (bilan.Lues % 2000 == 0)
            {
                etat?.Invoke($"{table} : {bilan.Lues} lignes");
            }
        }
        // Committed once for the whole table, after the last line.
        t.Commit();
        return bilan;
    }

    /// <summary>
    /// Maps system-table type codes to parameter types; integer-family codes with a nonzero scale
    /// become Decimal, and code 261 is Text for subtype 1 and Binary otherwise.
    /// </summary>
    private static FbDbType TypeParametre(Colonne c) => c.Type switch
    {
        7 when c.Echelle == 0 => FbDbType.SmallInt,
        8 when c.Echelle == 0 => FbDbType.Integer,
        16 when c.Echelle == 0 => FbDbType.BigInt,
        7 or 8 or 16 => FbDbType.Decimal,
        10 => FbDbType.Float,
        27 => FbDbType.Double,
        12 => FbDbType.Date,
        13 => FbDbType.Time,
        35 => FbDbType.TimeStamp,
        261 when c.SousType == 1 => FbDbType.Text,
        261 => FbDbType.Binary,
        14 => FbDbType.Char,
        _ => FbDbType.VarChar,
    };

    /// <summary>
    /// Turns one raw CSV field into the value for column c, or null when the field is empty or
    /// cannot be read; unreadable values are counted and noted through Invalide but never reject
    /// the line.
    /// </summary>
    private static object? Convertit(Colonne c, string brut, string table, BilanTable bilan, int numLigne)
    {
        var provider = CultureInfo.InvariantCulture;
        var t = brut ?? "";
        // Numbers, dates and times are parsed trimmed, while text keeps its spaces.
        var sansEspaces = t.Trim();
        switch (c.Type)
        {
            // Integer-family codes: "Vrai"/"True" become 1 and "Faux"/"False" become 0 before
            // parsing.
            case 7 or 8 or 16:
                if (sansEspaces == "")
                {
                    return null;
                }
                if (sansEspaces.Equals("Vrai", StringComparison.OrdinalIgnoreCase) || sansEspaces.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    sansEspaces = "1";
                }
                if (sansEspaces.Equals("Faux", StringComparison.OrdinalIgnoreCase) || sansEspaces.Equals("False", StringComparison.OrdinalIgnoreCase))
                {
                    sansEspaces = "0";
                }
                if (c.Echelle == 0)
                {
                    // Whole numbers go through Borne, which checks the range of the SmallInt and
                    // Integer codes.
                    if (long.TryParse(sansEspaces, NumberStyles.Integer, provider, out var entier))
                    {
                        return Borne(c, entier, table, bilan, numLigne, sansEspaces);
                    }
                    if (decimal.TryParse(sansEspaces, NumberStyles.Float, provider, out var reel) && Math.Truncate(reel) is >= long.MinValue and <= long.MaxValue)
                    {
                        // Integer columns accept a decimal and truncate toward zero: "12.7" gives
                        // 12 and "-3.9" gives -3. The invariant culture needs a dot, so "12,5" is
                        // illegible, as is a number beyond the 64-bit range.
                        return Borne(c, (long)Math.Truncate(reel), table, bilan, numLigne, sansEspaces);
                    }
                    return Invalide(c, sansEspaces, bilan, numLigne);
                }
                // Scaled columns parse with the invariant culture, so "12.50" gives 12.50 and
                // "12,50" is unreadable.
                if (decimal.TryParse(sansEspaces, NumberStyles.Float, provider, out var nombreDecimal))
                {
                    return nombreDecimal;
                }
                return Invalide(c, sansEspaces, bilan, numLigne);
            case 10 or 27:
                if (sansEspaces == "")
                {
                    return null;
                }
                if (double.TryParse(sansEspaces, NumberStyles.Float, provider, out var flottant))
                {
                    // Code 10 returns a float and code 27 a double, as TypeParametre maps them.
                    return c.Type == 10 ? (float)flottant : flottant;
                }
                return Invalide(c, sansEspaces, bilan, numLigne);
            case 12:
                // A date made only of zeros and spaces, such as "00000000", is stored as null
                // without being reported.
                if (SansChiffre(sansEspaces))
                {
                    return null;
                }
                // Only the first eight characters are read as yyyyMMdd; any further characters are
                // ignored for a date column.
                if (sansEspaces.Length >= 8 && DateTime.TryParseExact(sansEspaces[..8], "yyyyMMdd", provider, DateTimeStyles.None, out var date))
                {
                    return date;
                }
                return Invalide(c, sansEspaces, bilan, numLigne);
            case 13:
                if (sansEspaces == "")
                {
                    return null;
                }
                if (Heure(sansEspaces, out var heure))
                {
                    return heure;
                }
                return Invalide(c, sansEspaces, bilan, numLigne);
            case 35:
                if (SansChiffre(sansEspaces))
                {
                    return null;
                }
                // Timestamps are eight date digits optionally followed by a time read by Heure;
                // for example a date followed by "143005" gives that day at 14:30:05.
                if (sansEspaces.Length >= 8 && DateTime.TryParseExact(sansEspaces[..8], "yyyyMMdd", provider, DateTimeStyles.None, out var jour))
                {
                    if (sansEspaces.Length == 8)
                    {
                        return jour;
                    }
                    // The time part must itself pass Heure, so a date followed by non-digits or an
                    // hour above 23 makes the whole value unreadable.
                    if (Heure(sansEspaces[8..], out var h) && h < TimeSpan.FromDays(1))
                    {
                        return jour + h;
                    }
                }
                return Invalide(c, sansEspaces, bilan, numLigne);
            case 261:
                // Binary content is never imported and non-text blob columns are stored as null.
                if (c.SousType != 1)
                {
                    return null;
                }
                return t;
            default:
                // Text longer than the declared length is cut, counted and noted; for a length of
                // 10 a 14-character value keeps its first 10 characters.
                if (c.Longueur > 0 && t.Length > c.Longueur)
                {
                    bilan.Coupees++;
                    bilan.Note($"ligne {numLigne} : {c.Nom} coupé à {c.Longueur} caractères");
                    return t[..c.Longueur];
                }
                return t;
        }
    }

    /// <summary>Un entier hors des bornes de sa colonne est illisible.</summary>
    private static object? Borne(Colonne c, long n, string table, BilanTable bilan, int numLigne, string t) => c.Type switch
    {
        7 when n is < short.MinValue or > short.MaxValue => Invalide(c, t, bilan, numLigne),
        8 when n is < int.MinValue or > int.MaxValue => Invalide(c, t, bilan, numLigne),
        _ => n,
    };

    /// <summary>
    /// Returns null so that the line is still inserted with this column empty.
    /// </summary>
    private static object? Invalide(Colonne c, string t, BilanTable bilan, int numLigne)
    {
        bilan.ValeursInvalides++;
        bilan.Note($"ligne {numLigne} : {c.Nom} = « {t} » illisible, enregistré vide");
        return null;
    }

    /// <summary>Date vide ou faite seulement de zéros et d'espaces.</summary>
    private static bool SansChiffre(string t) => t == "" || t.All(ch => ch == '0' || ch == ' ');

    /// <summary>
    /// Reads HHmm, optionally followed by ss and then either two hundredths digits or three
    /// millisecond digits; fewer than four characters or any non-digit fails.
    /// </summary>
    private static bool Heure(string t, out TimeSpan h)
    {
        h = TimeSpan.Zero;
        if (t.Length < 4 || !t.All(char.IsDigit))
        {
            return false;
        }
        // The earlier check guarantees digits, so these parses cannot fail.
        var heures = int.Parse(t[..2]);
        var minutes = int.Parse(t[2..4]);
        var secondes = t.Length >= 6 ? int.Parse(t[4..6]) : 0;
        // Eight characters read the last two as hundredths: "14300512" gives 120 ms; nine or more
        // read three digits as milliseconds.
        var millisecondes = t.Length switch { 8 => int.Parse(t[6..8]) * 10, >= 9 => int.Parse(t[6..9]), _ => 0 };
        // Milliseconds are not range-checked since they are at most three digits.
        if (heures > 23 || minutes > 59 || secondes > 59)
        {
            return false;
        }
        h = new TimeSpan(0, heures, minutes, secondes, millisecondes);
        return true;
    }

    /// <summary>
    /// Builds the comparison form of a value for the key sets: text without trailing spaces,
    /// decimals without trailing zeros ("12.50" gives "12.5"), other formattable values in
    /// invariant culture, and null as "".
    /// </summary>
    private static string Cle(object? v) => v switch
    {
        null => "",
        string s => s.TrimEnd(),
        decimal d => d.ToString("0.##########", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// Puts the Firebird message on one line and prefixes it when it reports a duplicate primary or
    /// unique key.
    /// </summary>
    private static string RaisonRefus(FbException ex)
    {
        var brut = ex.Message.Replace("\r", " ").Replace("\n", " ");
        return brut.Contains("PRIMARY or UNIQUE KEY", StringComparison.OrdinalIgnoreCase)
            || brut.Contains("duplicate value", StringComparison.OrdinalIgnoreCase)
            ? "doublon d'une clé unique (" + brut + ")"
            : brut;
    }

    /// <summary>
    /// Compléments des fichiers PlanningTeam Pro : date de la tâche donnée aux comptes rendus repris de RAPPORT,
    /// affaire ajoutée au descriptif des tâches, contacts ajoutés aux observations des clients.
    /// </summary>
    private static void ComplementsPlanningTeam(FbConnection cnx, Dictionary<string, string> fichiers, Resultat res, Action<string>? etat)
    {
        // Separator used to join several contacts of one client, one per line.
        var suite = Environment.NewLine;
        // The CRV step runs only when the CRV file was the RAPPORT fallback, detected from the
        // file name FichiersCsv stored.
        if (fichiers.TryGetValue("CRV", out var fCrv) && Path.GetFileNameWithoutExtension(fCrv).Equals("RAPPORT", StringComparison.OrdinalIgnoreCase))
        {
            // Gives each CRV row without a date the date part of its task's DATEDEBUT; rows whose
            // task is missing get null again.
            using var cmd = new FbCommand("""
                UPDATE CRV C SET DATE_ = (SELECT CAST(T.DATEDEBUT AS DATE) FROM TACHE T WHERE T.IDTACHE = C.IDTACHE)
                WHERE C.DATE_ IS NULL AND C.IDTACHE IS NOT NULL
                """, cnx);
            var n = cmd.ExecuteNonQuery();
            if (n > 0)
            {
                res.Remarques.Add($"CRV : repris de RAPPORT (PlanningTeam Pro), date de la tâche donnée à {n} compte(s) rendu(s) sans date.");
            }
        }
        if (fichiers.TryGetValue("AFFAIRE", out var fAffaire) && fichiers.TryGetValue("TACHE", out var fTache))
        {
            etat?.Invoke("Affaires des tâches...");
            // Maps IDAFFAIRE to "Affaire : REFAFFAIRE, DESCRIPTIF", leaving out empty parts; a
            // repeated identifier keeps its last line, and matching is exact including case.
            var affaires = new Dictionary<string, string>();
            foreach (var ligne in LitLignes(fAffaire))
            {
                var libelle = string.Join(", ", new[] { Champ(ligne, "REFAFFAIRE"), Champ(ligne, "DESCRIPTIF") }.Where(x => x != ""));
                if (Champ(ligne, "IDAFFAIRE") != "" && libelle != "")
                {
                    affaires[Champ(ligne, "IDAFFAIRE")] = "Affaire : " + libelle;
                }
            }
            var modifiees = 0;
            var coupees = 0;
            // A row counts as modified only when a task with that identifier exists in the
            // database.
            foreach (var ligne in LitLignes(fTache))
            {
                // Task lines whose IDAFFAIRE is unknown or whose IDTACHE is not a number are
                // skipped.
                if (affaires.TryGetValue(Champ(ligne, "IDAFFAIRE"), out var texte) && long.TryParse(Champ(ligne, "IDTACHE"), out var id))
                {
                    // The affaire text goes before the existing description, so a cut removes the
                    // end of the old text.
                    var coupe = AjouteTexte(cnx, "TACHE", "DESCRIPTIF", "IDTACHE", id, texte, debut: true);
                    if (coupe == null)
                    {
                        continue;
                    }
                    if (coupe == true)
                    {
                        coupees++;
                    }
                    modifiees++;
                }
            }
            if (modifiees > 0)
            {
                res.Remarques.Add($"TACHE : affaire (PlanningTeam Pro) ajoutée au descriptif de {modifiees} tâche(s)"
                    + (coupees > 0 ? $", {coupees} descriptif(s) coupé(s) à la taille maximale." : "."));
            }
        }
        if (fichiers.TryGetValue("CONTACT", out var fContact))
        {
            etat?.Invoke("Contacts des clients...");
            // Contacts are grouped by client number so each client is updated once.
            var contacts = new Dictionary<long, List<string>>();
            foreach (var ligne in LitLignes(fContact))
            {
                // Lines whose client number is missing, not a number, zero or negative are
                // skipped.
                if (!long.TryParse(Champ(ligne, "NUMCLIENT"), out var idClient) || idClient <= 0)
                {
                    continue;
                }
                var morceaux = new List<string>();
                // Name and first name are joined with a space; when both are empty no name is
                // added.
                var nom = (Champ(ligne, "NOM") + " " + Champ(ligne, "PRENOM")).Trim();
                if (nom != "")
                {
                    morceaux.Add(nom);
                }
                if (Champ(ligne, "TELEPHONE") != "")
                {
                    morceaux.Add("tél. " + Champ(ligne, "TELEPHONE"));
                }
                if (Champ(ligne, "MOBILE") != "")
                {
                    morceaux.Add("mobile " + Champ(ligne, "MOBILE"));
                }
                if (Champ(ligne, "FAX") != "")
                {
                    morceaux.Add("fax " + Champ(ligne, "FAX"));
                }
                if (Champ(ligne, "MAIL") != "")
                {
                    morceaux.Add(Champ(ligne, "MAIL"));
                }
                if (Champ(ligne, "OBSERVATIONS") != "")
                {
                    morceaux.Add(Champ(ligne, "OBSERVATIONS").Replace("\r", " ").Replace("\n", " "));
                }
                if (morceaux.Count == 0)
                {
                    continue;
                }
                if (!contacts.TryGetValue(idClient, out var liste))
                {
                    contacts[idClient] = liste = [];
                }
                // For example a contact with name "Dupond" and a phone gives "Contact : Dupond,
                // tél. 0102".
                liste.Add("Contact : " + string.Join(", ", morceaux));
            }
            var fiches = 0;
            var coupees = 0;
            foreach (var (idClient, contact) in contacts)
            {
                // All contacts of a client go in one update, one per line, after the existing
                // text. A client missing from the database is not counted.
                var coupe = AjouteTexte(cnx, "CLIENT", "OBSERVATIONS", "NUMCLIENT", idClient, string.Join(suite, contact), debut: false);
                if (coupe == null)
                {
                    continue;
                }
                if (coupe == true)
                {
                    coupees++;
                }
                fiches++;
            }
            if (fiches > 0)
            {
                res.Remarques.Add($"CLIENT : contacts (PlanningTeam Pro) ajoutés aux observations de {fiches} client(s)"
                    + (coupees > 0 ? $", {coupees} observation(s) coupée(s) à la taille maximale." : "."));
            }
        }
    }

    /// <summary>Ajoute un texte au début ou à la fin d'une colonne texte, coupé à sa taille ; vrai si le texte a été coupé, null sans ligne.</summary>
    private static bool? AjouteTexte(FbConnection cnx, string table, string colonne, string cle, long id, string texte, bool debut)
    {
        // Adds texte before or after the current value of one text column in the row whose key
        // column equals id, cutting the result to the column's declared length.
        int longueur;
        using (var cmd = new FbCommand("""
            SELECT COALESCE(F.RDB$CHARACTER_LENGTH, 0) FROM RDB$RELATION_FIELDS RF
            JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = RF.RDB$FIELD_SOURCE
            WHERE RF.RDB$RELATION_NAME = @T AND RF.RDB$FIELD_NAME = @C
            """, cnx))
        {
            cmd.Parameters.AddWithValue("@T", table);
            cmd.Parameters.AddWithValue("@C", colonne);
            // Reads the declared length; if the column is not found the length is 0 and no cut is
            // made.
            longueur = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        string existant;
        using (var cmd = new FbCommand($"SELECT {colonne} FROM {table} WHERE {cle} = @I", cnx))
        {
            cmd.Parameters.AddWithValue("@I", id);
            var v = cmd.ExecuteScalar();
            // No row for that identifier: nothing is changed and null is returned.
            if (v == null)
            {
                return null;
            }
            existant = v is DBNull ? "" : Convert.ToString(v)!.Trim();
        }
        var suite = Environment.NewLine;
        // The separator is added only when there is existing text; for example existing "abc" with
        // debut false becomes "abc", a new line, then texte.
        var nouveau = existant == "" ? texte : debut ? texte + suite + existant : existant + suite + texte;
        // For example with a length of 20 and a combined text of 25 characters only the first 20
        // are kept and true is returned.
        var coupe = longueur > 0 && nouveau.Length > longueur;
        if (coupe)
        {
            nouveau = nouveau[..longueur];
        }
        using (var cmd = new FbCommand($"UPDATE {table} SET {colonne} = @V WHERE {cle} = @I", cnx))
        {
            cmd.Parameters.AddWithValue("@V", nouveau);
            cmd.Parameters.AddWithValue("@I", id);
            cmd.ExecuteNonQuery();
        }
        return coupe;
    }

    /// <summary>
    /// Reads a whole CSV file into one dictionary per line, keyed by header names normalised as in
    /// ImporteTable, with trimmed values; used by ComplementsPlanningTeam.
    /// </summary>
    private static List<Dictionary<string, string>> LitLignes(string fichier)
    {
        var lignes = new List<Dictionary<string, string>>();
        using var lecteur = new LecteurCsv(fichier);
        if (lecteur.LigneSuivante() is not { } entete)
        {
            return lignes;
        }
        // When two header names normalise alike, the later field overwrites the earlier one in
        // each line.
        var noms = entete.Select(e => SansAccents(e).Trim().ToUpperInvariant()).ToList();
        while (lecteur.LigneSuivante() is { } champs)
        {
            // Same blank-line rule as ImporteTable.
            if (champs.Count == 1 && champs[0] == "" && noms.Count > 1)
            {
                continue;
            }
            var ligne = new Dictionary<string, string>();
            for (var i = 0; i < noms.Count; i++)
            {
                // Missing trailing fields become "", which Champ also returns for a missing name.
                ligne[noms[i]] = i < champs.Count ? champs[i].Trim() : "";
            }
            lignes.Add(ligne);
        }
        return lignes;
    }

    private static string Champ(Dictionary<string, string> ligne, string nom) => ligne.TryGetValue(nom, out var v) ? v : "";

    /// <summary>
    /// Decomposes the text, drops the combining marks and recomposes it, so "Éé" becomes "Ee";
    /// other characters are kept.
    /// </summary>
    private static string SansAccents(string s)
    {
        var sb = new StringBuilder(s.Length);
        var brut = s.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < brut.Length; i++)
        {
            var ch = brut[i];
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Redémarre chaque colonne identité après le plus grand identifiant repris.</summary>
    private static void RecaleCompteurs(FbConnection cnx, Dictionary<string, List<Colonne>> colonnes)
    {
        // Goes over every user table read by LitColonnes, not only the imported ones.
        foreach (var (table, liste) in colonnes)
        {
            foreach (var c in liste.Where(x => x.Identite))
            {
                using var maxCmd = new FbCommand($"SELECT MAX({c.Nom}) FROM {table}", cnx);
                var v = maxCmd.ExecuteScalar();
                // An empty table has no maximum and its counter is left unchanged.
                if (v == null || v is DBNull)
                {
                    continue;
                }
                // For example a largest identifier of 57 gives RESTART WITH 58.
                using var cmd = new FbCommand($"ALTER TABLE {table} ALTER COLUMN {c.Nom} RESTART WITH {Convert.ToInt64(v) + 1}", cnx);
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Recalcule les statistiques de tous les index après l'import.</summary>
    private static void RecalculeStatistiques(FbConnection cnx)
    {
        // Index names are collected first so the reader is closed before the statements run on the
        // same connection.
        var index = new List<string>();
        using (var cmd = new FbCommand("SELECT TRIM(RDB$INDEX_NAME) FROM RDB$INDICES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0", cnx))
        using (var lecteur = cmd.ExecuteReader())
        {
            while (lecteur.Read())
            {
                index.Add(lecteur.GetString(0));
            }
        }
        // Each SET STATISTICS runs as its own statement; a failure raises and stops the remaining
        // ones.
        foreach (var i in index)
        {
            using var cmd = new FbCommand("SET STATISTICS INDEX " + i, cnx);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Builds the text report, with the header, totals, a fixed-width table of counts, then
    /// per-table details and remarks, and returns the path it was written to.
    /// </summary>
    private static string EcritCompteRendu(string dossier, Resultat res, DateTime debut)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Import des données de SelviVia Planning WinDev");
        sb.AppendLine($"Dossier : {dossier}");
        sb.AppendLine($"Début : {debut:dd/MM/yyyy HH:mm:ss}   Fin : {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine(res.Reussi ? "Résultat : import terminé." : "Résultat : IMPORT INTERROMPU : " + res.Erreur);
        sb.AppendLine($"Lignes importées : {res.TotalImportees}   Lignes refusées : {res.TotalRejetees}");
        sb.AppendLine();
        // Table name left-aligned on 24 characters, counts right-aligned on 10 or 12, so the
        // columns line up in a fixed-width font.
        sb.AppendLine(string.Format("{0,-24}{1,10}{2,10}{3,10}{4,12}", "Table", "Lues", "Importées", "Refusées", "Liens vidés"));
        foreach (var t in res.Tables)
        {
            sb.AppendLine(string.Format("{0,-24}{1,10}{2,10}{3,10}{4,12}", t.Table, t.Lues, t.Importees, t.Rejetees, t.LiensVides));
        }
        // Only tables with notes or re-cased links get a detail section.
        foreach (var t in res.Tables.Where(x => x.Details.Count > 0 || x.Casse > 0))
        {
            sb.AppendLine();
            sb.AppendLine($"--- {t.Table}");
            if (t.Casse > 0)
            {
                sb.AppendLine($"{t.Casse} lien(s) écrit(s) avec d'autres majuscules que la fiche liée : écriture de la fiche liée reprise.");
            }
            foreach (var d in t.Details)
            {
                sb.AppendLine(d);
            }
            if (t.DetailsNonNotes > 0)
            {
                sb.AppendLine($"... et {t.DetailsNonNotes} autre(s).");
            }
        }
        if (res.Remarques.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("--- Remarques");
            foreach (var r in res.Remarques)
            {
                sb.AppendLine(r);
            }
        }
        var chemin = Path.Combine(dossier, NomCompteRendu);
        try
        {
            // Written as UTF-8 with a byte order mark, replacing any earlier report of the same
            // name.
            File.WriteAllText(chemin, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception)
        {
            // If the imported folder cannot be written, the report goes to the temp folder; a
            // failure there is not caught.
            chemin = Path.Combine(Path.GetTempPath(), NomCompteRendu);
            File.WriteAllText(chemin, sb.ToString(), new UTF8Encoding(true));
        }
        return chemin;
    }

    /// <summary>
    /// Lecteur CSV : champs balisés par des guillemets, guillemet doublé dans un champ balisé,
    /// retours à la ligne possibles dans un texte balisé, séparateur « ; ».
    /// </summary>
    private sealed class LecteurCsv : IDisposable
    {
        /// <summary>
        /// Opened with a fixed encoding chosen by Encodage, not by the reader's own detection.
        /// </summary>
        private readonly StreamReader _lecteur;
        /// <summary>
        /// Physical line number, counting line breaks inside quoted fields too, so NumeroLigne
        /// points at the line where a record starts.
        /// </summary>
        private int _ligneCourante = 1;
        public int NumeroLigne { get; private set; }

        public LecteurCsv(string fichier) => _lecteur = new StreamReader(fichier, Encodage(fichier), false, 65536);

        /// <summary>
        /// Looks at the first four bytes: the UTF-16 and UTF-8 byte order marks select those
        /// encodings, a zero second byte is taken as UTF-16 little-endian without a mark, and
        /// anything else is read as code page 1252.
        /// </summary>
        private static Encoding Encodage(string fichier)
        {
            var entete = new byte[4];
            int lus;
            using (var f = File.OpenRead(fichier))
            {
                lus = f.Read(entete, 0, 4);
            }
            if (lus >= 2 && entete[0] == 0xFF && entete[1] == 0xFE)
            {
                return Encoding.Unicode;
            }
            if (lus >= 2 && entete[0] == 0xFE && entete[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode;
            }
            if (lus >= 3 && entete[0] == 0xEF && entete[1] == 0xBB && entete[2] == 0xBF)
            {
                return Encoding.UTF8;
            }
            if (lus >= 2 && entete[1] == 0)
            {
                return Encoding.Unicode;
            }
            // Registering the code pages provider makes code page 1252 available to GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }

        /// <summary>
        /// Returns the fields of the next record, or null at end of file; a record can span several
        /// physical lines when a quoted field holds line breaks.
        /// </summary>
        public List<string>? LigneSuivante()
        {
            var lu = _lecteur.Read();
            if (lu == -1)
            {
                return null;
            }
            // Set before reading, so it names the first physical line of the record.
            NumeroLigne = _ligneCourante;
            var champs = new List<string>();
            var sb = new StringBuilder();
            var dansGuillemets = false;
            // A quote opens a quoted field only as the first character of a field; elsewhere it is
            // kept as a plain character.
            var debut = true;
            while (true)
            {
                if (lu == -1)
                {
                    champs.Add(sb.ToString());
                    return champs;
                }
                var ch = (char)lu;
                if (dansGuillemets)
                {
                    if (ch == '"')
                    {
                        // Inside a quoted field a doubled quote gives one quote; for example "say
                        // ""hi""" reads as say "hi".
                        if (_lecteur.Peek() == '"')
                        {
                            _lecteur.Read();
                            sb.Append('"');
                        }
                        else
                        {
                            dansGuillemets = false;
                        }
                    }
                    else
                    {
                        // Line breaks inside quotes are kept in the value but still counted in
                        // _ligneCourante.
                        if (ch == '\n')
                        {
                            _ligneCourante++;
                        }
                        sb.Append(ch);
                    }
                }
                else if (ch == '"' && debut)
                {
                    // The opening quote itself is not stored; text after the closing quote is
                    // appended to the same field.
                    dansGuillemets = true;
                    debut = false;
                }
                else if (ch == ';')
                {
                    // A separator ends the field and allows the next one to start quoted.
                    champs.Add(sb.ToString());
                    sb.Clear();
                    debut = true;
                }
                else if (ch == '\r' || ch == '\n')
                {
                    // CR LF counts as one line end, and a lone CR or LF also ends the record; an
                    // empty line yields a single empty field.
                    if (ch == '\r' && _lecteur.Peek() == '\n')
                    {
                        _lecteur.Read();
                    }
                    _ligneCourante++;
                    champs.Add(sb.ToString());
                    return champs;
                }
                else
                {
                    // Any other character ends the possibility of opening a quoted field for this
                    // field.
                    sb.Append(ch);
                    debut = false;
                }
                lu = _lecteur.Read();
            }
        }

        /// <summary>
        /// Closes the underlying file.
        /// </summary>
        public void Dispose() => _lecteur.Dispose();
    }
}
