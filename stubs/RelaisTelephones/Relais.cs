// Remplaçant du relais d'BELVIDEX. (le serveur du fabricant ne peut pas être obtenu) : un petit
// programme qui garde la liaison de chaque PC serveur (service de licence), apparie un appareil au
// PC serveur par l'empreinte d'un code d'appairage, et recopie les octets des tunnels sans pouvoir
// les lire (ils sont cryptés de bout en bout). Écrit d'après ce qu'en disent AccesDistant,
// TunnelTelephone et ServiceLicence. Lancement : mono RelaisTelephones.exe [adresse:port].
//
// Lignes reçues en premier sur une connexion :
//   SERVEUR <id>          liaison d'un PC serveur ; puis CODES <empreinte>... (ses codes valables)
//   APPAIRE <empreinte>   OK <id> puis recopie vers le PC serveur (précédée de « APPAIRE »), ou INCONNU
//   TUNNEL <id> ...       recopie vers le PC serveur, précédée de cette ligne, ou ABSENT
//   RELIE <id> <n>        connexion ouverte par le PC serveur à la demande « OUVRE <n> »
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RelaisTelephones;

public sealed class Relais
{
    private sealed class Serveur
    {
        public string Id = "";
        public NetworkStream Flux;
        public volatile string[] Codes = new string[0];
    }

    private readonly ConcurrentDictionary<string, Serveur> _serveurs = new();
    private readonly ConcurrentDictionary<long, TaskCompletionSource<Socket>> _attente = new();
    private long _numero;
    private readonly TcpListener _ecoute;

    public int Port => ((IPEndPoint)_ecoute.LocalEndpoint).Port;

    private Relais(IPEndPoint adresse) => _ecoute = new TcpListener(adresse);

    /// <summary>Écoute et sert chaque connexion sur son propre fil.</summary>
    public static Relais Demarre(IPEndPoint adresse)
    {
        var r = new Relais(adresse);
        r._ecoute.Start();
        new Thread(() =>
        {
            while (true)
            {
                Socket s;
                try { s = r._ecoute.AcceptSocket(); }
                catch { return; }
                new Thread(() => r.Sert(s)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true, Name = "Relais" }.Start();
        return r;
    }

    public void Arrete() => _ecoute.Stop();

    public static void Main(string[] args)
    {
        string a = args.Length > 0 ? args[0] : "0.0.0.0:443";
        int i = a.LastIndexOf(':');
        var r = Demarre(new IPEndPoint(IPAddress.Parse(a.Substring(0, i)), int.Parse(a.Substring(i + 1))));
        Console.WriteLine("Relais à l'écoute sur " + a.Substring(0, i) + ":" + r.Port);
        Thread.Sleep(Timeout.Infinite);
    }

    private void Sert(Socket s)
    {
        var f = new NetworkStream(s, ownsSocket: true);
        bool garder = false;
        try
        {
            string ligne = LitLigne(f);
            string[] m = ligne.Split(' ');
            switch (m[0])
            {
                case "SERVEUR" when m.Length == 2:
                    Liaison(m[1], f);
                    break;
                case "APPAIRE" when m.Length == 2:
                    Serveur srv = _serveurs.Values.FirstOrDefault(x => x.Codes.Contains(m[1]));
                    if (srv == null) { EcritLigne(f, "INCONNU"); break; }
                    EcritLigne(f, "OK " + srv.Id);
                    Recopie(f, srv, "APPAIRE");
                    break;
                case "TUNNEL" when m.Length > 2:
                    if (!_serveurs.TryGetValue(m[1], out Serveur cible)) { EcritLigne(f, "ABSENT"); break; }
                    if (!Recopie(f, cible, ligne)) EcritLigne(f, "ABSENT");
                    break;
                case "RELIE" when m.Length == 3 && long.TryParse(m[2], out long n):
                    garder = _attente.TryRemove(n, out var tcs) && tcs.TrySetResult(s);
                    break;
            }
        }
        catch { /* connexion coupée */ }
        finally
        {
            if (!garder) f.Dispose();
        }
    }

    /// <summary>La liaison d'un PC serveur : ses codes d'appairage valables, jusqu'à la coupure.</summary>
    private void Liaison(string id, NetworkStream f)
    {
        var srv = new Serveur { Id = id, Flux = f };
        if (_serveurs.TryGetValue(id, out Serveur ancien)) ancien.Flux.Dispose();
        _serveurs[id] = srv;
        lock (f) EcritLigne(f, "OK");
        try
        {
            while (true)
            {
                string l = LitLigne(f);
                if (l == "") break;
                if (l.StartsWith("CODES")) srv.Codes = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
            }
        }
        finally
        {
            ((ICollection<KeyValuePair<string, Serveur>>)_serveurs).Remove(new KeyValuePair<string, Serveur>(id, srv));
        }
    }

    /// <summary>Demande au PC serveur une connexion de plus, lui passe la première ligne et recopie.</summary>
    private bool Recopie(NetworkStream appareil, Serveur srv, string premiere)
    {
        long n = Interlocked.Increment(ref _numero);
        var tcs = new TaskCompletionSource<Socket>();
        _attente[n] = tcs;
        try
        {
            lock (srv.Flux) EcritLigne(srv.Flux, "OUVRE " + n);
        }
        catch { }
        if (!tcs.Task.Wait(10000))
        {
            _attente.TryRemove(n, out _);
            return false;
        }
        using var serveur = new NetworkStream(tcs.Task.Result, ownsSocket: true);
        EcritLigne(serveur, premiere);
        var t = new Thread(() => Copie(serveur, appareil)) { IsBackground = true };
        t.Start();
        Copie(appareil, serveur);
        t.Join();
        return true;
    }

    private static void Copie(Stream depuis, Stream vers)
    {
        try { depuis.CopyTo(vers, 16384); }
        catch { }
        finally
        {
            try { depuis.Dispose(); } catch { }
            try { vers.Dispose(); } catch { }
        }
    }

    private static void EcritLigne(Stream f, string ligne)
    {
        byte[] b = Encoding.UTF8.GetBytes(ligne + "\n");
        f.Write(b, 0, b.Length);
    }

    private static string LitLigne(Stream f)
    {
        var m = new MemoryStream();
        for (int o; (o = f.ReadByte()) >= 0 && o != '\n';)
        {
            if (m.Length > 65536) throw new IOException("Ligne trop longue.");
            m.WriteByte((byte)o);
        }
        return Encoding.UTF8.GetString(m.ToArray()).TrimEnd('\r');
    }
}
