/*
 * Drives the parameter windows end to end: each test seeds the base with Bdd, opens a window
 * without blocking through Ouvre, queues answers on a Pilote for the modal forms and messages the
 * window will raise, presses a button with Clic, then reads the base back with Lit and Compte.
 * Remplit, Message and Couleur build the handlers a Pilote is given, and each returns false for a
 * form it does not handle. The _garde timer lives for the whole test, so a modal window left open
 * cannot hang the run. Several tests set Globales.gnUtilisateur because renaming and rights checks
 * depend on the current user.
 */
using System.Reflection;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>Fenêtres du menu « Paramétrage », créées comme le menu les crée : le test remplit leurs
/// champs, appuie sur leurs boutons et relit la base.</summary>
public class ParametrageTests : BaseDeTest
{
    // Une fenêtre modale encore ouverte 5 s plus tard est fermée : un test en faute échoue au lieu de bloquer.
    readonly System.Windows.Forms.Timer _garde = new() { Interval = 5000 };
    /// <summary>
    /// Last visible modal form seen by the previous tick. A form is closed only when the same one
    /// is still open on two ticks in a row, which is between 5 and 10 s after it opened.
    /// </summary>
    Form _vue;

    public ParametrageTests()
    {
        // Each tick takes the most recently opened visible modal form. Closing it ends its
        // ShowDialog, so the blocked test resumes and fails on its assertions.
        _garde.Tick += (_, _) =>
        {
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible);
            if (f != null && f == _vue) f.Close();
            _vue = f;
        };
        _garde.Start();
    }

    /// <summary>
    /// The timer is released before the base teardown, so it cannot close forms belonging to a
    /// later test.
    /// </summary>
    public override void Dispose()
    {
        _garde.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Finds a field by its caption across all nested controls. First throws when no field has that
    /// caption, so a renamed label fails the test at once.
    /// </summary>
    static ChampSaisie Champ(Control f, string libelle) => Pilote.Controles(f).OfType<ChampSaisie>().First(c => c.Libelle == libelle);
    static ChampCombo Liste(Control f, string libelle) => Pilote.Controles(f).OfType<ChampCombo>().First(c => c.Libelle == libelle);
    /// <summary>
    /// Asserts that the button was found and clicked, and uses its caption as the failure message.
    /// </summary>
    static void Clic(Form f, string bouton) => Assert.True(Pilote.Clique(f, bouton), bouton);
    static object Lit(string sql, params (string, object)[] p) => Bdd.Valeur(sql, p);
    /// <summary>
    /// Convert.ToInt32 accepts whatever numeric type the COUNT query returns.
    /// </summary>
    static int Compte(string sql, params (string, object)[] p) => Convert.ToInt32(Lit(sql, p));

    /// <summary>Remplit la prochaine fenêtre de type T puis appuie sur son bouton hors de la minuterie
    /// du pilote, le bouton pouvant ouvrir à son tour une fenêtre modale.</summary>
    static Func<Form, bool> Remplit<T>(Action<T> remplir, string bouton = "OK") where T : Form
        => f =>
        {
            // Returning false leaves the form to another handler, so handlers for different
            // windows can be queued together.
            if (f is not T t) return false;
            remplir(t);
            // The click is posted rather than run here, because a click that opens another modal
            // dialog would otherwise block inside this handler until that dialog closed.
            f.BeginInvoke(new Action(() => Pilote.Clique(f, bouton)));
            return true;
        };

    /// <summary>Bouton d'un message (pas d'une fenêtre du programme).</summary>
    static Func<Form, bool> Message(string bouton) => f => f is not FenetreTitre && Pilote.Clique(f, bouton);

    /// <summary>Choisit une couleur dans la boîte de couleurs de Mono (aperçu, puis OK).</summary>
    static Func<Form, bool> Couleur(Color c) => f =>
    {
        // Program windows and forms without a panel are declined. The last panel is taken as the
        // preview that OK reads.
        if (f is FenetreTitre || !f.Controls.OfType<Panel>().Any()) return false;
        f.Controls.OfType<Panel>().Last().BackColor = c;
        return Pilote.Clique(f, "OK");
    };

    static T Ouvre<T>(T f) where T : Form
    {
        // Show rather than ShowDialog keeps the test running, and DoEvents lets the Load handlers
        // fill the grid before a row is selected.
        f.Show();
        Application.DoEvents();
        return f;
    }

    static void Choisit(Form f, object id)
    {
        // Selects through the first Syncfusion grid's DataTable view, matching the first column to
        // id with Outils.ValeursEgales. Both values are boxed objects, and == on object would
        // compare references.
        var grille = Pilote.Controles(f).OfType<SfDataGrid>().First();
        grille.SelectedItem = ((DataTable)grille.DataSource).DefaultView.Cast<DataRowView>().First(v => Outils.ValeursEgales(v[0], id));
    }

    static TabPage Onglet(Form f, string nom)
    {
        // The page is also made the selected tab, since its controls are used right after.
        var page = Pilote.Controles(f).OfType<TabPage>().First(t => t.Text == nom);
        ((TabControl)page.Parent).SelectedTab = page;
        return page;
    }

    /// <summary>
    /// Clicks a button by its caption inside one tab page, so a button with the same caption, such
    /// as Tous, on another page is not hit.
    /// </summary>
    static void Volet(Form f, string volet, string bouton) => Onglet(f, volet).Controls.OfType<Button>().First(b => b.Text == bouton).PerformClick();

    /// <summary>
    /// Inserts directly and returns the generated key named by the last argument.
    /// </summary>
    static long Groupe(string nom) => Bdd.AjouteId("GROUPE", new Dictionary<string, object> { ["GROUPE_RESSOURCE"] = nom }, "GRCLEUNIK");
    static long Personne(string nom, long groupe, int materielle = 0)
        => Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = nom, ["GRCLEUNIK"] = groupe, ["MATERIELLE"] = materielle }, "PECLEUNIK");

    /// <summary>Création, modification puis suppression par les boutons + M - d'un tableau.</summary>
    static void CreeModifieSupprime<F>(TableauSP tableau, string libelle, string table, string cle, string col, string v1, string v2) where F : Form
    {
        // The table must start empty, since the final count expects zero rows. The steps are: +
        // creates v1, its key is read back, M checks that the form shows v1 and saves v2, and - is
        // confirmed with Oui.
        using var f = Ouvre(tableau);
        using (new Pilote().Fait(Remplit<F>(x => Champ(x, libelle).Valeur = v1))) Clic(f, "+");
        // Table and column names are written into the SQL text, and only the value is passed as a
        // parameter.
        object id = Lit($"SELECT {cle} FROM {table} WHERE {col} = @V", ("@V", v1));
        Choisit(f, id);
        // The assertion inside the handler proves that M opened the record selected by Choisit.
        using (new Pilote().Fait(Remplit<F>(x => { Assert.Equal(v1, Champ(x, libelle).Valeur); Champ(x, libelle).Valeur = v2; }))) Clic(f, "M");
        Assert.Equal(v2, Lit($"SELECT {col} FROM {table} WHERE {cle} = @I", ("@I", id)));
        using (new Pilote().Fait(Message("Oui"))) Clic(f, "-");
        Assert.Equal(0, Compte($"SELECT COUNT(*) FROM {table}"));
    }

    [Fact]
    public void Groupes_crees_renommes_et_supprimes()
        => CreeModifieSupprime<Fiche_Groupe>(new Fen_GroupeTableau(), "Groupe", "GROUPE", "GRCLEUNIK", "GROUPE_RESSOURCE", "Atelier", "Garage");

    [Fact]
    public void Competences_creees_modifiees_et_supprimees()
        => CreeModifieSupprime<Fiche_Competence>(new Fen_CompetenceTableau(), "Compétence", "COMPETENCE", "IDCOMPETENCE", "COMPETENCE", "Soudure", "Soudure TIG");

    /// <summary>
    /// JOUR takes MMDD for a holiday every year and YYYYMMDD for a single year, so the annual 0101
    /// becomes the dated 20080203.
    /// </summary>
    [Fact]
    public void Feries_annuel_puis_d_une_annee_modifies_et_supprimes()
        => CreeModifieSupprime<Fiche_Ferie>(new Fen_FerieTableau(), "Jour férié", "FERIE", "IDFERIE", "JOUR", "0101", "20080203");

    [Fact]
    public void Un_groupe_refuse_le_point_virgule_le_nom_vide_et_la_suppression_tant_qu_il_a_des_ressources()
    {
        // The group owns one person, so the later delete must be refused.
        long g = Groupe("Bureau");
        Personne("Martin", g);
        using var f = Ouvre(new Fen_GroupeTableau());
        // Three forms in turn: a name containing a semicolon is refused, a blank name is refused,
        // and the third form is cancelled so no group is added.
        using (var p = new Pilote()
                   .Fait(Remplit<Fiche_Groupe>(x => Champ(x, "Groupe").Valeur = "A;B")).Fait(Message("OK"))
                   .Fait(Remplit<Fiche_Groupe>(x => Champ(x, "Groupe").Valeur = "  ")).Fait(Message("OK"))
                   .Fait(Remplit<Fiche_Groupe>(_ => { }, "Annuler")))
        {
            Clic(f, "+");
            Assert.Contains("le caractère ; dans le nom d'un groupe", p.Tout);
            Assert.Contains("donner un nom à votre groupe", p.Tout);
        }
        Choisit(f, g);
        // Oui confirms the delete, and OK closes the refusal about the group's members.
        using (var p = new Pilote().Fait(Message("Oui")).Fait(Message("OK")))
        {
            Clic(f, "-");
            Assert.Contains("Des ressources appartiennent à ce groupe", p.Tout);
        }
        // Only Bureau remains, so neither invalid name was saved and the group was not deleted.
        Assert.Equal(1, Compte("SELECT COUNT(*) FROM GROUPE"));
    }

    [Fact]
    public void Ressource_creee_modifiee_puis_supprimee_avec_ses_taches()
    {
        long g = Groupe("Atelier");
        using var f = Ouvre(new Fen_PersonneTableau());
        using (new Pilote().Fait(Remplit<Fiche_Personne>(x =>
               {
                   // Index 2 of the civility combo is stored as CIVILITE 3, as the next assertion
                   // checks.
                   Pilote.Controles(x).OfType<ComboTelralor>().First().SelectedIndex = 2;
                   Champ(x, "Ressource").Valeur = "Martin Paul";
                   Liste(x, "Groupe").Valeur = g;
                   Champ(x, "Adresse").Valeur = "1 rue Haute";
               })))
            Clic(f, "+");
        var r = Bdd.LitRecherchePremier("PERSONNE", "NOMPRENOM", "Martin Paul");
        Assert.Equal((3, g, "1 rue Haute"), (Convert.ToInt32(r["CIVILITE"]), Convert.ToInt64(r["GRCLEUNIK"]), r["ADRESSE"]));
        long id = Convert.ToInt64(r["PECLEUNIK"]);

        // Making the edited person the current user checks that renaming oneself refreshes
        // gsGPWPersonne.
        Globales.gnUtilisateur = id;
        Choisit(f, id);
        using (new Pilote().Fait(Remplit<Fiche_Personne>(x => Champ(x, "Ressource").Valeur = "Martin Pierre"))) Clic(f, "M");
        Assert.Equal("Martin Pierre", Globales.gsGPWPersonne);

        // A task owned by the person makes the delete ask for a second confirmation.
        Bdd.Ajoute("TACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Pose", ["PECLEUNIK"] = id });
        using (var p = new Pilote().Fait(Message("Oui")).Fait(Message("Oui")))
        {
            Clic(f, "-");
            Assert.Contains("les tâches seront également supprimées", p.Tout);
        }
        // The sum is zero only when both the person and the task are gone.
        Assert.Equal(0, Compte("SELECT COUNT(*) FROM PERSONNE") + Compte("SELECT COUNT(*) FROM TACHE"));
    }

    [Fact]
    public void Ressource_gardee_si_elle_a_des_comptes_rendus_et_pas_de_sixieme_en_demo()
    {
        long g = Groupe("Atelier");
        long id = Personne("P1", g);
        // Five people in all, the demo ceiling, so + must refuse a sixth.
        for (int i = 2; i <= 5; i++) Personne("P" + i, g);
        // A report row linked to P1 blocks its deletion.
        Bdd.Ajoute("CRV", new Dictionary<string, object> { ["PECLEUNIK"] = id });
        using var f = Ouvre(new Fen_PersonneTableau());
        Choisit(f, id);
        using (var p = new Pilote().Fait(Message("Oui")).Fait(Message("OK")))
        {
            Clic(f, "-");
            Assert.Contains("Des comptes-rendus ont été saisis", p.Tout);
        }
        using (var p = new Pilote().Fait(Message("OK")))
        {
            Clic(f, "+");
            Assert.Contains("pas créer plus de 5 ressources", p.Tout);
        }
        // Still five: P1 was kept and nothing was added.
        Assert.Equal(5, Compte("SELECT COUNT(*) FROM PERSONNE"));
    }

    [Fact]
    public void Le_plus_cree_un_groupe_choisi_et_l_onglet_ajoute_puis_retire_une_competence()
    {
        long id = Personne("Martin", Groupe("Atelier"));
        Bdd.Ajoute("COMPETENCE", new Dictionary<string, object> { ["COMPETENCE"] = "Soudure" });
        using var f = Ouvre(new Fiche_Personne("Modif", id));
        // The + beside the group list opens a group form, and the new group must become the
        // selected value.
        using (new Pilote().Fait(Remplit<Fiche_Groupe>(x => Champ(x, "Groupe").Valeur = "Soudeurs"))) Clic(f, "+");
        Assert.Equal(Lit("SELECT GRCLEUNIK FROM GROUPE WHERE GROUPE_RESSOURCE = 'Soudeurs'"), Liste(f, "Groupe").Valeur);

        var page = Onglet(f, "Compétence");
        var combo = Liste(f, "Sélectionnez les compétences de la ressource").Combo;
        combo.SelectedIndex = combo.FindStringExact("Soudure");
        // Setting SelectedIndex from code does not raise SelectionChangeCommitted. The protected
        // raiser is therefore invoked by reflection so that the handler saving the link runs.
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(combo, new object[] { EventArgs.Empty });
        Assert.Equal(1, Compte("SELECT COUNT(*) FROM RESSOURCECOMPETENCE WHERE PECLEUNIK = @P", ("@P", id)));

        var table = page.Controls.OfType<DataGridView>().First();
        // The current cell decides which row the first item of the context menu removes.
        table.CurrentCell = table.Rows[0].Cells[1];
        using (new Pilote().Fait(Message("Oui"))) table.ContextMenuStrip.Items[0].PerformClick();
        // Zero only if the link is gone from both the base and the grid.
        Assert.Equal(0, Compte("SELECT COUNT(*) FROM RESSOURCECOMPETENCE") + table.Rows.Count);
    }

    [Fact]
    public void Groupware_cree_par_les_Tous_d_un_volet_modifie_donne_a_une_ressource_puis_supprime()
    {
        long p = Personne("Martin", Groupe("Atelier"));
        using var f = Ouvre(new Fen_GroupwareTableau());
        // Tous on the add rules sets the add rights such as A_TACHE to 1, while P_GROUPE stays 0.
        using (new Pilote().Fait(Remplit<Fiche_GROUPWARE>(x => { Champ(x, "Nom du Groupware").Valeur = "Saisie"; Volet(x, "Règles d'Ajout", "Tous"); })))
            Clic(f, "+");
        long gw = Convert.ToInt64(Lit("SELECT IDGROUPWARE FROM GROUPWARE"));
        Assert.Equal((1, 0), (Compte("SELECT A_TACHE FROM GROUPWARE"), Compte("SELECT P_GROUPE FROM GROUPWARE")));

        Choisit(f, gw);
        // The rights are inverted: no add rights and every parameter right.
        using (new Pilote().Fait(Remplit<Fiche_GROUPWARE>(x => { Volet(x, "Règles d'Ajout", "Aucun"); Volet(x, "Règles de paramétrage", "Tous"); }))) Clic(f, "M");
        // The person form is shown modally, and because the handler clicks OK, ShowDialog must
        // report OK.
        using (new Pilote().Fait(Remplit<Fiche_Personne>(x => Liste(x, "Groupware").Valeur = gw)))
            Assert.Equal(DialogResult.OK, new Fiche_Personne("Modif", p).ShowDialog());
        // Droits reads the rights of the current user, who is now the person given this groupware.
        Globales.gnUtilisateur = p;
        Assert.True(Droits.Autorise("P_GROUPE"));
        using (var pi = new Pilote().Fait(Message("OK")))
        {
            // A refusal also shows Droits.MessageRefus in a message box.
            Assert.False(Droits.Autorise("A_TACHE"));
            Assert.Contains(Droits.MessageRefus, pi.Tout);
        }

        using (var pi = new Pilote().Fait(Message("Oui")).Fait(Message("OK")))
        {
            Clic(f, "-");
            Assert.Contains("donné à des ressources", pi.Tout);
        }
        // The groupware still exists and is still linked to the person.
        Assert.Equal(gw, Convert.ToInt64(Lit("SELECT IDGROUPWARE FROM PERSONNE")));
        // Unlinking it directly lets the second delete succeed.
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = NULL");
        using (new Pilote().Fait(Message("Oui"))) Clic(f, "-");
        Assert.Equal(0, Compte("SELECT COUNT(*) FROM GROUPWARE"));
    }

    [Fact]
    public void Type_de_tache_cree_avec_duree_et_couleurs_et_montre_dans_ses_couleurs()
    {
        using var f = Ouvre(new Fen_TypeTacheTableau());
        using (new Pilote()
                   .Fait(Remplit<Fiche_TypeTache>(x => { Champ(x, "Libellé").Valeur = "Livraison"; Liste(x, "Durée par défaut").Valeur = 4; }, "Couleur de Fond"))
                   .Fait(Couleur(Color.FromArgb(0, 128, 255)))
                   .Fait(Remplit<Fiche_TypeTache>(_ => { }, "Couleur de Texte"))
                   .Fait(Couleur(Color.White))
                   .Fait(Remplit<Fiche_TypeTache>(_ => { })))
            Clic(f, "+");
        var r = Bdd.LitRecherchePremier("TYPETACHE", "LIBTACHE", "Livraison");
        // Colours are stored with red in the low byte: (0, 128, 255) gives 0 + 128×256 +
        // 255×65536, and white gives 0xFFFFFF.
        Assert.Equal((4, 128 * 256 + 255 * 65536, 0xFFFFFF), (Convert.ToInt32(r["DUREEPARDEFAUT"]), Convert.ToInt32(r["COULEURFOND"]), Convert.ToInt32(r["COULEURTEXTE"])));

        // Draws the grid off screen and samples a pixel 3 pixels inside the first cell, which must
        // show the type's background colour.
        var g = Pilote.Controles(f).OfType<DataGridView>().First();
        using var image = new Bitmap(g.Width, g.Height);
        g.DrawToBitmap(image, new Rectangle(Point.Empty, g.Size));
        Point cellule = g.GetCellDisplayRectangle(0, 0, false).Location + new Size(3, 3);
        Assert.Equal(Color.FromArgb(0, 128, 255).ToArgb(), image.GetPixel(cellule.X, cellule.Y).ToArgb());
    }

    [Fact]
    public void Type_de_tache_refuse_fond_noir_libelle_deja_pris_et_suppression_s_il_sert()
    {
        // Background 255 plus a task of this type makes Livraison both a name already taken and a
        // type in use.
        long id = Bdd.AjouteId("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Livraison", ["COULEURFOND"] = 255, ["DUREEPARDEFAUT"] = 1 }, "IDTYPETACHE");
        Bdd.Ajoute("TACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Livraison", ["IDTYPETACHE"] = id });
        using var f = Ouvre(new Fen_TypeTacheTableau());
        // The first OK, with the default black background, is refused with a prompt to choose the
        // colour, and the colour box is answered with red. The next OK is refused because
        // Livraison exists, and the last form is cancelled.
        using (var p = new Pilote()
                   .Fait(Remplit<Fiche_TypeTache>(x => Champ(x, "Libellé").Valeur = "Livraison")).Fait(Message("OK")).Fait(Couleur(Color.Red))
                   .Fait(Remplit<Fiche_TypeTache>(_ => { })).Fait(Message("OK"))
                   .Fait(Remplit<Fiche_TypeTache>(_ => { }, "Annuler")))
        {
            Clic(f, "+");
            Assert.Contains("Choisissez la couleur", p.Tout);
            Assert.Contains("Ce type de tâche a déjà été utilisé.", p.Tout);
        }
        Choisit(f, id);
        using (var p = new Pilote().Fait(Message("Oui")).Fait(Message("OK")))
        {
            Clic(f, "-");
            Assert.Contains("Des tâches de ce type ont déjà été saisies", p.Tout);
        }
        // Still only one type.
        Assert.Equal(1, Compte("SELECT COUNT(*) FROM TYPETACHE"));
    }

    [Fact]
    public void Un_ferie_impossible_est_refuse()
    {
        using var f = Ouvre(new Fen_FerieTableau());
        // 0230 (30 February) and 20070229 (2007 has no 29 February) are refused, and 0229 is then
        // accepted as a yearly date.
        using (var p = new Pilote()
                   .Fait(Remplit<Fiche_Ferie>(x => Champ(x, "Jour férié").Valeur = "0230")).Fait(Message("OK"))
                   .Fait(Remplit<Fiche_Ferie>(x => Champ(x, "Jour férié").Valeur = "20070229")).Fait(Message("OK"))
                   .Fait(Remplit<Fiche_Ferie>(x => Champ(x, "Jour férié").Valeur = "0229")))
            Clic(f, "+");
        // LIST joins every JOUR value, so a lone 0229 proves that neither refused date was saved.
        Assert.Equal("0229", Lit("SELECT LIST(JOUR) FROM FERIE"));
    }

    [Fact]
    public void Mot_de_passe_saisi_depuis_le_tableau_mais_pas_pour_une_ressource_materielle()
    {
        // MATERIELLE set to 1 makes Camion a material resource.
        long g = Groupe("Atelier"), id = Personne("Martin", g), camion = Personne("Camion", g, 1);
        using var f = Ouvre(new Fen_PersonneTableau());
        Choisit(f, camion);
        using (var p = new Pilote().Fait(Message("OK")))
        {
            Clic(f, "*");
            Assert.Contains("matérielle n'a pas besoin de mot de passe", p.Tout);
        }
        Choisit(f, id);
        // The old password is left empty, and from the table the new one is still set, as the
        // check below shows.
        using (new Pilote().Fait(Message("OK")).Fait(Remplit<FEN_ModifPasse>(x => MotsDePasse(x, "", "abc", "abc")))) Clic(f, "*");
        // LOGIN must hold a value that MotDePasseValable accepts for abc.
        Assert.True(Demarrage.MotDePasseValable("abc", (string)Lit("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id))));
    }

    static void MotsDePasse(Form f, string ancien, string nouveau, string confirme)
    {
        Champ(f, "Ancien Mot de passe :").Valeur = ancien;
        Champ(f, "Nouveau Mot de passe :").Valeur = nouveau;
        Champ(f, "Confirmation Nouveau :").Valeur = confirme;
    }

    [Fact]
    public void Son_mot_de_passe_ne_change_qu_avec_l_ancien_et_un_nouveau_confirme()
    {
        Globales.gnUtilisateur = Personne("Martin", Groupe("Atelier"));
        // The stored value is made with EmpreinteMotDePasse, and abc must still be recognised
        // against it as the old password.
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L", ("@L", Demarrage.EmpreinteMotDePasse("abc")));
        // Four rounds: a wrong old password, a blank new one, a confirmation that differs only by
        // case, then a valid change. Each refusal is dismissed with OK and the form is filled
        // again.
        using var p = new Pilote()
            .Fait(Remplit<FEN_ModifPasse>(x => MotsDePasse(x, "abd", "def", "def"))).Fait(Message("OK"))
            .Fait(Remplit<FEN_ModifPasse>(x => MotsDePasse(x, "abc", " ", " "))).Fait(Message("OK"))
            .Fait(Remplit<FEN_ModifPasse>(x => MotsDePasse(x, "abc", "def", "deF"))).Fait(Message("OK"))
            .Fait(Remplit<FEN_ModifPasse>(x => MotsDePasse(x, "abc", "def", "def")));
        using var f = new FEN_ModifPasse(Globales.gnUtilisateur);
        Assert.Equal(DialogResult.OK, f.ShowDialog());
        Assert.Contains("L'ancien Mot de passe saisi n'est pas correct", p.Tout);
        Assert.Contains("Le mot de passe est obligatoire.", p.Tout);
        Assert.Contains("Les codes saisis ne sont pas les mêmes", p.Tout);
        string login = (string)Lit("SELECT LOGIN FROM PERSONNE");
        // MotDePasseValable accepts def, yet the new LOGIN starts with $ and does not contain the
        // plain EmpreinteMotDePasse of def.
        Assert.True(Demarrage.MotDePasseValable("def", login) && login.StartsWith("$") && !login.Contains(Demarrage.EmpreinteMotDePasse("def")));
    }

    [Fact]
    public void Numeros_de_devis_et_de_facture_enregistres_relus_et_jamais_en_baisse()
    {
        // Without a mode, the form creates the NUMEROPIECE row.
        using (new Pilote().Fait(Remplit<Fiche_NumeroPiece>(x => { Champ(x, "Prochain Numéro Devis").Valeur = "20260001"; Champ(x, "Prochain Numéro Facture").Valeur = "20260010"; })))
            Assert.Equal(DialogResult.OK, new Fiche_NumeroPiece().ShowDialog());
        string lu = "";
        // In Modif the form first shows the saved numbers, which are copied into lu. 20250001 is
        // below 20260001 and is refused, then 20260005 is saved.
        using (var p = new Pilote()
                   .Fait(Remplit<Fiche_NumeroPiece>(x => { lu = Champ(x, "Prochain Numéro Devis").Valeur + "/" + Champ(x, "Prochain Numéro Facture").Valeur; Champ(x, "Prochain Numéro Devis").Valeur = "20250001"; }))
                   .Fait(Message("OK"))
                   .Fait(Remplit<Fiche_NumeroPiece>(x => Champ(x, "Prochain Numéro Devis").Valeur = "20260005")))
        {
            Assert.Equal(DialogResult.OK, new Fiche_NumeroPiece("Modif").ShowDialog());
            Assert.Contains("numéro de Devis que vous avez saisi est inférieur", p.Tout);
        }
        Assert.Equal("20260001/20260010", lu);
        // The invoice number is untouched, and LIST returns a single pair, so one row exists.
        Assert.Equal("20260005/20260010", Lit("SELECT LIST(NUMERODEVIS || '/' || NUMEROFACTURE) FROM NUMEROPIECE"));

        // Avec plusieurs lignes, la borne est le plus grand numéro enregistré.
        using (new Pilote().Fait(Remplit<Fiche_NumeroPiece>(x => { Champ(x, "Prochain Numéro Devis").Valeur = "20260020"; Champ(x, "Prochain Numéro Facture").Valeur = "20260030"; })))
            Assert.Equal(DialogResult.OK, new Fiche_NumeroPiece().ShowDialog());
        // 20260010 is above 20260005 but below 20260020, the highest stored, so it is refused.
        // Annuler then closes the form without saving.
        using (var p = new Pilote().Fait(Remplit<Fiche_NumeroPiece>(x => Champ(x, "Prochain Numéro Devis").Valeur = "20260010")).Fait(Message("OK")).Bouton("Annuler"))
        {
            new Fiche_NumeroPiece("Modif").ShowDialog();
            Assert.Contains("numéro de Devis que vous avez saisi est inférieur", p.Tout);
        }
    }

    /// <summary>La seule fiche de paramètre à un champ du code, sur une table dont la colonne porte le nom.</summary>
    sealed class FicheCompetence(string mode, string cle) : FicheType("Compétence", "Compétence", "COMPETENCE", "Indiquez la compétence.", mode, cle, 12, 36, 250, 50);

    [Fact]
    public void FicheParametre_ajoute_par_le_plus_puis_modifie_l_enregistrement_de_sa_cle()
    {
        // Set by the callback that Nouveau calls once the record is created.
        string valeur = null;
        // The first form is validated empty and refused with its prompt, and the second enters
        // Soudure.
        using (var p = new Pilote().Fait(Remplit<FicheCompetence>(_ => { })).Fait(Message("OK"))
                   .Fait(Remplit<FicheCompetence>(x => Champ(x, "Compétence").Valeur = "Soudure")))
        {
            // P_COMPETENCE is the right name handed to Nouveau, and the factory builds each form
            // it shows.
            FicheParametre.Nouveau(null, "P_COMPETENCE", () => new FicheCompetence("Création", null), v => valeur = v);
            Assert.Contains("Indiquez la compétence.", p.Tout);
        }
        Assert.Equal("Soudure", valeur);
        // In Modif, the key Soudure loads that record into the field.
        using (new Pilote().Fait(Remplit<FicheCompetence>(x => { Assert.Equal("Soudure", Champ(x, "Compétence").Valeur); Champ(x, "Compétence").Valeur = "Pliage"; })))
            Assert.Equal(DialogResult.OK, new FicheCompetence("Modif", "Soudure").ShowDialog());
        // The record was renamed rather than added, since LIST returns a single value.
        Assert.Equal("Pliage", Lit("SELECT LIST(COMPETENCE) FROM COMPETENCE"));
    }

    /// <summary>
    /// A minimal TableauTarif: Fiche writes duration 9 and returns the row's key without showing a
    /// form, and Supprime issues a plain DELETE.
    /// </summary>
    sealed class Tarifs : TableauTarif
    {
        public Tarifs() : base("Tarifs", 520, 300, "IDTYPETACHE")
        {
            // Each column tuple starts with its caption and data column, which the header check
            // below relies on.
            TABLE = TableTarif(10, 40, 380, 250, ("Type", "LIBTACHE", 200, "", HorizontalAlignment.Left), ("Durée", "DUREEPARDEFAUT", 80, "0", HorizontalAlignment.Right));
            Boutons(400, 40);
        }
        protected override DataTable Lit() => Bdd.Requete("SELECT IDTYPETACHE, LIBTACHE, DUREEPARDEFAUT FROM TYPETACHE ORDER BY LIBTACHE");
        protected override object Fiche(DataRow ligne)
        {
            Bdd.Execute("UPDATE TYPETACHE SET DUREEPARDEFAUT = 9 WHERE IDTYPETACHE = @I", ("@I", ligne["IDTYPETACHE"]));
            // The returned key lets the table select this row again after reloading, as the test
            // checks.
            return ligne["IDTYPETACHE"];
        }
        protected override void Supprime(DataRow ligne) => Bdd.Execute("DELETE FROM TYPETACHE WHERE IDTYPETACHE = @I", ("@I", ligne["IDTYPETACHE"]));
        protected override string MessageIntegrite => "Ce type sert encore.";
    }

    [Fact]
    public void TableauTarif_montre_ses_colonnes_garde_la_ligne_modifiee_et_refuse_une_suppression_referencee()
    {
        Bdd.Ajoute("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Atelier", ["DUREEPARDEFAUT"] = 1 });
        long id = Bdd.AjouteId("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Livraison", ["DUREEPARDEFAUT"] = 2 }, "IDTYPETACHE");
        // The task references Livraison, so deleting it must fail.
        Bdd.Ajoute("TACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Tournée", ["IDTYPETACHE"] = id });
        using var f = Ouvre(new Tarifs());
        var g = Pilote.Controles(f).OfType<DataGridView>().First();
        Assert.Equal("Type", g.Columns["LIBTACHE"].HeaderText);
        Choisit(f, id);
        // &Modifier is the button caption including its access-key marker.
        Clic(f, "&Modifier");
        // The reloaded row shows 9 and is still the selected one.
        Assert.Equal("9", g.SelectedRows[0].Cells["DUREEPARDEFAUT"].FormattedValue);
        using (var p = new Pilote().Fait(Message("Oui")).Fait(Message("OK")))
        {
            Clic(f, "Supprimer");
            Assert.Contains("Ce type sert encore.", p.Tout);
        }
        // Both types remain.
        Assert.Equal(2, Compte("SELECT COUNT(*) FROM TYPETACHE"));
    }
}
