/*
 * Serves one phone over a WebSocket: it checks a plain greeting, derives a session key from the
 * device key and the phone's random value, and then answers encrypted JSON requests against the
 * Firebird database of this PC. DerouleAsync runs the whole exchange: it handles the greeting, the
 * location check and the replacement of any older session, opens the database through Ouvre, and
 * then loops on requests that Traite and TraiteLogiciel route to the appointment, client, report
 * and document handlers. The static Actives and Aleas dictionaries are shared by all sessions, so
 * each device has one live session and each greeting random value is accepted once. Per-session
 * state is the key, the open connection, the last request number, the signed-in collaborator with
 * their rights, and any document upload or download in progress. Dispose closes the connection and
 * removes the session from Actives, and a newer session waits on it before opening its own
 * connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ZalriTix.Commun;
using FirebirdSql.Data.FirebirdClient;

namespace PasserellePwa
{
    /// <summary>
    /// Each instance belongs to one WebSocket and is used by one DerouleAsync call at a time; the
    /// only members touched by other sessions are _ws, _rendue and Dispose, reached through
    /// Actives.
    /// </summary>
    public sealed class SessionAppareil : IDisposable
    {
        /// <summary>
        /// The phone's socket; another session may Abort it when the same device reconnects or is
        /// withdrawn.
        /// </summary>
        private readonly System.Net.WebSockets.WebSocket _ws;
        /// <summary>
        /// French culture, used by Alpha for sorting names and by Qte for decimal formatting.
        /// </summary>
        private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
        /// <summary>
        /// Compares names ignoring case and accents, so "élodie" sorts between "Damien" and
        /// "Fabien" instead of after every unaccented name.
        /// </summary>
        private static readonly StringComparer Alpha = StringComparer.Create(Fr, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);

        /// <summary>Un téléphone ne peut avoir qu'une connexion à la fois : ouvrir la même page
        /// sur un autre navigateur coupe la première.</summary>
        private static readonly ConcurrentDictionary<string, SessionAppareil> Actives = new();
        /// <summary>Nombres au hasard des débuts de connexion déjà reçus, par appareil.</summary>
        private static readonly ConcurrentDictionary<string, byte> Aleas = new();
        /// <summary>
        /// Session key from ProtocoleTelephone.CleConnexion; every reply sent through EnvoieAsync
        /// and every request read in the loop depends on it, so it must be set before either is
        /// used.
        /// </summary>
        private byte[] _cle;
        /// <summary>
        /// Open database connection; it stays null when Ouvre fails or refuses, which ends the
        /// session right after the first reply.
        /// </summary>
        private FbConnection _cnx;
        /// <summary>
        /// Highest request number accepted so far; it starts at 0, so a request must carry n of at
        /// least 1.
        /// </summary>
        private long _dernier;
        /// <summary>
        /// Signed-in collaborator id; 0 means nobody, and Traite then only accepts the sign-in
        /// operations.
        /// </summary>
        private long _collaborateur;
        /// <summary>
        /// Rights of the signed-in collaborator as name → bool; null means no rights group, and
        /// Droit then allows everything.
        /// </summary>
        private JsonNode _droits;
        /// <summary>
        /// True only when the licence line names this product and ends in a parsable count; false
        /// means demonstration mode, where DemoAtteinte caps table sizes.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Number of floating licences read from the licence line; it only has meaning when _active
        /// is true.
        /// </summary>
        private int _ql;
        /// <summary>
        /// Location label given by the caller; "BUREAU" and "APPLE" are the values Refus tests, and
        /// anything else is treated as outside the office.
        /// </summary>
        private readonly string _lieu;
        /// <summary>
        /// Device id in upper case, also the key into Actives and the prefix of Aleas keys; it
        /// stays empty until a valid greeting has been read.
        /// </summary>
        private string _idTel = "";
        /// <summary>
        /// Name of the signed-in collaborator, written as AUTEUR on new appointments and compared
        /// with AUTEUR for deletions.
        /// </summary>
        private string _nomCollaborateur = "";
        /// <summary>
        /// Completed by Dispose so that a newer session of the same device can wait for this one to
        /// end; with asynchronous continuations the waiter does not resume inline on the thread
        /// that disposes.
        /// </summary>
        private readonly TaskCompletionSource _rendue = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Only stores its arguments; a null location becomes the empty string, so every comparison
        /// on _lieu can skip a null check.
        /// </summary>
        public SessionAppareil(System.Net.WebSockets.WebSocket ws, string lieu)
        {
            _ws = ws;
            _lieu = lieu ?? "";
        }

        /// <summary>
        /// Can run twice (once from a newer session and once by its owner): the connection is
        /// nulled, the removal only matches this instance, and TrySetResult ignores a second call.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Any error while closing is ignored so that the removal from Actives and the
                // completion of _rendue still happen.
                _cnx?.Dispose();
            }
            catch (Exception)
            {
            }
            _cnx = null;
            // Removes the entry only if it still points to this instance; a newer session
            // registered under the same device id is left in place.
            if (_idTel != "")
                Actives.TryRemove(new KeyValuePair<string, SessionAppareil>(_idTel, this));
            _rendue.TrySetResult();
        }

        /// <summary>Inscrit cette session pour l'appareil ; une session plus ancienne du même appareil est coupée.</summary>
        private async Task RemplaceAncienneAsync()
        {
            // Retries until this session owns the Actives entry, because the entry may change
            // between TryAdd and TryGetValue.
            while (true)
            {
                if (Actives.TryAdd(_idTel, this))
                    return;
                // When the entry has vanished between the two calls, the loop simply tries TryAdd
                // again.
                if (Actives.TryGetValue(_idTel, out SessionAppareil ancienne) && ancienne != this)
                {
                    Journal.Ecrit("Appareil " + Court(_idTel) + " : ancienne liaison coupée (l'appareil s'est reconnecté).");
                    try
                    {
                        // Aborting the old socket makes that session's pending read end, so its
                        // own loop can stop and finish.
                        ancienne._ws.Abort();
                    }
                    catch (Exception)
                    {
                    }
                    // Waits at most 5 seconds for the old session to finish by itself, then
                    // disposes it anyway; its connection is closed, and so its floating licence is
                    // free, before this session counts the connected stations in Ouvre.
                    await Task.WhenAny(ancienne._rendue.Task, Task.Delay(5000));
                    ancienne.Dispose();
                }
            }
        }

        /// <summary>BONJOUR {id} {preuve} … [requêtes chiffrées], ou ADIEU {id} {preuve}.
        /// La clé de l'appareil est demandée au PC serveur.</summary>
        public async Task DerouleAsync()
        {
            // The greeting is read with a size argument of 200 against 12 MiB for later requests;
            // a null result means the connection closed before a greeting arrived.
            string demande = await Relais.LitTexteAsync(_ws, 200);
            string[] morceaux = (demande ?? "").Split(' ');
            // Expects exactly three space-separated parts: the verb BONJOUR or ADIEU and two
            // 32-character hex strings; any other shape is logged by its length only and the
            // session ends without a reply.
            if (morceaux.Length != 3 || (morceaux[0] != "BONJOUR" && morceaux[0] != "ADIEU") || !Hexa(morceaux[1], 32) || !Hexa(morceaux[2], 32))
            {
                Journal.Ecrit("Navigateur : début de connexion incorrect (" + (demande == null ? "connexion fermée" : demande.Length + " caractères") + ").");
                return;
            }
            // Upper case so that one device sent in different letter cases maps to one Actives
            // entry and one key lookup.
            _idTel = morceaux[1].ToUpperInvariant();
            // The server PC returns the device key, or null for an unpaired device, along with a
            // flag that feeds the remote access check in Refus.
            var (cleAppareil, distance) = ServeurLocal.CleAppareil(_idTel);
            if (cleAppareil == null)
            {
                Journal.Ecrit("Appareil " + Court(_idTel) + " : inconnu (pas appairé à un dossier de ce PC).");
                // Sent in clear text, because no session key exists for an unknown device.
                await Relais.EnvoieAsync(_ws, "INCONNU");
                return;
            }
            // The key comes from the phone's random number alone: one already used by this phone
            // would give an earlier session's key again, and its recorded requests could be
            // replayed, so it is refused.
            if (!Aleas.TryAdd(_idTel + " " + morceaux[2].ToUpperInvariant(), 0))
            {
                Journal.Ecrit("Appareil " + Court(_idTel) + " : début de connexion déjà reçu (rejeu).");
                return;
            }
            // Derived only after the replay check, so a repeated greeting never gets a key.
            _cle = ProtocoleTelephone.CleConnexion(cleAppareil, morceaux[2]);
            // Withdrawal is handled before the location check, so a phone can be withdrawn from
            // anywhere.
            if (morceaux[0] == "ADIEU")
            {
                await AdieuAsync();
                return;
            }
            // Null means allowed; the refusal text is sent encrypted, so the phone can read it
            // with the key it derives itself.
            string refus = Refus(distance);
            if (refus != null)
            {
                Journal.Ecrit("Appareil " + Court(_idTel) + " : refusé hors du bureau (" + (_lieu == "" ? "lieu inconnu" : _lieu) + (distance ? ", clé d'accès distant non valable" : ", accès à distance pas coché") + ").");
                await EnvoieAsync(new JsonObject { ["ok"] = false, ["message"] = refus });
                return;
            }
            Journal.Ecrit("Appareil " + Court(_idTel) + " : connexion (" + (_lieu == "BUREAU" ? "au bureau" : "accès à distance") + ").");
            // Must come before Ouvre so that an older session of this device releases its
            // connection before the licence count is taken.
            await RemplaceAncienneAsync();
            JsonObject premier;
            try
            {
                // Expected failures (unknown device, licences used up) bring their own text to the
                // phone; any other exception is logged and its message is sent behind a generic
                // prefix.
                premier = Ouvre(cleAppareil);
            }
            catch (MessageException erreur)
            {
                premier = new JsonObject { ["ok"] = false, ["message"] = erreur.Message };
            }
            catch (Exception erreur)
            {
                Journal.Ecrit("Appareil " + Court(_idTel) + " : connexion impossible : " + erreur.Message);
                premier = new JsonObject { ["ok"] = false, ["message"] = "Connexion impossible sur le PC serveur :\n\n" + erreur.Message };
            }
            await EnvoieAsync(premier);
            if (_cnx == null)                 // pas de base (ou refusé) : la session s'arrête là
                return;
            while (true)
            {
                // Reads requests until the phone closes the connection, which returns null.
                string recu = await Relais.LitTexteAsync(_ws, 12 * 1024 * 1024);
                if (recu == null)
                    break;
                JsonObject demandeJson;
                try
                {
                    // A message that does not decrypt, or is not JSON, ends the session rather
                    // than being answered.
                    demandeJson = JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cle, recu)) as JsonObject;
                }
                catch (Exception)
                {
                    break;                                  // message illisible : on coupe
                }
                // Requests must carry strictly rising numbers, gaps allowed: after 1, 2, 5 a
                // second 5 or a 4 ends the session. A missing n counts as 0 and so is always
                // refused.
                long n = demandeJson?["n"]?.GetValue<long>() ?? 0;
                if (n <= _dernier)
                    break;                                  // rejeu
                _dernier = n;
                JsonObject reponse;
                try
                {
                    // MessageException carries text meant for the user and is not logged; other
                    // exceptions are logged with the operation name and their type.
                    reponse = Traite(demandeJson);
                }
                catch (MessageException erreur)             // erreur attendue : message dans la fenêtre
                {
                    reponse = new JsonObject { ["ok"] = false, ["message"] = erreur.Message };
                }
                catch (Exception erreur)
                {
                    Journal.Ecrit("Appareil " + Court(_idTel) + " : erreur (" + Op(demandeJson) + ") " + erreur.GetType().Name + " : " + erreur.Message);
                    reponse = new JsonObject { ["ok"] = false, ["message"] = "Erreur sur le PC serveur : " + erreur.Message };
                }
                // The reply echoes the request number so the phone can pair it with its request.
                reponse["n"] = n;
                await EnvoieAsync(reponse);
            }
            Journal.Ecrit("Appareil " + Court(_idTel) + " : déconnexion (licence rendue).");
        }

        /// <summary>ADIEU {id} {preuve} chiffré : « Retirer » ce téléphone. Si celui-ci est connecté,
        /// sa session est coupée.</summary>
        private async Task AdieuAsync()
        {
            // The withdrawal request must follow the ADIEU greeting, encrypted with the new
            // session key.
            string recu = await Relais.LitTexteAsync(_ws, 1000);
            JsonObject demande;
            try
            {
                demande = JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cle, recu ?? "")) as JsonObject;
            }
            catch (Exception)
            {
                return;
            }
            // Anything that does not decrypt, or names another operation, ends the exchange
            // silently without touching the device list.
            if (Op(demande) != "adieu")
                return;
            // The device is removed on the server PC first; any live session of that device is
            // then cut so that it cannot keep working.
            bool retire = ServeurLocal.RetireAppareil(_idTel);
            // Same abort-then-dispose sequence as RemplaceAncienneAsync, but without waiting for
            // the other session.
            if (Actives.TryGetValue(_idTel, out SessionAppareil session))
            {
                try
                {
                    session._ws.Abort();
                }
                catch (Exception)
                {
                }
                session.Dispose();
            }
            Journal.Ecrit("Appareil " + Court(_idTel) + " : " + (retire ? "retiré de la liste des téléphones (remplacé par un nouvel appairage)." : "retrait impossible."));
            // The reply reports whether the removal on the server PC succeeded.
            await EnvoieAsync(new JsonObject { ["ok"] = retire });
        }

        /// <summary>
        /// Returns "" for a null request, a missing op or an op that is not a string (GetValue
        /// throws, which is caught), so callers can compare without checks.
        /// </summary>
        private static string Op(JsonObject d)
        {
            try
            {
                return d?["op"]?.GetValue<string>() ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Every reply after key derivation goes through here, serialized to JSON and encrypted
        /// with the session key.
        /// </summary>
        private Task EnvoieAsync(JsonObject o) => Relais.EnvoieAsync(_ws, ProtocoleTelephone.Chiffre(_cle, o.ToJsonString()));

        /// <summary>Refusé hors bureau et hors accès à distance valable.</summary>
        private string Refus(bool distance)
        {
            // Three outcomes: in the office, or with the remote flag and a valid remote access
            // key, access is allowed (null); the "APPLE" location gets instructions for revealing
            // the address; any other location gets the generic message about the company network.
            if (_lieu == "BUREAU")
                return null;
            if (distance && ServeurLocal.CleAccesValable())
                return null;
            if (_lieu == "APPLE")
                return "Votre iPhone masque sa connexion (relais privé d'Apple) : SoftyGest Planning ne peut pas savoir que vous êtes au bureau.\n\n"
                     + "Pour l'utiliser au bureau, faites ce réglage une seule fois :\n"
                     + "1. Ouvrez Réglages, puis Wi-Fi.\n"
                     + "2. Touchez le (i) à côté du wifi du bureau.\n"
                     + "3. Désactivez « Limiter le suivi de l'adresse IP ».\n\n"
                     + "Hors du bureau, l'application fonctionne avec l'accès à distance (contrat de maintenance O.2.C.).";
            return "Vous n'êtes pas connecté au wifi de l'entreprise.\n\n"
                 + "Au bureau : connectez votre téléphone au wifi de l'entreprise, puis touchez Réessayer.\n\n"
                 + "Hors du bureau (chantier, domicile, 4G) : l'application fonctionne avec l'accès à distance, compris dans le contrat de maintenance O.2.C.";
        }

        /// <summary>Droit du collaborateur connecté ; sans groupe de droits, tout est permis.</summary>
        private bool Droit(string code)
        {
            // A missing right name counts as denied: with _droits {"S_TACHE": true},
            // Droit("M_TACHE") is false. An empty object therefore denies every right, while null
            // allows them all.
            if (_droits == null)
                return true;
            return _droits[code]?.GetValue<bool>() ?? false;
        }

        /// <summary>
        /// Shared text for every rights refusal thrown by Exige.
        /// </summary>
        private const string MessageDroit = "Vous n'avez pas les droits nécessaires pour réaliser cette action.";

        /// <summary>Demande au PC serveur la licence, le mot de passe, la base et le dossier, puis ouvre
        /// la base ; une licence flottante est prise pour la durée de la session.</summary>
        private JsonObject Ouvre(byte[] cleAppareil)
        {
            // A new random value per request, so the encrypted reply of the server PC is tied to
            // this request.
            string alea = ProtocoleTelephone.NouvelAlea();
            string division = ServeurLocal.Demande("TELRALOR-TEL-MDP " + _idTel + " " + alea);
            // An empty or INCONNU reply means the device was withdrawn on the PC since the key
            // lookup.
            if (division == "" || division == "INCONNU")
                throw new MessageException("Cet appareil n'est plus autorisé sur le PC serveur (il a été retiré dans le logiciel).\n\nIl faut refaire l'appairage.");
            // The reply is encrypted with a key derived, as the session key is, from the device
            // key and this request's random value. Its lines are licence, database password,
            // database path and folder name; the sixth, when there, is the server's Firebird port;
            // extra lines are ignored.
            string[] morceaux = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cleAppareil, alea), division).Split('\n');
            // Four lines are required; the fifth is never read, and the sixth is optional.
            if (morceaux.Length < 4)
                throw new MessageException("Réponse incomplète du PC serveur.");
            string licence = morceaux[0], mdp = morceaux[1], base_ = morceaux[2], dossier = morceaux[3];
            int r = licence.LastIndexOf('_');     // nombre de licences après le dernier « _ »
            // The count is the text after the last underscore: a licence ending in "_5" gives _ql
            // = 5. A wrong prefix, no underscore, or a non-numeric tail leaves demonstration mode.
            _active = licence.StartsWith("SOFTYGESTPLANNING") && r > 0 && int.TryParse(licence.Substring(r + 1), out _ql);
            // Connects to the local Firebird server on the port sent by the PC, or 3080 when the
            // sixth line is absent or not a number. Pooling is off, so disposing the connection
            // really closes it and the station disappears from MON$ATTACHMENTS.
            var cnx = new FbConnection(new FbConnectionStringBuilder
            {
                DataSource = "localhost",
                Port = morceaux.Length > 5 && int.TryParse(morceaux[5], out int port) ? port : 3080,
                Database = base_,
                UserID = "SYSDBA",
                Password = mdp,
                Charset = "UTF8",
                Dialect = 3,
                ServerType = FbServerType.Default,
                ApplicationName = "SOFTYGESTPLANNING2-ANDROID-" + _idTel,
                Pooling = false,
                ConnectionTimeout = 10,
                PacketSize = 32767
            }.ToString());
            // The connection is opened before counting, so it shows up among the attachments read
            // by Postes.
            cnx.Open();
            List<PostesConnectes.Poste> postes;
            try
            {
                // The list covers every folder of this PC when the local application answers,
                // otherwise only this database.
                postes = PostesTousDossiers(Postes(cnx));
            }
            catch (Exception)
            {
                cnx.Dispose();                  // la liaison ne doit pas rester comptée comme un poste
                throw;
            }
            // One is taken off the count for the connection opened just above. With _ql = 5, six
            // stations give 5 >= 5 and are refused, while five stations give 4 and this phone
            // becomes the fifth. In demonstration mode there is no check.
            if (_active && postes.Count - 1 >= _ql)
            {
                // toutes les licences sont prises
                cnx.Dispose();
                throw new MessageException("Le nombre de licences flottantes disponibles est épuisé.\n\nVous ne pouvez pas vous connecter pour le moment au serveur.\n\nVeuillez essayer à nouveau plus tard.");
            }
            _cnx = cnx;
            // maxi is 0 in demonstration mode; the phone receives the folder name and whether the
            // licence is active.
            return new JsonObject { ["ok"] = true, ["logiciel"] = "PLANNING", ["dossier"] = dossier, ["demo"] = !_active, ["licences"] = postes.Count, ["maxi"] = _active ? _ql : 0 };
        }

        /// <summary>Postes connectés à la base, d'après MON$ATTACHMENTS et les postes enregistrés.</summary>
        private static List<PostesConnectes.Poste> Postes(FbConnection cnx)
        {
            // Reads every attachment as host|OS user, process name, a flag for this very
            // connection, and its timestamp, for PostesConnectes.Liste to match against the
            // registered stations.
            var attachments = new List<(string, string, bool, DateTime?)>();
            using (var cmd = new FbCommand("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS", cnx))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    attachments.Add((r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), Convert.ToInt32(r.GetValue(2)) == 1, r.IsDBNull(3) ? (DateTime?)null : r.GetDateTime(3)));
            // à défaut de POSTECONNECTE, les seuls téléphones
            var enreg = new List<(string, string, string)>();
            // Tries the full query first; if it fails (no POSTECONNECTE table, or no rights) it
            // falls back to phones only. If both fail, enreg stays empty and only the attachments
            // are used.
            foreach (string requete in new[] { "SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL SELECT 'P', C.POSTE, P.NOMPRENOM FROM POSTECONNECTE C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK", "SELECT 'T', CODETEL, NOM FROM TELEPHONE" })
            {
                try
                {
                    enreg.Clear();
                    using (var cmd = new FbCommand(requete, cnx))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            enreg.Add((r.IsDBNull(0) ? "" : r.GetString(0).Trim(), r.IsDBNull(1) ? "" : r.GetString(1).Trim(), r.IsDBNull(2) ? "" : r.GetString(2).Trim()));
                    // Stops at the first query that succeeds; enreg is cleared before each try so
                    // that rows from a failed run do not stay behind.
                    break;
                }
                catch (FbException)            // table absente ou droits : passe suivante
                {
                    enreg.Clear();
                }
            }
            return PostesConnectes.Liste(attachments, enreg, "SOFTYGESTPLANNING2");
        }

        /// <summary>Les postes de tous les dossiers de ce PC ; sans réponse, ceux du dossier seul.</summary>
        private static List<PostesConnectes.Poste> PostesTousDossiers(List<PostesConnectes.Poste> dossier)
        {
            // Asks the local application for the stations of all folders, reading lines up to
            // "FIN".
            try
            {
                var reponse = ServeurLocal.DemandeLignes("TELRALOR-POSTES", "FIN");
                if (reponse == null)
                    return dossier;         // application hors service ou pas encore lancée
                // Lines that PostesConnectes.Lit cannot read come back as null and are dropped
                // before merging with this folder's list.
                return PostesConnectes.Fusion(dossier, reponse.Select(PostesConnectes.Lit).Where(p => p != null));
            }
            catch (Exception)
            {
                return dossier;             // lignes abîmées : la liste de Postes suffit
            }
        }

        /// <summary>Une demande de l'appareil.</summary>
        private JsonObject Traite(JsonObject demande)
        {
            // Only the four operations below work without a signed-in collaborator; any other
            // needs a successful login first.
            string op = demande["op"]?.GetValue<string>() ?? "";
            switch (op)
            {
                case "collaborateurs": return Collaborateurs();
                case "login": return Login(Long(demande, "id"), Texte(demande, "empreinte"), false);
                case "creemdp": return Login(Long(demande, "id"), Texte(demande, "empreinte"), true);
                // Signing out clears both the id and the rights; the null rights allow nothing in
                // practice, because every other operation is refused until the next login.
                case "deconnecte": _collaborateur = 0; _droits = null; return Ok();
            }
            if (_collaborateur == 0)
                throw new MessageException("Identifiez-vous d'abord.");
            // The station list is handled here, and every other operation goes to TraiteLogiciel;
            // a null from it means an unknown operation.
            if (op == "postes") return ListePostes();
            return TraiteLogiciel(op, demande) ?? throw new MessageException("Demande inconnue.");
        }

        private static JsonObject Ok() => new JsonObject { ["ok"] = true };

        /// <summary>
        /// Missing fields read as "" or 0; a field of the wrong JSON type makes GetValue throw,
        /// which the request loop reports as a server error.
        /// </summary>
        private static string Texte(JsonObject d, string nom) => d[nom]?.GetValue<string>() ?? "";

        private static long Long(JsonObject d, string nom) => d[nom]?.GetValue<long>() ?? 0;

        /// <summary>Les collaborateurs (hors matériel), triés par nom, avec l'indication d'un mot de passe.</summary>
        private JsonObject Collaborateurs()
        {
            // Only the presence of a password is sent, never the stored LOGIN value.
            var liste = new List<(long Id, string Nom, bool Mdp)>();
            using (var cmd = new FbCommand("SELECT PECLEUNIK, NOMPRENOM, LOGIN FROM PERSONNE WHERE COALESCE(MATERIELLE, 0) = 0 ORDER BY NOMPRENOM", _cnx))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    liste.Add((Convert.ToInt64(r.GetValue(0)), r.IsDBNull(1) ? "" : r.GetString(1).Trim(),
                               !r.IsDBNull(2) && r.GetString(2).Trim() != ""));
            // Sorted again in memory with Alpha, so the phone gets the accent- and
            // case-insensitive order whatever order the database used.
            liste.Sort((a, b) => Alpha.Compare(a.Nom, b.Nom));
            var tableau = new JsonArray();
            foreach (var c in liste)
                tableau.Add(new JsonObject { ["id"] = c.Id, ["nom"] = c.Nom, ["mdp"] = c.Mdp });
            return new JsonObject { ["ok"] = true, ["liste"] = tableau };
        }

        /// <summary>Connexion d'un collaborateur, ou création de son mot de passe s'il n'en a pas.</summary>
        private JsonObject Login(long id, string empreinte, bool creer)
        {
            // Id 0 or an empty hash is refused before any query.
            if (id == 0 || empreinte == "")
                throw new MessageException("Collaborateur ou mot de passe manquant.");
            string nom, existant;
            using (var cmd = new FbCommand("SELECT NOMPRENOM, LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", _cnx))
            {
                cmd.Parameters.AddWithValue("@P", id);
                using var r = cmd.ExecuteReader();
                if (!r.Read())
                    throw new MessageException("Ce collaborateur n'existe plus.");
                nom = r.IsDBNull(0) ? "" : r.GetString(0).Trim();
                existant = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
            }
            // Creation only works for a collaborator without a password; the UPDATE repeats the
            // empty-LOGIN condition and must change exactly one row, so if another device set a
            // password between the SELECT and the UPDATE, this one is refused.
            if (creer)
            {
                if (existant != "")
                    throw new MessageException("Ce collaborateur a déjà un mot de passe.");
                using var cmd = new FbCommand("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P AND (LOGIN IS NULL OR LOGIN = '')", _cnx);
                // The phone sends a hash, which is salted again before storage; EmpreinteValable
                // checks later hashes against this stored value.
                cmd.Parameters.AddWithValue("@L", ProtocoleTelephone.EmpreinteSalee(empreinte));
                cmd.Parameters.AddWithValue("@P", id);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new MessageException("Ce collaborateur a déjà un mot de passe.");
            }
            else if (existant == "" || !ProtocoleTelephone.EmpreinteValable(empreinte, existant))
            {
                // A wrong password signs out whoever was signed in on this session and is returned
                // as a normal reply with "mauvais" set, not as an exception.
                _collaborateur = 0;
                return new JsonObject { ["ok"] = false, ["mauvais"] = true, ["message"] = "Mot de passe incorrect." };
            }
            // After creating a password the collaborator is signed in straight away, with the same
            // steps as a normal login.
            _collaborateur = id;
            _nomCollaborateur = nom;
            _droits = Droits(id);
            NoteCollaborateur(id);
            Journal.Ecrit("Appareil " + Court(_idTel) + " : collaborateur " + nom + ".");
            // The rights are cloned because a JSON node can belong to only one parent, and _droits
            // stays attached to the session.
            return new JsonObject { ["ok"] = true, ["nom"] = nom, ["droits"] = _droits?.DeepClone() };
        }

        /// <summary>Le groupe de droits du collaborateur, un champ par droit ; null s'il n'a pas de groupe.</summary>
        private JsonNode Droits(long id)
        {
            // Reads the collaborator's group row; a person without a group, or with group 0,
            // returns no row.
            using (var cmd = new FbCommand("SELECT G.* FROM PERSONNE P JOIN GROUPWARE G ON G.IDGROUPWARE = P.IDGROUPWARE WHERE P.PECLEUNIK = @P AND COALESCE(P.IDGROUPWARE, 0) <> 0", _cnx))
            {
                cmd.Parameters.AddWithValue("@P", id);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    var o = new JsonObject();
                    // Only columns whose name contains an underscore become rights, named in
                    // MODULE_RIGHT form such as S_TACHE; other group columns are skipped.
                    for (int i = 0; i < r.FieldCount; i++)
                        if (r.GetName(i).Contains('_'))                 // colonnes de droits (MODULE_DROIT)
                            o[r.GetName(i).Trim()] = !r.IsDBNull(i) && Un(r.GetValue(i));
                    return o;
                }
            }
            // When no group row was found, a non-zero IDGROUPWARE means the group points to a
            // missing row: an empty object is returned and every right is denied. No group (or no
            // such person) gives null, and every right is allowed.
            using var cmd2 = new FbCommand("SELECT COALESCE(IDGROUPWARE, 0) FROM PERSONNE WHERE PECLEUNIK = @P", _cnx);
            cmd2.Parameters.AddWithValue("@P", id);
            return Convert.ToInt64(cmd2.ExecuteScalar() ?? 0L) != 0 ? new JsonObject() : null;
        }

        /// <summary>Booléens stockés en 0/1.</summary>
        private static bool Un(object v)
        {
            // Only a value that converts to exactly 1 is true; 2, text or anything that fails to
            // convert is false.
            try { return Convert.ToInt32(v) == 1; } catch (Exception) { return false; }
        }

        /// <summary>Enregistre le collaborateur sur le poste de cette connexion (POSTECONNECTE), en silence.</summary>
        private void NoteCollaborateur(long pecleunik)
        {
            try
            {
                // Same attachment query as Postes, so that CleCourante can find the station key of
                // this session's own connection.
                var attachments = new List<(string, string, bool, DateTime?)>();
                using (var cmd = new FbCommand("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS", _cnx))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        attachments.Add((r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), Convert.ToInt32(r.GetValue(2)) == 1, r.IsDBNull(3) ? (DateTime?)null : r.GetDateTime(3)));
                // With no station key found nothing is written, and the login still succeeds.
                string cle = PostesConnectes.CleCourante(attachments, "SOFTYGESTPLANNING2");
                if (cle == null)
                    return;
                // One row per station key: a later login on the same connection replaces the
                // collaborator and the date.
                using var upsert = new FbCommand("UPDATE OR INSERT INTO POSTECONNECTE (POSTE, PECLEUNIK, DATECONNEXION) VALUES (@P, @U, @D) MATCHING (POSTE)", _cnx);
                upsert.Parameters.AddWithValue("@P", cle);
                upsert.Parameters.AddWithValue("@U", pecleunik);
                upsert.Parameters.AddWithValue("@D", DateTime.Now);
                upsert.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same counting as Ouvre; "moi" marks the entry that PostesConnectes identifies as this
        /// device.
        /// </summary>
        private JsonObject ListePostes()
        {
            var postes = PostesTousDossiers(Postes(_cnx));
            var liste = new JsonArray();
            foreach (var p in postes)
                liste.Add(new JsonObject { ["libelle"] = p.Libelle, ["moi"] = p.CetAppareil });
            return new JsonObject { ["ok"] = true, ["liste"] = liste, ["licences"] = postes.Count, ["maxi"] = _active ? _ql : 0, ["demo"] = !_active };
        }

        /// <summary>Commande paramétrée ; les paramètres texte sont envoyés en VARCHAR de leur longueur.</summary>
        private FbCommand Cmd(string sql, params (string, object)[] p)
        {
            // String parameters are wrapped in CAST before the command is built; the other
            // parameters go in unchanged, and null values become DBNull.
            sql = TextesSansLimite(sql, p);
            var cmd = new FbCommand(sql, _cnx);
            foreach (var (nom, valeur) in p)
                cmd.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
            return cmd;
        }

        private static string TextesSansLimite(string sql, (string, object)[] parametres)
        {
            // Each string parameter up to 8000 characters has every standalone occurrence of its
            // name wrapped in a cast to VARCHAR of the value's length. With "@T" = "%DUP%", each
            // @T becomes CAST(@T AS VARCHAR(5) CHARACTER SET UTF8).
            if (parametres == null || parametres.Length == 0)
                return sql;
            foreach (var (nom, valeur) in parametres)
            {
                // Only string values are cast; numbers, dates, byte arrays and DBNull keep their
                // placeholder as written.
                if (!(valeur is string texte) || string.IsNullOrEmpty(nom))
                    continue;
                // Strings over 8000 characters keep their plain placeholder.
                if (texte.Length > 8000)
                    continue;
                // An empty string still gets VARCHAR(1), because a zero length is not a valid
                // VARCHAR size.
                int longueur = Math.Max(1, texte.Length);
                // The lookarounds only match the whole name: with "@D" they leave "@DD" and "@DM"
                // alone, skip a name inside a longer word, and skip an occurrence already written
                // as CAST(name. The match ignores case.
                sql = System.Text.RegularExpressions.Regex.Replace(sql,
                        "(?<![\\w@$])(?<!CAST\\()" + System.Text.RegularExpressions.Regex.Escape(nom) + "(?![\\w$])",
                        "CAST(" + nom + " AS VARCHAR(" + longueur + ") CHARACTER SET UTF8)",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return sql;
        }

        /// <summary>
        /// Null becomes "" and other values are converted to text and trimmed, which also drops the
        /// padding of CHAR columns.
        /// </summary>
        private static string S(FbDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)).Trim();
        private static decimal M(FbDataReader r, int i) => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i));
        /// <summary>
        /// At most three decimals with a French comma: 2.5 gives "2,5" and 3 gives "3".
        /// </summary>
        private static string Qte(decimal q) => q.ToString("0.###", Fr);
        /// <summary>
        /// Exact length and hex digits of either case; the greeting needs 32 characters.
        /// </summary>
        private static bool Hexa(string s, int longueur) => s.Length == longueur && s.All(Uri.IsHexDigit);
        /// <summary>
        /// Logs show only the first 8 characters of a device id.
        /// </summary>
        private static string Court(string id) => id.Length <= 8 ? id : id.Substring(0, 8);

        /// <summary>
        /// Every operation that needs a signed-in collaborator except "postes"; the write handlers
        /// check rights themselves through Exige.
        /// </summary>
        private JsonObject TraiteLogiciel(string op, JsonObject d)
        {
            switch (op)
            {
                case "planning": return Planning();
                case "personnes": return Personnes();
                case "rdvs": return Rdvs(Long(d, "idPersonne"), Jour(Texte(d, "du")), Jour(Texte(d, "au")));
                case "rdv": return UnRdv(Long(d, "id"));
                case "version": return new JsonObject { ["ok"] = true, ["version"] = VersionTaches() };
                // Tells the phone whether the demonstration limit is already reached, before it
                // opens a creation form.
                case "demordv": return new JsonObject { ["ok"] = true, ["atteinte"] = DemoAtteinte("TACHE", 49) };
                case "etatrdv": return EtatRdv(Long(d, "id"), Texte(d, "dm"));
                case "nbdocsrdv": return new JsonObject { ["ok"] = true, ["nombre"] = Compte("SELECT COUNT(*) FROM DOCUMENT WHERE IDTACHE = @T", Long(d, "id")) };
                case "enregistrerdv": return EnregistreRdv(d);
                case "supprimerdv": return SupprimeRdv(Long(d, "id"), Bool(d, "aussi"));
                case "basculerdv": return BasculeRdv(Long(d, "id"), Bool(d, "realise"), Bool(d, "aussi"));
                case "tousclients": return Clients(null);
                case "chercheclients": return Clients(Texte(d, "texte"));
                case "ficheclient": return FicheClient(Long(d, "id"));
                case "client": return UnClient(Long(d, "id"));
                case "democlient": return new JsonObject { ["ok"] = true, ["atteinte"] = DemoAtteinte("CLIENT", 4) };
                case "enregistreclient": return EnregistreClient(d);
                case "supprimeclient": return SupprimeClient(Long(d, "id"));
                case "rdvsclient": return RdvsClient(Long(d, "id"), Bool(d, "aVenir"), (int)Long(d, "nombre"), (int)Long(d, "passer"));
                case "crs": return ComptesRendus(Texte(d, "mois"), Long(d, "numClient"), Long(d, "idTache"));
                case "cr": return UnCompteRendu(Long(d, "id"));
                case "democr": return new JsonObject { ["ok"] = true, ["atteinte"] = DemoAtteinte("CRV", 19) };
                case "enregistrecr": return EnregistreCompteRendu(d);
                case "supprimecr": return SupprimeCompteRendu(Long(d, "id"));
                case "docs": return Documents(Long(d, "numClient"), Long(d, "idTache"));
                case "docenvoi": return DocumentEnvoi(d);
                // docenvoi, docmorceau and docfin must come in that order; docinfo comes before
                // doclit, which then repeats until the end of the document.
                case "docmorceau": return DocumentMorceau(Texte(d, "contenu"));
                case "docfin": return DocumentFin();
                case "docinfo": return DocumentInfo(Long(d, "id"));
                case "doclit": return DocumentLit(Long(d, "id"), Long(d, "debut"), Long(d, "longueur"));
                case "docsupprime": return DocumentSupprime(Long(d, "id"));
                default: return null;
            }
        }

        private static bool Bool(JsonObject d, string nom) => d[nom]?.GetValue<bool>() ?? false;

        /// <summary>
        /// Null becomes 0, and any numeric type is widened to long.
        /// </summary>
        private static long L(FbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt64(r.GetValue(i));

        /// <summary>
        /// Zero stands for "no link" and is stored as NULL, so a foreign key column is never set to
        /// 0.
        /// </summary>
        private static object Lien(long id) => id == 0 ? (object)DBNull.Value : id;

        /// <summary>Date et heure au format des champs de saisie (aaaa-mm-jjThh:mm).</summary>
        private static string DateHeure(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm", Inv);

        /// <summary>Marque de modification : la date en ticks ; vide si aucune.</summary>
        private static string Marque(FbDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetDateTime(i).Ticks.ToString(Inv);

        /// <summary>
        /// Only the exact yyyy-MM-dd form is accepted; anything else becomes a user message instead
        /// of a server error.
        /// </summary>
        private static DateTime Jour(string aaaammjj)
        {
            if (!DateTime.TryParseExact(aaaammjj, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d))
                throw new MessageException("Date incorrecte.");
            return d;
        }

        /// <summary>
        /// Exact yyyy-MM-ddTHH:mm form, the same one DateHeure writes, so values read from the
        /// phone come back unchanged.
        /// </summary>
        private static DateTime JourHeure(string t)
        {
            if (!DateTime.TryParseExact(t, "yyyy-MM-ddTHH:mm", Inv, DateTimeStyles.None, out var h))
                throw new MessageException("Date incorrecte.");
            return h;
        }

        /// <summary>Contrôle de droit côté serveur : un téléphone forgé ne passe pas par l'interface.</summary>
        private void Exige(string droit)
        {
            // Checked on the server so that a request built outside the phone's screens is still
            // refused.
            if (!Droit(droit))
                throw new MessageException(MessageDroit);
        }

        private long Compte(string sql, long id)
        {
            using var cmd = Cmd(sql, ("@T", id));
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Counts rows only in demonstration mode. With maxi 49, a table of 50 rows gives 50 &gt;
        /// 49 and creation stops, so at most 50 rows can exist, as the messages say. The table name
        /// is one of the constants passed in by the callers.
        /// </summary>
        private bool DemoAtteinte(string table, int maxi)
        {
            if (_active)                          // version complète active : pas de limite
                return false;
            using var cmd = Cmd($"SELECT COUNT(*) FROM {table}");
            return Convert.ToInt64(cmd.ExecuteScalar()) > maxi;
        }

        /// <summary>Coupe au nombre de caractères donné.</summary>
        private static string Coupe(string s, int n) => s.Length <= n ? s : s.Substring(0, n);

        /// <summary>
        /// Column order that LitRdv depends on: 0–11 appointment, 12–14 type label and colours,
        /// 15–22 client, 23 collaborator, 24–26 flags, 27 report count, 28 DATEMODIF. A new column
        /// must go at the end, or every index must change.
        /// </summary>
        private const string SelectRdv = "SELECT T.IDTACHE, T.LIBTACHE, T.DATEDEBUT, T.DATEFIN, T.DESCRIPTIF, T.AUTEUR, T.NUMTACHELIAISON, T.VERROUILLEPAR, T.JE, T.IDTYPETACHE, T.PECLEUNIK, T.NUMCLIENT, Y.LIBTACHE, Y.COULEURFOND, Y.COULEURTEXTE, C.NOM, C.ADRESSE, C.CODEPOSTAL, C.VILLE, C.PAYS, C.TELEPHONE, C.MOBILE, C.EMAIL, P.NOMPRENOM, T.IMAGES, T.IMPORTANCE, T.NUMTACHEREPETEE, (SELECT COUNT(*) FROM CRV R WHERE R.IDTACHE = T.IDTACHE), T.DATEMODIF FROM TACHE T LEFT JOIN TYPETACHE Y ON Y.IDTYPETACHE = T.IDTYPETACHE LEFT JOIN CLIENT C ON C.NUMCLIENT = T.NUMCLIENT LEFT JOIN PERSONNE P ON P.PECLEUNIK = T.PECLEUNIK ";
        /// <summary>
        /// Column order read by LitCrv; SelectCrvListe is built from this text by replacing
        /// "R.COMMENTAIRE,", so that fragment has to stay as written.
        /// </summary>
        private const string SelectCrv = "SELECT R.IDCRV, R.DATE_, R.COMMENTAIRE, R.NUMCLIENT, R.IDTACHE, R.PECLEUNIK, K.NOM, P.NOMPRENOM FROM CRV R LEFT JOIN CLIENT K ON K.NUMCLIENT = R.NUMCLIENT LEFT JOIN PERSONNE P ON P.PECLEUNIK = R.PECLEUNIK ";

        /// <summary>Les types de rendez-vous, avec leurs couleurs en #RRGGBB, et les collaborateurs.</summary>
        private System.Text.Json.Nodes.JsonObject Planning()
        {
            var types = new JsonArray();
            using (var cmd = Cmd("SELECT IDTYPETACHE, LIBTACHE, COULEURFOND, COULEURTEXTE, DUREEPARDEFAUT FROM TYPETACHE ORDER BY LIBTACHE"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    // A null or 0 background colour gets a default grey; a null text colour
                    // becomes 0, which Couleur turns into black.
                    int fond = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2));
                    int texte = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3));
                    types.Add(new JsonObject
                    {
                        ["id"] = L(r, 0),
                        ["libelle"] = S(r, 1),
                        ["fond"] = fond == 0 ? "#D6DEE6" : Couleur(fond),
                        ["texte"] = Couleur(texte),
                        ["duree"] = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4))
                    });
                }
            // The list is cloned because a node already attached to the Personnes result cannot be
            // added to a second object.
            var personnes = Personnes();
            return new JsonObject
            {
                ["ok"] = true,
                ["terme"] = TermeAffaire(),
                ["types"] = types,
                ["personnes"] = personnes["liste"].DeepClone(),
                ["demo"] = !_active
            };
        }

        /// <summary>Liste des collaborateurs : PERSONNE hors matériel.</summary>
        private JsonObject Personnes()
        {
            // Same filter as Collaborateurs, but kept in database order and without the password
            // flag.
            var liste = new JsonArray();
            using (var cmd = Cmd("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE WHERE COALESCE(MATERIELLE, 0) = 0 ORDER BY NOMPRENOM"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    liste.Add(new JsonObject { ["id"] = Convert.ToInt64(r.GetValue(0)), ["nom"] = S(r, 1) });
            return new JsonObject { ["ok"] = true, ["liste"] = liste };
        }

        private string TermeAffaire()
        {
            try
            {
                // Uses the first settings row; if it is missing or empty, or the query fails, the
                // default term is "Affaire".
                using var cmd = Cmd("SELECT FIRST 1 TERMEAFFAIRE FROM PARAMDOSSIER ORDER BY IDPARAMDOSSIER");
                string t = Convert.ToString(cmd.ExecuteScalar())?.Trim() ?? "";
                // Only the first letter is raised: "chantier" becomes "Chantier".
                return t == "" ? "Affaire" : char.ToUpper(t[0]) + t.Substring(1);
            }
            catch (Exception)
            {
                return "Affaire";
            }
        }

        /// <summary>
        /// The stored colour holds red in the low byte, then green, then blue: 255 (0x0000FF) gives
        /// "#FF0000", and 0xFF8000 gives "#0080FF".
        /// </summary>
        private static string Couleur(int c) => "#" + (c & 0xFF).ToString("X2") + ((c >> 8) & 0xFF).ToString("X2") + ((c >> 16) & 0xFF).ToString("X2");

        /// <summary>Un rendez-vous (TACHE) ; l'indice des colonnes est celui de SelectRdv.</summary>
        private static JsonObject LitRdv(FbDataReader r)
        {
            // Colours are read as nullable, so the background default applies to both null and 0
            // while text falls back to black only when null.
            int? fond = r.IsDBNull(13) ? (int?)null : Convert.ToInt32(r.GetValue(13));
            int? txt = r.IsDBNull(14) ? (int?)null : Convert.ToInt32(r.GetValue(14));
            var o = new JsonObject
            {
                ["id"] = L(r, 0),
                ["libelle"] = S(r, 1),
                ["debut"] = DateHeure(r.GetDateTime(2)),
                ["fin"] = DateHeure(r.GetDateTime(3)),
                ["descriptif"] = S(r, 4),
                ["auteur"] = S(r, 5),
                ["journee"] = L(r, 8) != 0,
                ["idType"] = L(r, 9),
                ["idPersonne"] = L(r, 10),
                ["numClient"] = L(r, 11),
                ["type"] = S(r, 12),
                ["personne"] = S(r, 23),
                ["fond"] = fond == null || fond == 0 ? "#D3D3D3" : Couleur(fond.Value),
                ["texte"] = txt == null ? "#000000" : Couleur(txt.Value),
                ["fait"] = S(r, 24) != "",               // images Coche16.png
                ["important"] = L(r, 25) != 0,
                ["client"] = L(r, 11) != 0,
                ["cr"] = (int)L(r, 27),
                ["verrou"] = L(r, 7) != 0,
                ["repete"] = S(r, 26) != "",          // NUMTACHEREPETEE renseigné
                ["duplique"] = S(r, 6) != "",
                ["dm"] = Marque(r, 28)                      // DATEMODIF en ticks
            };
            // The client card is added only when a client is linked and its row still exists; a
            // dangling NUMCLIENT leaves "client" true with no "fiche".
            if (L(r, 11) != 0 && !r.IsDBNull(15))
                o["fiche"] = new JsonObject
                {
                    ["id"] = L(r, 11), ["nom"] = S(r, 15), ["adresse"] = S(r, 16), ["cp"] = S(r, 17),
                    ["ville"] = S(r, 18), ["pays"] = S(r, 19), ["telephone"] = S(r, 20), ["mobile"] = S(r, 21),
                    ["email"] = S(r, 22)
                };
            return o;
        }

        /// <summary>Rendez-vous d'un collaborateur sur une période de 62 jours au plus.</summary>
        private JsonObject Rdvs(long idPersonne, DateTime du, DateTime au)
        {
            // The end must be after the start and within 62 days of it: a period of 62 days
            // passes, one of 63 is refused.
            if (au <= du || (au - du).TotalDays > 62)
                throw new MessageException("Période incorrecte.");
            // The version is read before the list, so a change made during the read shows up as a
            // different version next time.
            string version = VersionTaches();
            var liste = new JsonArray();
            // Overlap test: any appointment that starts before the end of the period and ends
            // after its start, including those that stretch across either boundary.
            using (var cmd = Cmd(SelectRdv + "WHERE T.PECLEUNIK = @P AND T.DATEDEBUT < @AU AND T.DATEFIN > @DU ORDER BY T.DATEDEBUT",
                ("@P", idPersonne), ("@DU", du), ("@AU", au)))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    liste.Add(LitRdv(r));
            return new JsonObject { ["ok"] = true, ["liste"] = liste, ["version"] = version };
        }

        private JsonObject LitUnRdv(long id)
        {
            using var cmd = Cmd(SelectRdv + "WHERE T.IDTACHE = @I", ("@I", id));
            using var r = cmd.ExecuteReader();
            // Null when the id no longer exists, which the callers report as "absent".
            return r.Read() ? LitRdv(r) : null;
        }

        private JsonObject UnRdv(long id)
        {
            JsonObject rdv = LitUnRdv(id);
            // A missing appointment is still ok, with "absent" set, so the phone can drop it from
            // its copy.
            return rdv != null ? new JsonObject { ["ok"] = true, ["rdv"] = rdv } : new JsonObject { ["ok"] = true, ["absent"] = true };
        }

        /// <summary>Version des tables TACHE et CRV (nombre|dernière modification|dernier identifiant|nombre et dernier identifiant des comptes rendus).</summary>
        private string VersionTaches()
        {
            // One row with the count, latest DATEMODIF and highest id of TACHE, then the count and
            // highest id of CRV.
            using var cmd = Cmd("SELECT COUNT(*), MAX(DATEMODIF), MAX(IDTACHE), (SELECT COUNT(*) FROM CRV), (SELECT MAX(IDCRV) FROM CRV) FROM TACHE");
            using var r = cmd.ExecuteReader();
            // Any insert, deletion or DATEMODIF change alters the count, the latest date or the
            // highest id, as does a report added or deleted (the count of reports of each
            // appointment), and the phone compares the string as a whole. An empty table gives a
            // count of 0 and empty parts.
            return r.Read() ? Convert.ToString(r.GetValue(0)) + "|" + Convert.ToString(r.GetValue(1)) + "|" + Convert.ToString(r.GetValue(2)) + "|" + Convert.ToString(r.GetValue(3)) + "|" + Convert.ToString(r.GetValue(4)) : "";
        }

        /// <summary>La marque est la date en ticks de DATEMODIF. 0 = identique, 1 = le rendez-vous
        /// a changé, 2 = le rendez-vous a été supprimé.</summary>
        private JsonObject EtatRdv(long id, string marque)
        {
            using var cmd = Cmd("SELECT DATEMODIF FROM TACHE WHERE IDTACHE = @I", ("@I", id));
            using var r = cmd.ExecuteReader();
            // 2 when the row is gone, 0 when the ticks of DATEMODIF equal the mark the phone
            // holds, 1 otherwise; a null DATEMODIF matches only an empty mark.
            int etat = !r.Read() ? 2 : (Marque(r, 0) == marque ? 0 : 1);
            return new JsonObject { ["ok"] = true, ["etat"] = etat };
        }

        /// <summary>Date au format « jj/mm/aaaa à hh:mm ».</summary>
        private static string JourHeureTexte(DateTime d) => d.ToString("dd/MM/yyyy") + " à " + d.ToString("HH:mm");

        /// <summary>Bulle du rendez-vous ; la fiche n'y figure que si elle est renseignée.</summary>
        private static string Bulle(DateTime debut, DateTime fin, string auteur, string libelle, string typeLibelle, string descriptif, string terme, string clientNom, string clientCpVille)
        {
            // Builds the tooltip text stored in BULLE, one CRLF line per field.
            var s = new System.Text.StringBuilder();
            s.Append("Tâche du ").Append(JourHeureTexte(debut)).Append(" au ").Append(JourHeureTexte(fin)).Append("\r\n");
            s.Append("Créée par : ").Append(auteur).Append("\r\n");
            s.Append("Libellé Tâche : ").Append(libelle).Append("\r\n");
            s.Append("Type de tâche : ").Append(typeLibelle).Append("\r\n");
            s.Append("Descriptif : ").Append(descriptif).Append("\r\n");
            // The client line appears only when clientNom is not null, which EnregistreRdv ensures
            // only when a client is linked.
            if (clientNom != null)
                s.Append(terme + " : ").Append(clientNom).Append(" - ").Append(clientCpVille).Append("\r\n");
            return s.ToString();
        }

        // ------------------------------------------------------------------ édition des rendez-vous

        /// <summary>Enregistre le rendez-vous (création si id est nul) : libellé, type, collaborateur
        /// et dates obligatoires, début avant la fin, rendez-vous verrouillé intouchable. Les
        /// documents suivent ou quittent le rendez-vous qui change de fiche, et les rendez-vous
        /// dupliqués sont mis à jour avec lui si demandé.</summary>
        private JsonObject EnregistreRdv(JsonObject d)
        {
            long id = Long(d, "id");
            bool creation = id == 0;
            // Creation needs A_TACHE and a change needs M_TACHE; the check comes before any
            // validation.
            Exige(creation ? "A_TACHE" : "M_TACHE");
            // Trimmed, then cut to 50 characters to fit the column.
            string libelle = Coupe(Texte(d, "libelle").Trim(), 50);       // Varchar(50)
            if (libelle == "")
                throw new MessageException("Vous devez obligatoirement donner un libellé au rendez-vous.");
            long idType = Long(d, "idType");
            long idPersonne = Long(d, "idPersonne");
            long numClient = Long(d, "numClient");
            bool journee = Bool(d, "journee");
            // Both dates must parse and the start must come strictly before the end; equal times
            // are refused.
            DateTime debut = JourHeure(Texte(d, "debut")), fin = JourHeure(Texte(d, "fin"));
            if (debut >= fin)
                throw new MessageException("La date et l'heure de début doivent être avant la date et l'heure de fin.");
            string descriptif = Coupe(Texte(d, "descriptif"), 2000);
            string sortDocuments = Texte(d, "sortDocuments");
            bool avecDupliquees = Bool(d, "avecDupliquees");
            string typeLibelle;
            // The type must exist; its label is used in the tooltip.
            using (var cmd = Cmd("SELECT LIBTACHE FROM TYPETACHE WHERE IDTYPETACHE = @T", ("@T", idType)))
            {
                object v = cmd.ExecuteScalar();
                if (v == null)
                    throw new MessageException("Vous devez choisir un type de rendez-vous.");
                typeLibelle = Convert.ToString(v)?.Trim() ?? "";
            }
            // The collaborator must exist, but may be anyone, not only the one signed in.
            using (var cmd = Cmd("SELECT COUNT(*) FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", idPersonne)))
                if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                    throw new MessageException("Vous devez choisir le collaborateur.");
            string clientNom = null, clientCpVille = "";
            // A linked client must still exist; its postcode and city are joined for the tooltip.
            if (numClient != 0)
            {
                using var cmd = Cmd("SELECT NOM, CODEPOSTAL, VILLE FROM CLIENT WHERE NUMCLIENT = @C", ("@C", numClient));
                using var r = cmd.ExecuteReader();
                if (!r.Read())
                    throw new MessageException("Cette fiche n'existe plus.");
                clientNom = S(r, 0);
                clientCpVille = (S(r, 1) + " " + S(r, 2)).Trim();
            }
            string terme = TermeAffaire();

            if (creation)
            {
                // The demonstration check runs only on creation, after all the field checks.
                if (DemoAtteinte("TACHE", 49))
                    throw new MessageException("En version DEMO, vous ne pouvez pas créer plus de 50 rendez-vous.");
                // The author of a new appointment is the name of the collaborator signed in on
                // this session.
                string auteurCree = _nomCollaborateur;
                using var cmd = Cmd("INSERT INTO TACHE (LIBTACHE, DATEDEBUT, DATEFIN, IDTYPETACHE, PECLEUNIK, DESCRIPTIF, AUTEUR, JE, NUMCLIENT, BULLE, DATEMODIF, IMPORTANCE, IMAGES) VALUES (@LIB, @DD, @DF, @TY, @PE, @DE, @AU, @JE, @CL, @BU, @DM, 0, '') RETURNING IDTACHE",
                    ("@LIB", libelle), ("@DD", debut), ("@DF", fin), ("@TY", idType), ("@PE", idPersonne), ("@DE", descriptif),
                    ("@AU", auteurCree), ("@JE", journee ? 1 : 0), ("@CL", Lien(numClient)), ("@BU", Bulle(debut, fin, auteurCree, libelle, typeLibelle, descriptif, terme, clientNom, clientCpVille)),
                    ("@DM", DateTime.Now));
                return new JsonObject { ["ok"] = true, ["id"] = Convert.ToInt64(cmd.ExecuteScalar()) };
            }

            string auteur, lien;
            long ancienClient;
            using (var cmd = Cmd("SELECT AUTEUR, NUMTACHELIAISON, VERROUILLEPAR, NUMCLIENT FROM TACHE WHERE IDTACHE = @I", ("@I", id)))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read())
                    throw new MessageException("Ce rendez-vous a été supprimé par un autre poste pendant que vous le consultiez.");
                // Locked appointments are refused before any change; a change keeps the original
                // author.
                if (L(r, 2) != 0)
                    throw new MessageException("Ce rendez-vous est verrouillé dans le logiciel PC : il ne peut pas être modifié ni supprimé ici.");
                auteur = S(r, 0);
                lien = S(r, 1);
                ancienClient = L(r, 3);
            }
            // Documents only move when the appointment already had a client and that client
            // changes; otherwise any instruction for them is ignored.
            if (ancienClient == numClient || ancienClient == 0)
                sortDocuments = "";
            // Without the duplicates option NUMTACHELIAISON is set to "" below, so the appointment
            // leaves its group of copies.
            string liaison = avecDupliquees ? lien : "";
            // Every write below runs in this transaction; leaving without Commit after an
            // exception rolls back the main update, the document move and the copies together.
            using var tx = _cnx.BeginTransaction();
            using (var maj = Cmd("UPDATE TACHE SET LIBTACHE = @LIB, DATEDEBUT = @DD, DATEFIN = @DF, IDTYPETACHE = @TY, PECLEUNIK = @PE, DESCRIPTIF = @DE, AUTEUR = @AU, JE = @JE, NUMCLIENT = @CL, BULLE = @BU, DATEMODIF = @DM, NUMTACHELIAISON = @LI WHERE IDTACHE = @ID",
                ("@LIB", libelle), ("@DD", debut), ("@DF", fin), ("@TY", idType), ("@PE", idPersonne), ("@DE", descriptif),
                ("@AU", auteur), ("@JE", journee ? 1 : 0), ("@CL", Lien(numClient)), ("@BU", Bulle(debut, fin, auteur, libelle, typeLibelle, descriptif, terme, clientNom, clientCpVille)),
                ("@DM", DateTime.Now), ("@LI", liaison), ("@ID", id)))
            {
                maj.Transaction = tx;
                maj.ExecuteNonQuery();
            }
            if (sortDocuments == "LAISSER" || sortDocuments == "DEPLACER")
            {
                // LAISSER detaches the documents from the appointment, and DEPLACER keeps them on
                // it and moves them to the new client.
                using var docs = sortDocuments == "LAISSER"
                    ? Cmd("UPDATE DOCUMENT SET IDTACHE = NULL WHERE IDTACHE = @T", ("@T", id))
                    : Cmd("UPDATE DOCUMENT SET NUMCLIENT = @C WHERE IDTACHE = @T", ("@C", numClient), ("@T", id));
                docs.Transaction = tx;
                docs.ExecuteNonQuery();
            }
            if (liaison != "")
            {
                // date, libellé, type, descriptif et fiche des autres copies ; ni collaborateur ni auteur
                var autres = new List<(long id, string auteur)>();
                // The other copies are read inside the transaction so that the rows seen and
                // updated are consistent with the main update.
                using (var cmd = Cmd("SELECT IDTACHE, AUTEUR FROM TACHE WHERE NUMTACHELIAISON = @L AND IDTACHE <> @I", ("@L", liaison), ("@I", id)))
                {
                    cmd.Transaction = tx;
                    using var ra = cmd.ExecuteReader();
                    while (ra.Read())
                        autres.Add((L(ra, 0), S(ra, 1)));
                }
                foreach (var (idAutre, auteurAutre) in autres)
                {
                    // Each copy keeps its own collaborator and author, and its tooltip is built
                    // with its own author.
                    string bulle = Bulle(debut, fin, auteurAutre, libelle, typeLibelle, descriptif, terme, clientNom, clientCpVille);
                    using var maj2 = Cmd("UPDATE TACHE SET DATEDEBUT = @DD, DATEFIN = @DF, LIBTACHE = @LIB, DESCRIPTIF = @DE, IDTYPETACHE = @TY, JE = @JE, NUMCLIENT = @CL, BULLE = @BU, DATEMODIF = @DM WHERE IDTACHE = @ID",
                        ("@DD", debut), ("@DF", fin), ("@LIB", libelle), ("@DE", descriptif), ("@TY", idType),
                        ("@JE", journee ? 1 : 0), ("@CL", Lien(numClient)), ("@BU", bulle), ("@DM", DateTime.Now), ("@ID", idAutre));
                    maj2.Transaction = tx;
                    maj2.ExecuteNonQuery();
                }
            }
            tx.Commit();
            return new JsonObject { ["ok"] = true, ["id"] = id };
        }

        /// <summary>Supprime le rendez-vous (le sien, ou avec le droit S_TACHEAUTRE) et, si demandé,
        /// ses copies dupliquées non verrouillées.</summary>
        private JsonObject SupprimeRdv(long id, bool aussiDupliquees)
        {
            // S_TACHE is always needed; deleting someone else's appointment also needs
            // S_TACHEAUTRE.
            Exige("S_TACHE");
            string auteur, lien;
            using (var cmd = Cmd("SELECT AUTEUR, NUMTACHELIAISON, VERROUILLEPAR FROM TACHE WHERE IDTACHE = @I", ("@I", id)))
            using (var r = cmd.ExecuteReader())
            {
                // An id that no longer exists counts as already deleted.
                if (!r.Read())
                    return Ok();
                if (L(r, 2) != 0)
                    throw new MessageException("Ce rendez-vous est verrouillé dans le logiciel PC : il ne peut pas être modifié ni supprimé ici.");
                auteur = S(r, 0);
                lien = S(r, 1);
            }
            bool autre = Droit("S_TACHEAUTRE");
            // Authorship is matched by name, ignoring case; an appointment with an empty author
            // can be deleted by anyone holding S_TACHE.
            bool sien = string.Equals(auteur, _nomCollaborateur.Trim(), StringComparison.OrdinalIgnoreCase);
            if (auteur != "" && !sien && !autre)
                throw new MessageException("Ce rendez-vous a été créé par " + auteur + " : vous ne pouvez pas le supprimer.");
            using var tx = _cnx.BeginTransaction();
            try
            {
                using (var cmd = Cmd("DELETE FROM TACHE WHERE IDTACHE = @I", ("@I", id)))
                {
                    cmd.Transaction = tx;
                    cmd.ExecuteNonQuery();
                }
                // sans le droit S_TACHEAUTRE, seules les copies sans auteur ou à soi
                string auteurFiltre = autre ? "" : " AND (TRIM(COALESCE(AUTEUR, '')) = '' OR UPPER(TRIM(AUTEUR)) = UPPER(@AUT))";
                // Copies are deleted only when asked and when the appointment belongs to a group;
                // locked copies always stay, and without S_TACHEAUTRE so do copies written by
                // others.
                if (aussiDupliquees && lien != "")
                {
                    using var cmd = Cmd("DELETE FROM TACHE WHERE NUMTACHELIAISON = @L AND COALESCE(VERROUILLEPAR, 0) = 0" + auteurFiltre,
                        ("@L", lien), ("@AUT", _nomCollaborateur.Trim()));
                    cmd.Transaction = tx;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return Ok();
            }
            finally { tx.Dispose(); }
        }

        /// <summary>Bascule « Réalisé » (coche) ou « Important » ; avec les dupliquées, tout le lot
        /// prend la même valeur, sinon le rendez-vous quitte son lot.</summary>
        private JsonObject BasculeRdv(long id, bool realise, bool avecDupliquees)
        {
            // Both toggles need M_TACHE only.
            Exige("M_TACHE");
            bool fait, important;
            string lien;
            using (var cmd = Cmd("SELECT IMAGES, IMPORTANCE, NUMTACHELIAISON FROM TACHE WHERE IDTACHE = @I", ("@I", id)))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read())
                    throw new MessageException("Ce rendez-vous n'existe plus.");
                fait = S(r, 0) != "";
                important = L(r, 1) != 0;
                lien = S(r, 2);
            }
            // Done is stored as a non-empty IMAGES value and importance as 1, so each toggle
            // inverts the value read just above.
            string colonne = realise ? "IMAGES" : "IMPORTANCE";
            // The new value comes from this appointment alone: if it was not done and a copy was,
            // both become done when the whole group is updated.
            object valeur = realise ? (fait ? "" : "Coche16.png") : (important ? 0 : 1);
            using var tx = _cnx.BeginTransaction();
            try
            {
                using (var cmd = Cmd("UPDATE TACHE SET " + colonne + " = @V, DATEMODIF = @D WHERE IDTACHE = @I",
                    ("@V", valeur), ("@D", DateTime.Now), ("@I", id)))
                {
                    cmd.Transaction = tx;
                    cmd.ExecuteNonQuery();
                }
                if (lien != "")
                {
                    // With the option the whole group takes the value; without it only this
                    // appointment changed, and it leaves its group.
                    using var cmd = avecDupliquees
                        ? Cmd("UPDATE TACHE SET " + colonne + " = @V, DATEMODIF = @D WHERE NUMTACHELIAISON = @L", ("@V", valeur), ("@D", DateTime.Now), ("@L", lien))
                        : Cmd("UPDATE TACHE SET NUMTACHELIAISON = '', DATEMODIF = @D WHERE IDTACHE = @I", ("@D", DateTime.Now), ("@I", id));
                    cmd.Transaction = tx;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return Ok();
            }
            finally { tx.Dispose(); }
        }

        // ------------------------------------------------------------------ fiches clients (CLIENT)

        /// <summary>Une fiche CLIENT.</summary>
        private static JsonObject LitClient(FbDataReader r) => new JsonObject
        {
            ["id"] = L(r, 0),
            ["nom"] = S(r, 1),
            ["adresse"] = S(r, 2),
            ["cp"] = S(r, 3),
            ["ville"] = S(r, 4),
            ["pays"] = S(r, 5),
            ["telephone"] = S(r, 6),
            ["mobile"] = S(r, 7),
            ["email"] = S(r, 8)
        };

        /// <summary>Toutes les fiches sans texte, sinon les cinquante premières dont le nom, la ville
        /// ou un numéro contient le texte.</summary>
        private JsonObject Clients(string texte)
        {
            var liste = new JsonArray();
            // Without text every client is returned. With text, "dup" becomes "%DUP%" and is
            // matched against the upper-cased name and city and the raw phone numbers, returning
            // at most 50. An empty text gives "%%", which matches any non-null value.
            using var cmd = texte == null
                ? Cmd("SELECT NUMCLIENT, NOM, ADRESSE, CODEPOSTAL, VILLE, PAYS, TELEPHONE, MOBILE, EMAIL FROM CLIENT ORDER BY NOM")
                : Cmd("SELECT FIRST 50 NUMCLIENT, NOM, ADRESSE, CODEPOSTAL, VILLE, PAYS, TELEPHONE, MOBILE, EMAIL FROM CLIENT WHERE UPPER(NOM) LIKE @T OR UPPER(VILLE) LIKE @T OR TELEPHONE LIKE @T OR MOBILE LIKE @T ORDER BY NOM",
                    ("@T", "%" + texte.Trim().ToUpperInvariant() + "%"));
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    liste.Add(LitClient(r));
            return new JsonObject { ["ok"] = true, ["liste"] = liste };
        }

        private JsonObject LitUnClient(long id)
        {
            // Same columns as LitClient plus OBSERVATIONS at index 9, sent as "notes".
            using var cmd = Cmd("SELECT NUMCLIENT, NOM, ADRESSE, CODEPOSTAL, VILLE, PAYS, TELEPHONE, MOBILE, EMAIL, OBSERVATIONS FROM CLIENT WHERE NUMCLIENT = @C", ("@C", id));
            using var r = cmd.ExecuteReader();
            if (!r.Read())
                return null;
            var o = LitClient(r);
            o["notes"] = S(r, 9);
            return o;
        }

        private JsonObject UnClient(long id)
        {
            JsonObject client = LitUnClient(id);
            return client != null ? new JsonObject { ["ok"] = true, ["client"] = client } : new JsonObject { ["ok"] = true, ["absent"] = true };
        }

        /// <summary>Une fiche, ses trois prochains rendez-vous et son dernier compte-rendu.</summary>
        private JsonObject FicheClient(long id)
        {
            // A missing client is still ok, with "absent" set, like UnRdv.
            JsonObject client = LitUnClient(id);
            if (client == null)
                return new JsonObject { ["ok"] = true, ["absent"] = true };
            // les prochains rendez-vous
            JsonNode prochains = RdvsClient(id, true, 3, 0)["liste"].DeepClone();
            JsonObject dernierCr = null;
            // Reuses the list query, which cuts the comment to 2000 characters, with FIRST 1
            // inserted after SELECT; the newest date wins, then the highest id.
            using (var cmd = Cmd("SELECT FIRST 1 " + SelectCrvListe.Substring("SELECT ".Length) + "WHERE R.NUMCLIENT = @C ORDER BY R.DATE_ DESC, R.IDCRV DESC",
                    ("@C", id)))
            using (var r = cmd.ExecuteReader())
                if (r.Read())
                    dernierCr = LitCrv(r);
            return new JsonObject { ["ok"] = true, ["client"] = client, ["prochains"] = prochains, ["dernierCr"] = dernierCr };
        }

        /// <summary>Crée ou modifie une fiche ; le nom est obligatoire. En version de démonstration,
        /// la création est limitée.</summary>
        private JsonObject EnregistreClient(JsonObject d)
        {
            // Each field is trimmed and cut to its column size.
            string Champ(string nom, int maxi) => Coupe(Texte(d, nom).Trim(), maxi);
            long id = Long(d, "id");
            // Creation needs A_CLIENT and a change needs M_CLIENT.
            Exige(id == 0 ? "A_CLIENT" : "M_CLIENT");
            string nom = Champ("nom", 250);                    // Varchar(250)
            if (nom == "")
                throw new MessageException("Veuillez indiquer le nom de la fiche.");
            // City and country are stored in upper case; the notes are cut but not trimmed.
            string adresse = Champ("adresse", 250), cp = Champ("cp", 10), ville = Champ("ville", 100).ToUpperInvariant(),
                   pays = Champ("pays", 100).ToUpperInvariant(), telephone = Champ("telephone", 20),
                   mobile = Champ("mobile", 20), email = Champ("email", 250),
                   notes = Coupe(Texte(d, "notes"), 500);  // Varchar(500)

            if (id == 0)
            {
                // In demonstration mode, creation stops once the table holds 5 clients (count >
                // 4).
                if (DemoAtteinte("CLIENT", 4))
                    throw new MessageException("En version DEMO, vous ne pouvez pas créer plus de 5 fiches (" + TermeMin() + ").");
                // The code is "PC", the collaborator id, the time as HHmmssff and the date as
                // eight digits: collaborator 12 at 14:03:07.25 starts with "PC1214030725".
                string code = "PC" + _collaborateur + DateTime.Now.ToString("HHmmssff") + DateTime.Today.ToString("yyyyMMdd");
                using var cmd = Cmd("INSERT INTO CLIENT (CODE, NOM, ADRESSE, CODEPOSTAL, VILLE, PAYS, TELEPHONE, MOBILE, EMAIL, OBSERVATIONS, CIVILITE, PECLEUNIK, DATEMODIF) VALUES (@CO, @NO, @AD, @CP, @VI, @PA, @TE, @MO, @EM, @OB, 1, @PE, @DM) RETURNING NUMCLIENT",
                    ("@CO", code), ("@NO", nom), ("@AD", adresse), ("@CP", cp), ("@VI", ville), ("@PA", pays),
                    ("@TE", telephone), ("@MO", mobile), ("@EM", email), ("@OB", notes), ("@PE", Lien(_collaborateur)), ("@DM", DateTime.Now));
                // The id assigned by the database is read back through RETURNING.
                id = Convert.ToInt64(cmd.ExecuteScalar());
            }
            else
            {
                using var cmd = Cmd("UPDATE CLIENT SET NOM = @NO, ADRESSE = @AD, CODEPOSTAL = @CP, VILLE = @VI, PAYS = @PA, TELEPHONE = @TE, MOBILE = @MO, EMAIL = @EM, OBSERVATIONS = @OB, DATEMODIF = @DM WHERE NUMCLIENT = @ID",
                    ("@NO", nom), ("@AD", adresse), ("@CP", cp), ("@VI", ville), ("@PA", pays),
                    ("@TE", telephone), ("@MO", mobile), ("@EM", email), ("@OB", notes), ("@DM", DateTime.Now), ("@ID", id));
                // An UPDATE of a missing id changes nothing and is not reported; the reread below
                // then returns null.
                cmd.ExecuteNonQuery();
            }
            // The saved record is read back, so the phone shows the values as stored after cutting
            // and upper-casing.
            return new JsonObject { ["ok"] = true, ["client"] = LitUnClient(id) };
        }

        /// <summary>Le terme des fiches en minuscule, sauf un sigle.</summary>
        private string TermeMin()
        {
            // Lowers the first letter unless the second letter is upper case: "Chantier" becomes
            // "chantier", and a single letter is always lowered.
            string t = TermeAffaire();
            if (t.Length <= 1 || !char.IsUpper(t[1]))   // sigle : « SAV » ne devient pas « sav »
                return char.ToLower(t[0]) + t.Substring(1);
            return t;
        }

        /// <summary>Les rendez-vous de la fiche la quittent, puis la fiche est supprimée.</summary>
        private JsonObject SupprimeClient(long id)
        {
            // S_CLIENT is the only check; both steps share one transaction, so appointments are
            // not unlinked unless the client is deleted too.
            Exige("S_CLIENT");
            using var tx = _cnx.BeginTransaction();
            // Unlinking touches DATEMODIF, so phones that hold those appointments see them as
            // changed.
            using (var cmd = Cmd("UPDATE TACHE SET NUMCLIENT = NULL, DATEMODIF = @D WHERE NUMCLIENT = @C", ("@D", DateTime.Now), ("@C", id)))
            {
                cmd.Transaction = tx;
                cmd.ExecuteNonQuery();
            }
            using (var cmd = Cmd("DELETE FROM CLIENT WHERE NUMCLIENT = @C", ("@C", id)))
            {
                cmd.Transaction = tx;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return Ok();
        }

        /// <summary>Rendez-vous d'une fiche : à venir, ou déjà passés (le plus récent d'abord),
        /// selon leur date de fin, page par page.</summary>
        private JsonObject RdvsClient(long numClient, bool aVenir, int nombre, int passer)
        {
            // Page size is held to 1..100 and the offset to at least 0: a size of 0 becomes 1, 500
            // becomes 100, and an offset of -3 becomes 0.
            nombre = Math.Clamp(nombre, 1, 100);
            passer = Math.Max(0, passer);
            // Both numbers are ints after clamping; an appointment is upcoming while its end is
            // still ahead, listed soonest first, and past ones come latest first.
            string sql = "SELECT FIRST " + nombre + " SKIP " + passer + " " + SelectRdv.Substring("SELECT ".Length)
                       + (aVenir ? "WHERE T.NUMCLIENT = @C AND T.DATEFIN >= @M ORDER BY T.DATEDEBUT"
                                 : "WHERE T.NUMCLIENT = @C AND T.DATEFIN < @M ORDER BY T.DATEDEBUT DESC");
            var liste = new JsonArray();
            using var cmd = Cmd(sql, ("@C", numClient), ("@M", DateTime.Now));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                liste.Add(LitRdv(r));
            return new JsonObject { ["ok"] = true, ["liste"] = liste };
        }

        // ------------------------------------------------------------------ comptes-rendus (CRV)

        /// <summary>Un compte-rendu ; l'indice des colonnes est celui de SelectCrv.</summary>
        private static JsonObject LitCrv(FbDataReader r) => new JsonObject
        {
            ["id"] = L(r, 0),
            ["date"] = (r.IsDBNull(1) ? DateTime.Today : r.GetDateTime(1)).ToString("yyyy-MM-dd", Inv),
            ["texte"] = r.IsDBNull(2) ? "" : Convert.ToString(r.GetValue(2)),
            ["numClient"] = L(r, 3),
            ["idTache"] = L(r, 4),
            ["idAuteur"] = L(r, 5),
            ["nomClient"] = S(r, 6),
            ["nomAuteur"] = S(r, 7)
        };

        /// <summary>Les comptes-rendus d'un rendez-vous, d'une fiche ou d'un mois ; le texte est
        /// coupé à 2000 caractères.</summary>
        private JsonObject ComptesRendus(string mois, long numClient, long idTache)
        {
            var liste = new JsonArray();
            // The comment is cut to 2000 characters in SQL so that lists stay small.
            const string sql = "SELECT R.IDCRV, R.DATE_, CAST(SUBSTRING(R.COMMENTAIRE FROM 1 FOR 2000) AS VARCHAR(2000) CHARACTER SET UTF8) AS COMMENTAIRE, R.NUMCLIENT, R.IDTACHE, R.PECLEUNIK, K.NOM, P.NOMPRENOM FROM CRV R LEFT JOIN CLIENT K ON K.NUMCLIENT = R.NUMCLIENT LEFT JOIN PERSONNE P ON P.PECLEUNIK = R.PECLEUNIK ";
            FbCommand cmd;
            // The appointment id wins over the client id, and the month is used only when both are
            // 0.
            if (idTache != 0)
                cmd = Cmd(sql + "WHERE R.IDTACHE = @I ORDER BY R.DATE_ DESC, R.IDCRV DESC", ("@I", idTache));
            else if (numClient != 0)
                cmd = Cmd(sql + "WHERE R.NUMCLIENT = @I ORDER BY R.DATE_ DESC, R.IDCRV DESC", ("@I", numClient));
            else
            {
                // The month arrives as yyyy-MM; a bad value throws "Date incorrecte." through
                // Jour. The range runs from the first of that month up to, but not including, the
                // first of the next.
                DateTime d = Jour(mois + "-01");
                cmd = Cmd(sql + "WHERE R.DATE_ >= @D AND R.DATE_ < @F ORDER BY R.DATE_ DESC, R.IDCRV DESC", ("@D", d), ("@F", d.AddMonths(1)));
            }
            using (cmd)
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    liste.Add(LitCrv(r));
            return new JsonObject { ["ok"] = true, ["liste"] = liste };
        }

        /// <summary>
        /// Built once from SelectCrv; it gives the same columns as SelectCrv with the comment cut
        /// like in ComptesRendus.
        /// </summary>
        private static readonly string SelectCrvListe = SelectCrv.Replace("R.COMMENTAIRE,", "CAST(SUBSTRING(R.COMMENTAIRE FROM 1 FOR 2000) AS VARCHAR(2000) CHARACTER SET UTF8) AS COMMENTAIRE,");

        private JsonObject LitUnCompteRendu(long id)
        {
            // A single report is read with its full comment, unlike the lists.
            using var cmd = Cmd(SelectCrv + "WHERE R.IDCRV = @I", ("@I", id));
            using var r = cmd.ExecuteReader();
            return r.Read() ? LitCrv(r) : null;
        }

        private JsonObject UnCompteRendu(long id)
        {
            JsonObject cr = LitUnCompteRendu(id);
            return cr != null ? new JsonObject { ["ok"] = true, ["cr"] = cr } : new JsonObject { ["ok"] = true, ["absent"] = true };
        }

        /// <summary>Seul le collaborateur qui a créé le compte-rendu peut le modifier ou le supprimer.</summary>
        private JsonObject EnregistreCompteRendu(JsonObject d)
        {
            long id = Long(d, "id");
            string texte = Texte(d, "texte");
            // An id of 0 means creation: A_CRV, the demonstration limit of 20 (count > 19),
            // today's date, and the signed-in collaborator as author. Appointment and client ids
            // of 0 are stored as NULL.
            if (id == 0)
            {
                Exige("A_CRV");
                if (DemoAtteinte("CRV", 19))
                    throw new MessageException("En version DEMO, vous ne pouvez pas créer plus de 20 comptes-rendus.");
                long idTache = Long(d, "idTache"), numClient = Long(d, "numClient");
                using var cmd = Cmd("INSERT INTO CRV (DATE_, PECLEUNIK, COMMENTAIRE, IDTACHE, NUMCLIENT) VALUES (@DA, @PE, @CO, @TA, @CL) RETURNING IDCRV",
                    ("@DA", DateTime.Today), ("@PE", Lien(_collaborateur)), ("@CO", texte), ("@TA", Lien(idTache)), ("@CL", Lien(numClient)));
                return new JsonObject { ["ok"] = true, ["id"] = Convert.ToInt64(cmd.ExecuteScalar()) };
            }
            Exige("M_CRV");
            // A change needs M_CRV and an existing report.
            JsonObject cr = LitUnCompteRendu(id) ?? throw new MessageException("Ce compte rendu n'existe plus.");
            // Only the author may edit; a report without an author has idAuteur 0, which never
            // equals a signed-in collaborator. Only the comment changes.
            if (cr["idAuteur"].GetValue<long>() != _collaborateur)
                throw new MessageException("Vous n'êtes pas le créateur de ce compte-rendu. Vous ne pouvez donc pas le modifier.");
            using (var cmd = Cmd("UPDATE CRV SET COMMENTAIRE = @CO WHERE IDCRV = @ID", ("@CO", texte), ("@ID", id)))
                cmd.ExecuteNonQuery();
            return new JsonObject { ["ok"] = true, ["id"] = id };
        }

        private JsonObject SupprimeCompteRendu(long id)
        {
            // A missing report counts as already deleted; otherwise the same author rule as
            // editing applies.
            Exige("S_CRV");
            JsonObject cr = LitUnCompteRendu(id);
            if (cr == null)
                return Ok();
            if (cr["idAuteur"].GetValue<long>() != _collaborateur)
                throw new MessageException("Vous n'êtes pas le créateur de ce compte-rendu. Vous ne pouvez donc pas le supprimer.");
            using var cmd = Cmd("DELETE FROM CRV WHERE IDCRV = @I", ("@I", id));
            cmd.ExecuteNonQuery();
            return Ok();
        }

        // ------------------------------------------------------------------ documents (DOCUMENT)

        private const long TailleMaxiDocument = 50L * 1024 * 1024;
        /// <summary>
        /// Also sent by DocumentInfo when a stored document has a banned extension.
        /// </summary>
        private const string MessageTypeInterdit = "Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).";

        /// <summary>Programmes, scripts et raccourcis ne sont pas acceptés comme documents.</summary>
        private static bool TypeInterdit(string nom) => ExtensionsInterdites.Contains(System.IO.Path.GetExtension((nom ?? "").Trim().TrimEnd('.', ' ')));

        /// <summary>
        /// Compared ignoring case, so ".EXE" is banned too; a name without an extension gives ""
        /// and is accepted.
        /// </summary>
        private static readonly HashSet<string> ExtensionsInterdites = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".com", ".bat", ".cmd", ".msi", ".msp", ".mst",
            ".scr", ".pif", ".cpl", ".dll", ".sys", ".drv", ".ocx",
            ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".ws",
            ".ps1", ".psm1", ".psd1", ".ps1xml", ".hta", ".jar",
            ".lnk", ".url", ".scf", ".reg", ".inf", ".msc", ".chm",
            ".application", ".appref-ms", ".gadget", ".vb", ".settingcontent-ms"
        };

        /// <summary>Nom de fichier sans chemin ni caractère invalide, de 250 caractères au plus.</summary>
        private static string NomPropre(string nom)
        {
            // Removes every invalid character rather than cutting the name at a path separator:
            // "a/b\c.pdf" becomes "abc.pdf". Nothing left gives "document".
            nom = string.Concat((nom ?? "").Split(Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray())).Trim();
            if (nom == "")
                nom = "document";
            // Long names keep their last 250 characters, so the extension survives the cut.
            return nom.Length <= 250 ? nom : nom.Substring(nom.Length - 250);
        }

        private JsonObject Documents(long numClient, long idTache)
        {
            var liste = new JsonArray();
            // Documents of one appointment when idTache is set, otherwise of one client, newest
            // first.
            using var cmd = Cmd("SELECT D.IDDOCUMENT, D.NUMCLIENT, D.IDTACHE, D.NOMFICHIER, D.TAILLE, D.AJOUTPAR, D.DATEAJOUT, D.DATEMODIF, A.NOMPRENOM, M.NOMPRENOM, T.DATEDEBUT, T.LIBTACHE FROM DOCUMENT D LEFT JOIN PERSONNE A ON A.PECLEUNIK = D.AJOUTPAR LEFT JOIN PERSONNE M ON M.PECLEUNIK = D.MODIFPAR LEFT JOIN TACHE T ON T.IDTACHE = D.IDTACHE "
                + (idTache != 0 ? "WHERE D.IDTACHE = @I " : "WHERE D.NUMCLIENT = @I ")
                + "ORDER BY D.DATEAJOUT DESC, D.IDDOCUMENT DESC", ("@I", idTache != 0 ? idTache : numClient));
            using var r = cmd.ExecuteReader();
            // Dates use a fixed invariant format for display on the phone.
            string Quand(int i) => r.IsDBNull(i) ? "" : Convert.ToDateTime(r.GetValue(i)).ToString("dd/MM/yyyy HH:mm", Inv);
            while (r.Read())
                liste.Add(new JsonObject
                {
                    ["id"] = L(r, 0),
                    ["nom"] = S(r, 3),
                    ["taille"] = L(r, 4),
                    ["sien"] = L(r, 5) != 0 && L(r, 5) == _collaborateur,
                    ["ajout"] = Quand(6),
                    ["modif"] = Quand(7),
                    ["ajoutPar"] = S(r, 8),
                    ["modifPar"] = S(r, 9),
                    ["rdv"] = r.IsDBNull(10) ? "" : Quand(10) + " - " + S(r, 11)
                });
            return new JsonObject { ["ok"] = true, ["liste"] = liste };
        }

        /// <summary>
        /// The single upload in progress for this session; a new docenvoi replaces any unfinished
        /// one and drops the bytes already received.
        /// </summary>
        private EnvoiDocument _envoi;

        /// <summary>Début d'un envoi de document : nouveau (sur une fiche) ou remplacement, selon les
        /// droits ; le nom, la taille et l'empreinte SHA-256 sont contrôlés.</summary>
        private JsonObject DocumentEnvoi(JsonObject d)
        {
            // The name is cleaned before any check, and the announced hash is upper-cased to match
            // Convert.ToHexString later.
            var envoi = new EnvoiDocument
            {
                NumClient = Long(d, "numClient"),
                IdTache = Long(d, "idTache"),
                IdDocument = Long(d, "idDocument"),
                Taille = Long(d, "taille"),
                Nom = NomPropre(Texte(d, "nom")),
                Empreinte = Texte(d, "empreinte").ToUpperInvariant()
            };
            // A new document needs A_DOC and must go on a client; an appointment without a client
            // is refused.
            if (envoi.IdDocument == 0)
            {
                Exige("A_DOC");
                if (envoi.NumClient == 0)
                    throw new MessageException("Associez d'abord une fiche (" + TermeMin() + ") à ce rendez-vous pour y joindre des documents.");
            }
            else
            {
                long ajoutPar;
                using (var cmd = Cmd("SELECT AJOUTPAR FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", envoi.IdDocument)))
                {
                    object v = cmd.ExecuteScalar();
                    if (v == null)
                        throw new MessageException("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
                    ajoutPar = v == DBNull.Value ? 0 : Convert.ToInt64(v);
                }
                // Replacing needs M_DOC for one's own document and M_DOCAUTRE otherwise; a
                // document with no AJOUTPAR counts as someone else's.
                Exige(ajoutPar != 0 && ajoutPar == _collaborateur ? "M_DOC" : "M_DOCAUTRE");
            }
            if (TypeInterdit(envoi.Nom))
                throw new MessageException("« " + envoi.Nom + " » n'est pas ajouté.\n\nLes programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
            // Size must be from 0 to 50 MiB (52,428,800 bytes).
            if (envoi.Taille < 0 || envoi.Taille > TailleMaxiDocument)
                throw new MessageException("« " + envoi.Nom + " » est trop gros : " + TailleMaxiDocument / (1024 * 1024) + " Mo au plus.");
            // The SHA-256 must be 64 hex characters.
            if (envoi.Empreinte.Length != 64 || !envoi.Empreinte.All(Uri.IsHexDigit))
                throw new MessageException("Envoi non reconnu.");
            // Stored only after every check has passed, so a refused start leaves no upload open.
            _envoi = envoi;
            return Ok();
        }

        /// <summary>Un morceau du document en base64 ; au-delà de la taille annoncée, l'envoi est abandonné.</summary>
        private JsonObject DocumentMorceau(string base64)
        {
            // Pieces without a started upload are refused.
            if (_envoi == null)
                throw new MessageException("Envoi non commencé.");
            byte[] bloc;
            try
            {
                bloc = Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                // An unreadable piece ends the upload, so it has to be restarted from docenvoi.
                _envoi = null;
                throw new MessageException("Envoi abîmé : réessayez.");
            }
            // The received total may never exceed the announced size: with 100 announced and 80
            // received, a 30-byte piece ends the upload.
            if (_envoi.Recu.Length + bloc.Length > _envoi.Taille)
            {
                _envoi = null;
                throw new MessageException("Envoi abîmé : réessayez.");
            }
            _envoi.Recu.Write(bloc, 0, bloc.Length);
            return Ok();
        }

        /// <summary>Les octets reçus doivent être ceux que le téléphone a annoncés (taille et SHA-256) ;
        /// le document est alors ajouté ou remplacé.</summary>
        private JsonObject DocumentFin()
        {
            // The upload is cleared before checking, so a failed check also ends it.
            EnvoiDocument envoi = _envoi ?? throw new MessageException("Envoi non commencé.");
            _envoi = null;
            byte[] octets = envoi.Recu.ToArray();
            string empreinte = Convert.ToHexString(SHA256.HashData(octets));
            // Length and hash are both checked before anything is written, so a truncated or
            // altered upload never reaches the database.
            if (octets.Length != envoi.Taille || empreinte != envoi.Empreinte)
                throw new MessageException("Le document reçu est abîmé : réessayez.");
            if (envoi.IdDocument == 0)
            {
                // New documents use the client from docenvoi and link the appointment only when
                // its id is non-zero.
                using var cmd = Cmd("INSERT INTO DOCUMENT (NUMCLIENT, IDTACHE, NOMFICHIER, TAILLE, EMPREINTE, CONTENU, AJOUTPAR, DATEAJOUT) VALUES (@C, @T, @N, @L, @E, @D, @P, @H) RETURNING IDDOCUMENT",
                    ("@C", envoi.NumClient), ("@T", Lien(envoi.IdTache)), ("@N", envoi.Nom), ("@L", (long)octets.Length),
                    ("@E", empreinte), ("@D", octets), ("@P", Lien(_collaborateur)), ("@H", DateTime.Now));
                return new JsonObject { ["ok"] = true, ["id"] = Convert.ToInt64(cmd.ExecuteScalar()) };
            }
            using (var cmd = Cmd("UPDATE DOCUMENT SET NOMFICHIER = @N, TAILLE = @L, EMPREINTE = @E, CONTENU = @D, MODIFPAR = @P, DATEMODIF = @H WHERE IDDOCUMENT = @I",
                ("@N", envoi.Nom), ("@L", (long)octets.Length), ("@E", empreinte), ("@D", octets), ("@P", Lien(_collaborateur)), ("@H", DateTime.Now), ("@I", envoi.IdDocument)))
            {
                // Zero rows means the document was deleted elsewhere during the upload.
                if (cmd.ExecuteNonQuery() == 0)
                    throw new MessageException("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
            }
            return new JsonObject { ["ok"] = true, ["id"] = envoi.IdDocument };
        }

        /// <summary>Document en cours de lecture : d'abord le nom, la taille et l'empreinte, puis bloc par bloc.</summary>
        private byte[] _docLu;
        /// <summary>
        /// Id of the document loaded in _docLu; DocumentLit only serves that id.
        /// </summary>
        private long _docLuId;

        /// <summary>
        /// Loads the whole content into memory and sends its name, size and SHA-256 so the phone
        /// can check the blocks it reads next; a missing id is ok with "absent" set.
        /// </summary>
        private JsonObject DocumentInfo(long id)
        {
            string nom;
            using (var cmd = Cmd("SELECT NOMFICHIER, CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read())
                    return new JsonObject { ["ok"] = true, ["absent"] = true };
                nom = NomPropre(S(r, 0));
                _docLu = r.IsDBNull(1) ? Array.Empty<byte>() : (byte[])r.GetValue(1);
                _docLuId = id;
            }
            // A stored file with a banned extension is never served, and the loaded content is
            // dropped.
            if (TypeInterdit(nom))
            {
                _docLu = null;
                throw new MessageException(MessageTypeInterdit);
            }
            return new JsonObject { ["ok"] = true, ["nom"] = nom, ["taille"] = _docLu.Length, ["empreinte"] = Convert.ToHexString(SHA256.HashData(_docLu)) };
        }

        /// <summary>Un bloc du document en cours de lecture (1 Mo au plus) ; sans le bon identifiant
        /// le bloc est refusé.</summary>
        private JsonObject DocumentLit(long id, long debut, long longueur)
        {
            // Reading needs a prior docinfo for the same id.
            if (_docLu == null || _docLuId != id)
                throw new MessageException("Lecture non commencée.");
            // The start may equal the length, which returns an empty block and ends the read.
            if (debut < 0 || debut > _docLu.Length)
                throw new MessageException("Lecture non reconnue.");
            // A block is 1 byte to 1 MiB, cut at the end of the data: for a 2,621,440-byte
            // document, start 2,097,152 with length 1,048,576 gives 524,288 bytes.
            int n = (int)Math.Min(Math.Clamp(longueur, 1, 1024 * 1024), _docLu.Length - debut);
            string morceau = Convert.ToBase64String(_docLu, (int)debut, n);
            // Reaching the end releases the buffer, so another doclit needs a new docinfo.
            if (debut + n >= _docLu.Length)
            {
                _docLu = null;
                _docLuId = 0;
            }
            return new JsonObject { ["ok"] = true, ["contenu"] = morceau };
        }

        /// <summary>Sur le téléphone, seuls les documents ajoutés par le collaborateur se suppriment.</summary>
        private JsonObject DocumentSupprime(long id)
        {
            // Needs S_DOC, and a missing document counts as already deleted.
            Exige("S_DOC");
            long ajoutPar;
            using (var cmd = Cmd("SELECT AJOUTPAR FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)))
            {
                object valeur = cmd.ExecuteScalar();
                if (valeur == null)
                    return Ok();
                ajoutPar = valeur == DBNull.Value ? 0 : Convert.ToInt64(valeur);
            }
            // Only documents added by the signed-in collaborator can be deleted here, whatever
            // rights they hold.
            if (ajoutPar == 0 || ajoutPar != _collaborateur)
                throw new MessageException("Sur le téléphone, vous ne pouvez supprimer que les documents que vous avez ajoutés.\n\nLes autres se suppriment sur le PC.");
            using var cmd2 = Cmd("DELETE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
            cmd2.ExecuteNonQuery();
            return Ok();
        }

        /// <summary>
        /// One upload in progress: the announced values from docenvoi and the bytes gathered by
        /// docmorceau.
        /// </summary>
        private sealed class EnvoiDocument
        {
            public long NumClient;
            public long IdTache;
            public long IdDocument;
            public long Taille;
            public string Nom = "";
            public string Empreinte = "";
            /// <summary>
            /// Grows with each piece; DocumentMorceau keeps its length within Taille.
            /// </summary>
            public MemoryStream Recu = new MemoryStream();
        }

        /// <summary>
        /// Invariant culture for machine-read formats: the phone's date fields, tick marks, list
        /// dates.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Échec attendu rapporté à l'utilisateur (rendez-vous verrouillé, champ obligatoire, etc.).</summary>
        private sealed class MessageException : Exception
        {
            /// <summary>
            /// Its message is sent to the phone as it stands and is not logged, unlike other
            /// exceptions.
            /// </summary>
            public MessageException(string message) : base(message) { }
        }
    }
}
