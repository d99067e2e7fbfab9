/*
 * Tests the task windows as their callers open them. The cases are the availability search with
 * batch creation, the task form in creation and edit, edit conflicts between posts, moving
 * documents when a task changes client, the document purge, batch lock, unlock and delete, and the
 * predefined periods. BaseTaches builds the shared fixture of two people, a current user and one
 * task type. It also provides helpers to insert tasks, read them back and find controls, and
 * TachesTests adds clients, documents and a client picker. Each test queues Pilote responses,
 * shows a window modally, then checks the tables and the message text.
 */
using System.Reflection;
using System.Text;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>Anne (l'utilisatrice), Paul et le type Visite ; des tâches et de quoi piloter leurs fenêtres.</summary>
public abstract class BaseTaches : BaseDeTest
{
    /// <summary>
    /// Midnight on a Monday; each test builds its times by adding hours or days to it.
    /// </summary>
    protected static readonly DateTime Lundi = new DateTime(2026, 5, 4);
    protected readonly long _anne, _paul, _type;

    protected BaseTaches()
    {
        _anne = Personne("Anne");
        _paul = Personne("Paul");
        // _anne is the current user, and the same name in gsGPWPersonne is what AUTEUR values are
        // compared with.
        Globales.gnUtilisateur = _anne;
        Globales.gsGPWPersonne = "Anne";
        _type = Bdd.AjouteId("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Visite" }, "IDTYPETACHE");
    }

    protected static long Personne(string nom) => Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = nom }, "PECLEUNIK");

    /// <summary>
    /// Inserts one task; by default it belongs to the current user, lasts one hour and is unlocked
    /// because verrou is null.
    /// </summary>
    protected long Tache(DateTime debut, long personne, string auteur = "Anne", string liaison = "", string serie = "", object verrou = null, double heures = 1)
        => Bdd.AjouteId("TACHE", new Dictionary<string, object>
        {
            ["LIBTACHE"] = "Pose", ["DATEDEBUT"] = debut, ["DATEFIN"] = debut.AddHours(heures), ["PECLEUNIK"] = personne,
            ["AUTEUR"] = auteur, ["IDTYPETACHE"] = _type, ["NUMTACHELIAISON"] = liaison, ["NUMTACHEREPETEE"] = serie,
            ["VERROUILLEPAR"] = verrou, ["IMPORTANCE"] = 0, ["JE"] = 0,
        }, "IDTACHE");

    protected static DataRow Lit(long id) => Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);

    /// <summary>Débuts des tâches d'une ressource, dans l'ordre.</summary>
    protected static List<DateTime> Debuts(long personne) => Bdd.Requete("SELECT DATEDEBUT FROM TACHE WHERE PECLEUNIK = @P ORDER BY DATEDEBUT", ("@P", personne))
        .Rows.Cast<DataRow>().Select(r => (DateTime)r[0]).ToList();

    /// <summary>
    /// Returns the first control of type T that matches filtre, or simply the first of that type
    /// when no filtre is given; it throws if none exists.
    /// </summary>
    protected static T Champ<T>(Form f, Func<T, bool> filtre = null) where T : Control => Pilote.Controles(f).OfType<T>().First(filtre ?? (_ => true));

    /// <summary>Remplit la fenêtre puis appuie sur le bouton, hors de la minuterie (le bouton peut ouvrir un message).</summary>
    protected static Func<Form, bool> Remplit(Action<Form> remplir, string bouton) => f =>
    {
        remplir(f);
        // The button is clicked through BeginInvoke so that a message box it opens does not block
        // this callback.
        f.BeginInvoke(new Action(() => Pilote.Clique(f, bouton)));
        return true;
    };

    /// <summary>Coche les cases de ces libellés.</summary>
    protected static void Coche(Form f, params string[] textes)
    {
        // Only the listed boxes are ticked; no box is ever unticked here.
        foreach (var c in Pilote.Controles(f).OfType<CheckBox>().Where(c => textes.Contains(c.Text))) c.Checked = true;
    }

    /// <summary>
    /// Matches on the Libelle caption, not on the control's Name.
    /// </summary>
    protected static ChampSaisie Saisie(Form f, string libelle) => Champ<ChampSaisie>(f, c => c.Libelle == libelle);
}

/// <summary>Les fenêtres des tâches ouvertes comme leurs appelants les ouvrent ; Pilote les remplit.</summary>
public class TachesTests : BaseTaches
{
    private static long Client(string nom) => Bdd.AjouteId("CLIENT", new Dictionary<string, object> { ["NOM"] = nom }, "NUMCLIENT");

    private static long Document(long client, object tache, string nom, int ans = 0) => Bdd.AjouteId("DOCUMENT", new Dictionary<string, object>
    {
        ["NUMCLIENT"] = client, ["IDTACHE"] = tache, ["NOMFICHIER"] = nom, ["TAILLE"] = 3, ["CONTENU"] = Encoding.ASCII.GetBytes(nom.Substring(0, 3)), ["DATEAJOUT"] = DateTime.Today.AddYears(ans),
    }, "IDDOCUMENT");

    /// <summary>Répond à Fen_SelectClient : tous les clients, puis le choix de celui-ci.</summary>
    private static Func<Form, bool> ChoisitClient(long client) => f =>
    {
        // Searching with empty criteria lists every client, so the wanted one is present to
        // select.
        Pilote.Clique(f, "Rechercher");
        TablesSP.Selectionne(Champ<SfDataGrid>(f), "NUMCLIENT", client);
        return Pilote.Clique(f, "Choisir la fiche sélectionnée");
    };

    [Fact]
    public void Les_ressources_libres_et_competentes_recoivent_la_tache_creee()
    {
        long marc = Personne("Marc");
        long soudure = Bdd.AjouteId("COMPETENCE", new Dictionary<string, object> { ["COMPETENCE"] = "Soudure" }, "IDCOMPETENCE");
        // Both people share the competence, so only their bookings decide who is free.
        foreach (long r in new[] { _paul, marc }) Bdd.Ajoute("RESSOURCECOMPETENCE", new Dictionary<string, object> { ["IDCOMPETENCE"] = soudure, ["PECLEUNIK"] = r });
        // marc is busy 17h–20h, which overlaps the 8h–18h window; _paul starts only at 18h, where
        // the window ends, so he still counts as free.
        Tache(Lundi.AddHours(17), marc, heures: 3);
        Tache(Lundi.AddHours(18), _paul);
        string libres = "";
        using var p = new Pilote().Fait(Remplit(f =>
        {
            var dates = Pilote.Controles(f).OfType<DateTimePicker>().ToList();
            dates[0].Value = Lundi.AddHours(8);
            dates[1].Value = Lundi.AddHours(18);
            Champ<ChampCombo>(f, c => c.Libelle == "Compétence").Valeur = soudure;
            Pilote.Clique(f, "Rechercher les ressources disponibles");
            var g = Champ<DataGridView>(f);
            // Cells[1] holds the resource name; the joined list must contain only _paul.
            libres = string.Join(",", g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));
            foreach (DataGridViewRow r in g.Rows) r.Selected = true;
            Champ<ChampCombo>(f, c => c.Libelle == "Type tâche").Valeur = _type;
            Champ<ChampSaisie>(f, c => c.Libelle == "Descriptif").Valeur = "Cuve";
            Coche(f, "Tâche importante");
        }, "Créer la tâche pour les ressources sélectionnées")).Bouton("OK").Bouton("OK").Fait(f => { f.Close(); return true; });
        using (Fen_Disponibilite f = new()) f.ShowDialog();

        Assert.Equal("Paul", libres);
        Assert.Contains("Aucune ressource disponible", p.Tout);
        var t = Bdd.Requete("SELECT * FROM TACHE WHERE PECLEUNIK = @P ORDER BY DATEDEBUT", ("@P", _paul)).Rows[0];
        // Start and end come from the search window, and LIBTACHE takes the type's label because
        // no label was typed.
        Assert.Equal(new object[] { Lundi.AddHours(8), Lundi.AddHours(18), _type, "Visite", "Cuve", 1 }, new[] { "DATEDEBUT", "DATEFIN", "IDTYPETACHE", "LIBTACHE", "DESCRIPTIF", "IMPORTANCE" }.Select(c => t[c]));
    }

    [Fact]
    public void Creer_une_tache_en_journee_entiere_depuis_le_planning()
    {
        long id, leroy = Client("Leroy");
        // The chain fills the form and presses "...", picks the client in the selector, confirms
        // the form with OK, then answers the final message.
        using (var p = new Pilote().Fait(Remplit(f =>
        {
            Pilote.Clique(f, "J");
            Coche(f, "Affichage Journée entière", "Tâche importante", "Tâche réalisée");
            Saisie(f, "Descriptif").Valeur = "Cuve";
        }, "...")).Fait(ChoisitClient(leroy)).Fait(Remplit(_ => { }, "OK")).Bouton("OK"))
        using (var f = new Fiche_TACHE("Création", 0, Lundi.AddHours(10), Lundi.AddHours(11), _paul, _type, new List<string> { "Livraison" }))
        {
            Assert.Equal(DialogResult.OK, f.ShowDialog());
            id = f.IdTache;
            // Choosing the whole-day display raises a notice, which is checked here.
            Assert.Contains("ne sera donc pas affiché", p.Tout);
        }
        var t = Lit(id);
        // A whole day runs from midnight to 23:59; the ticks give JE as a short 1, IMPORTANCE 1
        // and the done image, and the chosen client is stored.
        Assert.Equal(new object[] { "Visite", Lundi, Lundi.AddHours(23).AddMinutes(59), _paul, _type, "Anne", "Cuve", (short)1, 1, "Coche16.png", leroy },
            new[] { "LIBTACHE", "DATEDEBUT", "DATEFIN", "PECLEUNIK", "IDTYPETACHE", "AUTEUR", "DESCRIPTIF", "JE", "IMPORTANCE", "IMAGES", "NUMCLIENT" }.Select(c => t[c]));
        // BULLE is rebuilt from the whole-day times.
        Assert.StartsWith("Tâche du 04/05/2026 à 00:00 au 04/05/2026 à 23:59", (string)t["BULLE"]);
    }

    [Fact]
    public void Modifier_une_tache_et_ses_dupliquees_ou_la_detacher()
    {
        long t = Tache(Lundi.AddHours(9), _anne, liaison: "L"), jumelle = Tache(Lundi.AddHours(9), _paul, "Paul", liaison: "L");
        Func<Form, bool> Libelle(string l) => Remplit(f => { Saisie(f, "Libellé").Valeur = l; Coche(f, "Tâche réalisée"); }, "OK");
        // Oui propagates the change to every task that shares link "L".
        using (new Pilote().Fait(Libelle("Révision")).Bouton("Oui"))
        using (var f = new Fiche_TACHE("Modif", t)) Assert.Equal(DialogResult.OK, f.ShowDialog());
        // The twin gets the new label and the done image but keeps its own author in BULLE.
        Assert.Equal(new object[] { "Révision", "Coche16.png" }, new[] { "LIBTACHE", "IMAGES" }.Select(c => Lit(jumelle)[c]));
        Assert.Contains("Créée par : Paul", (string)Lit(jumelle)["BULLE"]);

        using (new Pilote().Fait(Libelle("Contrôle")).Bouton("Non"))
        using (var f = new Fiche_TACHE("Modif", t)) f.ShowDialog();
        // Answering Non detaches the task: its link number is emptied and the twin keeps the
        // earlier label.
        Assert.Equal(new object[] { "Contrôle", "" }, new[] { "LIBTACHE", "NUMTACHELIAISON" }.Select(c => Lit(t)[c]));
        Assert.Equal("Révision", Lit(jumelle)["LIBTACHE"]);
    }

    [Fact]
    public void Une_tache_changee_par_un_autre_poste_se_recharge_ou_s_ecrase()
    {
        long t = Tache(Lundi.AddHours(9), _anne);
        string vu = "";
        // Stands in for another post: it records the label on screen, writes a newer DATEMODIF
        // behind the form, then types the user's own label.
        Action<Form> AutrePoste(string l) => f =>
        {
            vu = Saisie(f, "Libellé").Valeur;
            Bdd.Execute("UPDATE TACHE SET LIBTACHE = @L, DATEMODIF = @D WHERE IDTACHE = @I", ("@L", l), ("@D", DateTime.Now.AddMinutes(1)), ("@I", t));
            Saisie(f, "Libellé").Valeur = "Moi";
        };
        // The first save hits the conflict and is reloaded; after a second outside change, the
        // save is forced.
        using var p = new Pilote().Fait(Remplit(AutrePoste("Autre"), "OK")).Bouton("Recharger").Fait(Remplit(AutrePoste("Encore"), "OK")).Bouton("Enregistrer quand même");
        using (var f = new Fiche_TACHE("Modif", t)) Assert.Equal(DialogResult.OK, f.ShowDialog());
        // The second fill read the other post's first label, which shows that Recharger reloaded
        // the form from the database.
        Assert.Equal("Autre", vu);
        // The forced save overwrites the second outside change.
        Assert.Equal("Moi", Lit(t)["LIBTACHE"]);
    }

    [Fact]
    public void Changer_le_client_d_une_tache_a_documents_les_deplace_ou_les_laisse()
    {
        long leroy = Client("Leroy"), martin = Client("Martin");
        long t1 = Tache(Lundi.AddHours(9), _anne), t2 = Tache(Lundi.AddHours(14), _anne);
        // Both tasks start on leroy, each with one document.
        Bdd.Execute("UPDATE TACHE SET NUMCLIENT = @C", ("@C", leroy));
        long d1 = Document(leroy, t1, "plan.pdf"), d2 = Document(leroy, t2, "devis.pdf");
        // The first task is moved to martin, and its document is moved with it.
        using (new Pilote().Fait(Remplit(_ => { }, "...")).Fait(ChoisitClient(martin)).Fait(Remplit(_ => { }, "OK")).Bouton("Les déplacer vers la nouvelle"))
        using (var f = new Fiche_TACHE("Modif", t1)) f.ShowDialog();
        // Clicking "x" clears the client; Continuer carries on and leaves the document where it
        // is.
        using (new Pilote().Fait(Remplit(f => Pilote.Clique(f, "x"), "OK")).Bouton("Continuer"))
        using (var f = new Fiche_TACHE("Modif", t2)) f.ShowDialog();

        object[] Lien(string table, string cle, long id) => Bdd.Requete("SELECT NUMCLIENT" + (table == "DOCUMENT" ? ", IDTACHE" : "") + " FROM " + table + " WHERE " + cle + " = @I", ("@I", id)).Rows[0].ItemArray;
        Assert.Equal(new object[] { martin }, Lien("TACHE", "IDTACHE", t1));
        Assert.Equal(new object[] { martin, t1 }, Lien("DOCUMENT", "IDDOCUMENT", d1));
        // The cleared client is stored as NULL.
        Assert.Equal(new object[] { DBNull.Value }, Lien("TACHE", "IDTACHE", t2));
        // The document left behind keeps its client but loses its task link.
        Assert.Equal(new object[] { leroy, DBNull.Value }, Lien("DOCUMENT", "IDDOCUMENT", d2));
    }

    [Fact]
    public void La_purge_exporte_puis_supprime_les_vieux_documents_des_clients_choisis()
    {
        long leroy = Client("Leroy"), martin = Client("Martin");
        // Three years old, past the one-year cutoff set in the window; martin's old document is
        // not among the chosen clients.
        Document(leroy, null, "plan.pdf", -3);
        long recent = Document(leroy, null, "devis.pdf"), autre = Document(martin, null, "note.txt", -3);
        string dossier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), resume = "";
        using var p = new Pilote().Fait(Remplit(f => Champ<DateTimePicker>(f).Value = DateTime.Today.AddYears(-1), "Ajouter...")).Fait(ChoisitClient(leroy))
            .Fait(Remplit(f =>
            {
                Pilote.Clique(f, "Rechercher les documents");
                resume = Champ<Label>(f, l => l.Text.Contains("au total")).Text;
                // The field with no caption receives the export directory.
                Saisie(f, "").Valeur = dossier;
            }, "Purger")).Bouton("Oui").Bouton("OK").Fait(f => { f.Close(); return true; });
        using (Fen_PurgeDocuments f = new()) f.ShowDialog();

        // Only one of leroy's documents is older than the cutoff.
        Assert.StartsWith("1 document, ", resume);
        Assert.Contains("1 document supprimé", p.Tout);
        // Only the old document of the chosen client is deleted.
        Assert.Equal(new[] { recent, autre }, Bdd.Requete("SELECT IDDOCUMENT FROM DOCUMENT ORDER BY IDDOCUMENT").Rows.Cast<DataRow>().Select(r => (long)r[0]));
        // Exported files go into a subdirectory named after the client.
        Assert.Equal("pla", File.ReadAllText(Path.Combine(dossier, "Leroy", "plan.pdf")));
        Directory.Delete(dossier, true);
    }

    [Fact]
    public void Le_traitement_par_lots_verrouille_deverrouille_ses_verrous_et_supprime_les_siennes()
    {
        long gw = Bdd.AjouteId("GROUPWARE", new Dictionary<string, object> { ["NOMGROUPWARE"] = "Agents", ["M_TACHE"] = 1, ["S_TACHE"] = 1 }, "IDGROUPWARE");
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = @G", ("@G", gw));
        // a is the user's own task, b and c have another author, c and d are locked by _paul, and
        // juin falls outside the week that is searched.
        long a = Tache(Lundi.AddHours(9), _anne), b = Tache(Lundi.AddDays(1), _anne, "Paul"), c = Tache(Lundi.AddDays(2), _anne, "Paul", verrou: _paul);
        long juin = Tache(Lundi.AddMonths(1), _anne), d = Tache(Lundi.AddDays(3), _anne, verrou: _paul);
        DataGridView g = null;
        void Selectionne(DataGridView g) { foreach (DataGridViewRow r in g.Rows) r.Selected = true; }
        string verrous = "", titres = "";
        using var p = new Pilote().Fait(Remplit(f =>
        {
            var dates = Pilote.Controles(f).OfType<DateTimePicker>().ToList();
            dates[0].Value = Lundi;
            dates[1].Value = Lundi.AddDays(6);
            Pilote.Clique(f, "Lancer le Traitement");
            g = Pilote.Controles(f).OfType<DataGridView>().First();
            Selectionne(g);
        }, "Verrouiller les rendez-vous sélectionnés")).Bouton("Oui").Bouton("OK").Fait(Remplit(f =>
        {
            // Cells[8] is the lock column: after locking, the two free tasks are held by the
            // current user and the two already locked stay with _paul.
            verrous = string.Join(",", g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[8].Value));
            titres = string.Join(",", g.Columns.Cast<DataGridViewColumn>().Where(col => col.Visible).Select(col => col.HeaderText));
            Selectionne(g);
        }, "Déverrouiller les rendez-vous sélectionnés")).Bouton("Oui").Bouton("OK").Fait(Remplit(_ => Selectionne(g), "Supprimer les rendez-vous sélectionnés")).Bouton("Oui").Bouton("OK")
            .Fait(f => { f.Close(); return true; });
        using (Fen_Suppression f = new()) f.ShowDialog();

        Assert.Equal("Paul,Paul,Anne,Anne", verrous);
        Assert.Equal("Ressource,Du,au,Libellé,Type de Tâche,Descriptif,Importante,Verrouillée par", titres);
        // Deletion skips three of the four selected tasks: b and c have another author and d is
        // locked by someone else.
        Assert.Contains("3 rendez-vous créé(s) par d'autres personnes ou verrouillé(s)", p.Tout);
        // Only a was deleted; juin was never listed.
        Assert.Equal(new[] { b, c, juin, d }, Bdd.Requete("SELECT IDTACHE FROM TACHE ORDER BY IDTACHE").Rows.Cast<DataRow>().Select(r => (long)r[0]));
        // Unlocking released only the user's own locks, so c stays locked by _paul while b, locked
        // during this test, is free again.
        Assert.Equal(_paul, Bdd.Valeur("SELECT VERROUILLEPAR FROM TACHE WHERE IDTACHE = @I", ("@I", c)));
        Assert.Equal(DBNull.Value, Bdd.Valeur("SELECT VERROUILLEPAR FROM TACHE WHERE IDTACHE = @I", ("@I", b)));
    }

    [Fact]
    public void Les_periodes_predefinies_vont_du_premier_au_dernier_jour()
    {
        // Periodes is private and static, so it is reached through reflection; it takes a
        // reference day and a flag that chooses future periods over past ones.
        var periodes = typeof(PeriodePredefinie).GetMethod("Periodes", BindingFlags.Static | BindingFlags.NonPublic)!;
        string Texte(bool avenir) => string.Join("|", ((List<(string, DateTime, DateTime)>)periodes.Invoke(null, new object[] { new DateTime(2024, 3, 3), avenir }))
            .Select(x => x.Item1 + " " + x.Item2.ToString("dd/MM/yy") + "-" + x.Item3.ToString("dd/MM/yy")));
        // The reference day is a Sunday, so "this week" runs from the Monday six days earlier to
        // that day; February ends on the 29th because the year is a leap year.
        Assert.Equal("Aujourd'hui 03/03/24-03/03/24|Hier 02/03/24-02/03/24|Cette semaine 26/02/24-03/03/24|La semaine dernière 19/02/24-25/02/24|"
            + "Ce mois-ci 01/03/24-31/03/24|Le mois dernier 01/02/24-29/02/24|Cette année 01/01/24-31/12/24|L'année dernière 01/01/23-31/12/23", Texte(false));
        // With the flag set, yesterday and the previous week, month and year become their
        // following counterparts, while "this week" stays Monday-based.
        Assert.Equal("Aujourd'hui 03/03/24-03/03/24|Demain 04/03/24-04/03/24|Cette semaine 26/02/24-03/03/24|La semaine prochaine 04/03/24-10/03/24|"
            + "Ce mois-ci 01/03/24-31/03/24|Le mois prochain 01/04/24-30/04/24|Cette année 01/01/24-31/12/24|L'année prochaine 01/01/25-31/12/25", Texte(true));
    }
}
