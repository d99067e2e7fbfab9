using System.Reflection;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>Les opérations du menu du planning : la case survolée et la tâche sélectionnée posées
/// comme le planning les pose, puis l'opération appelée ; Pilote répond aux fenêtres.</summary>
public class OperationsTachesTests : BaseDeTest
{
    private static readonly DateTime Lundi = new DateTime(2026, 5, 4);
    private readonly long _anne, _paul, _type;
    private long _selection;
    private readonly OperationsTaches Ops;

    public OperationsTachesTests()
    {
        _anne = TachesTests.Personne("Anne");
        _paul = TachesTests.Personne("Paul");
        Globales.gnUtilisateur = _anne;
        Globales.gsGPWPersonne = "Anne";
        _type = Bdd.AjouteId("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Visite" }, "IDTYPETACHE");
        Ops = new OperationsTaches(null, () => _selection, () => { });
    }

    private long Tache(DateTime debut, long personne, string auteur = "Anne", string liaison = "", string serie = "", object verrou = null, double heures = 1)
        => Bdd.AjouteId("TACHE", new Dictionary<string, object>
        {
            ["LIBTACHE"] = "Pose", ["DATEDEBUT"] = debut, ["DATEFIN"] = debut.AddHours(heures), ["PECLEUNIK"] = personne,
            ["AUTEUR"] = auteur, ["IDTYPETACHE"] = _type, ["NUMTACHELIAISON"] = liaison, ["NUMTACHEREPETEE"] = serie,
            ["VERROUILLEPAR"] = verrou, ["IMPORTANCE"] = 0, ["JE"] = 0,
        }, "IDTACHE");

    private static DataRow Lit(long id) => Bdd.LitRecherchePremier("TACHE", "IDTACHE", id);

    /// <summary>Débuts des tâches d'une ressource, dans l'ordre.</summary>
    private static List<DateTime> Debuts(long personne) => Bdd.Requete("SELECT DATEDEBUT FROM TACHE WHERE PECLEUNIK = @P ORDER BY DATEDEBUT", ("@P", personne))
        .Rows.Cast<DataRow>().Select(r => (DateTime)r[0]).ToList();

    private static T Champ<T>(Form f, Func<T, bool> filtre = null) where T : Control => Pilote.Controles(f).OfType<T>().First(filtre ?? (_ => true));

    /// <summary>Remplit la fenêtre puis appuie sur le bouton, hors de la minuterie (le bouton peut ouvrir un message).</summary>
    internal static Func<Form, bool> Remplit(Action<Form> remplir, string bouton) => f =>
    {
        remplir(f);
        f.BeginInvoke(new Action(() => Pilote.Clique(f, bouton)));
        return true;
    };

    [Fact]
    public void Copier_couper_et_coller_a_la_case_survolee()
    {
        long t = Tache(Lundi.AddHours(9), _paul, heures: 25);
        _selection = t;
        Ops.BT_CopierTache();
        Ops.DateSurvol = Lundi.AddDays(3).AddHours(15);
        Ops.RessourceSurvol = _anne;
        Ops.BT_CollerTache(Ops.DateSurvol, Ops.RessourceSurvol);
        var copie = Bdd.Requete("SELECT * FROM TACHE WHERE PECLEUNIK = @P", ("@P", _anne)).Rows[0];
        Assert.Equal(Lundi.AddDays(3).AddHours(9), copie["DATEDEBUT"]);
        Assert.Equal(Lundi.AddDays(4).AddHours(10), copie["DATEFIN"]);
        Assert.StartsWith("Tâche du 07/05/2026 à 09:00 au 08/05/2026 à 10:00", (string)copie["BULLE"]);

        Ops.BT_ctrlX();
        Ops.BT_CollerTache(Lundi.AddDays(7), _anne);
        Assert.Null(Lit(t));
        Assert.Equal(new[] { Lundi.AddDays(3).AddHours(9), Lundi.AddDays(7).AddHours(9) }, Debuts(_anne));
        using var p = new Pilote().Bouton("OK");
        Ops.BT_CollerTache(Lundi.AddDays(8), _anne);
        Assert.Contains("copier une tâche", p.Tout);
    }

    [Fact]
    public void En_demo_le_collage_d_une_cinquante_et_unieme_tache_est_refuse()
    {
        for (int i = 0; i < 50; i++) _selection = Tache(Lundi.AddHours(i), _anne);
        Ops.BT_CopierTache();
        using var p = new Pilote().Bouton("OK");
        Ops.BT_CollerTache(Lundi.AddDays(9), _paul);
        Assert.Contains("plus de 50 tâches", p.Tout);
        Assert.Empty(Debuts(_paul));
    }

    [Fact]
    public void Dupliquer_aux_collegues_cochees_avec_la_serie()
    {
        long marc = TachesTests.Personne("Marc");
        long t = Tache(Lundi.AddHours(9), _anne, serie: "R1"), suivante = Tache(Lundi.AddDays(7).AddHours(9), _anne, serie: "R1");
        _selection = t;
        using var p = new Pilote().Fait(Remplit(f =>
        {
            var g = Champ<DataGridView>(f);
            foreach (DataGridViewRow r in g.Rows) r.Cells[0].Value = (string)r.Cells[2].Value == "Paul";
        }, "OK")).Bouton("Oui").Bouton("OK");
        Ops.DupliquerTache();

        Assert.Contains("bien été dupliquée", p.Tout);
        Assert.Equal(new[] { Lundi.AddHours(9), Lundi.AddDays(7).AddHours(9) }, Debuts(_paul));
        Assert.Empty(Debuts(marc));
        var copies = Bdd.Requete("SELECT * FROM TACHE WHERE PECLEUNIK = @P ORDER BY DATEDEBUT", ("@P", _paul)).Rows;
        Assert.Equal("Anne - Paul", Lit(t)["DESCRIPTIF"]);
        Assert.Equal(Lit(t)["NUMTACHELIAISON"], copies[0]["NUMTACHELIAISON"]);
        Assert.Equal(Lit(suivante)["NUMTACHELIAISON"], copies[1]["NUMTACHELIAISON"]);
        Assert.Equal("R1", copies[1]["NUMTACHEREPETEE"]);
    }

    [Fact]
    public void Decaler_une_tache_et_ses_dupliquees_puis_la_semaine_survolee_sauf_la_verrouillee()
    {
        long t = Tache(Lundi.AddHours(9), _anne, liaison: "L"), jumelle = Tache(Lundi.AddHours(9), _paul, liaison: "L");
        long mercredi = Tache(Lundi.AddDays(2).AddHours(9), _anne), verrouillee = Tache(Lundi.AddDays(4), _anne, verrou: _paul);
        Func<Form, bool> Jours(int n) => Remplit(f => Champ<NumericUpDown>(f).Value = n, "OK");
        _selection = t;
        using (new Pilote().Fait(Jours(3)).Bouton("Oui")) Ops.DecalerTache();
        Assert.Equal(Lundi.AddDays(3).AddHours(9), Lit(jumelle)["DATEDEBUT"]);

        Ops.DateSurvol = Lundi.AddDays(6);
        Ops.RessourceSurvol = _anne;
        using (new Pilote().Bouton("Non").Fait(Jours(-1))) Ops.DecalerTaches(true);
        Assert.Equal(Lundi.AddDays(2).AddHours(9), Lit(t)["DATEDEBUT"]);
        Assert.Equal("", Lit(t)["NUMTACHELIAISON"]);
        Assert.Equal(Lundi.AddDays(3).AddHours(9), Lit(jumelle)["DATEDEBUT"]);
        Assert.Equal(Lundi.AddDays(1).AddHours(9), Lit(mercredi)["DATEDEBUT"]);
        Assert.Equal(Lundi.AddDays(4), Lit(verrouillee)["DATEDEBUT"]);
    }

    [Fact]
    public void Affecter_a_une_autre_ressource_la_tache_puis_la_journee_survolee()
    {
        long t = Tache(Lundi.AddHours(9), _anne), midi = Tache(Lundi.AddHours(12), _anne), mardi = Tache(Lundi.AddDays(1), _anne);
        Func<Form, bool> Vers(long p) => Remplit(f => Champ<ChampCombo>(f).Valeur = p, "OK");
        _selection = t;
        using (new Pilote().Fait(Vers(_paul))) Ops.AffecterTache();
        Assert.Equal(_paul, Lit(t)["PECLEUNIK"]);

        Ops.DateSurvol = Lundi.AddHours(15);
        Ops.RessourceSurvol = _anne;
        using (new Pilote().Fait(Vers(_paul))) Ops.AffecterTaches(false);
        Assert.Equal(new[] { Lundi.AddHours(9), Lundi.AddHours(12) }, Debuts(_paul));
        Assert.Equal(_anne, Lit(mardi)["PECLEUNIK"]);
    }

    [Fact]
    public void Copier_la_journee_ou_la_semaine_survolee_a_une_autre_date()
    {
        Tache(Lundi.AddHours(9), _anne, auteur: "Paul");
        Tache(Lundi.AddDays(2).AddHours(14), _anne);
        Func<Form, bool> Le(DateTime d) => Remplit(f => Champ<MonthCalendar>(f).SetDate(d), "OK");
        Ops.DateSurvol = Lundi.AddDays(2).AddHours(10);
        Ops.RessourceSurvol = _anne;
        using (new Pilote().Fait(Le(Lundi.AddDays(16)))) Ops.CopierTaches(true);
        using (new Pilote().Fait(Le(Lundi.AddDays(5)))) Ops.CopierTaches(false);
        Assert.Equal(new[] { 0, 2, 5, 14, 16 }.Select(j => Lundi.AddDays(j)), Debuts(_anne).Select(d => d.Date));
        Assert.Equal(Lundi.AddDays(5).AddHours(14), Debuts(_anne)[2]);
        Assert.Equal(2, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM TACHE WHERE AUTEUR = 'Paul'")));
    }

    [Fact]
    public void Supprimer_la_tache_ou_la_semaine_respecte_verrous_et_auteurs()
    {
        long gw = Bdd.AjouteId("GROUPWARE", new Dictionary<string, object> { ["NOMGROUPWARE"] = "Agents", ["S_TACHE"] = 1, ["S_TACHEAUTRE"] = 0 }, "IDGROUPWARE");
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = @G", ("@G", gw));
        long t = Tache(Lundi.AddHours(9), _anne, liaison: "L"), jumelle = Tache(Lundi.AddHours(9), _paul, liaison: "L");
        long verrouillee = Tache(Lundi.AddDays(1), _anne, verrou: _anne), dePaul = Tache(Lundi.AddDays(2), _anne, auteur: "Paul");
        Tache(Lundi.AddDays(3), _anne);
        _selection = t;
        using (new Pilote().Bouton("Oui").Bouton("Oui")) Ops.SupprimeTacheSelectionnee(0, false);
        Assert.Null(Lit(t));
        Assert.Null(Lit(jumelle));

        _selection = dePaul;
        using (var p = new Pilote().Bouton("Oui").Bouton("OK")) { Ops.SupprimeTacheSelectionnee(dePaul, true); Assert.Contains("créé par Paul", p.Tout); }
        Ops.DateSurvol = Lundi;
        Ops.RessourceSurvol = _anne;
        using (var p = new Pilote().Bouton("Oui").Bouton("OK")) { Ops.SupprimerTaches(true); Assert.Contains("1 rendez-vous créé(s) par d'autres", p.Tout); }
        Assert.Equal(new[] { Lundi.AddDays(1), Lundi.AddDays(2) }, Debuts(_anne));
        Assert.NotNull(Lit(verrouillee));
    }

    /// <summary>Coche les cases de ces libellés.</summary>
    private static void Coche(Form f, params string[] textes)
    {
        foreach (var c in Pilote.Controles(f).OfType<CheckBox>().Where(c => textes.Contains(c.Text))) c.Checked = true;
    }

    [Fact]
    public void Repeter_toutes_les_deux_semaines_puis_sortir_une_tache_et_annuler_la_serie()
    {
        long t = Tache(Lundi.AddHours(9), _anne);
        _selection = t;
        using (new Pilote().Fait(Remplit(f => { Champ<DateTimePicker>(f).Value = Lundi.AddDays(27); Coche(f, "Lundi", "Jeudi", "Fréquence par semaine"); }, "Valider")).Bouton("OK"))
            Ops.RepeterTache();
        Assert.Equal(new[] { 0, 3, 14, 17 }.Select(j => Lundi.AddDays(j).AddHours(9)), Debuts(_anne));
        Assert.StartsWith(t + ";Tâche initialement du 04/05/2026 à 09:00", (string)Lit(t)["NUMTACHEREPETEE"]);

        var ids = Bdd.Requete("SELECT IDTACHE FROM TACHE ORDER BY DATEDEBUT").Rows.Cast<DataRow>().Select(r => (long)r[0]).ToArray();
        _selection = ids[2];
        Ops.SortirPeriodicite();
        Bdd.Execute("UPDATE TACHE SET VERROUILLEPAR = @P WHERE IDTACHE = @I", ("@P", _paul), ("@I", ids[3]));
        _selection = ids[1];
        using (new Pilote().Bouton("Non")) Ops.AnnulerPeriodicite();
        Assert.Equal(new[] { 0, 14, 17 }.Select(j => Lundi.AddDays(j).AddHours(9)), Debuts(_anne));
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM TACHE WHERE NUMTACHEREPETEE <> ''")));
    }

    [Fact]
    public void Repeter_le_dernier_vendredi_de_chaque_mois_ou_a_des_dates_choisies()
    {
        long t = Tache(Lundi.AddHours(9), _anne), u = Tache(Lundi.AddHours(9), _paul);
        _selection = t;
        using (new Pilote().Fait(Remplit(f =>
        {
            Champ<DateTimePicker>(f).Value = new DateTime(2026, 8, 31);
            Coche(f, "Vendredi", "Fréquence par mois");
            Pilote.Controles(f).OfType<ComboBox>().Last().SelectedIndex = 4;
        }, "Valider")).Bouton("OK")) Ops.RepeterTache();
        Assert.Equal(new[] { new DateTime(2026, 6, 26, 9, 0, 0), new DateTime(2026, 7, 31, 9, 0, 0), new DateTime(2026, 8, 28, 9, 0, 0) }, Debuts(_anne).Skip(1));

        _selection = u;
        using (new Pilote().Fait(f =>
        {
            Champ<TabControl>(f).SelectedIndex = 1;
            var cal = Champ<MonthCalendar>(f);
            foreach (int j in new[] { 10, -2, 10, 6 })
                typeof(MonthCalendar).GetMethod("OnDateSelected", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(cal, new object[] { new DateRangeEventArgs(Lundi.AddDays(j), Lundi.AddDays(j)) });
            f.BeginInvoke(new Action(() => Pilote.Controles(f).OfType<Button>().Last(b => b.Text == "Valider").PerformClick()));
            return true;
        }).Bouton("OK")) Ops.RepeterTache();
        Assert.Equal(new[] { 0, 6, 10 }.Select(j => Lundi.AddDays(j).AddHours(9)), Debuts(_paul));
    }

    [Fact]
    public void Seul_celui_qui_a_verrouille_deverrouille()
    {
        long t = Tache(Lundi.AddHours(9), _anne);
        _selection = t;
        Ops.Verrouiller();
        Assert.Equal(_anne, Lit(t)["VERROUILLEPAR"]);
        Globales.gnUtilisateur = _paul;
        using (var p = new Pilote().Bouton("OK").Fait(Remplit(f => Champ<NumericUpDown>(f).Value = 2, "OK")).Bouton("OK"))
        {
            Ops.Deverrouiller();
            Ops.DecalerTache();
            Assert.Contains("Seule cette personne", p.Vus[0]);
            Assert.Contains("verrouillée", p.Vus[2]);
        }
        Assert.Equal(_anne, Lit(t)["VERROUILLEPAR"]);
        Globales.gnUtilisateur = _anne;
        Ops.Deverrouiller();
        Assert.Equal(DBNull.Value, Lit(t)["VERROUILLEPAR"]);
    }

    [Fact]
    public void Les_ressources_libres_et_competentes_recoivent_la_tache_creee()
    {
        long marc = TachesTests.Personne("Marc");
        long soudure = Bdd.AjouteId("COMPETENCE", new Dictionary<string, object> { ["COMPETENCE"] = "Soudure" }, "IDCOMPETENCE");
        foreach (long r in new[] { _paul, marc }) Bdd.Ajoute("RESSOURCECOMPETENCE", new Dictionary<string, object> { ["IDCOMPETENCE"] = soudure, ["PECLEUNIK"] = r });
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
        Assert.Equal(new object[] { Lundi.AddHours(8), Lundi.AddHours(18), _type, "Visite", "Cuve", 1 }, new[] { "DATEDEBUT", "DATEFIN", "IDTYPETACHE", "LIBTACHE", "DESCRIPTIF", "IMPORTANCE" }.Select(c => t[c]));
    }

    private static ChampSaisie Saisie(Form f, string libelle) => Champ<ChampSaisie>(f, c => c.Libelle == libelle);

    [Fact]
    public void Creer_une_tache_en_journee_entiere_depuis_le_planning()
    {
        long id;
        using (var p = new Pilote().Fait(Remplit(f =>
        {
            Pilote.Clique(f, "J");
            Coche(f, "Affichage Journée entière", "Tâche importante", "Tâche réalisée");
            Saisie(f, "Descriptif").Valeur = "Cuve";
        }, "OK")).Bouton("OK"))
        using (var f = new Fiche_TACHE("Création", 0, Lundi.AddHours(10), Lundi.AddHours(11), _paul, _type, new List<string> { "Livraison" }))
        {
            Assert.Equal(DialogResult.OK, f.ShowDialog());
            id = f.IdTache;
            Assert.Contains("ne sera donc pas affiché", p.Tout);
        }
        var t = Lit(id);
        Assert.Equal(new object[] { "Visite", Lundi, Lundi.AddHours(23).AddMinutes(59), _paul, _type, "Anne", "Cuve", (short)1, 1, "Coche16.png" },
            new[] { "LIBTACHE", "DATEDEBUT", "DATEFIN", "PECLEUNIK", "IDTYPETACHE", "AUTEUR", "DESCRIPTIF", "JE", "IMPORTANCE", "IMAGES" }.Select(c => t[c]));
        Assert.StartsWith("Tâche du 04/05/2026 à 00:00 au 04/05/2026 à 23:59", (string)t["BULLE"]);
    }

    [Fact]
    public void Modifier_une_tache_et_ses_dupliquees_ou_la_detacher()
    {
        long t = Tache(Lundi.AddHours(9), _anne, liaison: "L"), jumelle = Tache(Lundi.AddHours(9), _paul, "Paul", liaison: "L");
        Func<Form, bool> Libelle(string l) => Remplit(f => { Saisie(f, "Libellé").Valeur = l; Coche(f, "Tâche réalisée"); }, "OK");
        using (new Pilote().Fait(Libelle("Révision")).Bouton("Oui"))
        using (var f = new Fiche_TACHE("Modif", t)) Assert.Equal(DialogResult.OK, f.ShowDialog());
        Assert.Equal(new object[] { "Révision", "Coche16.png" }, new[] { "LIBTACHE", "IMAGES" }.Select(c => Lit(jumelle)[c]));
        Assert.Contains("Créée par : Paul", (string)Lit(jumelle)["BULLE"]);

        using (new Pilote().Fait(Libelle("Contrôle")).Bouton("Non"))
        using (var f = new Fiche_TACHE("Modif", t)) f.ShowDialog();
        Assert.Equal(new object[] { "Contrôle", "" }, new[] { "LIBTACHE", "NUMTACHELIAISON" }.Select(c => Lit(t)[c]));
        Assert.Equal("Révision", Lit(jumelle)["LIBTACHE"]);
    }

    [Fact]
    public void Une_tache_changee_par_un_autre_poste_se_recharge_ou_s_ecrase()
    {
        long t = Tache(Lundi.AddHours(9), _anne);
        string vu = "";
        Action<Form> AutrePoste(string l) => f =>
        {
            vu = Saisie(f, "Libellé").Valeur;
            Bdd.Execute("UPDATE TACHE SET LIBTACHE = @L, DATEMODIF = @D WHERE IDTACHE = @I", ("@L", l), ("@D", DateTime.Now.AddMinutes(1)), ("@I", t));
            Saisie(f, "Libellé").Valeur = "Moi";
        };
        using var p = new Pilote().Fait(Remplit(AutrePoste("Autre"), "OK")).Bouton("Recharger").Fait(Remplit(AutrePoste("Encore"), "OK")).Bouton("Enregistrer quand même");
        using (var f = new Fiche_TACHE("Modif", t)) Assert.Equal(DialogResult.OK, f.ShowDialog());
        Assert.Equal("Autre", vu);
        Assert.Equal("Moi", Lit(t)["LIBTACHE"]);
    }
}
