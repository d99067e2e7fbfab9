using System.Security.Cryptography;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Tests;

public class AccesDistantTests : BaseReseau
{
    private long Client() => Bdd.AjouteId("CLIENT", new Dictionary<string, object> { ["NOM"] = "Client du bureau" }, "NUMCLIENT");

    /// <summary>Ce PC autorisé, puis le dossier ouvert comme hors du bureau : par le relais.</summary>
    private void OuvreParLeRelais()
    {
        AccesADistance();
        AccesDistant.AppaireCePC();
        Outils.IniEcrit("RELAIS", "Forcer", "1", Parametres.Fichier);
        AccesDistant.Choisit(Dossier, Globales.gsAdresseServeur, Globales.gnPort);
        Assert.True(AccesDistant.Actif);
    }

    [Fact]
    public void Rejoindre_par_code_cree_le_dossier_et_ouvre_sa_base_par_le_relais()
    {
        Client();
        AccesADistance();
        var e = Assert.Throws<InvalidOperationException>(() => AccesDistant.RejointAvecCode("AAAAA-BBBBB"));
        Assert.StartsWith("Code inconnu ou expiré.", e.Message);

        string code = Telephones.CreeCode().Item2;
        Thread.Sleep(1500);
        string nom = AccesDistant.RejointAvecCode(code);
        Assert.Equal(Dossier + " 2", nom);
        Assert.Equal(("CS", Environment.MachineName, Parametres.Port, Globales.gsCheminBaseServeur), Dossiers.Connexion(nom));

        Outils.IniEcrit("RELAIS", "Forcer", "1", Parametres.Fichier);
        Dossiers.Ouvre(nom);
        AccesDistant.Choisit(nom, Globales.gsAdresseServeur, Globales.gnPort);
        Assert.True(AccesDistant.Actif);
        Assert.NotEqual(Parametres.Port, new FbConnectionStringBuilder(Bdd.ChaineConnexion()).Port);
        Assert.Equal("Client du bureau", Bdd.Valeur("SELECT NOM FROM CLIENT"));
    }

    [Fact]
    public void Dossier_client_serveur_par_le_relais_bdd_et_licence_par_les_portes_locales()
    {
        OuvreParLeRelais();
        var (hote, porte) = AccesDistant.Cible("localhost", 3085);
        Assert.Equal(("127.0.0.1", true), (hote, porte != 3085));
        using (var licence = new System.Net.Sockets.TcpClient(hote, porte))
        {
            TunnelTelephone.EcritLigne(licence.GetStream(), "TELRALOR-RELAIS");
            Assert.Equal("ACTIVE", TunnelTelephone.LitLigne(licence.GetStream()));
        }
        Client();
        Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM CLIENT")));
        // Le poste relayé compte sous son nom de programme (l'identité de ce PC).
        string idTel = AccesDistant.Identite(Dossier).Value.idTel;
        Assert.Contains(Licence.Postes(), p => p.Cle == idTel);
    }

    [Fact]
    public void Documents_a_distance_par_le_tunnel_D_avec_leur_empreinte()
    {
        long client = Client();
        OuvreParLeRelais();
        byte[] devis = Encoding.UTF8.GetBytes("devis n° 12"), devis2 = new byte[200000];
        long id = DocumentsDistants.Envoie(AccesDistant.FluxDocuments, client, 0, 0, 0, "devis.pdf", devis);
        Assert.Equal(Hexa(SHA256.Create().ComputeHash(devis)), Bdd.Valeur("SELECT EMPREINTE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)));
        var (nom, lu) = DocumentsDistants.Lit(AccesDistant.FluxDocuments, id);
        Assert.Equal("devis.pdf", nom);
        Assert.Equal(devis, lu);

        Assert.Equal(id, DocumentsDistants.Envoie(AccesDistant.FluxDocuments, 0, 0, id, 0, "devis v2.pdf", devis2));
        Assert.Equal(devis2, DocumentsDistants.Lit(AccesDistant.FluxDocuments, id).donnees);

        var e = Assert.Throws<IOException>(() => DocumentsDistants.Envoie(AccesDistant.FluxDocuments, client, 0, 0, 0, "outil.exe", devis));
        Assert.Equal(DocumentsDistants.MessageTypeInterdit, e.Message);
    }
}
