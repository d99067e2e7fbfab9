using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>L'accès à distance : un PC appairé joint le PC serveur en direct quand il le peut,
/// sinon par le relais, à travers des portes locales pour Firebird et la licence.</summary>
public static class AccesDistant
{
  private const string NomFichier = "ACCESDISTANT.dat";

  /// <summary>Pour essayer : forcer le relais même au bureau.</summary>
  public static bool ForcerRelais => false;

  public static bool Actif { get; private set; }

  private static int _portFirebirdServeur;
  private static TcpListener _porteFirebird;
  private static TcpListener _porteLicence;
  private static (string idTel, byte[] cle, string idRelais) _identite;
  private static string _serveur = "";

  private static string Fichier(string dossier) => Path.Combine(Dossiers.Rep(dossier), NomFichier);

  /// <summary>(identité du téléphone, clé d'appairage, identité du relais que ce dossier
  /// utilise).</summary>
  public static (string idTel, byte[] cle, string idRelais)? Identite(string dossier)
    {
      try
       {
         string f = Fichier(dossier);
         if (!File.Exists(f))
          return null;
         string[] l = Encoding.UTF8.GetString(MotDePasseServeur.Dpapi(File.ReadAllBytes(f), protege: false)).Split('\n');
         // Any unreadable, undecryptable or malformed file counts as "not paired". The layout is
         // three lines: phone id, hex key, relay id, and the relay id may be empty.
         if (l.Length < 3 || !TunnelTelephone.Hexa(l[0], 32) || !TunnelTelephone.Hexa(l[1], 64))
          return null;
         return (l[0], Convert.FromHexString(l[1]), l[2].Trim());
       }
      catch
       { return null; }
    }

  private static void Enregistre(string dossier, string idTel, byte[] cle, string idRelais)
   {
     Directory.CreateDirectory(Dossiers.Rep(dossier));
     // The line order must match what Identite reads back. The file is written with protege true
     // and read with protege false.
     File.WriteAllBytes(Fichier(dossier), MotDePasseServeur.Dpapi(Encoding.UTF8.GetBytes(idTel + "\n"
                                                                          + Convert.ToHexString(cle) + "\n"
                                                                          + idRelais), protege: true));
   }

  /// <summary>Autoriser ce PC sur le dossier chargé, auprès du service de licence du PC serveur.</summary>
  public static string AppaireCePC()
   {
     string hote = Globales.gsAdresseServeur.Trim() == "" ? "localhost" : Globales.gsAdresseServeur.Trim();
     string code = Telephones.CreeCode().Item2;
     string alea = ProtocoleTelephone.NouvelAlea(), aleaSrv = ProtocoleTelephone.NouvelAlea();
     byte[] cle = ProtocoleTelephone.CleAppairage(code, aleaSrv);
     string nomMachine = ProtocoleTelephone.NomVersReseau("PC " + Environment.MachineName);
     string preuve = ProtocoleTelephone.Preuve(cle, alea, ProtocoleTelephone.NomDepuisReseau(nomMachine));

     string rep = Demande(hote, ServiceLicence.Port, "TELRALOR-TEL-APPAIRE " + alea + " " + aleaSrv + " " + nomMachine + " " + preuve, 5000);
     if (rep == "" || rep == "REFUS")
       throw new InvalidOperationException("Le PC serveur a refusé l'autorisation de ce PC." + Environment.NewLine
                                         + Environment.NewLine
                                         + "Vérifiez que le service « SoftyGestPlanningLicence » tourne sur le PC serveur.");

     byte[] cleSecrete = Convert.FromHexString(ProtocoleTelephone.Dechiffre(cle, rep).Split('\n')[0]);
     // The alea sent at pairing becomes this PC's phone id and is stored as such.
     string idRelais = DemandeIdRelais(hote, alea, cleSecrete);
     Enregistre(Globales.gsNomBase, alea, cleSecrete, idRelais);

     string p = Environment.NewLine;
     // An empty relay id means remote access is not enabled for this folder. Pairing still
     // succeeded.
     if (idRelais != "")
      { return "Ce PC est autorisé à se connecter à distance à ce dossier." + p + p
             + "Hors du bureau (hôtel, 4G...), il passera tout seul par le relais d'BELVIDEX. à l'ouverture du dossier."; }
     return "Ce PC est autorisé, mais l'accès à distance n'est pas encore coché pour ce dossier." + p + p
          + "Cochez « Accès à distance » ici, puis ouvrez une fois le dossier au bureau sur ce PC : il recevra alors l'adresse du relais.";
   }

  /// <summary>Appairage par le relais avec le code donné par le bureau. Retourne le nom du
  /// dossier créé.</summary>
  public static string RejointAvecCode(string code)
   {
     string alea = ProtocoleTelephone.NouvelAlea(), aleaSrv = ProtocoleTelephone.NouvelAlea();
     byte[] cle = ProtocoleTelephone.CleAppairage(code, aleaSrv);
     string nomMachine = ProtocoleTelephone.NomVersReseau("PC " + Environment.MachineName);
     string preuve = ProtocoleTelephone.Preuve(cle, alea, ProtocoleTelephone.NomDepuisReseau(nomMachine));

     string ligne = "TELRALOR-TEL-APPAIRE " + alea + " " + aleaSrv + " " + nomMachine + " " + preuve;

     string idRelais, rep;
     using (TcpClient tcp = new TcpClient())
      {
        if (!tcp.ConnectAsync(TunnelTelephone.Relais.hote, TunnelTelephone.Relais.port).Wait(10000))
          throw new InvalidOperationException("Impossible de joindre le relais d'BELVIDEX. Vérifiez la connexion Internet de ce PC.");
        tcp.ReceiveTimeout = 20000;
        tcp.SendTimeout = 10000;

        NetworkStream f = tcp.GetStream();
        // The relay receives only the code's fingerprint. Its reply must be exactly "OK <relay
        // id>".
        TunnelTelephone.EcritLigne(f, "APPAIRE " + ProtocoleTelephone.EmpreinteCode(code));
        string[] r = TunnelTelephone.LitLigne(f).Trim().Split(' ');
        if (r.Length != 2 || r[0] != "OK")
          throw new InvalidOperationException("Code inconnu ou expiré." + Environment.NewLine + Environment.NewLine
                                            + "Vérifiez le code (il ne sert qu'une fois et n'est valable que 5 minutes), ou demandez-en un nouveau au bureau. L'accès à distance doit aussi être activé sur le PC serveur.");

        idRelais = r[1];

        TunnelTelephone.EcritLigne(f, ligne);
        rep = TunnelTelephone.LitLigne(f).Trim();
      }

     if (rep == "NONDISTANT")
       throw new InvalidOperationException("Ce dossier n'est pas ouvert à l'accès à distance.\n\n"
                                         + "Demandez à votre bureau de l'activer sur le PC (menu Paramétrage, Accès à distance), puis ressaisissez le même code.");
     if (rep == "" || rep == "REFUS")
       throw new InvalidOperationException("Le PC serveur a refusé ce code. Demandez-en un nouveau au bureau.");

     // The decrypted lines are: secret key in hex, server folder name, host. The name is required,
     // and the host falls back to localhost.
     string[] lignes = ProtocoleTelephone.Dechiffre(cle, rep).Split('\n');
     byte[] cleSecrete = Convert.FromHexString(lignes[0]);
     string nomServeur = lignes.Length > 1 ? lignes[1].Trim() : "";
     string hote = lignes.Length > 2 ? lignes[2].Trim() : "";
     if (nomServeur == "")
       throw new InvalidOperationException("Réponse incomplète du PC serveur.");

     // Le chemin de la base tel que le PC serveur le voit, demandé par le relais.
     string aleaMdp = ProtocoleTelephone.NouvelAlea();
     string repMdp = DemandeParRelais(idRelais, alea, cleSecrete, "TELRALOR-TEL-MDP " + alea + " " + aleaMdp);
     if (repMdp == "" || repMdp == "INCONNU")
       throw new InvalidOperationException("Le PC serveur ne reconnaît pas ce PC.");
     string[] infos = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cleSecrete, aleaMdp), repMdp).Split('\n');
     // The base path is the third line. When it is empty, the path is built from the server folder
     // name. The sixth, when there, is the server's Firebird port.
     string chemin = infos.Length > 2 ? infos[2].Trim() : "";

     string nom = nomServeur;
     int k = 2;
     // This avoids overwriting a folder. For example, if "Bureau" exists, it tries "Bureau 2",
     // then "Bureau 3".
     while (Dossiers.Existe(nom))
       nom = nomServeur + " " + k++;

     Dossiers.Cree(nom, "CS");
     Globales.gsAdresseServeur = hote != "" ? hote : "localhost";
     Globales.gnPort = infos.Length > 5 && int.TryParse(infos[5], out int port) ? port : 3080;
     Globales.gsCheminBaseServeur = chemin != "" ? chemin : Dossiers.BaseSurServeur(nomServeur);
     Dossiers.EnregistreConnexionClientServeur(nom);
     Enregistre(nom, alea, cleSecrete, idRelais);
     return nom;
   }

  /// <summary>Une ligne au service de licence du PC serveur, par le relais.</summary>
  private static string DemandeParRelais(string idRelais, string idTel, byte[] cle, string ligne)
   {
     (TcpClient relais, Stream flux, byte[] aS, byte[] aT) = TunnelTelephone.OuvreDepuisTelephone(idRelais, idTel, cle, 'L');
     // One end of the local pair is pumped to the relay by the thread. This method reads and
     // writes the other end.
     var (boutTunnel, boutLocal) = TunnelTelephone.PaireLocale();
     Thread pompe = new Thread(() => TunnelTelephone.Relie(flux, new NetworkStream(boutTunnel, ownsSocket: true), aS, aT)) { IsBackground = true };
     pompe.Start();
     try
      {
        boutLocal.ReceiveTimeout = 20000;
        using (NetworkStream f = new NetworkStream(boutLocal, ownsSocket: true))
         {
           byte[] q = Encoding.UTF8.GetBytes(ligne + "\n");
           f.Write(q, 0, q.Length);
           return TunnelTelephone.LitLigne(f).Trim();
         }
      }
     finally
      {
        // The thread gets up to 2 s to finish, then the relay connection is disposed whether or
        // not it did.
        pompe.Join(2000);
        relais.Dispose();
      }
   }

  /// <summary>L'identité du relais, demandée au service de licence du PC serveur.</summary>
  private static string DemandeIdRelais(string hote, string idTel, byte[] cle, int port = ServiceLicence.Port)
   {
     string alea = ProtocoleTelephone.NouvelAlea();
     string rep = Demande(hote, port, "TELRALOR-TEL-MDP " + idTel + " " + alea, 5000);
     if (rep == "" || rep == "INCONNU")
       return "";
     string[] lignes = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cle, alea), rep).Split('\n');
     // The relay id is the fifth line. A shorter reply, or an empty or INCONNU one, gives "".
     return lignes.Length >= 5 ? lignes[4].Trim() : "";
   }

  internal static string Demande(string hote, int port, string ligne, int delai = 5000)
   {
     using (TcpClient tcp = new TcpClient())
      {
        // delai only bounds the connect. Reads and writes then get 15 s each.
        if (!tcp.ConnectAsync(hote, port).Wait(delai))
          throw new IOException("Le service de licence du PC serveur ne répond pas.");
        tcp.ReceiveTimeout = 15000;
        tcp.SendTimeout = 15000;
        using (NetworkStream f = tcp.GetStream())
         {
           byte[] q = Encoding.UTF8.GetBytes(ligne + "\n");
           f.Write(q, 0, q.Length);
           return TunnelTelephone.LitLigne(f).Trim();
         }
      }
   }

  /// <summary>À l'ouverture d'un dossier : en direct si le serveur est joignable, sinon par le
  /// relais.</summary>
  public static void Choisit(string dossier, string serveur, int portFirebird)
   {
     // Doors from a previously opened folder are closed first, even when this folder turns out not
     // to be paired.
     Arrete();
     (string idTel, byte[] cle, string idRelais)? id = Identite(dossier);
     if (id == null)
      return;                             // PC non appairé : rien à faire
     var (idTel, cle, idRelais) = id.Value;

     if (!ForcerRelais && Joignable(serveur, ServiceLicence.Port, 1500))
      {
        // Joignable en direct : on met seulement à jour l'identité du relais si elle a changé.
        try
         {
           // A failure here keeps the stored relay identity. The direct path is used either way.
           string idRelaisFrais = DemandeIdRelais(serveur, idTel, cle);
           if (idRelaisFrais != idRelais)
            Enregistre(dossier, idTel, cle, idRelaisFrais);
         }
        catch
         { /* licence injoignable : on garde l'identité connue */ }
        return;
      }

     // Pas d'identité de relais : pas de plan de secours possible.
     if (idRelais == "")
      return;

     // Le relais doit répondre avant qu'on ouvre les portes locales.
     try
      {
        (TcpClient t, Stream f, byte[] a, byte[] b) = TunnelTelephone.OuvreDepuisTelephone(idRelais, idTel, cle, 'L');
        t.Dispose();
      }
     catch (Exception ex)
      {
        Outils.Info("Le PC serveur n'est pas joignable sur le réseau, ni à distance par Internet."
                    + Environment.NewLine + Environment.NewLine + ex.Message);
        return;
      }

     // The identity must be set before Porte, because each door copies _identite into its own
     // thread when it is created.
     _identite = (idTel, cle, idRelais);
     _serveur = serveur;
     _portFirebirdServeur = portFirebird;
     _porteFirebird = Porte('F');
     _porteLicence = Porte('L');
     Actif = true;
   }

  /// <summary>Joignable en direct ? Test rapide.</summary>
  private static bool Joignable(string hote, int port, int delai)
   {
     try
      {
        using (TcpClient t = new TcpClient())
          return t.ConnectAsync(hote, port).Wait(delai) && t.Connected;
      }
     catch
      { return false; }
   }

  /// <summary>Fermer les portes locales.</summary>
  public static void Arrete()
   {
     // Stopping a listener makes its AcceptSocket throw, which ends that door's accept loop.
     // Connections already relayed keep their own threads.
     Actif = false;
     try
      { _porteFirebird?.Stop(); }
     catch
      { /* fermée déjà */ }
     try
      { _porteLicence?.Stop(); }
     catch
      { /* fermée déjà */ }
     _porteLicence = null;
     _porteFirebird = null;
   }

  /// <summary>Où pointer Firebird et la licence : vers la porte locale quand le serveur du
  /// dossier passe par le relais.</summary>
  public static (string hote, int port) Cible(string hote, int port)
   {
     // Hosts are compared trimmed and case-insensitively. Other servers, or any call while
     // inactive, pass through unchanged.
     if (!Actif || !string.Equals(hote?.Trim(), _serveur?.Trim(), StringComparison.OrdinalIgnoreCase))
      return (hote, port);

     if (port == ServiceLicence.Port && _porteLicence != null)
      return ("127.0.0.1", ((IPEndPoint)_porteLicence.LocalEndpoint).Port);
     if (port == _portFirebirdServeur && _porteFirebird != null)
      return ("127.0.0.1", ((IPEndPoint)_porteFirebird.LocalEndpoint).Port);
     return (hote, port);
   }

  /// <summary>Un flux vers les documents du PC serveur, par le tunnel du relais.</summary>
  public static Stream FluxDocuments()
   {
     var (t, flux, aS, aT) = TunnelTelephone.OuvreDepuisTelephone(_identite.idRelais, _identite.idTel, _identite.cle, 'D');
     var (boutLocal, boutTunnel) = TunnelTelephone.PaireLocale();
     // The thread owns the tunnel client and disposes it when the pump returns. The caller owns
     // the returned stream.
     new Thread(() => { using (t) TunnelTelephone.Relie(flux, new NetworkStream(boutTunnel, ownsSocket: true), aS, aT); })
        { IsBackground = true, Name = "AccesDistantDocuments" }.Start();
     return new NetworkStream(boutLocal, ownsSocket: true);
   }

  /// <summary>Nom du programme sous lequel ce PC s'annonce quand il passe par le relais ; null
  /// sinon.</summary>
  public static string NomProgramme => !Actif ? null : "SOFTYGESTPLANNING2-ANDROID-" + _identite.idTel;

  /// <summary>Relayer chaque connexion entrante vers le PC serveur. Base et licence ont chacune
  /// sa porte.</summary>
  private static TcpListener Porte(char cible)
   {
     // Port 0 lets the system pick a free port, and the door listens on loopback only.
     TcpListener ecoute = new TcpListener(IPAddress.Loopback, 0);
     ecoute.Start();
     // The identity is copied, so later changes to _identite do not affect this door's
     // connections.
     var identite = _identite;

     new Thread(() =>
       {
         while (true)
          {
            Socket w;
            try
             { w = ecoute.AcceptSocket(); }
            catch
             { break; }   // Arrete() ferme l'écoute

            new Thread(() => { Relie(w, cible, identite); }) { IsBackground = true, Name = "AccesDistant" }.Start();
          }
       })
       { IsBackground = true, Name = "AccesDistantPorte" }.Start();
     return ecoute;
   }

  /// <summary>Relaie une connexion acceptée vers le PC serveur par le tunnel.</summary>
  private static void Relie(Socket w, char cible, (string idTel, byte[] cle, string idRelais) identite)
   {
     try
      {
        w.NoDelay = true;
        (TcpClient t, Stream flux, byte[] aS, byte[] aT) = TunnelTelephone.OuvreDepuisTelephone(identite.idRelais, identite.idTel, identite.cle, cible);
        using (t)
          TunnelTelephone.Relie(flux, new NetworkStream(w, ownsSocket: true), aS, aT);
      }
     catch
      {
        // If the tunnel cannot open, the accepted socket is closed so the local client sees the
        // connection drop.
        try
         { w.Dispose(); }
        catch
         { /* fermée déjà */ }
      }
   }
}
