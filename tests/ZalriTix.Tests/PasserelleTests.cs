/*
 * Starts the gateway process once for the test class and plays a paired phone against it over a
 * WebSocket. Passerelle picks a free loopback port, launches the built DLL with dotnet and waits
 * until the port accepts connections. Telephone opens the socket, sends the greeting word with the
 * phone id and a fresh random value, and derives the session key from the device key and that
 * value. Every later request carries op and a rising number n and is encrypted with that key, and
 * the JSON reply is decrypted. Each test's constructor registers the phone and a person named Paul
 * in the base the gateway reads.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using static ZalriTix.Commun.ProtocoleTelephone;

namespace ZalriTix.Tests;

/// <summary>La passerelle (src/PasserellePwa, construite par ZalriTix.sln) lancée par dotnet le temps
/// des tests ; le test joue le téléphone.</summary>
public sealed class Passerelle : IDisposable
{
    public readonly int Port;
    private readonly Process _processus;

    public Passerelle()
    {
        // Binding to port 0 lets the system pick a free port, which is then released and handed to
        // the gateway.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        Port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // The path climbs from the test output folder to the solution root and reuses the name of
        // the configuration folder the tests were built in.
        string dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "src", "PasserellePwa", "bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net10.0", "PasserellePwa.dll"));
        _processus = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --Port=" + Port + " --Journal=") { UseShellExecute = false, RedirectStandardOutput = true });
        // Output is read and discarded so that a full pipe cannot stall the gateway.
        _processus.OutputDataReceived += (_, _) => { };
        _processus.BeginOutputReadLine();
        // Polls up to 100 times at 100 ms intervals, about 10 s in all, and returns at the first
        // accepted connection.
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
            try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { }
    }

    public void Dispose()
    {
        _processus.Kill();
        _processus.Dispose();
    }
}

/// <summary>Un téléphone appairé : BONJOUR, puis des demandes numérotées et cryptées.</summary>
internal sealed class Telephone : IDisposable
{
    private readonly ClientWebSocket _ws = new ClientWebSocket();
    private readonly byte[] _cle;
    /// <summary>
    /// Number of the last request sent; a test lowers it to resend a number already used.
    /// </summary>
    public long N;

    public Telephone(int port, string id, byte[] cleAppareil, string mot = "BONJOUR", string transmisPar = null, string alea = null)
    {
        // Lets a test make the connection appear forwarded from another address.
        if (transmisPar != null)
            _ws.Options.SetRequestHeader("X-Forwarded-For", transmisPar);
        _ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait();
        // Passing a given alea lets a test replay a greeting.
        alea ??= NouvelAlea();
        _cle = CleConnexion(cleAppareil, alea);
        // The greeting goes in clear text: the word, the phone id and the alea, separated by
        // spaces.
        Envoie(mot + " " + id + " " + alea);
    }

    public void Envoie(string texte) => _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(texte)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

    /// <summary>Le message suivant ; null quand la passerelle a coupé.</summary>
    public string Recoit()
    {
        // A message may arrive in several frames, which are appended until EndOfMessage.
        var m = new MemoryStream();
        var t = new byte[65536];
        try
        {
            while (true)
            {
                var r = _ws.ReceiveAsync(new ArraySegment<byte>(t), CancellationToken.None).Result;
                // A close frame or a failed receive both mean the gateway ended the connection,
                // and both give null.
                if (r.MessageType == WebSocketMessageType.Close) return null;
                m.Write(t, 0, r.Count);
                if (r.EndOfMessage) return Encoding.UTF8.GetString(m.ToArray());
            }
        }
        catch (AggregateException) { return null; }
    }

    /// <summary>
    /// Null passes through when the connection was ended.
    /// </summary>
    public JsonObject Reponse() => Recoit() is string r ? JsonNode.Parse(Dechiffre(_cle, r)).AsObject() : null;

    public string Chiffre(JsonObject d) => ProtocoleTelephone.Chiffre(_cle, d.ToJsonString());

    public JsonObject Demande(string op, JsonObject d = null)
    {
        d ??= new JsonObject();
        d["op"] = op;
        // The number rises with every request. Resending a used number makes the gateway drop the
        // connection, as the replay test shows.
        d["n"] = ++N;
        try { Envoie(Chiffre(d)); }
        catch (AggregateException) { return null; }   // coupée par la passerelle
        return Reponse();
    }

    public void Dispose() => _ws.Dispose();
}

public class PasserelleTests : BaseReseau, IClassFixture<Passerelle>
{
    private readonly int _port;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own phone id and 32-byte
    /// key.
    /// </summary>
    private readonly string _id = NouvelAlea();
    private readonly byte[] _cle = Octets(32);
    private readonly long _paul;

    public PasserelleTests(Passerelle passerelle)
    {
        _port = passerelle.Port;
        // The device key is stored as hexadecimal.
        Bdd.Execute("INSERT INTO TELEPHONE (NOM, CODETEL, CLE) VALUES ('Tél Paul', @T, @C)", ("@T", _id), ("@C", Hexa(_cle)));
        // LOGIN holds the salted fingerprint of EMPREINTE, the value the phone sends at login.
        _paul = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Paul", ["LOGIN"] = EmpreinteSalee("EMPREINTE") }, "PECLEUNIK");
    }

    private Telephone Connecte()
    {
        var t = new Telephone(_port, _id, _cle);
        // The greeting reply must be ok before login is requested.
        Assert.True((bool)t.Reponse()["ok"]);
        Assert.True((bool)t.Demande("login", new JsonObject { ["id"] = _paul, ["empreinte"] = "EMPREINTE" })["ok"]);
        return t;
    }

    [Fact]
    public void Un_telephone_appaire_ouvre_sa_session_et_chaque_famille_repond_depuis_la_base()
    {
        long type = Bdd.AjouteId("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "RDV CLIENT" }, "IDTYPETACHE");
        using var t = new Telephone(_port, _id, _cle);
        var premier = t.Reponse();
        // The greeting reply names the folder and reports demo mode.
        Assert.Equal((true, Dossier, true), ((bool)premier["ok"], (string)premier["dossier"], (bool)premier["demo"]));
        Assert.False((bool)t.Demande("login", new JsonObject { ["id"] = _paul, ["empreinte"] = "FAUX" })["ok"]);
        Assert.Equal("Paul", (string)t.Demande("login", new JsonObject { ["id"] = _paul, ["empreinte"] = "EMPREINTE" })["nom"]);

        // Id 0 creates a meeting, and a known id updates it.
        JsonObject Rdv(long id, string libelle) => new JsonObject { ["id"] = id, ["libelle"] = libelle, ["idType"] = type, ["idPersonne"] = _paul, ["debut"] = "2026-03-02T09:00", ["fin"] = "2026-03-02T10:00" };
        long rdv = (long)t.Demande("enregistrerdv", Rdv(0, "Pose"))["id"];
        Assert.True((bool)t.Demande("enregistrerdv", Rdv(rdv, "Pose fenêtre"))["ok"]);
        Assert.True((bool)t.Demande("basculerdv", new JsonObject { ["id"] = rdv, ["realise"] = true })["ok"]);
        var liste = t.Demande("rdvs", new JsonObject { ["idPersonne"] = _paul, ["du"] = "2026-03-01", ["au"] = "2026-03-08" })["liste"].AsArray();
        Assert.Equal(("Pose fenêtre", true), ((string)liste[0]["libelle"], (bool)liste[0]["fait"]));
        Assert.True((bool)t.Demande("supprimerdv", new JsonObject { ["id"] = rdv })["ok"]);
        // Deleting the meeting leaves no TACHE row, so meetings are stored there.
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM TACHE")));

        long client = (long)t.Demande("enregistreclient", new JsonObject { ["nom"] = "Dupont", ["ville"] = "lyon" })["client"]["id"];
        // The search text dup finds Dupont, and the town comes back as LYON although it was sent
        // as lyon.
        Assert.Equal("LYON", (string)t.Demande("chercheclients", new JsonObject { ["texte"] = "dup" })["liste"][0]["ville"]);
        Assert.Equal("Dupont", (string)t.Demande("ficheclient", new JsonObject { ["id"] = client })["client"]["nom"]);
        t.Demande("enregistrecr", new JsonObject { ["texte"] = "Mesures prises", ["numClient"] = client });
        Assert.Equal("Mesures prises", (string)t.Demande("crs", new JsonObject { ["numClient"] = client })["liste"][0]["texte"]);

        // The 13 bytes are announced with their size and SHA-256, then sent in chunks of 5 and 8;
        // docfin returns the document id.
        byte[] plan = Encoding.UTF8.GetBytes("plan du salon");
        string empreinte = Hexa(System.Security.Cryptography.SHA256.Create().ComputeHash(plan));
        t.Demande("docenvoi", new JsonObject { ["numClient"] = client, ["nom"] = "plan.pdf", ["taille"] = plan.Length, ["empreinte"] = empreinte });
        t.Demande("docmorceau", new JsonObject { ["contenu"] = Convert.ToBase64String(plan, 0, 5) });
        t.Demande("docmorceau", new JsonObject { ["contenu"] = Convert.ToBase64String(plan, 5, plan.Length - 5) });
        long doc = (long)t.Demande("docfin")["id"];
        Assert.Equal(empreinte, (string)t.Demande("docinfo", new JsonObject { ["id"] = doc })["empreinte"]);
        // Reading 1000 bytes from offset 0 returns the whole 13-byte file.
        Assert.Equal(Convert.ToBase64String(plan), (string)t.Demande("doclit", new JsonObject { ["id"] = doc, ["debut"] = 0, ["longueur"] = 1000 })["contenu"]);
        Assert.True((bool)t.Demande("docsupprime", new JsonObject { ["id"] = doc })["ok"]);
        Assert.True((bool)t.Demande("supprimeclient", new JsonObject { ["id"] = client })["ok"]);
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM CLIENT")));

        long luc = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Luc" }, "PECLEUNIK");
        Assert.True((bool)t.Demande("creemdp", new JsonObject { ["id"] = luc, ["empreinte"] = "AUTRE" })["ok"]);
        string login = (string)Bdd.Valeur("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", luc));
        // creemdp stores a salted value that starts with $ and that EmpreinteValable accepts for
        // AUTRE.
        Assert.True(login.StartsWith("$") && EmpreinteValable("AUTRE", login));
    }

    [Fact]
    public void Droits_et_limites_de_la_demo_refusent_avec_leur_message()
    {
        // Five existing clients reach the demo ceiling, so a sixth is refused.
        for (int i = 0; i < 5; i++)
            Bdd.Execute("INSERT INTO CLIENT (NOM) VALUES ('Client')");
        using var t = Connecte();
        Assert.StartsWith("En version DEMO, vous ne pouvez pas créer plus de 5 fiches", (string)t.Demande("enregistreclient", new JsonObject { ["nom"] = "Sixième" })["message"]);
        long gw = Bdd.AjouteId("GROUPWARE", new Dictionary<string, object> { ["NOMGROUPWARE"] = "Lecture" }, "IDGROUPWARE");
        // This groupware gives no rights, and logging in again loads them into the session.
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = @G", ("@G", gw));
        t.Demande("login", new JsonObject { ["id"] = _paul, ["empreinte"] = "EMPREINTE" });
        Assert.Equal("Vous n'avez pas les droits nécessaires pour réaliser cette action.", (string)t.Demande("supprimeclient", new JsonObject { ["id"] = 1 })["message"]);
    }

    [Fact]
    public void Inconnu_rejeu_message_illisible_seconde_connexion_adieu_et_hors_du_bureau()
    {
        // An unknown id gets INCONNU in clear text rather than encrypted JSON.
        using (var inconnu = new Telephone(_port, NouvelAlea(), _cle))
            Assert.Equal("INCONNU", inconnu.Recoit());

        using (var t = Connecte())
        {
            // Lowering N resends a number already used, so the gateway ends the connection and
            // Demande returns null.
            t.N--;
            Assert.Null(t.Demande("collaborateurs"));
        }
        string alea = NouvelAlea();
        using (var t = new Telephone(_port, _id, _cle, alea: alea))
            Assert.True((bool)t.Reponse()["ok"]);
        // A second greeting with the same alea is refused by closing the connection.
        using (var rejeu = new Telephone(_port, _id, _cle, alea: alea))
            Assert.Null(rejeu.Recoit());
        using (var t = Connecte())
        {
            // Text that is not a valid encrypted message also ends the connection.
            t.Envoie("illisible");
            Assert.Null(t.Recoit());
        }
        // A second session for the same phone ends the first.
        using (var premier = Connecte())
        using (var second = Connecte())
            Assert.Null(premier.Demande("collaborateurs"));

        // A forwarded outside address is refused with a message about the company wifi.
        Assert.Contains("wifi de l'entreprise", (string)new Telephone(_port, _id, _cle, transmisPar: "198.51.100.20").Reponse()["message"]);

        // ADIEU in place of BONJOUR, followed by op adieu, unpairs the phone and removes its
        // TELEPHONE row.
        using (var adieu = new Telephone(_port, _id, _cle, "ADIEU"))
        {
            adieu.Envoie(adieu.Chiffre(new JsonObject { ["op"] = "adieu" }));
            Assert.True((bool)adieu.Reponse()["ok"]);
        }
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM TELEPHONE")));
    }

    [Fact]
    public void Les_postes_connectes_comptent_la_session_du_telephone_le_temps_qu_elle_dure()
    {
        // While the session is open, the connected-posts list has a line that starts with the
        // phone id, a tab and the phone's name.
        using (Connecte())
            Assert.Contains(Lignes("TELRALOR-POSTES", true), l => l.StartsWith(_id + "\tTél Paul"));
        // The line disappears some time after the connection is closed, so the test waits for it
        // before asserting.
        Attends(() => !Lignes("TELRALOR-POSTES", true).Any(l => l.StartsWith(_id)));
        Assert.DoesNotContain(Lignes("TELRALOR-POSTES", true), l => l.StartsWith(_id));
    }
}
