/*
 * Tests the planning menu operations of OperationsTaches without the planning grid. The _selection
 * field holds the task treated as selected, read through the lambda given to the constructor.
 * DateSurvol and RessourceSurvol are set by hand before each operation. Tasks, the people _anne
 * and _paul, and the reference day Lundi come from BaseTaches, and Debuts and Lit read results
 * back. Pilote's answers are queued in the order the operation opens its windows.
 */
using System.Reflection;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>Les opérations du menu du planning : la case survolée et la tâche sélectionnée posées
/// comme le planning les pose, puis l'opération appelée ; Pilote répond aux fenêtres.</summary>
public class OperationsTachesTests : BaseTaches
{
    private long _selection;
    private readonly OperationsTaches Ops;

    /// <summary>
    /// The owner form is null and the refresh callback does nothing, so only database effects are
    /// observed.
    /// </summary>
    public OperationsTachesTests() => Ops = new OperationsTaches(null, () => _selection, () => { });

    [Fact]
    public void Copier_couper_et_coller_a_la_case_survolee()
    {
        long t = Tache(Lundi.AddHours(9), _paul, heures: 25);
        _selection = t;
        Ops.BT_CopierTache();
        Ops.DateSurvol = Lundi.AddDays(3).AddHours(15);
        Ops.RessourceSurvol = _anne;
        // Pasting keeps the copied start time and duration and takes only the day and the resource
        // from the target. A 25 h task starting at 09:00, pasted on day 3 at 15:00, runs from day
        // 3 09:00 to day 4 10:00.
        Ops.BT_CollerTache(Ops.DateSurvol, Ops.RessourceSurvol);
        var copie = Bdd.Requete("SELECT * FROM TACHE WHERE PECLEUNIK = @P", ("@P", _anne)).Rows[0];
        Assert.Equal(Lundi.AddDays(3).AddHours(9), copie["DATEDEBUT"]);
        Assert.Equal(Lundi.AddDays(4).AddHours(10), copie["DATEFIN"]);
        Assert.StartsWith("Tâche du 07/05/2026 à 09:00 au 08/05/2026 à 10:00", (string)copie["BULLE"]);

        // The CRV checks that a cut-and-paste carries it over. The original id no longer exists
        // afterwards, yet the CRV joins a task at the new date.
        long crv = Bdd.AjouteId("CRV", new Dictionary<string, object> { ["IDTACHE"] = t }, "IDCRV");
        Ops.BT_ctrlX();
        Ops.BT_CollerTache(Lundi.AddDays(7), _anne);
        Assert.Null(Lit(t));
        Assert.Equal(Lundi.AddDays(7).AddHours(9), Bdd.Valeur("SELECT T.DATEDEBUT FROM CRV C JOIN TACHE T ON T.IDTACHE = C.IDTACHE WHERE C.IDCRV = @C", ("@C", crv)));
        Assert.Equal(new[] { Lundi.AddDays(3).AddHours(9), Lundi.AddDays(7).AddHours(9) }, Debuts(_anne));
        // The cut task has already been pasted, so a third paste only brings a message asking to
        // copy a task.
        using var p = new Pilote().Bouton("OK");
        Ops.BT_CollerTache(Lundi.AddDays(8), _anne);
        Assert.Contains("copier une tâche", p.Tout);
    }

    [Fact]
    public void En_demo_le_collage_d_une_cinquante_et_unieme_tache_est_refuse()
    {
        // The base class leaves gbActivé false, and fifty tasks already exist, so pasting one more
        // is refused and Paul gets nothing.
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
        long marc = Personne("Marc");
        long t = Tache(Lundi.AddHours(9), _anne, serie: "R1"), suivante = Tache(Lundi.AddDays(7).AddHours(9), _anne, serie: "R1");
        _selection = t;
        // Column 0 is ticked only on the row whose column 2 is Paul, so Marc is left out. Oui
        // extends the copy to the series, and OK acknowledges the success message.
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
        // The original's DESCRIPTIF names both people. Each copy takes the NUMTACHELIAISON of the
        // task it came from, and the later copy keeps the series key.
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
        // Shifting by 3 days with Oui also moves the task linked through NUMTACHELIAISON.
        using (new Pilote().Fait(Jours(3)).Bouton("Oui")) Ops.DecalerTache();
        Assert.Equal(Lundi.AddDays(3).AddHours(9), Lit(jumelle)["DATEDEBUT"]);

        Ops.DateSurvol = Lundi.AddDays(6);
        Ops.RessourceSurvol = _anne;
        // Non refuses to move linked tasks, then the whole week around day 6 is shifted by −1 day.
        // t goes from day 3 to day 2 alone and loses its link. Mercredi goes from day 2 to day 1.
        // The task locked by Paul stays on day 4.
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
        // With false, only the hovered day moves: the 12:00 task joins the 09:00 one at Paul, and
        // the next day's task stays with Anne.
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
        // The hovered date maps to the chosen date. The week copy shifts by 14 days, from day 2 to
        // day 16, giving days 14 and 16. The day copy moves the 14:00 task from day 2 to day 5.
        using (new Pilote().Fait(Le(Lundi.AddDays(16)))) Ops.CopierTaches(true);
        using (new Pilote().Fait(Le(Lundi.AddDays(5)))) Ops.CopierTaches(false);
        Assert.Equal(new[] { 0, 2, 5, 14, 16 }.Select(j => Lundi.AddDays(j)), Debuts(_anne).Select(d => d.Date));
        Assert.Equal(Lundi.AddDays(5).AddHours(14), Debuts(_anne)[2]);
        // AUTEUR is kept on copies, so Paul's task and its week copy make two.
        Assert.Equal(2, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM TACHE WHERE AUTEUR = 'Paul'")));
    }

    [Fact]
    public void Supprimer_la_tache_ou_la_semaine_respecte_verrous_et_auteurs()
    {
        // Every person gets a group that allows deleting their own tasks (S_TACHE) but not others'
        // tasks (S_TACHEAUTRE is 0).
        long gw = Bdd.AjouteId("GROUPWARE", new Dictionary<string, object> { ["NOMGROUPWARE"] = "Agents", ["S_TACHE"] = 1, ["S_TACHEAUTRE"] = 0 }, "IDGROUPWARE");
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = @G", ("@G", gw));
        long t = Tache(Lundi.AddHours(9), _anne, liaison: "L"), jumelle = Tache(Lundi.AddHours(9), _paul, liaison: "L");
        long verrouillee = Tache(Lundi.AddDays(1), _anne, verrou: _anne), dePaul = Tache(Lundi.AddDays(2), _anne, auteur: "Paul");
        Tache(Lundi.AddDays(3), _anne);
        _selection = t;
        // Both Oui answers are used, and the task and its linked twin are deleted together.
        using (new Pilote().Bouton("Oui").Bouton("Oui")) Ops.SupprimeTacheSelectionnee(0, false);
        Assert.Null(Lit(t));
        Assert.Null(Lit(jumelle));

        _selection = dePaul;
        using (var p = new Pilote().Bouton("Oui").Bouton("OK")) { Ops.SupprimeTacheSelectionnee(dePaul, true); Assert.Contains("créé par Paul", p.Tout); }
        Ops.DateSurvol = Lundi;
        Ops.RessourceSurvol = _anne;
        // Deleting the week from Lundi removes only the unlocked day-3 task. The locked task and
        // Paul's task are kept, and the message counts the one refused because of its author.
        using (var p = new Pilote().Bouton("Oui").Bouton("OK")) { Ops.SupprimerTaches(true); Assert.Contains("1 rendez-vous créé(s) par d'autres", p.Tout); }
        Assert.Equal(new[] { Lundi.AddDays(1), Lundi.AddDays(2) }, Debuts(_anne));
        Assert.NotNull(Lit(verrouillee));
    }

    [Fact]
    public void Repeter_toutes_les_deux_semaines_puis_sortir_une_tache_et_annuler_la_serie()
    {
        long t = Tache(Lundi.AddHours(9), _anne);
        _selection = t;
        // Mondays and Thursdays until day 27. The expected days 0, 3, 14 and 17 show that one week
        // in two is skipped.
        using (new Pilote().Fait(Remplit(f => { Champ<DateTimePicker>(f).Value = Lundi.AddDays(27); Coche(f, "Lundi", "Jeudi", "Fréquence par semaine"); }, "Valider")).Bouton("OK"))
            Ops.RepeterTache();
        Assert.Equal(new[] { 0, 3, 14, 17 }.Select(j => Lundi.AddDays(j).AddHours(9)), Debuts(_anne));
        // The series key stored on the task begins with the original task's id.
        Assert.StartsWith(t + ";Tâche initialement du 04/05/2026 à 09:00", (string)Lit(t)["NUMTACHEREPETEE"]);

        var ids = Bdd.Requete("SELECT IDTACHE FROM TACHE ORDER BY DATEDEBUT").Rows.Cast<DataRow>().Select(r => (long)r[0]).ToArray();
        _selection = ids[2];
        // ids[2], on day 14, is taken out of the series, and ids[3] is then locked by Paul. After
        // cancelling from ids[1] with Non, only day 3 disappears, and no series key remains.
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
        // Skip(1) drops the original. The others fall on the last Friday of each following month
        // up to the end date.
        Assert.Equal(new[] { new DateTime(2026, 6, 26, 9, 0, 0), new DateTime(2026, 7, 31, 9, 0, 0), new DateTime(2026, 8, 28, 9, 0, 0) }, Debuts(_anne).Skip(1));

        _selection = u;
        using (new Pilote().Fait(f =>
        {
            Champ<TabControl>(f).SelectedIndex = 1;
            var cal = Champ<MonthCalendar>(f);
            // OnDateSelected is invoked by reflection, as a user pick would be. Day 10 picked
            // twice and day −2, before the original, must not add tasks; only days 6 and 10 are
            // added.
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
        // Paul is not the locker, so the unlock is refused (Vus[0]). The shift dialog is then
        // filled, and its result is refused because of the lock (Vus[2]).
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
}
