namespace ZalriTix.Commun
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Net.NetworkInformation;

    /// <summary>
    /// LA règle métier des tâches.
    /// Calcul de la BULLE, duplications et suppressions de tâches dupliquées,
    /// gestion des répétitions.
    /// </summary>
    public static class TachesSP
    {
        // Retour à la ligne Windows, écrit tel quel dans la bulle.
        private const string RC = "\r\n";

        private static string Txt(DataRow r, string c)
        {
            // A null row, a missing column or DBNull all give "". This lets rows from partial
            // SELECTs be passed in.
            if (r == null || !r.Table.Columns.Contains(c) || r[c] is DBNull) return "";
            return Convert.ToString(r[c]) ?? "";
        }

        private static long Lng(DataRow r, string c)
        {
            if (r == null || !r.Table.Columns.Contains(c) || r[c] is DBNull) return 0;
            return Convert.ToInt64(r[c]);
        }

        /// <summary>
        /// The date is day-first with a 24-hour time, for example "dd/MM/yyyy à HH:mm".
        /// </summary>
        private static string JourHeure(DateTime d) => d.ToString("dd/MM/yyyy") + " " + LIA + " " + d.ToString("HH:mm");

        private const string LIA = "à";

        /// <summary>Texte « NOM - CP VILLE » d'un client (ou "").</summary>
        public static string TexteClient(long numClient)
        {
            // 0 means no client, so no lookup is made.
            if (numClient == 0) return "";
            var r = Bdd.LitRecherchePremier("CLIENT", "NUMCLIENT", numClient);
            return r == null ? "" : Txt(r, "NOM").Trim() + " - " + Txt(r, "CODEPOSTAL").Trim() + " " + Txt(r, "VILLE").Trim();
        }

        /// <summary>Libellé d'un type de tâche (ou "").</summary>
        public static string LibelleType(long idType)
        {
            // An unknown type gives null, which becomes "".
            return Convert.ToString(Bdd.Valeur("SELECT LIBTACHE FROM TYPETACHE WHERE IDTYPETACHE = @T", ("@T", idType)) ?? "")!.Trim();
        }

        /// <summary>
        /// Reconstruit la « bulle » d'une tâche : récap du RDV
        /// (TACHES_SP.CalculBulle). Les valeurs passées remplacent celles de la
        /// ligne DataTable (cas d'une modification qui recalcule la bulle).
        /// </summary>
        public static string Bulle(DateTime debut, DateTime fin, string auteur, string libelle, string typeTache, string descriptif, long numClient)
        {
            string b = "Tâche du " + JourHeure(debut) + " au " + JourHeure(fin) + RC
                + "Créée par : " + auteur + RC
                + "Libellé Tâche : " + libelle + RC
                + "Type de tâche : " + typeTache + RC
                + "Descriptif : " + descriptif + RC;
            if (numClient != 0)
            {
                string client = TexteClient(numClient);
                // The client line is added only when the client row exists.
                if (client != "") b += TermeAffaire.Nom + " : " + client + RC;
            }
            return b;
        }

        /// <summary>Bulle d'une ligne de TACHE, avec valeurs éventuelles en attente.</summary>
        public static string Bulle(DataRow t, IDictionary<string, object>? modif = null)
        {
            object? Valeur(string c)
            {
                // A pending value wins even when it is null, which is then read as 0, "" or
                // DateTime.MinValue.
                if (modif != null && modif.TryGetValue(c, out var v)) return v;
                return t.Table.Columns.Contains(c) ? t[c] : null;
            }
            // A value that is not a DateTime gives DateTime.MinValue, shown as 01/01/0001 à 00:00.
            DateTime DateDe(string c) => Valeur(c) is DateTime d ? d : DateTime.MinValue;
            long Entier(string c) => Valeur(c) is null or DBNull ? 0 : Convert.ToInt64(Valeur(c));
            string Texte(string c) => Valeur(c) is null or DBNull ? "" : (Convert.ToString(Valeur(c)) ?? "");

            return Bulle(DateDe("DATEDEBUT"), DateDe("DATEFIN"), Texte("AUTEUR"), Texte("LIBTACHE"),
                LibelleType(Entier("IDTYPETACHE")), Texte("DESCRIPTIF"), Entier("NUMCLIENT"));
        }

        /// <summary>
        /// Modification d'une tâche avec recalcul de la BULLE à partir des
        /// valeurs modifiées.
        /// </summary>
        public static void Modifie(long idTache, Dictionary<string, object?> rubriques, bool refaitBulle = true)
        {
            var t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", idTache);
            if (t == null) return;
            // The case-insensitive copy lets lowercase keys from callers override the row in
            // Bulle, and it leaves the caller's dictionary untouched.
            var r = new Dictionary<string, object?>(rubriques, StringComparer.OrdinalIgnoreCase);
            // Seule une MODIFICATION de rendez-vous recalcule la bulle ;
            // dupliquer ou déplacer une tâche garde sa bulle d'origine.
            if (refaitBulle) r["BULLE"] = Bulle(t, r);
            // DATEMODIF is stamped even when the bubble is kept.
            r["DATEMODIF"] = DateTime.Now;
            Bdd.Modifie("TACHE", r, "IDTACHE", idTache);
        }

        // --- Version demo -------------------------------

        /// <summary>Nombre de lignes de TACHE.</summary>
        public static long NbTaches() => Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM TACHE"));

        /// <summary>
        /// Version demo : refuse la création au-dessus de 49 tâches
        /// (VERIF_NB_TACHES). true = opération refusée (une info a été affichée).
        /// </summary>
        public static bool DemoAtteinte()
        {
            // The activated version is never limited. With 49 rows creation is allowed, and from
            // 50 rows it is refused.
            if (Globales.gbActivé || NbTaches() <= 49) return false;
            Outils.Info("En version DEMO, vous ne pouvez pas créer plus de 50 tâches.");
            return true;
        }

        // --- Propagations sur les tâches dupliquées -------------

        /// <summary>Recopie l'objet, le descriptif, le type et la taille de police.</summary>
        public static void ModificationdesTachesDupliquees(long idTacheDeBase, string liaison)
        {
            // An empty link means there are no duplicates, and it would otherwise match every
            // unlinked task.
            if (string.IsNullOrEmpty(liaison)) return;
            var src = Bdd.LitRecherchePremier("TACHE", "IDTACHE", idTacheDeBase);
            if (src == null) return;
            DateTime debut = Convert.ToDateTime(src["DATEDEBUT"]);
            DateTime fin = Convert.ToDateTime(src["DATEFIN"]);

            // The base task is excluded and serves as the source of the values.
            foreach (DataRow d in Bdd.Requete(
                "SELECT * FROM TACHE WHERE NUMTACHELIAISON = @L AND IDTACHE <> @I",
                ("@L", liaison), ("@I", idTacheDeBase)).Rows)
            {
                var rubriques = new Dictionary<string, object?>
                {
                    ["DATEDEBUT"] = debut, ["DATEFIN"] = fin,
                    ["LIBTACHE"] = src["LIBTACHE"], ["DESCRIPTIF"] = src["DESCRIPTIF"],
                    ["IDTYPETACHE"] = src["IDTYPETACHE"], ["IMPORTANCE"] = src["IMPORTANCE"],
                    ["IMAGES"] = src["IMAGES"], ["JE"] = src["JE"], ["NUMCLIENT"] = src["NUMCLIENT"],
                };
                // The bubble uses the duplicate's own row, overridden by the copied values. AUTEUR
                // is not copied, so each duplicate keeps its own author in its bubble.
                rubriques["BULLE"] = Bulle(d, rubriques);
                rubriques["DATEMODIF"] = DateTime.Now;
                Bdd.Modifie("TACHE", rubriques, "IDTACHE", Lng(d, "IDTACHE"));
            }
        }

        /// <summary>Importance recopiée sur les jumelles.</summary>
        public static void ModifImportanceDupliquees(string liaison, int importance)
            => Bdd.Execute("UPDATE TACHE SET IMPORTANCE = @V, DATEMODIF = @D WHERE NUMTACHELIAISON = @L",
                ("@V", importance), ("@D", DateTime.Now), ("@L", liaison));

        /// <summary>« Réalisée » recopiée sur les jumelles.</summary>
        public static void ModifRealiseDupliquees(string liaison, string images)
            => Bdd.Execute("UPDATE TACHE SET IMAGES = @V, DATEMODIF = @D WHERE NUMTACHELIAISON = @L",
                ("@V", images), ("@D", DateTime.Now), ("@L", liaison));

        /// <summary>
        /// Droit « supprimer les agendas des autres » (S_TACHEAUTRE).
        /// </summary>
        public static bool SupprimeLesAutres => Droits.VerifGroupware("S_TACHEAUTRE");

        /// <summary>
        /// Le RDV appartient à l'utilisateur (AUTEUR = personne
        /// connectée ou AUTEUR vide) ou il a le droit de supprimer celui des
        /// autres.
        /// </summary>
        public static bool SuppressionPermise(DataRow t)
        {
            string auteur = Txt(t, "AUTEUR").Trim();
            // A task with no author may be deleted by anyone.
            return auteur == "" || string.Equals(auteur, Globales.gsGPWPersonne.Trim(), StringComparison.OrdinalIgnoreCase)
                || SupprimeLesAutres;
        }

        /// <summary>Message « appartient à un autre et vous n'avez pas le droit ».</summary>
        public static string MessageAuteur(DataRow t) => "Ce rendez-vous a été créé par " + Txt(t, "AUTEUR").Trim() + " : vous ne pouvez pas le supprimer.";

        private static string FiltreAuteur => SupprimeLesAutres ? "" :
            " AND (TRIM(COALESCE(AUTEUR, '')) = '' OR UPPER(TRIM(AUTEUR)) = UPPER(@AUT))";

        /// <summary>Supprime les tâches dupliquées non verrouillées d'une liaison.</summary>
        public static void SuppressionTacheDupliquee(string liaison)
            => Bdd.Execute("DELETE FROM TACHE WHERE NUMTACHELIAISON = @L AND COALESCE(VERROUILLEPAR, 0) = 0" + FiltreAuteur,
                ("@L", liaison), ("@AUT", Globales.gsGPWPersonne.Trim()));

        /// <summary>
        /// Suppression de la tâche cliquée dans une série de répétitions
        /// récurrentes.
        /// </summary>
        public static void SuppressionTachesRepetees(string idRepetee, bool casPremiere, long idAConserver)
        {
            foreach (DataRow membre in Bdd.Requete(
                "SELECT IDTACHE, VERROUILLEPAR, AUTEUR FROM TACHE WHERE NUMTACHEREPETEE = @R",
                ("@R", idRepetee)).Rows)
            {
                long id = Lng(membre, "IDTACHE");
                // A series member is deleted only when it is unlocked, the user may delete it, and
                // it is not idAConserver unless casPremiere is set. Every other member is detached
                // by clearing NUMTACHEREPETEE, so no remaining row points at the series.
                if (Lng(membre, "VERROUILLEPAR") == 0 && SuppressionPermise(membre) && (casPremiere || id != idAConserver))
                    Bdd.Execute("DELETE FROM TACHE WHERE IDTACHE = @I", ("@I", id));
                else
                    Bdd.Execute("UPDATE TACHE SET NUMTACHEREPETEE = '', DATEMODIF = @D WHERE IDTACHE = @I",
                        ("@D", DateTime.Now), ("@I", id));
            }
        }

        /// <summary>Supprime une tâche (et éventuellement les dupliquées).</summary>
        public static void SupprimeAvecDupliquees(long idTache, bool aussiDupliquees)
        {
            var t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", idTache);
            if (t == null) return;
            string liaison = Txt(t, "NUMTACHELIAISON");
            // This row is deleted whatever its lock or author. Only the duplicates removed next
            // are filtered. NUMTACHELIAISON is read beforehand because the row is gone afterwards.
            Bdd.Execute("DELETE FROM TACHE WHERE IDTACHE = @I", ("@I", idTache));
            // An empty liaison would match every unlinked task, so duplicates are only deleted
            // when a link exists.
            if (aussiDupliquees && liaison != "") SuppressionTacheDupliquee(liaison);
        }

        // --- Duplication d'une répétition récurrente ------------

        /// <summary>
        /// Duplique vers une personne les rendez-vous cochés d'une répétition.
        /// Le RDV d'origine est exclu de la liste (SC_Repetition).
        /// </summary>
        public static void DuplicationdesRepetitions(long idPersonne, string idRepetition,
            long idTacheADupliquer, string texteRessources, string adresseMac, string auteur, long pourPersonne)
        {
            foreach (DataRow rdv in Bdd.Requete(
                "SELECT * FROM TACHE WHERE PECLEUNIK = @P AND NUMTACHEREPETEE = @R",
                ("@P", idPersonne), ("@R", idRepetition)).Rows)
            {
                long id = Lng(rdv, "IDTACHE");
                // The clicked appointment is never duplicated here.
                if (id == idTacheADupliquer) continue;

                string liaison = Txt(rdv, "NUMTACHELIAISON");
                if (liaison == "")
                {
                    // The link is the address, a comma, 16 digits of yyyyMMddHHmmssff, then the id
                    // with no separator. It is written on the source row first so the source and
                    // its new copy share it.
                    liaison = adresseMac + "," + DateTime.Now.ToString("yyyyMMddHHmmssff") + id;
                    Bdd.Execute("UPDATE TACHE SET NUMTACHELIAISON = @L, DATEMODIF = @D WHERE IDTACHE = @I",
                        ("@L", liaison), ("@D", DateTime.Now), ("@I", id));
                }
                DateTime debut = Convert.ToDateTime(rdv["DATEDEBUT"]);
                DateTime fin = Convert.ToDateTime(rdv["DATEFIN"]);
                // The resources text always follows a CRLF, so an empty descriptive starts with a
                // blank line.
                string description = Txt(rdv, "DESCRIPTIF") + RC + texteRessources;
                long client = Lng(rdv, "NUMCLIENT");
                Bdd.Ajoute("TACHE", new Dictionary<string, object?>
                {
                    ["AUTEUR"] = auteur,
                    ["BULLE"] = Bulle(debut, fin, auteur, Txt(rdv, "LIBTACHE"), LibelleType(Lng(rdv, "IDTYPETACHE")), description, client),
                    ["DATEDEBUT"] = debut, ["DATEFIN"] = fin, ["DESCRIPTIF"] = description,
                    ["PECLEUNIK"] = pourPersonne, ["IDTYPETACHE"] = rdv["IDTYPETACHE"],
                    ["IMAGES"] = "", ["IMPORTANCE"] = rdv["IMPORTANCE"], ["LIBTACHE"] = rdv["LIBTACHE"],
                    ["NUMTACHELIAISON"] = liaison, ["NUMCLIENT"] = client == 0 ? null : (object)client,
                    ["NUMTACHEREPETEE"] = idRepetition, ["JE"] = rdv["JE"],
                    ["DATEMODIF"] = DateTime.Now,
                });
            }
        }

        /// <summary>Adresse MAC du poste (SVR_ADRESSEMAC), nom de machine en repli.</summary>
        public static string AdresseMac()
        {
            try
            {
                // The first interface that is up and not loopback is used. Its address is hex
                // digits without separators, and can be empty.
                var mac = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    ?.GetPhysicalAddress().ToString() ?? "";
                // An empty address or any exception falls back to the machine name.
                return mac != "" ? mac : Environment.MachineName;
            }
            catch (Exception) { return Environment.MachineName; }
        }
    }
}
