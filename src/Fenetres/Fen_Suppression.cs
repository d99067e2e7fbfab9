/*
 * Lists the tasks overlapping a chosen date range, optionally narrowed to one resource and one
 * task type, and applies batch actions to the rows the user selects. The search button runs
 * Recherche, which rebuilds the grid from the TACHE table and clears any selection. The lock,
 * unlock and delete buttons each read the selected task IDs through Selection, check a right, ask
 * for confirmation, update the database and then run Recherche again. Each action therefore works
 * on the result of the latest search, and after each action the user has to select rows again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Traitements par lots de tâches : recherche sur une période/ressource/type, sélection
    /// multiple, puis verrouillage/déverrouillage ou suppression.
    /// </summary>
    public class Fen_Suppression : ZalriTix.Commun.FenetreTitre
    {
        private readonly DateTimePicker DATEDEBUT;
        private readonly DateTimePicker DATEFIN;
        private readonly ZalriTix.Commun.ChampCombo Combo_PERSONNE;
        private readonly ZalriTix.Commun.ChampCombo Combo_TYPE;
        private readonly DataGridView Table_Req_Suppression;

        public Fen_Suppression() : base("Traitement des Tâches selon différents critères", 1000, 600, false)
        {
            BoutonsTitre(agrandir: false);
            StartPosition = FormStartPosition.CenterParent;

            var periode = new BoutonCampinGest { Text = "Période prédéfinie", Location = new Point(16, 53), Size = new Size(140, 24) };
            Controls.Add(periode);
            DATEDEBUT = OutilsAnalyse.Date(this, "du", 164, 39, 24, false);
            DATEFIN = OutilsAnalyse.Date(this, "au", 164, 69, 24, false);
            // Both pickers start on the current day, so a first search covers only today.
            DATEDEBUT.Value = DATEFIN.Value = DateTime.Today;
            // The predefined-period picker hands back a start and an end, and both are written
            // straight into the two date fields.
            periode.Click += (_, _) => PeriodePredefinie.Ouvre(periode, (a, b) => { DATEDEBUT.Value = a; DATEFIN.Value = b; }, false);

            Combo_PERSONNE = new ZalriTix.Commun.ChampCombo { Libelle = "Ressource", LargeurLibelle = 90, Location = new Point(312, 39), Size = new Size(263, 26) };
            // The "<toutes>" entry is passed as the extra label for the resource list, next to the
            // key column PECLEUNIK that Recherche filters on.
            Combo_PERSONNE.Remplit(ZalriTix.Commun.Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY NOMPRENOM"), "NOMPRENOM", "PECLEUNIK", "<toutes>");
            Combo_TYPE = new ZalriTix.Commun.ChampCombo { Libelle = "Type de Tâche", LargeurLibelle = 90, Location = new Point(312, 69), Size = new Size(263, 26) };
            Combo_TYPE.Remplit(ZalriTix.Commun.Bdd.Requete("SELECT IDTYPETACHE, LIBTACHE FROM TYPETACHE ORDER BY LIBTACHE"), "LIBTACHE", "IDTYPETACHE", "<tous>");
            Controls.Add(Combo_PERSONNE);
            Controls.Add(Combo_TYPE);

            var lancer = new BoutonCampinGest { Text = "Lancer le Traitement", Location = new Point(592, 56), Size = new Size(167, 24), Principal = true };
            lancer.Click += (_, _) => OutilsAnalyse.Protege(Recherche);
            Controls.Add(lancer);

            Table_Req_Suppression = new DataGridView { Location = new Point(16, 100), Size = new Size(967, 437), MultiSelect = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            Theme.StyleTable(Table_Req_Suppression);
            Table_Req_Suppression.MultiSelect = true;
            // The untitled first column is hidden and holds IDTACHE, which Selection reads back
            // from cell 0 of each row, so it has to stay first.
            AjouteColonne("", 10); AjouteColonne("Ressource", 130); AjouteColonne("Du", 110, "dd/MM/yyyy HH:mm"); AjouteColonne("au", 110, "dd/MM/yyyy HH:mm");
            // A width of 0 makes Descriptif the fill column that absorbs the remaining grid width.
            AjouteColonne("Libellé", 150); AjouteColonne("Type de Tâche", 120); AjouteColonne("Descriptif", 0); AjouteColonne("Importante", 70); AjouteColonne("Verrouillée par", 120);
            Controls.Add(Table_Req_Suppression);

            Controls.Add(new Label { Text = "Sélectionnez à l'aide de la touche Ctrl (une par une) ou Shift (plusieurs lignes à la suite) les tâches à traiter.", Location = new Point(14, 543), Size = new Size(270, 48), ForeColor = Theme.Gris, Font = Theme.Police, Anchor = AnchorStyles.Bottom | AnchorStyles.Left });
            BoutonTraitement("Verrouiller les rendez-vous sélectionnés", 290, 230).Click += (_, _) => OutilsAnalyse.Protege(() => Verrou(true));
            BoutonTraitement("Déverrouiller les rendez-vous sélectionnés", 526, 233).Click += (_, _) => OutilsAnalyse.Protege(() => Verrou(false));
            BoutonTraitement("Supprimer les rendez-vous sélectionnés", 764, 220).Click += (_, _) => OutilsAnalyse.Protege(Supprime);

            BoutonCampinGest BoutonTraitement(string t, int x, int l)
            {
                var b = new BoutonCampinGest { Text = t, Location = new Point(x, 545), Size = new Size(l, 24), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
                Controls.Add(b);
                return b;
            }
        }

        /// <summary>Tout ce qui chevauche la plage Date début–Date fin.</summary>
        private void Recherche()
        {
            // A start day after the end day leaves the grid as it was, with no message.
            if (DATEDEBUT.Value.Date > DATEFIN.Value.Date)
            {
                return;
            }
            // Only the date parts are used: @DD is midnight of the start day and @DF is 23:59 of
            // the end day, so an end day D searches up to D at 23:59.
            var p = new List<(string, object)>
            {
                ("@DD", DATEDEBUT.Value.Date),
                ("@DF", DATEFIN.Value.Date.AddDays(1).AddMinutes(-1)),
            };
            string sql = "SELECT T.IDTACHE, P.NOMPRENOM, T.DATEDEBUT, T.DATEFIN, T.LIBTACHE, Y.LIBTACHE AS LIBTACHE_TY, T.DESCRIPTIF, T.IMPORTANCE, V.NOMPRENOM AS VERROU "
                       + "FROM TACHE T JOIN TYPETACHE Y ON Y.IDTYPETACHE = T.IDTYPETACHE "
                       + "LEFT JOIN PERSONNE P ON P.PECLEUNIK = T.PECLEUNIK "
                       + "LEFT JOIN PERSONNE V ON V.PECLEUNIK = T.VERROUILLEPAR "
                       + "WHERE ((T.DATEDEBUT >= @DD AND T.DATEDEBUT <= @DF) OR (T.DATEDEBUT <= @DD AND T.DATEFIN >= @DD) OR (T.DATEFIN <= @DF AND T.DATEFIN >= @DF))";
            // A ValeurId of zero adds no resource filter, and the parameter is added only with its
            // clause, so the SQL and the parameter list stay in step.
            if (Combo_PERSONNE.ValeurId != 0)
            {
                sql += " AND T.PECLEUNIK = @P";
                p.Add(("@P", Combo_PERSONNE.ValeurId));
            }
            if (Combo_TYPE.ValeurId != 0)
            {
                sql += " AND T.IDTYPETACHE = @T";
                p.Add(("@T", Combo_TYPE.ValeurId));
            }
            sql += " ORDER BY T.DATEDEBUT DESC";

            // The grid is emptied first, so a search always replaces the previous results.
            Table_Req_Suppression.Rows.Clear();
            foreach (DataRow t in ZalriTix.Commun.Bdd.Requete(sql, p.ToArray()).Rows)
            {
                // Values are given in column order, starting with the hidden ID. IMPORTANCE shows
                // "Oui" only when it is non-null and non-zero, and shows blank otherwise.
                Table_Req_Suppression.Rows.Add(
                    Convert.ToInt64(t["IDTACHE"]),
                    OutilsAnalyse.Txt(t["NOMPRENOM"]),
                    t["DATEDEBUT"], t["DATEFIN"],
                    OutilsAnalyse.Txt(t["LIBTACHE"]),
                    OutilsAnalyse.Txt(t["LIBTACHE_TY"]),
                    OutilsAnalyse.Txt(t["DESCRIPTIF"]),
                    t["IMPORTANCE"] is not DBNull && Convert.ToInt32(t["IMPORTANCE"]) != 0 ? "Oui" : "",
                    OutilsAnalyse.Txt(t["VERROU"]));
            }
            // No row stays selected after a refill, so a batch action always needs an explicit new
            // selection.
            Table_Req_Suppression.ClearSelection();
        }

        /// <summary>
        /// Returns the ID from the hidden first cell of each row in SelectedRows, or an empty list
        /// when no row is selected.
        /// </summary>
        private List<long> Selection()
            => Table_Req_Suppression.SelectedRows.Cast<DataGridViewRow>().Select(r => Convert.ToInt64(r.Cells[0].Value)).ToList();

        /// <summary>Liste d'identifiants numériques — pour les IN (...) déjà validés, pas de paramètre nommé.</summary>
        private static string Liste(List<long> ids) => string.Join(",", ids);

        /// <summary>
        /// Locks or unlocks the selected tasks in one UPDATE each time, needing the M_TACHE right.
        /// The call stops with no message when the right is refused, nothing is selected or the
        /// user declines.
        /// </summary>
        private void Verrou(bool verrouiller)
        {
            if (!ZalriTix.Commun.Droits.Autorise("M_TACHE"))
            {
                return;
            }
            List<long> ids = Selection();
            if (ids.Count == 0)
            {
                return;
            }
            // Because of operator precedence, the ATTENTION note is added only to the unlock
            // question.
            if (!ZalriTix.Commun.Outils.OuiNon(verrouiller
                    ? "Etes vous certain de vouloir verrouiller les enregistrements sélectionnés ?"
                    : "Etes vous certain de vouloir déverrouiller les enregistrements sélectionnés ?" + System.Environment.NewLine + System.Environment.NewLine
                      + "ATTENTION : vous ne pourrez le faire que sur celles que vous avez vous-même verrouillées."))
            {
                return;
            }

            // Locking touches only tasks with no lock (a NULL or 0 in VERROUILLEPAR) and stamps
            // the current user and time. Tasks already locked by anyone are left as they are.
            if (verrouiller)
            {
                ZalriTix.Commun.Bdd.Execute($"UPDATE TACHE SET VERROUILLEPAR = @U, DATEMODIF = @D WHERE IDTACHE IN ({Liste(ids)}) AND COALESCE(VERROUILLEPAR, 0) = 0",
                    ("@U", ZalriTix.Commun.Globales.gnUtilisateur), ("@D", DateTime.Now));
            }
            else
            {
                // Unlocking clears only locks held by the current user. Other selected tasks are
                // skipped and not counted.
                ZalriTix.Commun.Bdd.Execute($"UPDATE TACHE SET VERROUILLEPAR = NULL, DATEMODIF = @D WHERE IDTACHE IN ({Liste(ids)}) AND VERROUILLEPAR = @U",
                    ("@U", ZalriTix.Commun.Globales.gnUtilisateur), ("@D", DateTime.Now));
            }
            // The success message is shown whatever number of rows the UPDATE changed, and the
            // refresh then shows the actual lock owners.
            ZalriTix.Commun.Outils.Info("Le traitement s'est bien déroulé.");
            Recherche();
        }

        /// <summary>
        /// Deletes the selected tasks that are unlocked and allowed by TachesSP.SuppressionPermise,
        /// needing the S_TACHE right, and reports how many were not deleted.
        /// </summary>
        private void Supprime()
        {
            if (!ZalriTix.Commun.Droits.Autorise("S_TACHE"))
            {
                return;
            }
            List<long> ids = Selection();
            if (ids.Count == 0)
            {
                return;
            }
            if (!ZalriTix.Commun.Outils.OuiNon("Etes vous certain de vouloir supprimer les enregistrements sélectionnés ?" + System.Environment.NewLine + System.Environment.NewLine
                                                  + "ATTENTION : opération irréversible..."))
            {
                return;
            }

            // Comme partout ailleurs, une tâche verrouillée n'est pas supprimée.
            var idSupprimables = ZalriTix.Commun.Bdd.Requete($"SELECT IDTACHE, AUTEUR FROM TACHE WHERE IDTACHE IN ({Liste(ids)}) AND COALESCE(VERROUILLEPAR, 0) = 0")
                .Rows.Cast<DataRow>().Where(r => TachesSP.SuppressionPermise(r)).Select(r => Convert.ToInt64(r["IDTACHE"])).ToList();
            // Every selected ID missing from the deletable list counts as refused. For example, 5
            // selected with 3 deletable reports 2. This also counts IDs whose rows no longer
            // exist.
            int refuses = ids.Count - idSupprimables.Count;
            // The DELETE runs only when at least one ID remains, which keeps the IN list from
            // being empty.
            if (idSupprimables.Count > 0)
            {
                ZalriTix.Commun.Bdd.Execute($"DELETE FROM TACHE WHERE IDTACHE IN ({Liste(idSupprimables)})");
            }
            ZalriTix.Commun.Outils.Info("La suppression des éléments s'est bien déroulée."
                                           + (refuses > 0 ? System.Environment.NewLine + System.Environment.NewLine + refuses
                                              + " rendez-vous créé(s) par d'autres personnes ou verrouillé(s) n'ont pas été supprimés." : ""));
            // The refresh removes the deleted rows and clears the selection.
            Recherche();
        }

        /// <summary>
        /// Adds a read-only text column. An empty title hides the column, and a width of 0 gives a
        /// fill column that starts at 100. The optional format applies to the Du and au date cells.
        /// </summary>
        private void AjouteColonne(string titre, int l, string? format = null)
        {
            Table_Req_Suppression.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = titre,
                Width = l == 0 ? 100 : l,
                AutoSizeMode = l == 0 ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
                DefaultCellStyle = { Format = format },
                Visible = titre != "",
            });
        }
    }
}
