/*
 * Builds a dialog for printing the planning as text, with the tasks of a chosen period grouped by
 * resource. The constructor fills three checkable grids from the group, person and task-type
 * tables, and links group checks to the matching resources. Apercu reads the checked rows and
 * queries tasks overlapping the period. It filters and groups them in memory and passes the groups
 * to EtatTableau for a print preview.
 */
using System.Data;
using ZalriTix.Commun;
using ZalriTix.Etats;

namespace ZalriTix.Fenetres;

/// <summary>Impression du planning sous forme de texte : choix des groupes, ressources et types de tâche, puis aperçu des tâches de la période.</summary>
public class Fen_PlanningTexte : FenetreTitre
{
    private readonly DateTimePicker DATEDEBUT, DATEFIN;
    private readonly DataGridView TABLE_GROUPE, TABLE_RESSOURCE, TABLE_TYPE;
    private readonly CheckBox INT_SAUT_DE_PAGE;
    public Fen_PlanningTexte() : base("Impression du planning sous forme de texte", 712, 610, false)
    {
        BoutonsTitre(false, false); StartPosition = FormStartPosition.CenterParent;
        var periode = new BoutonCampinGest { Text = "Période prédéfinie", Location = new Point(24, 43), Size = new Size(160, 24) };
        Controls.Add(periode);
        DATEDEBUT = OutilsAnalyse.Date(this, "du", 196, 43, 24, false);
        DATEFIN = OutilsAnalyse.Date(this, "au", 340, 43, 24, false);
        // Both bounds start on today, so an untouched dialog covers a single day.
        DATEDEBUT.Value = DATEFIN.Value = DateTime.Today;
        periode.Click += (_, _) => PeriodePredefinie.Ouvre(periode, (d, f) => { DATEDEBUT.Value = d; DATEFIN.Value = f; }, true);
        const int y = 96, h = 405;
        TABLE_GROUPE = OutilsAnalyse.TableCochable(this, 24, y, 205, h, "Groupe");
        TABLE_RESSOURCE = OutilsAnalyse.TableCochable(this, 254, y, 205, h, "Ressource");
        TABLE_TYPE = OutilsAnalyse.TableCochable(this, 484, y, 205, h, "Type de tâche");
        // Each grid row is laid out as checked, label, key, group key; column 3 only carries a
        // real value for resources and is 0 for groups and types.
        foreach (DataRow r in Bdd.Requete("SELECT GRCLEUNIK, GROUPE_RESSOURCE FROM GROUPE ORDER BY GROUPE_RESSOURCE").Rows)
            TABLE_GROUPE.Rows.Add(false, OutilsAnalyse.Txt(r["GROUPE_RESSOURCE"]), Convert.ToInt64(r["GRCLEUNIK"]), 0L);
        foreach (DataRow r in Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM, GRCLEUNIK FROM PERSONNE ORDER BY NOMPRENOM").Rows)
            TABLE_RESSOURCE.Rows.Add(false, OutilsAnalyse.Txt(r["NOMPRENOM"]), Convert.ToInt64(r["PECLEUNIK"]), r["GRCLEUNIK"] is DBNull ? 0L : Convert.ToInt64(r["GRCLEUNIK"]));
        foreach (DataRow r in Bdd.Requete("SELECT IDTYPETACHE, LIBTACHE FROM TYPETACHE ORDER BY LIBTACHE").Rows)
            TABLE_TYPE.Rows.Add(true, OutilsAnalyse.Txt(r["LIBTACHE"]), Convert.ToInt64(r["IDTYPETACHE"]), 0L);
        // cocher ou décocher un groupe fait de même pour toutes les ressources qui en dépendent
        TABLE_GROUPE.CellClick += (_, e) =>
        {
            // A click on the header row gives index -1 and is ignored.
            if (e.RowIndex < 0) return;
            long grp = Convert.ToInt64(TABLE_GROUPE.Rows[e.RowIndex].Cells[2].Value);
            bool on = TABLE_GROUPE.Rows[e.RowIndex].Cells[0].Value is true;
            foreach (DataGridViewRow r in TABLE_RESSOURCE.Rows)
                if (Convert.ToInt64(r.Cells[3].Value) == grp) r.Cells[0].Value = on;
        };
        // The flag makes Tous/Aucun on the group grid also apply to every resource; the equality
        // test inside TousAucun makes the resource grid's buttons also apply to every group.
        TousAucun(TABLE_GROUPE, 24, true); TousAucun(TABLE_RESSOURCE, 254, false); TousAucun(TABLE_TYPE, 484, false);
        OutilsAnalyse.Coche(TABLE_GROUPE, true); OutilsAnalyse.Coche(TABLE_RESSOURCE, true);
        INT_SAUT_DE_PAGE = new CheckBox { Text = "Saut de page à chaque ressource", Location = new Point(24, 535), AutoSize = true, ForeColor = Theme.Texte };
        Controls.Add(INT_SAUT_DE_PAGE);
        var ok = new BoutonCampinGest { Text = "Aperçu avant impression", Location = new Point(509, 568), Size = new Size(180, 28), Principal = true };
        // Apercu runs through OutilsAnalyse.Protege rather than being called directly.
        ok.Click += (_, _) => OutilsAnalyse.Protege(Apercu);
        Controls.Add(ok);
        void TousAucun(DataGridView t, int x, bool groupes)
        {
            var tous = new BoutonCampinGest { Text = "Tous", Location = new Point(x, 501), Size = new Size(103, 24) };
            var aucun = new BoutonCampinGest { Text = "Aucun", Location = new Point(x + 103, 501), Size = new Size(102, 24) };
            tous.Click += (_, _) => { OutilsAnalyse.Coche(t, true); if (groupes) OutilsAnalyse.Coche(TABLE_RESSOURCE, true); if (t == TABLE_RESSOURCE) OutilsAnalyse.Coche(TABLE_GROUPE, true); };
            aucun.Click += (_, _) => { OutilsAnalyse.Coche(t, false); if (groupes) OutilsAnalyse.Coche(TABLE_RESSOURCE, false); if (t == TABLE_RESSOURCE) OutilsAnalyse.Coche(TABLE_GROUPE, false); };
            Controls.Add(tous); Controls.Add(aucun);
        }
    }
    private void Apercu()
    {
        // Resources are matched by key, but task types by their label text (column 1), which is
        // later compared with the joined type label.
        var ressources = OutilsAnalyse.Cochees(TABLE_RESSOURCE).Select(r => Convert.ToInt64(r.Cells[2].Value)).ToHashSet();
        var types = OutilsAnalyse.Cochees(TABLE_TYPE).Select(r => Convert.ToString(r.Cells[1].Value)!).ToHashSet();
        if (ressources.Count == 0) { Outils.Info("Vous n'avez pas sélectionné de ressource."); return; }
        if (types.Count == 0) { Outils.Info("Vous n'avez pas sélectionné de types de tâche."); return; }
        // The end bound covers the whole last day: from 03/05 to 04/05 gives 03/05 00:00 to 04/05
        // 23:59.
        DateTime d = DATEDEBUT.Value.Date, f = DATEFIN.Value.Date.AddDays(1).AddMinutes(-1);
        // A row is kept when the task starts inside the period, or starts before it and ends on or
        // after its start, or ends exactly at the end bound. Ordering by name then start fixes
        // both group order and row order.
        var dt = Bdd.Requete("SELECT T.PECLEUNIK, T.LIBTACHE, T.DATEDEBUT, T.DATEFIN, T.IMPORTANCE, T.DESCRIPTIF, Y.LIBTACHE AS LIBTACHE_TY, P.NOMPRENOM FROM TACHE T JOIN TYPETACHE Y ON Y.IDTYPETACHE = T.IDTYPETACHE JOIN PERSONNE P ON P.PECLEUNIK = T.PECLEUNIK WHERE (T.DATEDEBUT >= @DD AND T.DATEDEBUT <= @DF) OR (T.DATEDEBUT <= @DD AND T.DATEFIN >= @DD) OR (T.DATEFIN <= @DF AND T.DATEFIN >= @DF) ORDER BY P.NOMPRENOM, T.DATEDEBUT",
            ("@DD", d), ("@DF", f));
        var groupes = new List<EtatTableau.Groupe>();
        // Filtering is done here, not in SQL; GroupBy keeps groups in first-appearance order, so
        // they stay sorted by name.
        foreach (var g in dt.Rows.Cast<DataRow>().Where(r => ressources.Contains(Convert.ToInt64(r["PECLEUNIK"])) && types.Contains(OutilsAnalyse.Txt(r["LIBTACHE_TY"]))).GroupBy(r => OutilsAnalyse.Txt(r["NOMPRENOM"])))
        {
            var gr = new EtatTableau.Groupe { Titre = g.Key };
            foreach (DataRow r in g)
                gr.Lignes.Add((new[] { Convert.ToDateTime(r["DATEDEBUT"]).ToString("dd/MM/yyyy HH:mm"), Convert.ToDateTime(r["DATEFIN"]).ToString("dd/MM/yyyy HH:mm"),
                    OutilsAnalyse.Txt(r["LIBTACHE"]), OutilsAnalyse.Txt(r["LIBTACHE_TY"]), OutilsAnalyse.Txt(r["DESCRIPTIF"]),
                    r["IMPORTANCE"] is DBNull || Convert.ToInt32(r["IMPORTANCE"]) == 0 ? "" : "Oui" }, false));
            groupes.Add(gr);
        }
        // Reached when tasks exist but none match the checked resources and types, or none exist
        // at all.
        if (groupes.Count == 0) { Outils.Info("Aucune tâche ne correspond à vos critères."); return; }
        var et = new EtatTableau("PLANNING", "Planning pour la période du " + DATEDEBUT.Value.ToString("dd/MM/yyyy") + " au " + DATEFIN.Value.ToString("dd/MM/yyyy"),
            [("Du", 13f, false), ("au", 13f, false), ("Libellé de la tâche", 20f, false), ("Type de tâche", 16f, false), ("Descriptif", 42f, false), ("Important", 9f, false)], groupes,
            true, INT_SAUT_DE_PAGE.Checked);
        Impression.Apercu(this, et, "Planning");
    }
}
