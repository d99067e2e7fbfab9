/*
 * Totals the time spent on tasks in a chosen period for the ticked resources and task types.
 * Calcule loads the tasks overlapping the period and clips each one to it. It groups them by
 * person, then by task type, and fills both the on-screen grid and the shared _groupes list.
 * Apercu checks the I_TEMPSPASSE right and runs Calcule again before building the EtatTableau, so
 * the preview always matches the current choices.
 */
using System.Data;
using ZalriTix.Commun;
using ZalriTix.Etats;

namespace ZalriTix.Fenetres;

/// <summary>Analyse des temps passés : durée des tâches de la période, par ressource et par type de tâche, et son impression.</summary>
public class Fen_TempsPasse : FenetreTitre
{
    private readonly DateTimePicker DATEDEBUT, DATEFIN;
    private readonly DataGridView TABLE_RESSOURCE, TABLE_TYPE, TABLE_TEMPS;
    /// <summary>
    /// Rebuilt on every Calcule and read by Apercu to build the printed report.
    /// </summary>
    private readonly List<EtatTableau.Groupe> _groupes = new();
    public Fen_TempsPasse() : base("Analyse des temps passés", 942, 610, false)
    {
        BoutonsTitre(false, false); StartPosition = FormStartPosition.CenterParent;
        var periode = new BoutonCampinGest { Text = "Période prédéfinie", Location = new Point(24, 43), Size = new Size(160, 24) };
        Controls.Add(periode);
        DATEDEBUT = OutilsAnalyse.Date(this, "du", 196, 43, 24, false);
        DATEFIN = OutilsAnalyse.Date(this, "au", 340, 43, 24, false);
        DATEDEBUT.Value = DATEFIN.Value = DateTime.Today;
        periode.Click += (_, _) => PeriodePredefinie.Ouvre(periode, (d, f) => { DATEDEBUT.Value = d; DATEFIN.Value = f; }, true);
        TABLE_RESSOURCE = OutilsAnalyse.TableCochable(this, 24, 96, 205, 405, "Ressource");
        TABLE_TYPE = OutilsAnalyse.TableCochable(this, 254, 96, 205, 405, "Type de tâche");
        // The id goes in cell 2, which Calcule reads back for each ticked row.
        foreach (DataRow r in Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY NOMPRENOM").Rows)
            TABLE_RESSOURCE.Rows.Add(true, OutilsAnalyse.Txt(r["NOMPRENOM"]), Convert.ToInt64(r["PECLEUNIK"]), 0L);
        foreach (DataRow r in Bdd.Requete("SELECT IDTYPETACHE, LIBTACHE FROM TYPETACHE ORDER BY LIBTACHE").Rows)
            TABLE_TYPE.Rows.Add(true, OutilsAnalyse.Txt(r["LIBTACHE"]), Convert.ToInt64(r["IDTYPETACHE"]), 0L);
        foreach (var (t, x) in new[] { (TABLE_RESSOURCE, 24), (TABLE_TYPE, 254) })
        {
            var tous = new BoutonCampinGest { Text = "Tous", Location = new Point(x, 501), Size = new Size(103, 24) };
            var aucun = new BoutonCampinGest { Text = "Aucun", Location = new Point(x + 103, 501), Size = new Size(102, 24) };
            tous.Click += (_, _) => OutilsAnalyse.Coche(t, true);
            aucun.Click += (_, _) => OutilsAnalyse.Coche(t, false);
            Controls.Add(tous); Controls.Add(aucun);
        }
        TABLE_TEMPS = new DataGridView { Location = new Point(484, 96), Size = new Size(434, 429) };
        Theme.StyleTable(TABLE_TEMPS);
        foreach (var (titre, l) in new[] { ("Ressource", 130), ("Type de tâche", 130), ("Tâches", 60), ("Temps passé", 90) })
            TABLE_TEMPS.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = titre, Width = l });
        Controls.Add(TABLE_TEMPS);
        var calcul = new BoutonCampinGest { Text = "Calculer", Location = new Point(484, 568), Size = new Size(120, 28) };
        // Calcule's result is ignored here; false only means a message was already shown.
        calcul.Click += (_, _) => OutilsAnalyse.Protege(() => Calcule());
        var ok = new BoutonCampinGest { Text = "Aperçu avant impression", Location = new Point(738, 568), Size = new Size(180, 28), Principal = true };
        ok.Click += (_, _) => OutilsAnalyse.Protege(Apercu);
        Controls.Add(calcul); Controls.Add(ok);
    }

    /// <summary>Heures et minutes : 12 h 05.</summary>
    private static string Heures(TimeSpan t) => (int)t.TotalHours + " h " + t.Minutes.ToString("00");

    /// <summary>Remplit le tableau et les groupes de l'état ; faux s'il n'y a rien à montrer.</summary>
    private bool Calcule()
    {
        var ressources = OutilsAnalyse.Cochees(TABLE_RESSOURCE).Select(r => Convert.ToInt64(r.Cells[2].Value)).ToHashSet();
        var types = OutilsAnalyse.Cochees(TABLE_TYPE).Select(r => Convert.ToInt64(r.Cells[2].Value)).ToHashSet();
        if (ressources.Count == 0) { Outils.Info("Vous n'avez pas sélectionné de ressource."); return false; }
        if (types.Count == 0) { Outils.Info("Vous n'avez pas sélectionné de types de tâche."); return false; }
        // Seule la part de chaque tâche comprise dans la période compte, jusqu'à la fin du dernier jour.
        DateTime d = DATEDEBUT.Value.Date, f = DATEFIN.Value.Date.AddDays(1);
        // f is midnight after the end date, so the last day counts in full: 01/03 to 02/03 gives d
        // = 01/03 00:00 and f = 03/03 00:00. The strict comparisons keep overlapping tasks and
        // drop one ending exactly at d or starting exactly at f.
        var dt = Bdd.Requete("SELECT T.PECLEUNIK, T.IDTYPETACHE, T.DATEDEBUT, T.DATEFIN, Y.LIBTACHE, P.NOMPRENOM FROM TACHE T JOIN TYPETACHE Y ON Y.IDTYPETACHE = T.IDTYPETACHE JOIN PERSONNE P ON P.PECLEUNIK = T.PECLEUNIK WHERE T.DATEDEBUT < @DF AND T.DATEFIN > @DD ORDER BY P.NOMPRENOM, Y.LIBTACHE",
            ("@DD", d), ("@DF", f));
        TABLE_TEMPS.Rows.Clear(); _groupes.Clear();
        // Duree clips the task to [d, f): a task from 28/02 22:00 to 01/03 02:00 with d = 01/03
        // counts 2 h.
        TimeSpan Duree(DataRow r) => (Convert.ToDateTime(r["DATEFIN"]) < f ? Convert.ToDateTime(r["DATEFIN"]) : f) - (Convert.ToDateTime(r["DATEDEBUT"]) > d ? Convert.ToDateTime(r["DATEDEBUT"]) : d);
        // Ticked resources and types are filtered in memory; grouping by PECLEUNIK keeps two
        // people with the same name apart, and the SQL ordering sets the group order.
        foreach (var g in dt.Rows.Cast<DataRow>().Where(r => ressources.Contains(Convert.ToInt64(r["PECLEUNIK"])) && types.Contains(Convert.ToInt64(r["IDTYPETACHE"]))).GroupBy(r => Convert.ToInt64(r["PECLEUNIK"])))
        {
            string nom = OutilsAnalyse.Txt(g.First()["NOMPRENOM"]);
            var gr = new EtatTableau.Groupe { Titre = nom };
            foreach (var t in g.GroupBy(r => OutilsAnalyse.Txt(r["LIBTACHE"])))
            {
                // Heures truncates TotalHours, so whole days fold into hours: 1 day 3 h 5 min
                // gives "27 h 05".
                string[] ligne = [t.Key, t.Count().ToString(), Heures(new TimeSpan(t.Sum(r => Duree(r).Ticks)))];
                gr.Lignes.Add((ligne, false));
                TABLE_TEMPS.Rows.Add(nom, ligne[0], ligne[1], ligne[2]);
            }
            string[] total = ["Total", g.Count().ToString(), Heures(new TimeSpan(g.Sum(r => Duree(r).Ticks)))];
            gr.Lignes.Add((total, true));
            // Rows.Add returns the new row's index, which is used at once to make the total row
            // bold.
            TABLE_TEMPS.Rows[TABLE_TEMPS.Rows.Add(nom, total[0], total[1], total[2])].DefaultCellStyle.Font = new Font(TABLE_TEMPS.DefaultCellStyle.Font ?? TABLE_TEMPS.Font, FontStyle.Bold);
            _groupes.Add(gr);
        }
        // With no group the report is not built and Apercu stops.
        if (_groupes.Count == 0) { Outils.Info("Aucune tâche ne correspond à vos critères."); return false; }
        return true;
    }

    private void Apercu()
    {
        // The right is checked before Calcule, so a refused user sees no calculation message.
        if (!Droits.Autorise("I_TEMPSPASSE") || !Calcule()) return;
        var et = new EtatTableau("TEMPS PASSÉS", "Temps passés pour la période du " + DATEDEBUT.Value.ToString("dd/MM/yyyy") + " au " + DATEFIN.Value.ToString("dd/MM/yyyy"),
            [("Type de tâche", 50f, false), ("Tâches", 15f, true), ("Temps passé", 20f, true)], _groupes);
        Impression.Apercu(this, et, "Temps passés");
    }
}
