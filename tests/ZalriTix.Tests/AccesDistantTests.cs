/*
 * These tests check that a client-server folder can be opened from outside the office through a
 * relay. RejointPuisOuvreDehors is the common setup: it joins the office folder with a code
 * created by Telephones. It then points the saved server address at a name that cannot resolve and
 * reopens the folder from the Fen_ChoixSociete list, so opening has to go through AccesDistant.
 * The tests then check three things through that connection: database access, the licence count of
 * the relayed workstation, and documents with their SHA-256 fingerprint.
 */
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

public class AccesDistantTests : BaseReseau
{
    /// <summary>
    /// Returns the new NUMCLIENT; the row is written into whichever base Bdd is connected to when
    /// it is called.
    /// </summary>
    private long Client() => Bdd.AjouteId("CLIENT", new Dictionary<string, object> { ["NOM"] = "Client du bureau" }, "NUMCLIENT");

    /// <summary>Hors du bureau, le nom du PC serveur ne se résout pas (domaine réservé .invalid).</summary>
    private const string ServeurInjoignable = "bureau.invalid";

    /// <summary>Fen_ChoixSociete comme au démarrage ; l'action faite, elle est fermée si elle est
    /// encore ouverte.</summary>
    private static DialogResult ChoixDossier(Action<Form> action)
    {
        using var f = new Fen_ChoixSociete();
        // BeginInvoke delays the action until the modal loop is running. If the action left
        // DialogResult at None, Close ends the dialog, and ShowDialog then returns Cancel.
        f.Shown += (_, _) => f.BeginInvoke(new Action(() => { action(f); if (f.DialogResult == DialogResult.None) f.Close(); }));
        return f.ShowDialog();
    }

    private static void Rejoint(Form f, string code)
    {
        // Single throws unless the form has exactly one ChampSaisie named SAI_CODE.
        Pilote.Controles(f).OfType<ChampSaisie>().Single(c => c.Name == "SAI_CODE").Valeur = code;
        Pilote.Clique(f, "Rejoindre");
    }

    /// <summary>Ce PC rejoint le dossier du bureau par un code, puis l'ouvre hors du bureau : par
    /// le relais. Le nom du dossier rejoint.</summary>
    private string RejointPuisOuvreDehors()
    {
        AccesADistance();
        string code = Telephones.CreeCode().Item2;
        Thread.Sleep(1500);
        Assert.Equal(DialogResult.OK, ChoixDossier(f => Rejoint(f, code)));
        // Read after the join, gsNomBase holds the name the joined folder received on this PC.
        string nom = Globales.gsNomBase;
        // The address is saved with the folder's connection on the next line. Because the name
        // cannot resolve, the second opening cannot reach the server directly.
        Globales.gsAdresseServeur = ServeurInjoignable;
        Dossiers.EnregistreConnexionClientServeur(nom);
        Assert.Equal(DialogResult.OK, ChoixDossier(f =>
        {
            // The dialog must show exactly one ListBox, and the joined folder is picked in it by
            // name.
            Pilote.Controles(f).OfType<ListBox>().Single().SelectedItem = nom;
            Pilote.Clique(f, "Ouvrir");
        }));
        Assert.True(AccesDistant.Actif);
        return nom;
    }

    [Fact]
    public void Rejoindre_par_code_cree_le_dossier_et_ouvre_sa_base_par_le_relais()
    {
        Client();
        using (var p = new Pilote().Bouton("OK"))
        {
            // The unknown code leaves DialogResult at None, so ChoixDossier closes the form and
            // the result is Cancel; Pilote answers the error message with OK.
            Assert.Equal(DialogResult.Cancel, ChoixDossier(f => Rejoint(f, "AAAAA-BBBBB")));
            Assert.Contains("Code inconnu ou expiré.", p.Tout);
        }

        string nom = RejointPuisOuvreDehors();
        // The joined folder gets the test folder's name followed by " 2".
        Assert.Equal(Dossier + " 2", nom);
        var (mode, _, port, chemin) = Dossiers.Connexion(nom);
        // The joined folder is saved in CS mode, on the configured port, with the same server path
        // as the office folder.
        Assert.Equal(("CS", Parametres.Port, Dossiers.Connexion(Dossier).Chemin), (mode, port, chemin));
        // The open base is reached at the loopback address, not at the unresolvable server name.
        Assert.Equal("127.0.0.1", new FbConnectionStringBuilder(Bdd.ChaineConnexion()).DataSource);
        // The client was added before joining, so reading it proves the data comes from the office
        // base.
        Assert.Equal("Client du bureau", Bdd.Valeur("SELECT NOM FROM CLIENT"));
    }

    [Fact]
    public void Dossier_client_serveur_par_le_relais_bdd_et_licence_par_les_portes_locales()
    {
        // Un autre dossier du PC serveur, où un téléphone est connecté : seul le service de licence le voit.
        string voisin = Dossier + " voisin", telVoisin = ProtocoleTelephone.NouvelAlea();
        Dossiers.Cree(voisin, "MN");
        // The ApplicationName makes this connection look like a phone. Pooling is off so that
        // closing really releases the base before it is dropped.
        string cs = new FbConnectionStringBuilder(Bdd.ChaineConnexion())
            { Database = Dossiers.BaseSurServeur(voisin), ApplicationName = Licence.Programme + "-ANDROID-" + telVoisin, Pooling = false }.ToString();
        FbConnection.CreateDatabase(cs);
        try
        {
            using var tel = new FbConnection(cs);
            // The connection stays open for the whole test, so the phone counts as connected on
            // the neighbouring folder.
            tel.Open();
            string nom = RejointPuisOuvreDehors();
            Client();
            // Only the client added after opening is in the joined base, so the count is 1.
            Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM CLIENT")));
            // Le poste relayé compte sous son nom de programme (l'identité de ce PC), le voisin par le service.
            var postes = Licence.Postes();
            Assert.Contains(postes, p => p.Cle == AccesDistant.Identite(nom).Value.idTel && p.CetAppareil);
            Assert.Contains(postes, p => p.Cle == telVoisin);
        }
        finally
        {
            // Pools are cleared before DropDatabase, which cannot drop a base that still has
            // connections attached.
            FbConnection.ClearAllPools();
            FbConnection.DropDatabase(cs);
        }
    }

    [Fact]
    public void Documents_a_distance_par_le_tunnel_D_avec_leur_empreinte()
    {
        long client = Client();
        RejointPuisOuvreDehors();
        string rep = Path.Combine(Path.GetTempPath(), "zalritix-docs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(rep);
        using var fenetre = new Form();
        // The panel is hosted in a shown form so that its buttons and grid can be driven by
        // Pilote.
        var panneau = new PanneauDocuments(false);
        fenetre.Controls.Add(panneau);
        fenetre.Show();
        panneau.Affiche(client, 0);
        var table = Pilote.Controles(panneau).OfType<SfDataGrid>().First();
        string Fichier(string nom, string contenu) { File.WriteAllText(Path.Combine(rep, nom), contenu); return Path.Combine(rep, nom); }
        // Choisit returns a handler for the file dialog: it types the path into the editable
        // ComboBox and clicks Open.
        Func<Form, bool> Choisit(string chemin) => f =>
        {
            Pilote.Controles(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = chemin;
            return Pilote.Clique(f, "Open");
        };

        using (new Pilote().Fait(Choisit(Fichier("devis.txt", "devis n° 12"))))
            Pilote.Clique(fenetre, "Ajouter");
        long id = Convert.ToInt64(Bdd.Valeur("SELECT IDDOCUMENT FROM DOCUMENT"));
        // The stored EMPREINTE must be the hex SHA-256 of the file bytes.
        Assert.Equal(Hexa(SHA256.Create().ComputeHash(File.ReadAllBytes(Path.Combine(rep, "devis.txt")))), Bdd.Valeur("SELECT EMPREINTE FROM DOCUMENT"));

        // Aucun programme n'ouvre les documents ici : le message d'erreur suit la copie.
        if (Directory.Exists(DocumentsSP.DossierTemporaire(id))) Directory.Delete(DocumentsSP.DossierTemporaire(id), true);
        // Ouvrir acts on the selected row, so the document is selected first.
        TablesSP.Selectionne(table, "IDDOCUMENT", id);
        using (new Pilote().Bouton("OK"))
            Pilote.Clique(fenetre, "Ouvrir");
        Assert.Equal("devis n° 12", File.ReadAllText(Path.Combine(DocumentsSP.DossierTemporaire(id), "devis.txt")));

        TablesSP.Selectionne(table, "IDDOCUMENT", id);
        // Pilote answers the file dialog first, then the replacement confirmation with Oui.
        using (new Pilote().Fait(Choisit(Fichier("devis v2.txt", "version 2"))).Bouton("Oui"))
            Pilote.Clique(fenetre, "Remplacer");
        // Both the file name and the stored CONTENU bytes must now be those of the new file.
        Assert.Equal("devis v2.txt|version 2", Bdd.Valeur("SELECT NOMFICHIER FROM DOCUMENT") + "|" + System.Text.Encoding.UTF8.GetString((byte[])Bdd.Valeur("SELECT CONTENU FROM DOCUMENT")));
        Directory.Delete(rep, true);
    }
}
