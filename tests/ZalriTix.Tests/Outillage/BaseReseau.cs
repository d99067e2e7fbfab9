using System.Net;
using System.Net.Sockets;

namespace ZalriTix.Tests;

/// <summary>Un dossier client/serveur de ce PC sur la base du test, le service de licence (3085)
/// et le relais de remplacement (connexion.ini, [RELAIS] Adresse), démarrés une fois.</summary>
public abstract class BaseReseau : BaseDeTest
{
    private static RelaisTelephones.Relais _relais;
    protected readonly string Dossier = "Bureau" + Guid.NewGuid().ToString("N").Substring(0, 6);

    protected BaseReseau()
    {
        if (_relais == null)
        {
            _relais = RelaisTelephones.Relais.Demarre(new IPEndPoint(IPAddress.Loopback, 0));
            new ServiceLicence().Demarre();
        }
        Outils.IniEcrit("RELAIS", "Adresse", "127.0.0.1:" + _relais.Port, Parametres.Fichier);
        Globales.ModeFonctionnement = "CS";
        Dossiers.Cree(Dossier, "CS");
        Dossiers.EnregistreConnexionClientServeur(Dossier);
        Globales.gsNomBase = Dossier;
    }

    public override void Dispose()
    {
        AccesDistant.Arrete();
        foreach (string d in Dossiers.Liste().Where(d => d.StartsWith(Dossier)))
            Directory.Delete(Dossiers.Rep(d), true);
        Thread.Sleep(200);
        base.Dispose();
    }

    /// <summary>Une demande au service de licence, comme un autre PC : la première ligne de la
    /// réponse, ou toutes jusqu'à FIN.</summary>
    protected static List<string> Lignes(string ligne, bool jusquaFin = false)
    {
        using var tcp = new TcpClient("127.0.0.1", ServiceLicence.Port);
        TunnelTelephone.EcritLigne(tcp.GetStream(), ligne);
        var r = new List<string> { TunnelTelephone.LitLigne(tcp.GetStream()) };
        while (jusquaFin && r[r.Count - 1] != "FIN" && r[r.Count - 1] != "")
            r.Add(TunnelTelephone.LitLigne(tcp.GetStream()));
        return r;
    }

    /// <summary>Accès à distance coché, liaison du service avec le relais établie, codes transmis.</summary>
    protected static void AccesADistance()
    {
        Bdd.Execute("INSERT INTO PARAMTEL (DISTANCE) VALUES (1)");
        Attends(() => Lignes("TELRALOR-RELAIS")[0] == "ACTIVE");
    }

    protected static string Hexa(byte[] b) => BitConverter.ToString(b).Replace("-", "");

    /// <summary>Attend qu'une condition tienne (la liaison du service avec le relais se met à jour chaque seconde).</summary>
    protected static void Attends(Func<bool> condition)
    {
        for (int i = 0; i < 50 && !condition(); i++)
            Thread.Sleep(100);
    }
}
