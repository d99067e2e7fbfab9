/*
 * Serves one-line text requests on TCP Port for every dossier whose database lives on this PC.
 * Demarre starts a listener thread that gives each connection its own thread running Lignes, which
 * splits each line on spaces and hands it to Repond. It also starts Liaison, which polls the
 * dossiers every second and keeps one connection to the relay while any dossier has remote access.
 * Each OUVRE order from the relay makes Ouvre open another connection carrying pairing lines or a
 * tunnel. _liaison, _etat and _distants are shared across these threads, and Arrete ends them
 * through _arrete, the listener and Coupe.
 */
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>Le service Windows « SoftyGestPlanningLicence » du PC serveur (ZalriTix.exe /service ;
/// sous Mono, par mono-service). Il répond aux autres PC et à la passerelle des téléphones sur TCP
/// 3085, une ligne par demande, pour les dossiers dont la base est sur ce PC, et tient la liaison
/// avec le relais tant que l'accès à distance est coché dans l'un d'eux : tunnels 'L' (ces mêmes
/// lignes), 'F' (Firebird) et 'D' (documents).</summary>
public class ServiceLicence : ServiceBase
{
  public const string Nom = "SoftyGestPlanningLicence";
  public const int Port = 3085;
  /// <summary>
  /// Used in the Firebird application name of the service's own connections and passed to
  /// PostesConnectes.Liste.
  /// </summary>
  private const string Programme = "SOFTYGESTPLANNING2";

  private TcpListener _ecoute;
  /// <summary>
  /// Volatile because these fields are written and read by several threads.
  /// </summary>
  private volatile bool _arrete;
  private volatile NetworkStream _liaison;
  /// <summary>La liaison avec le relais : ACTIVE, ENCOURS, IMPOSSIBLE suivi de la cause, DESACTIVE.</summary>
  private volatile string _etat = "DESACTIVE";
  /// <summary>Les tunnels ouverts, coupés quand l'accès à distance est décoché.</summary>
  private readonly List<Stream> _distants = new List<Stream>();

  public ServiceLicence() => ServiceName = Nom;

  protected override void OnStart(string[] args) => Demarre();

  protected override void OnStop() => Arrete();

  /// <summary>
  /// Background threads don't keep the process alive once the service stops.
  /// </summary>
  private static void Fil(ThreadStart t) => new Thread(t) { IsBackground = true, Name = "ServiceLicence" }.Start();

  public void Demarre()
   {
     // Settings are loaded first because DossiersServis falls back on Parametres.Port.
     Parametres.Charger();
     _arrete = false;
     _ecoute = new TcpListener(IPAddress.Any, Port);
     _ecoute.Start();
     Fil(() =>
       {
         while (true)
          {
            TcpClient c;
            // Stopping the listener makes AcceptTcpClient throw, which ends this thread.
            try
             { c = _ecoute.AcceptTcpClient(); }
            catch
             { return; }   // Arrete
            // c is declared inside the loop, so each thread gets its own client.
            Fil(() =>
              {
                // A connection from the loopback address counts as local, which unlocks the key
                // and removal commands; the client is closed when Lignes returns.
                using (c)
                  Lignes(c.GetStream(), IPAddress.IsLoopback(((IPEndPoint)c.Client.RemoteEndPoint).Address), distant: false);
              });
          }
       });
     Fil(Liaison);
   }

  public void Arrete()
   {
     // _arrete is set first so the Liaison loop exits, and stopping the listener unblocks the
     // accept thread.
     _arrete = true;
     _ecoute?.Stop();
     Coupe();
   }

  // ------------------------------------------------------------------ les lignes

  /// <summary>Une réponse par ligne, jusqu'à la fin de la connexion. Les clés des appareils ne
  /// sont données qu'à ce PC (la passerelle), jamais par le réseau ni par le relais.</summary>
  private void Lignes(Stream f, bool local, bool distant)
   {
     try
      {
        // Reads until an empty or blank line; each request gets exactly one reply line.
        for (string l; (l = TunnelTelephone.LitLigne(f).Trim()) != "";)
         {
           string reponse;
           try
            { reponse = Repond(l.Split(' '), local, distant); }
           catch (Exception)
            { reponse = ""; }
           TunnelTelephone.EcritLigne(f, reponse);
         }
      }
     catch (IOException)
      { /* connexion coupée */ }
   }

  private string Repond(string[] m, bool local, bool distant)
   {
     switch (m[0])
      {
        // Each command requires its exact word count. CLE and RETIRE also require a local
        // connection, and anything else gets an empty reply.
        case "TELRALOR-TEL-APPAIRE" when m.Length == 5:
          return Appaire(m[1], m[2], m[3], m[4], distant);
        case "TELRALOR-TEL-MDP" when m.Length == 3:
          var a = Appareil(m[1]);
          // Through the relay, the device's dossier must have remote access, and m[2] must be 32
          // hex characters.
          if (a == null || (distant && !a.Value.distance) || !TunnelTelephone.Hexa(m[2], 32))
            return "INCONNU";
          var d = a.Value.dossier;
          // The reply is encrypted with a key derived from the device key and m[2]. After a
          // leading empty line, it carries the server password, the database path, the dossier
          // name, the relay id (only with remote access) and the port.
          return ProtocoleTelephone.Chiffre(ProtocoleTelephone.CleConnexion(a.Value.cle, m[2]),
                                            string.Join("\n", "", MotDePasseServeur.Lit(), d.chemin, d.nom, a.Value.distance ? IdRelais : "", d.port));
        case "TELRALOR-TEL-CLE" when m.Length == 2 && local:
          var b = Appareil(m[1]);
          // The reply is the 64-character hex key followed by 1 or 0 for remote access.
          return b == null ? "INCONNU" : Convert.ToHexString(b.Value.cle) + " " + (b.Value.distance ? "1" : "0");
        case "TELRALOR-TEL-RETIRE" when m.Length == 2 && local:
          var c = Appareil(m[1]);
          // OK only when a row was actually deleted; CODETEL is stored uppercase, so the id is
          // uppercased to match.
          return c != null && Execute(c.Value.dossier.cs, "DELETE FROM TELEPHONE WHERE CODETEL = @T", ("@T", m[1].ToUpperInvariant())) > 0 ? "OK" : "NON";
        case "TELRALOR-RELAIS":
          return _etat;
        case "TELRALOR-POSTES":
          // One line per connected station, then a closing FIN line, all inside a single reply.
          return string.Join("\n", Postes().Select(p => p.Ligne).Concat(new[] { "FIN" }));
      }
     return "";
   }

  /// <summary>Un code valable de l'un des dossiers dont la preuve est juste : l'appareil reçoit sa
  /// clé secrète, cryptée par la clé tirée du code, avec le nom du dossier et l'hôte. Par le
  /// relais, le dossier doit avoir l'accès à distance.</summary>
  private string Appaire(string alea, string aleaSrv, string nom, string preuve, bool distant)
   {
     // alea becomes the device id, so it must be 32 hex characters.
     if (!TunnelTelephone.Hexa(alea, 32))
       return "REFUS";
     // Only codes issued in the last five minutes are tried, across all dossiers, until one
     // matches the proof.
     foreach (var d in DossiersServis())
       foreach (DataRow r in Requete(d.cs, "SELECT IDTELEPHONE, CODEAPPAIRAGE FROM TELEPHONE WHERE CODEAPPAIRAGE IS NOT NULL AND DATECODE > @D",
                                     ("@D", DateTime.Now.AddMinutes(-5))).Rows)
        {
          byte[] cle = ProtocoleTelephone.CleAppairage(Convert.ToString(r["CODEAPPAIRAGE"]), aleaSrv);
          // Each candidate code gives a key built from the code and aleaSrv; a proof that doesn't
          // match moves on to the next code.
          if (!ProtocoleTelephone.Egal(preuve.ToUpperInvariant(), ProtocoleTelephone.Preuve(cle, alea, ProtocoleTelephone.NomDepuisReseau(nom))))
            continue;
          // A match through the relay on a dossier without remote access ends the search with
          // NONDISTANT.
          if (distant && !Distance(d.cs))
            return "NONDISTANT";
          byte[] secret = ProtocoleTelephone.Octets(32);
          string libelle = ProtocoleTelephone.NomDepuisReseau(nom);
          // Storing the device and clearing CODEAPPAIRAGE and DATECODE means the code can be used
          // only once; the name is cut to 80 characters.
          Execute(d.cs, "UPDATE TELEPHONE SET CODETEL = @T, CLE = @C, NOM = @N, DATEAPPAIRAGE = @D, CODEAPPAIRAGE = NULL, DATECODE = NULL WHERE IDTELEPHONE = @I",
                  ("@T", alea.ToUpperInvariant()), ("@C", Convert.ToHexString(secret)), ("@N", libelle.Length > 80 ? libelle.Substring(0, 80) : libelle),
                  ("@D", DateTime.Now), ("@I", r["IDTELEPHONE"]));
          // The secret, dossier name and machine name are encrypted with the key derived from the
          // matching code.
          return ProtocoleTelephone.Chiffre(cle, Convert.ToHexString(secret) + "\n" + d.nom + "\n" + Environment.MachineName);
        }
     return "REFUS";
   }

  /// <summary>L'appareil appairé à l'un des dossiers : (dossier, clé, accès à distance coché).</summary>
  private static ((string nom, string cs, string chemin, int port) dossier, byte[] cle, bool distance)? Appareil(string idTel)
   {
     if (!TunnelTelephone.Hexa(idTel, 32))
       return null;
     foreach (var d in DossiersServis())
      {
        // The first dossier that knows the device wins; a stored key must be 64 hex characters,
        // which is 32 bytes.
        DataTable t = Requete(d.cs, "SELECT CLE FROM TELEPHONE WHERE CODETEL = @T AND CLE IS NOT NULL", ("@T", idTel.ToUpperInvariant()));
        if (t.Rows.Count > 0 && TunnelTelephone.Hexa(Convert.ToString(t.Rows[0][0]), 64))
          return (d, Convert.FromHexString(Convert.ToString(t.Rows[0][0])), Distance(d.cs));
      }
     return null;
   }

  /// <summary>
  /// Only the first PARAMTEL row counts. A NULL DISTANCE reads as 0, and a missing row or an
  /// unreachable base means no remote access.
  /// </summary>
  private static bool Distance(string cs) =>
    Requete(cs, "SELECT FIRST 1 COALESCE(DISTANCE, 0) FROM PARAMTEL ORDER BY IDPARAMTEL").Rows.Cast<DataRow>().Any(r => Convert.ToInt32(r[0]) == 1);

  /// <summary>Les postes connectés de tous les dossiers de ce PC.</summary>
  private static List<PostesConnectes.Poste> Postes()
   {
     List<PostesConnectes.Poste> tous = new List<PostesConnectes.Poste>();
     foreach (var d in DossiersServis())
      {
        // From Firebird's monitoring table: host with OS user, process, whether the row is this
        // very connection, and the attachment time.
        var attachments = Requete(d.cs, "SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS")
          .Rows.Cast<DataRow>().Select(r => (Convert.ToString(r[0]), Convert.ToString(r[1]), Convert.ToInt32(r[2]) == 1, r[3] is DBNull ? (DateTime?)null : Convert.ToDateTime(r[3]))).ToList();
        var enreg = Requete(d.cs, "SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL SELECT 'P', C.POSTE, P.NOMPRENOM FROM POSTECONNECTE C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK")
          .Rows.Cast<DataRow>().Select(r => (Convert.ToString(r[0]).Trim(), Convert.ToString(r[1]).Trim(), Convert.ToString(r[2]).Trim())).ToList();
        // The results of each dossier are merged into the running list by PostesConnectes.Fusion.
        tous = PostesConnectes.Fusion(tous, PostesConnectes.Liste(attachments, enreg, Programme));
      }
     return tous;
   }

  // ------------------------------------------------------------------ les bases des dossiers

  /// <summary>Les dossiers de ce PC dont la base est servie ici.</summary>
  private static IEnumerable<(string nom, string cs, string chemin, int port)> DossiersServis()
   {
     // Lazy: each enumeration reads the dossier list again, so changes show up on the next poll.
     foreach (string nom in Dossiers.Liste().Where(Dossiers.ServeurSurCePC))
      {
        var c = Dossiers.Connexion(nom);
        // A dossier without its own port uses the default from Parametres.
        int port = c.Port > 0 ? c.Port : Parametres.Port;
        // Le nom de programme tient le service hors du compte des postes connectés.
        yield return (nom, new FbConnectionStringBuilder { DataSource = "localhost", Port = port, Database = c.Chemin, UserID = "SYSDBA",
                                                            Password = MotDePasseServeur.Lit(), Charset = "UTF8", Dialect = 3,
                                                            ApplicationName = Programme + "-SERVICE" }.ToString(), c.Chemin, port);
      }
   }

  private static FbCommand Commande(FbConnection cnx, string sql, (string, object)[] p)
   {
     FbCommand cmd = new FbCommand(sql, cnx);
     foreach (var (nom, valeur) in p)
       cmd.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
     return cmd;
   }

  /// <summary>Une base injoignable (Firebird arrêté, base absente) ne donne aucune ligne.</summary>
  private static DataTable Requete(string cs, string sql, params (string, object)[] p)
   {
     DataTable t = new DataTable();
     // Only FbException is caught; any other failure reaches the caller.
     try
      {
        using (FbConnection cnx = new FbConnection(cs))
         {
           cnx.Open();
           using (FbCommand cmd = Commande(cnx, sql, p))
           using (FbDataAdapter da = new FbDataAdapter(cmd))
             da.Fill(t);
         }
      }
     catch (FbException)
      { t.Rows.Clear(); }
     return t;
   }

  /// <summary>
  /// Unlike Requete, failures propagate; inside Repond they become an empty reply.
  /// </summary>
  private static int Execute(string cs, string sql, params (string, object)[] p)
   {
     using (FbConnection cnx = new FbConnection(cs))
      {
        cnx.Open();
        using (FbCommand cmd = Commande(cnx, sql, p))
          return cmd.ExecuteNonQuery();
      }
   }

  // ------------------------------------------------------------------ le relais

  /// <summary>L'identité de ce PC serveur sur le relais, tirée une fois.</summary>
  private static string IdRelais
   {
     get
      {
        // Stored as RELAIS.id beside the server password file. A missing or malformed id is
        // replaced by NouvelAlea and saved, so it stays the same across restarts.
        string f = Path.Combine(Path.GetDirectoryName(MotDePasseServeur.Fichier), "RELAIS.id");
        string id = File.Exists(f) ? File.ReadAllText(f).Trim() : "";
        if (!TunnelTelephone.Hexa(id, 32))
         {
           Directory.CreateDirectory(Path.GetDirectoryName(f));
           File.WriteAllText(f, id = ProtocoleTelephone.NouvelAlea());
         }
        return id;
      }
   }

  /// <summary>Tient la liaison tant qu'un dossier a l'accès à distance, et donne au relais les
  /// empreintes des codes d'appairage valables. Nouvel essai de 5 secondes à 1 minute.</summary>
  private void Liaison()
   {
     // envoyes holds the last CODES list sent, so the relay hears only about changes.
     string envoyes = null;
     int attente = 5000;
     while (!_arrete)
      {
        try
         {
           var distants = DossiersServis().Where(d => Distance(d.cs)).ToList();
           // With no dossier open to remote access, the state becomes DESACTIVE and the liaison
           // and tunnels are closed.
           if (distants.Count == 0)
            {
              _etat = "DESACTIVE";
              Coupe();
            }
           else
            {
              if (_liaison == null)
               {
                 Relie();
                 // A fresh liaison resets the sent list, so the current codes go out again, and it
                 // also resets the retry delay.
                 envoyes = null;
                 attente = 5000;
               }
              // The codes string is a space before each code fingerprint, such as " h1 h2", and is
              // empty when no code is pending.
              string codes = string.Concat(distants.SelectMany(d => Requete(d.cs, "SELECT CODEAPPAIRAGE FROM TELEPHONE WHERE CODEAPPAIRAGE IS NOT NULL AND DATECODE > @D",
                                                                            ("@D", DateTime.Now.AddMinutes(-5))).Rows.Cast<DataRow>())
                                                   .Select(r => " " + ProtocoleTelephone.EmpreinteCode(Convert.ToString(r[0]))));
              NetworkStream f = _liaison;
              // f is a local copy because other threads can set _liaison to null.
              if (codes != envoyes && f != null)
               {
                 lock (f)
                   TunnelTelephone.EcritLigne(f, "CODES" + codes);
                 envoyes = codes;
               }
            }
         }
        catch (Exception ex)
         {
           // A refusal from the relay arrives as InvalidOperationException and is shown with its
           // reason; other failures leave the state at retrying.
           _etat = ex is InvalidOperationException ? "IMPOSSIBLE " + ex.Message : "ENCOURS";
           Coupe();
           // The delay doubles from 5 s to 10, 20 and 40 s, then stays at 60 s; a successful Relie
           // resets it.
           Thread.Sleep(attente);
           attente = Math.Min(attente * 2, 60000);
         }
        // Every pass waits a second, so code changes reach the relay within about a second.
        Thread.Sleep(1000);
      }
   }

  private void Relie()
   {
     _etat = "ENCOURS";
     var (hote, port) = TunnelTelephone.Relais;
     TcpClient tcp = new TcpClient();
     // The connection attempt is abandoned after 10 s.
     if (!tcp.ConnectAsync(hote, port).Wait(10000))
      {
        tcp.Dispose();
        throw new IOException("Le relais ne répond pas.");
      }
     NetworkStream f = tcp.GetStream();
     TunnelTelephone.EcritLigne(f, "SERVEUR " + IdRelais);
     // The 10 s read timeout covers only the OK reply; it goes back to 0, meaning no timeout, for
     // the long-lived reader thread.
     tcp.ReceiveTimeout = 10000;
     string r = TunnelTelephone.LitLigne(f);
     tcp.ReceiveTimeout = 0;
     if (r != "OK")
      {
        tcp.Dispose();
        // An empty reply means the relay closed the connection.
        throw new InvalidOperationException(r == "" ? "le relais a fermé la liaison." : r);
      }
     // Published only after the relay accepted, so Liaison never writes to an unconfirmed stream.
     _liaison = f;
     _etat = "ACTIVE";
     // Les ordres du relais : une connexion de plus pour chaque appareil qui se présente.
     Fil(() =>
       {
         // Each OUVRE line starts its own connection; any other line, the end of the stream or a
         // read error ends the reader.
         for (string l; (l = Ligne(f)).StartsWith("OUVRE ");)
          {
            string n = l.Substring(6);
            Fil(() => Ouvre(n));
          }
         // Only the reader of the current liaison clears it, so an old reader that ends late can't
         // drop a newer one; the null makes Liaison reconnect.
         if (_liaison == f)
          {
            _liaison = null;
            if (_etat == "ACTIVE")
              _etat = "ENCOURS";
          }
       });
   }

  private static string Ligne(Stream f)
   {
     // Read errors become an empty line, which ends the reader loop.
     try
      { return TunnelTelephone.LitLigne(f); }
     catch (Exception)
      { return ""; }
   }

  /// <summary>Ferme la liaison et les tunnels ouverts.</summary>
  private void Coupe()
   {
     NetworkStream f = _liaison;
     // The field is cleared before disposal so other threads stop using it; disposing the stream
     // also ends the reader thread.
     _liaison = null;
     f?.Dispose();
     lock (_distants)
      {
        foreach (Stream s in _distants)
          s.Dispose();
        _distants.Clear();
      }
   }

  /// <summary>Une connexion de plus vers le relais, pour un appairage par code ou un tunnel.</summary>
  private void Ouvre(string n)
   {
     var (hote, port) = TunnelTelephone.Relais;
     using (TcpClient tcp = new TcpClient())
      {
        if (!tcp.ConnectAsync(hote, port).Wait(10000))
          return;
        NetworkStream f = tcp.GetStream();
        // Registered so Coupe can close it; the finally block removes it again.
        lock (_distants)
          _distants.Add(f);
        try
         {
           TunnelTelephone.EcritLigne(f, "RELIE " + IdRelais + " " + n);
           string premiere = TunnelTelephone.LitLigne(f);
           // APPAIRE means a pairing request. The line protocol then runs as remote and not local,
           // so only APPAIRE, MDP, RELAIS and POSTES can answer.
           if (premiere == "APPAIRE")
            {
              Lignes(f, local: false, distant: true);
              return;
            }
           ((string nom, string cs, string chemin, int port) dossier, byte[] cle, bool distance)? a = null;
           // The callback looks up the device and returns its key only when its dossier has remote
           // access; a keeps that lookup for the tunnel.
           var t = TunnelTelephone.AccepteSurServeur(f, premiere, id => (a = Appareil(id)) is { distance: true } ? a.Value.cle : null);
           if (t == null)
             return;
           var (idTel, cible, aT, aS) = t.Value;
           // 'F' relays straight to the dossier's Firebird port on this PC.
           if (cible == 'F')
            {
              using (TcpClient fb = new TcpClient("127.0.0.1", a.Value.dossier.port))
                TunnelTelephone.Relie(f, fb.GetStream(), aT, aS);
              return;
            }
           // Other targets get a local socket pair. One end is served on its own thread, with
           // documents for 'D' and the line protocol otherwise, and the other end is relayed.
           var (ici, la) = TunnelTelephone.PaireLocale();
           NetworkStream s = new NetworkStream(la, ownsSocket: true);
           if (cible == 'D')
             Fil(() => Documents(s, a.Value.dossier.cs));
           else
             Fil(() => { using (s) Lignes(s, local: false, distant: true); });
           TunnelTelephone.Relie(f, new NetworkStream(ici, ownsSocket: true), aT, aS);
         }
        catch (Exception)
         { /* coupé */ }
        finally
         {
           lock (_distants)
             _distants.Remove(f);
         }
      }
   }

  // ------------------------------------------------------------------ les documents (tunnel 'D')

  /// <summary>Un ENVOI ou une LIRE de DocumentsDistants, contre la table DOCUMENT du dossier.</summary>
  private static void Documents(Stream s, string cs)
   {
     using (s)
      {
        try
         {
           string op = DocumentsDistants.LitTexte(s);
           string erreur = null;
           // ENVOI order: client, appointment, document id, author, name, size, SHA-256 hex, then
           // the bytes.
           if (op == DocumentsDistants.Envoi)
            {
              long numClient = DocumentsDistants.LitLong(s), idTache = DocumentsDistants.LitLong(s), idDocument = DocumentsDistants.LitLong(s), auteur = DocumentsDistants.LitLong(s);
              string nom = DocumentsDistants.LitTexte(s);
              long taille = DocumentsDistants.LitLong(s);
              string empreinte = DocumentsDistants.LitTexte(s);
              // The size is checked before the buffer is allocated.
              if (taille < 0 || taille > DocumentsDistants.TailleMaxi)
                throw new IOException("Document trop gros.");
              byte[] donnees = new byte[taille];
              DocumentsDistants.LitTout(s, donnees, (int)taille);
              string calculee = Convert.ToHexString(SHA256.HashData(donnees));
              // The checks run in order, forbidden type first and then hash mismatch; only a
              // document that passes both is written.
              if (DocumentsDistants.TypeInterdit(nom))
                erreur = DocumentsDistants.MessageTypeInterdit;
              else if (!string.Equals(calculee, empreinte, StringComparison.OrdinalIgnoreCase))
                erreur = "Le document reçu est abîmé : réessayez.";
              else
               {
                 // Author 0 and appointment 0 are stored as NULL.
                 object par = auteur != 0 ? auteur : DBNull.Value;
                 using (FbConnection cnx = new FbConnection(cs))
                  {
                    cnx.Open();
                    // Document id 0 inserts a row and reads the new id back through RETURNING;
                    // otherwise the row is updated, and if no row was updated that is an error.
                    if (idDocument == 0)
                      using (FbCommand cmd = Commande(cnx, "INSERT INTO DOCUMENT (NUMCLIENT, IDTACHE, NOMFICHIER, TAILLE, EMPREINTE, CONTENU, AJOUTPAR, DATEAJOUT) "
                                                         + "VALUES (@C, @T, @N, @L, @E, @D, @P, @H) RETURNING IDDOCUMENT",
                                                      new (string, object)[] { ("@C", numClient), ("@T", idTache != 0 ? idTache : DBNull.Value), ("@N", nom), ("@L", taille),
                                                                               ("@E", calculee), ("@D", donnees), ("@P", par), ("@H", DateTime.Now) }))
                        idDocument = Convert.ToInt64(cmd.ExecuteScalar());
                    else
                      using (FbCommand cmd = Commande(cnx, "UPDATE DOCUMENT SET NOMFICHIER = @N, TAILLE = @L, EMPREINTE = @E, CONTENU = @D, MODIFPAR = @P, DATEMODIF = @H WHERE IDDOCUMENT = @I",
                                                      new (string, object)[] { ("@N", nom), ("@L", taille), ("@E", calculee), ("@D", donnees), ("@P", par), ("@H", DateTime.Now), ("@I", idDocument) }))
                        if (cmd.ExecuteNonQuery() == 0)
                          erreur = "Ce document n'existe plus : il a dû être supprimé sur un autre poste.";
                  }
               }
              // Reply: Ok with the document id, or Erreur with the message.
              DocumentsDistants.EcritTexte(s, erreur == null ? DocumentsDistants.Ok : DocumentsDistants.Erreur);
              if (erreur == null)
                DocumentsDistants.EcritLong(s, idDocument);
              else
                DocumentsDistants.EcritTexte(s, erreur);
            }
           else if (op == DocumentsDistants.Lire)
            {
              // LIRE sends only the document id.
              DataTable t = Requete(cs, "SELECT NOMFICHIER, CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", DocumentsDistants.LitLong(s)));
              string nom = t.Rows.Count == 0 ? "" : Convert.ToString(t.Rows[0][0]).Trim();
              erreur = t.Rows.Count == 0 ? "Ce document n'existe plus : il a dû être supprimé sur un autre poste."
                     : DocumentsDistants.TypeInterdit(nom) ? DocumentsDistants.MessageTypeInterdit : null;
              // Reply: Ok, then the name, length, bytes and SHA-256 hex so the reader can check
              // them; or Erreur with a message.
              DocumentsDistants.EcritTexte(s, erreur == null ? DocumentsDistants.Ok : DocumentsDistants.Erreur);
              if (erreur != null)
                DocumentsDistants.EcritTexte(s, erreur);
              else
               {
                 // A NULL content is sent as zero bytes.
                 byte[] donnees = t.Rows[0][1] as byte[] ?? new byte[0];
                 DocumentsDistants.EcritTexte(s, nom);
                 DocumentsDistants.EcritLong(s, donnees.Length);
                 s.Write(donnees, 0, donnees.Length);
                 DocumentsDistants.EcritTexte(s, Convert.ToHexString(SHA256.HashData(donnees)));
               }
            }
           s.Flush();
         }
        catch (FbException ex)
         {
           // Database errors reach the other end as Erreur with Firebird's message; other failures
           // just close the stream.
           DocumentsDistants.EcritTexte(s, DocumentsDistants.Erreur);
           DocumentsDistants.EcritTexte(s, ex.Message);
         }
        catch (Exception)
         { /* échange coupé ou non reconnu */ }
      }
   }

  // ------------------------------------------------------------------ installation (Windows)

  private static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

  /// <summary>Hors de Windows, ce qui touche aux services et à l'élévation le dit et s'arrête.</summary>
  internal static void Dit(string message)
   {
     // Off Windows the text goes to standard error instead of a message box.
     if (Windows)
       Outils.Info(message);
     else
       Console.Error.WriteLine(message);
   }

  public static bool EstAdministrateur()
   {
     if (!Windows)
       return false;
     using (WindowsIdentity moi = WindowsIdentity.GetCurrent())
       return new WindowsPrincipal(moi).IsInRole(WindowsBuiltInRole.Administrator);
   }

  /// <summary>Relance le programme avec la demande d'élévation de Windows.</summary>
  public static void RelanceEnAdministrateur(string arg)
   {
     if (!Windows)
      {
        Dit("L'élévation en administrateur et les services Windows n'existent que sous Windows." + Environment.NewLine
          + "Ici, le service de licence se lance par : mono-service -l:/tmp/zalritix-service.lock ZalriTix.exe /service");
        return;
      }
     // The runas verb asks Windows for elevation; refusing it throws Win32Exception, which is
     // ignored.
     try
      { Process.Start(new ProcessStartInfo(Environment.ProcessPath, arg) { UseShellExecute = true, Verb = "runas" })?.Dispose(); }
     catch (System.ComponentModel.Win32Exception)
      { /* élévation refusée par l'utilisateur */ }
   }

  /// <summary>sc.exe, en attendant sa fin ; son code de sortie.</summary>
  internal static int Commande(string programme, string arguments)
   {
     using (Process p = Process.Start(new ProcessStartInfo(programme, arguments) { UseShellExecute = false, CreateNoWindow = true }))
      {
        // Blocks until the program exits so its exit code can be returned.
        p.WaitForExit();
        return p.ExitCode;
      }
   }

  /// <summary>Installe le service en démarrage automatique, et le démarre.</summary>
  public static void Installe()
   {
     if (!Windows)
      {
        // Off Windows this lands in RelanceEnAdministrateur, which prints how to run the service
        // with mono-service.
        RelanceEnAdministrateur("/installservice");
        return;
      }
     // The executable path is quoted inside binPath and followed by /service, with automatic
     // start.
     Commande("sc.exe", "create " + Nom + " binPath= \"\\\"" + Environment.ProcessPath + "\\\" /service\" start= auto DisplayName= \"SoftyGest Planning - licence\"");
     if (Commande("sc.exe", "start " + Nom) != 0)
       Dit("Le service « " + Nom + " » n'a pas pu être démarré.");
   }

  public static void Desinstalle()
   {
     if (!Windows)
      {
        RelanceEnAdministrateur("/desinstallservice");
        return;
      }
     // Stop comes before delete, and both exit codes are ignored.
     Commande("sc.exe", "stop " + Nom);
     Commande("sc.exe", "delete " + Nom);
   }
}
