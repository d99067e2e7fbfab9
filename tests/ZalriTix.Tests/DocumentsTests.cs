/*
 * Tests the documents panel against the test base. Each test gets its own temporary folder and a
 * shown window hosting a client-level PanneauDocuments, with one person and one client created
 * first. Files come in through the file chooser, answered by Choisit, or by a drop through Depose,
 * which calls the protected OnDragDrop by reflection. Stored bytes are read back from
 * DOCUMENT.CONTENU as UTF-8, and list rows from the DataTable bound to the grid.
 */
using System.Text;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

public class DocumentsTests : BaseDeTest
{
    /// <summary>
    /// The Guid gives each test instance its own folder, so parallel or leftover runs do not mix
    /// files.
    /// </summary>
    private readonly string _dossier = Path.Combine(Path.GetTempPath(), "zalritix-docs-" + Guid.NewGuid().ToString("N"));
    private readonly Form _fenetre = new Form { Size = new Size(900, 300) };
    private readonly PanneauDocuments _panneau;
    private readonly long _client;

    public DocumentsTests()
    {
        Directory.CreateDirectory(_dossier);
        // This person is what the list shows as the adder and the modifier.
        ClientsTests.Personne("Durand");
        _client = ClientsTests.Client("MARTIN");
        _panneau = new PanneauDocuments(false);
        _fenetre.Controls.Add(_panneau);
        _fenetre.Show();
    }

    public override void Dispose()
    {
        _fenetre.Dispose();
        Directory.Delete(_dossier, true);
        base.Dispose();
    }

    private string Fichier(string nom, string contenu)
    {
        string chemin = Path.Combine(_dossier, nom);
        File.WriteAllText(chemin, contenu);
        return chemin;
    }

    /// <summary>Répond au sélecteur de fichiers de Mono : le chemin dans la zone du nom, puis « Open ».</summary>
    private static Func<Form, bool> Choisit(string chemin) => f =>
    {
        // In the chooser, the editable combo is the file-name box; setting its text and clicking
        // "Open" selects the file.
        Pilote.Controles(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = chemin;
        return Pilote.Clique(f, "Open");
    };

    private SfDataGrid Table(PanneauDocuments p) => Pilote.Controles(p).OfType<SfDataGrid>().First();
    private DataTable Liste => (DataTable)Table(_panneau).DataSource;

    /// <summary>
    /// Reflection is used because OnDragDrop is protected. The DataObject carries the paths in
    /// FileDrop format, as a real drop would.
    /// </summary>
    private void Depose(PanneauDocuments p, params string[] fichiers) =>
        typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(p, [new DragEventArgs(new DataObject(DataFormats.FileDrop, fichiers), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)]);

    /// <summary>
    /// The content is stored as bytes; the test files are written as UTF-8 text, so they decode
    /// back unchanged.
    /// </summary>
    private static string Contenu(long id) => Encoding.UTF8.GetString((byte[])Bdd.Valeur("SELECT CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id))!);

    [Fact]
    public void Un_document_de_client_s_ajoute_s_ouvre_se_remplace_et_se_supprime()
    {
        _panneau.Affiche(_client, 0);
        using (new Pilote().Fait(Choisit(Fichier("devis.txt", "v1"))))
            Pilote.Clique(_fenetre, "Ajouter");
        var ligne = Liste.Rows.Cast<DataRow>().Single();
        long id = Convert.ToInt64(ligne["IDDOCUMENT"]);
        // A two-byte file is shown with a size of "2 o".
        Assert.Equal("TXT|devis.txt|2 o|Durand", ligne["TYPE"] + "|" + ligne["NOMFICHIER"] + "|" + ligne["TAILLETXT"] + "|" + ligne["AJOUTPARNOM"]);
        Assert.Equal("v1", Contenu(id));

        // Aucun programme n'ouvre les documents ici : le message d'erreur suit la copie.
        string copie = Path.Combine(DocumentsSP.DossierTemporaire(id), "devis.txt");
        // The old copy is removed so the check below reads the copy made by this open.
        if (Directory.Exists(DocumentsSP.DossierTemporaire(id))) Directory.Delete(DocumentsSP.DossierTemporaire(id), true);
        // The row is selected again before each button because the grid reloads after every
        // change.
        TablesSP.Selectionne(Table(_panneau), "IDDOCUMENT", id);
        using (new Pilote().Bouton("OK"))
            Pilote.Clique(_fenetre, "Ouvrir");
        Assert.Equal("v1", File.ReadAllText(copie));

        TablesSP.Selectionne(Table(_panneau), "IDDOCUMENT", id);
        // The Oui confirms the replacement; the row keeps its id but gets the new name and
        // content.
        using (new Pilote().Fait(Choisit(Fichier("devis-2.txt", "version 2"))).Bouton("Oui"))
            Pilote.Clique(_fenetre, "Remplacer");
        Assert.Equal("version 2", Contenu(id));
        Assert.Equal("devis-2.txt|Durand", Liste.Rows[0]["NOMFICHIER"] + "|" + Liste.Rows[0]["MODIFPARNOM"]);

        TablesSP.Selectionne(Table(_panneau), "IDDOCUMENT", id);
        using (new Pilote().Bouton("Oui"))
            Pilote.Clique(_fenetre, "Supprimer");
        Assert.Empty(Liste.Rows);
        Assert.Equal(0, DocumentsSP.Nombre(_client));
    }

    [Fact]
    public void Un_document_depose_sur_un_rendez_vous_lui_reste_attache()
    {
        // The task's start time and label become the RDV column, "01/04/2026 14:00 - Pose".
        long tache = Bdd.AjouteId("TACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Pose", ["NUMCLIENT"] = _client, ["DATEDEBUT"] = new DateTime(2026, 4, 1, 14, 0, 0) }, "IDTACHE");
        using var fenetreRdv = new Form();
        var rdv = new PanneauDocuments(true);
        fenetreRdv.Controls.Add(rdv);
        fenetreRdv.Show();
        rdv.Affiche(_client, tache);
        // The client panel is shown too, so the drop on the rendezvous panel must make it reload.
        _panneau.Affiche(_client, 0);
        Depose(rdv, Fichier("plan.pdf", "%PDF"));
        var ligne = ((DataTable)Table(rdv).DataSource).Rows.Cast<DataRow>().Single();
        Assert.Equal(tache, Convert.ToInt64(ligne["IDTACHE"]));
        // Le panneau du client se recharge et dit de quel rendez-vous il s'agit.
        Assert.Equal("01/04/2026 14:00 - Pose", Liste.Rows.Cast<DataRow>().Single()["RDV"]);
    }

    [Fact]
    public void Un_programme_un_fichier_de_plus_de_50_Mo_et_une_fiche_absente_sont_refuses()
    {
        string gros = Path.Combine(_dossier, "film.mp4");
        // SetLength makes the file one byte over TailleMaxi without writing data. The message
        // shows 50.0 Mo; commas are replaced to cover locales with a decimal comma.
        using (var f = File.Create(gros)) f.SetLength(DocumentsSP.TailleMaxi + 1);   // fichier creux
        _panneau.Affiche(_client, 0);
        using (var p = new Pilote().Bouton("OK").Bouton("OK"))
        {
            // Each refused file raises its own message, one for the program and one for the size,
            // hence the two queued OKs.
            Depose(_panneau, Fichier("outil.exe", "MZ"), gros);
            Assert.Contains("« outil.exe » n'est pas ajouté.", p.Tout);
            Assert.Contains("Le fichier « film.mp4 » est trop gros (50.0 Mo)", p.Tout.Replace(',', '.'));
        }
        Assert.Empty(Liste.Rows);

        // With no client and no task, Ajouter is refused before any chooser opens.
        _panneau.Affiche(0, 0);
        using (var p = new Pilote().Bouton("OK"))
        {
            Pilote.Clique(_fenetre, "Ajouter");
            Assert.Contains("Associez d'abord une fiche", p.Tout);
        }
    }

    [Fact]
    public void Une_copie_ouverte_modifiee_sur_le_disque_est_proposee_puis_enregistree()
    {
        _panneau.Affiche(_client, 0);
        Depose(_panneau, Fichier("note.txt", "avant"));
        long id = Convert.ToInt64(Liste.Rows[0]["IDDOCUMENT"]);
        if (Directory.Exists(DocumentsSP.DossierTemporaire(id))) Directory.Delete(DocumentsSP.DossierTemporaire(id), true);
        TablesSP.Selectionne(Table(_panneau), "IDDOCUMENT", id);
        using (new Pilote().Bouton("OK"))
            Pilote.Clique(_fenetre, "Ouvrir");

        // The Oui accepts saving the change found in the open copy.
        using var p = new Pilote().Bouton("Oui");
        // Rewriting the copy on disk is what triggers the prompt; the loop waits up to 15 s for
        // it.
        File.WriteAllText(Path.Combine(DocumentsSP.DossierTemporaire(id), "note.txt"), "après");
        for (var fin = DateTime.Now.AddSeconds(15); p.Vus.Count == 0 && DateTime.Now < fin; Thread.Sleep(20))
            Application.DoEvents();
        Assert.Contains("« note.txt » a été modifié sur ce PC", p.Tout);
        Assert.Equal("après", Contenu(id));
        Assert.Equal("Durand", Liste.Rows[0]["MODIFPARNOM"]);
    }
}
