/*
 * Builds a two-tab dialog that copies one TACHE row onto later dates and writes each copy to the
 * TACHE table. The regular tab turns the checked weekdays, an end date and an optional weekly or
 * monthly step into a list of dates in ValideReguliere. The variable tab collects dates picked on
 * a calendar into a grid, which ValideVariable reads. Both paths keep only dates after the task's
 * day, sort them and pass them to Cree. Cree stamps the original row with a shared repetition
 * reference and inserts one copy per date, keeping the original times and day span. Button and
 * calendar handlers run through Protege, so errors are shown instead of escaping.
 */
using System.Linq;

namespace ZalriTix.Fenetres
{
    public class FEN_Periodicite : ZalriTix.Commun.FenetreTitre
    {
        /// <summary>
        /// Step choices for the weekly combo. Item i of Combo_FrequenceSemaine is built from entry
        /// i here, and ValideReguliere reads the step back by SelectedIndex, so both must keep the
        /// same order.
        /// </summary>
        private static readonly int[] Semaines = new[] { 2, 3, 4, 5, 10 };
        /// <summary>
        /// Month steps for Combo_FrequenceMois, indexed by SelectedIndex the same way as Semaines.
        /// </summary>
        private static readonly int[] Mois = new[] { 1, 2, 3, 4, 5, 6, 12, 18, 24 };

        private readonly long _idTache;
        /// <summary>
        /// Task row loaded once in the constructor. It is null when no row has this IDTACHE, and
        /// then both validations just close the window.
        /// </summary>
        private readonly System.Data.DataRow _t;
        private readonly System.Windows.Forms.DateTimePicker Sai_DateFin;
        /// <summary>
        /// One box per weekday, index 0 for Monday up to 6 for Sunday, matching the numbering
        /// returned by Rang.
        /// </summary>
        private readonly System.Windows.Forms.CheckBox[] Int_Jour = new System.Windows.Forms.CheckBox[7];
        private readonly System.Windows.Forms.CheckBox Int_Semaine, Int_Mois;
        private readonly System.Windows.Forms.ComboBox Combo_FrequenceSemaine, Combo_FrequenceMois, Combo_FrequenceJour;
        private readonly System.Windows.Forms.MonthCalendar Calendrier1;
        private readonly System.Windows.Forms.DataGridView Table_Date;

        public FEN_Periodicite(long idTache) : base("Répéter une tâche selon une certaine périodicité", 721, 404, false)
        {
            _idTache = idTache;
            _t = ZalriTix.Commun.Bdd.LitRecherchePremier("TACHE", "IDTACHE", idTache);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

            // Without a row, today is used for the title and the end-date picker.
            System.DateTime ref_ = _t == null ? System.DateTime.Today : System.Convert.ToDateTime(_t["DATEDEBUT"]);
            this.Text = "Répétition de la tâche du " + ref_.ToString("dd/MM/yyyy");

            // Shifts coordinates by 17 left and 64 up, so P(23, 120) places a control at (6, 56)
            // on its tab page.
            System.Drawing.Point P(int x, int y) => new(x - 17, y - 64);

            ZalriTix.Commun.OngletTelralor onglets = new() { Location = new System.Drawing.Point(17, 39), Size = new System.Drawing.Size(681, 350) };
            System.Windows.Forms.TabPage regulier = new("Périodicité régulière") { BackColor = System.Drawing.Color.White }, variable = new("Périodicité variable") { BackColor = System.Drawing.Color.White };
            regulier.Font = variable.Font = ZalriTix.Commun.Theme.Police;
            onglets.TabPages.Add(regulier);
            onglets.TabPages.Add(variable);
            this.Controls.Add(onglets);

            Sai_DateFin = ZalriTix.Fenetres.OutilsAnalyse.Date(regulier, "Répétée jusqu'au", 11, 16, 110);
            // The end date starts equal to the task's day, which ValideReguliere rejects, so the
            // user must move it forward.
            Sai_DateFin.Value = ref_.Date;

            System.Windows.Forms.GroupBox jours = new()
            {
                Text = "Quels jours ?",
                Location = P(23, 120),
                Size = new System.Drawing.Size(671, 52),
                ForeColor = ZalriTix.Commun.Theme.Gris,
                Font = new System.Drawing.Font("Segoe UI", 10)
            };
            string[] libJ = new[] { "Lundi", "Mardi", "Mercredi", "Jeudi", "Vendredi", "Samedi", "Dimanche" };
            for (int j = 0; j < 7; j++)
            {
                Int_Jour[j] = new System.Windows.Forms.CheckBox
                {
                    Text = libJ[j],
                    Location = new System.Drawing.Point(10 + j * 94, 20),
                    AutoSize = true,
                    ForeColor = ZalriTix.Commun.Theme.Texte
                };
                jours.Controls.Add(Int_Jour[j]);
            }
            regulier.Controls.Add(jours);

            System.Windows.Forms.GroupBox semaine = new()
            {
                Location = P(23, 174),
                Size = new System.Drawing.Size(300, 114),
                ForeColor = ZalriTix.Commun.Theme.Texte
            };
            Int_Semaine = new System.Windows.Forms.CheckBox
            {
                Text = "Fréquence par semaine",
                Location = new System.Drawing.Point(10, 0),
                AutoSize = true,
                ForeColor = ZalriTix.Commun.Theme.Texte,
                BackColor = System.Drawing.Color.White
            };
            semaine.Controls.Add(Int_Semaine);
            System.Windows.Forms.Label libelleSemaine = new()
            {
                Text = "Toutes les :",
                Location = new System.Drawing.Point(10, 49),
                AutoSize = true,
                ForeColor = ZalriTix.Commun.Theme.Gris
            };
            semaine.Controls.Add(libelleSemaine);
            Combo_FrequenceSemaine = new ZalriTix.Commun.ComboTelralor
            {
                Location = new System.Drawing.Point(85, 44),
                Width = 200,
                Enabled = false
            };
            // Items are labels such as "2 semaines", listed in the order of Semaines.
            Combo_FrequenceSemaine.Items.AddRange(Semaines.Select(n => n + " semaines").ToArray());
            // Index 0 is selected so SelectedIndex always points into Semaines, even before the
            // user chooses.
            Combo_FrequenceSemaine.SelectedIndex = 0;
            semaine.Controls.Add(Combo_FrequenceSemaine);
            ZalriTix.Fenetres.OutilsAnalyse.ApresLibelle(libelleSemaine, Combo_FrequenceSemaine, true, 8);
            regulier.Controls.Add(semaine);

            System.Windows.Forms.GroupBox mois = new()
            {
                Location = P(327, 174),
                Size = new System.Drawing.Size(367, 114),
                ForeColor = ZalriTix.Commun.Theme.Texte
            };
            Int_Mois = new System.Windows.Forms.CheckBox
            {
                Text = "Fréquence par mois",
                Location = new System.Drawing.Point(10, 0),
                AutoSize = true,
                ForeColor = ZalriTix.Commun.Theme.Texte,
                BackColor = System.Drawing.Color.White
            };
            mois.Controls.Add(Int_Mois);
            System.Windows.Forms.Label libelleMois = new()
            {
                Text = "Tous les :",
                Location = new System.Drawing.Point(10, 49),
                AutoSize = true,
                ForeColor = ZalriTix.Commun.Theme.Gris
            };
            mois.Controls.Add(libelleMois);
            Combo_FrequenceMois = new ZalriTix.Commun.ComboTelralor
            {
                Location = new System.Drawing.Point(70, 44),
                Width = 288,
                Enabled = false
            };
            Combo_FrequenceMois.Items.AddRange(Mois.Select(n => n + " mois").ToArray());
            Combo_FrequenceMois.SelectedIndex = 0;
            mois.Controls.Add(Combo_FrequenceMois);
            ZalriTix.Fenetres.OutilsAnalyse.ApresLibelle(libelleMois, Combo_FrequenceMois, true, 8);
            System.Windows.Forms.Label libelleJour = new()
            {
                Text = "Les :",
                Location = new System.Drawing.Point(10, 81),
                AutoSize = true,
                ForeColor = ZalriTix.Commun.Theme.Gris
            };
            mois.Controls.Add(libelleJour);
            Combo_FrequenceJour = new ZalriTix.Commun.ComboTelralor
            {
                Location = new System.Drawing.Point(70, 76),
                Width = 288,
                Enabled = false
            };
            // Item index 0 to 4 becomes rang 1 to 5 in ValideReguliere, and the fifth item, rang
            // 5, means the last matching weekday of the month.
            Combo_FrequenceJour.Items.AddRange(new object[] { "Premiers jours sélectionnés de chaque mois", "Deuxièmes jours sélectionnés de chaque mois",
                "Troisièmes jours sélectionnés de chaque mois", "Quatrièmes jours sélectionnés de chaque mois", "Derniers jours sélectionnés de chaque mois" });
            Combo_FrequenceJour.SelectedIndex = 0;
            mois.Controls.Add(Combo_FrequenceJour);
            // Whenever the month combo moves, the day combo copies its left edge and width so the
            // two stay aligned.
            Combo_FrequenceMois.LocationChanged += (_, _) =>
            {
                Combo_FrequenceJour.SetBounds(Combo_FrequenceMois.Left, Combo_FrequenceJour.Top, Combo_FrequenceMois.Width, Combo_FrequenceJour.Height);
            };
            // Applied once directly, because ApresLibelle ran on the month combo before this
            // handler was attached.
            Combo_FrequenceJour.SetBounds(Combo_FrequenceMois.Left, Combo_FrequenceJour.Top, Combo_FrequenceMois.Width, Combo_FrequenceJour.Height);
            regulier.Controls.Add(mois);

            // Weekly and monthly modes exclude each other: checking one unchecks the other, whose
            // own handler then disables its combos. With neither checked, ValideReguliere repeats
            // every week.
            Int_Semaine.CheckedChanged += (_, _) =>
            {
                Combo_FrequenceSemaine.Enabled = Int_Semaine.Checked;
                if (Int_Semaine.Checked)
                    Int_Mois.Checked = false;
            };
            Int_Mois.CheckedChanged += (_, _) =>
            {
                Combo_FrequenceMois.Enabled = Combo_FrequenceJour.Enabled = Int_Mois.Checked;
                if (Int_Mois.Checked)
                    Int_Semaine.Checked = false;
            };

            ZalriTix.Commun.BoutonCampinGest valider = new() { Text = "Valider", Location = P(269, 320), Size = new System.Drawing.Size(80, 24), Principal = true }, annuler = new() { Text = "Annuler", Location = P(366, 320), Size = new System.Drawing.Size(80, 24) };
            // Both Valider buttons go through Protege, so an exception is shown and the window
            // stays open.
            valider.Click += (_, _) => Protege(ValideReguliere);
            annuler.Click += (_, _) => this.Close();
            regulier.Controls.Add(valider);
            regulier.Controls.Add(annuler);

            variable.Controls.Add(new System.Windows.Forms.Label
            {
                Text = "Cliquez sur les Dates que vous souhaitez ajouter",
                Location = P(33, 79),
                AutoSize = true,
                ForeColor = ZalriTix.Commun.Theme.Gris,
                Font = ZalriTix.Commun.Theme.Police
            });
            Calendrier1 = new System.Windows.Forms.MonthCalendar
            {
                Location = P(33, 99),
                MaxSelectionCount = 1,
                FirstDayOfWeek = System.Windows.Forms.Day.Monday,
                CalendarDimensions = new System.Drawing.Size(1, 1)
            };
            // The handler reads Table_Date at event time, after the constructor has assigned it
            // below.
            Calendrier1.DateSelected += (_, e) => Protege(() =>
            {
                System.DateTime d = e.Start.Date;
                // A date already in the grid is ignored, so each date appears once. The cast holds
                // because column 1 only receives DateTime values from this handler.
                if (Table_Date.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Any(r => (System.DateTime)r.Cells[1].Value == d))
                    return;
                // Column 0 gets the French weekday name whatever the system culture, while column
                // 1 keeps the DateTime itself for sorting and validation.
                Table_Date.Rows.Add(d.ToString("dddd", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")), d);
                // Re-sorting after every add keeps the grid in date order.
                Table_Date.Sort(Table_Date.Columns[1], System.ComponentModel.ListSortDirection.Ascending);
            });
            variable.Controls.Add(Calendrier1);
            Table_Date = new System.Windows.Forms.DataGridView { Location = P(343, 79), Size = new System.Drawing.Size(235, 292) };
            ZalriTix.Commun.Theme.StyleTable(Table_Date);
            Table_Date.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "Jour", Width = 100 });
            Table_Date.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "Date à Ajouter", AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill, ValueType = typeof(System.DateTime), DefaultCellStyle = { Format = "dd/MM/yyyy" } });
            System.Windows.Forms.ContextMenuStrip menu = new() { Font = ZalriTix.Commun.Theme.Police };
            // Removes only the current row and does nothing if the grid has none.
            menu.Items.Add("Supprimer la date", ZalriTix.Commun.ImagesCampinGest.Charge("IA_Supprimer_Rouge_16.png"), (_, _) =>
            {
                if (Table_Date.CurrentRow != null)
                    Table_Date.Rows.Remove(Table_Date.CurrentRow);
            });
            Table_Date.ContextMenuStrip = menu;
            variable.Controls.Add(Table_Date);
            ZalriTix.Commun.BoutonCampinGest variableAnn = new() { Text = "Annuler", Location = P(592, 317), Size = new System.Drawing.Size(80, 24) }, variableVal = new() { Text = "Valider", Location = P(592, 347), Size = new System.Drawing.Size(80, 24), Principal = true };
            variableVal.Click += (_, _) => Protege(ValideVariable);
            variableAnn.Click += (_, _) => this.Close();
            variable.Controls.Add(variableVal);
            variable.Controls.Add(variableAnn);
        }

        /// <summary>
        /// Runs an action and shows any exception through JournalErreurs instead of letting it
        /// leave the event handler. The window stays open.
        /// </summary>
        private void Protege(System.Action a) { try { a(); } catch (System.Exception e) { ZalriTix.Commun.JournalErreurs.Affiche(e, "Une erreur est survenue dans la fenêtre"); } }
        /// <summary>
        /// Monday of d's week at midnight, since Rang gives the days since Monday. For example, a
        /// Sunday goes back 6 days and a Wednesday 2.
        /// </summary>
        private static System.DateTime Lundi(System.DateTime d) => d.Date.AddDays(-((((int)d.DayOfWeek) + 6) % 7));
        /// <summary>
        /// Weekday index with Monday 0 and Sunday 6, converted from DayOfWeek, where Sunday is 0:
        /// (0 + 6) % 7 = 6.
        /// </summary>
        private static int Rang(System.DateTime d) => (((int)d.DayOfWeek) + 6) % 7;
        /// <summary>
        /// Date of the rang-th weekday j in a month. For rang 5 it walks back from the last day to
        /// the last such weekday. Otherwise it walks forward from the 1st to the first such weekday
        /// and adds whole weeks. For a month starting on a Wednesday, j = 0 (Monday) is first found
        /// on the 6th, so rang 2 gives the 13th. The first match is at most the 7th, so rangs 1 to
        /// 4 give at most the 28th and stay in the month.
        /// </summary>
        private static System.DateTime JourDuMois(int annee, int mois, int j, int rang)
        {
            if (rang == 5)
            {
                System.DateTime fin = new(annee, mois, System.DateTime.DaysInMonth(annee, mois));
                while (Rang(fin) != j)
                    fin = fin.AddDays(-1);
                return fin;
            }
            System.DateTime p = new(annee, mois, 1);
            while (Rang(p) != j)
                p = p.AddDays(1);
            return p.AddDays(7 * (rang - 1));
        }

        private void ValideReguliere()
        {
            // Without a task row nothing can be copied, so the window just closes.
            if (_t == null) { this.Close(); return; }
            System.DateTime debut = System.Convert.ToDateTime(_t["DATEDEBUT"]);
            System.DateTime fin = Sai_DateFin.Value.Date;
            // Both sides are compared as dates, so the end must be a later day than the task's
            // start day.
            if (fin <= debut.Date)
            { ZalriTix.Commun.Outils.Info("La date de fin de répétition ne peut être inférieure ou égale à la date de la tâche que vous souhaitez répétée."); return; }
            // Both modes keep only checked weekdays, so at least one is required.
            if (!Int_Jour.Any(c => c.Checked))
            { ZalriTix.Commun.Outils.Info("Cochez au moins un jour de répétition."); return; }

            System.Collections.Generic.List<System.DateTime> dates = new();
            if (Int_Mois.Checked)
            {
                // rang runs from 1 to 5, taken from the day combo, as JourDuMois expects.
                int pas = Mois[Combo_FrequenceMois.SelectedIndex], rang = Combo_FrequenceJour.SelectedIndex + 1;
                // Months are counted from the first of the task's month, starting one step after
                // it, so the task's own month is never repeated. With a step of 2 and a task in
                // month M, the months tried are M+2, M+4 and so on, while their first day is not
                // after the end date.
                for (int moisN = pas; new System.DateTime(debut.Year, debut.Month, 1).AddMonths(moisN) <= fin; moisN += pas)
                {
                    System.DateTime point = new System.DateTime(debut.Year, debut.Month, 1).AddMonths(moisN);
                    for (int j = 0; j < 7; j++)
                        if (Int_Jour[j].Checked)
                        {
                            System.DateTime candidat = JourDuMois(point.Year, point.Month, j, rang);
                            // A month's first day can fall within the range while the computed day
                            // lands after the end date, so each candidate is checked again.
                            // Candidates on or before the task's day are dropped as well.
                            if (candidat > debut.Date && candidat <= fin)
                                dates.Add(candidat);
                        }
                }
            }
            else
            {
                // With neither mode checked the step is 1 week, so every checked weekday between
                // the task and the end date is kept.
                int pasSemaine = Int_Semaine.Checked ? Semaines[Combo_FrequenceSemaine.SelectedIndex] : 1;
                // Days are scanned from the day after the task up to and including the end date.
                for (System.DateTime d = debut.Date.AddDays(1); d <= fin; d = d.AddDays(1))
                    if (Int_Jour[Rang(d)].Checked && (Lundi(d) - Lundi(debut)).Days / 7 % pasSemaine == 0)
                        dates.Add(d);
            }
            // Sorting matters for the monthly mode, which adds dates weekday by weekday within
            // each month.
            Cree(dates.OrderBy(d => d).ToList());
        }

        private void ValideVariable()
        {
            if (_t == null) { this.Close(); return; }
            // An empty grid gets a message and the window stays open.
            if (Table_Date.Rows.Count == 0)
            { ZalriTix.Commun.Outils.Info("Vous n'avez pas sélectionné de date à répéter."); return; }
            System.DateTime debut = System.Convert.ToDateTime(_t["DATEDEBUT"]).Date;
            // Only dates after the task's day are kept. If every picked date is on or before it,
            // Cree reports that no date matches.
            Cree(Table_Date.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Select(r => (System.DateTime)r.Cells[1].Value).Where(d => d > debut).OrderBy(d => d).ToList());
        }

        private void Cree(System.Collections.Generic.List<System.DateTime> dates)
        {
            // No date after the task's day: nothing is written and the window stays open.
            if (dates.Count == 0)
            { ZalriTix.Commun.Outils.Info("Aucune date ne correspond à vos critères après le jour de la tâche."); return; }
            // The wait cursor is reset in finally even when a database call throws. Such an
            // exception then reaches Protege and the success message is skipped, and this method
            // does not undo copies already added.
            this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            try
            {
                System.DateTime debut = System.Convert.ToDateTime(_t["DATEDEBUT"]), fin = System.Convert.ToDateTime(_t["DATEFIN"]);
                // An existing repetition reference is reused so new copies join the same series.
                // Otherwise one is built from the task id and its original start and end, and also
                // written onto the original row.
                string reference = _t["NUMTACHEREPETEE"] is System.DBNull ? "" : System.Convert.ToString(_t["NUMTACHEREPETEE"]).Trim();
                if (reference == "")
                {
                    reference = _idTache + ";Tâche initialement du " + debut.ToString("dd/MM/yyyy") + " à " + debut.ToString("HH:mm") + " au " + fin.ToString("dd/MM/yyyy") + " à " + fin.ToString("HH:mm");
                    ZalriTix.Commun.Bdd.Execute("UPDATE TACHE SET NUMTACHEREPETEE = @R, DATEMODIF = @D WHERE IDTACHE = @I",
                        ("@R", reference), ("@D", System.DateTime.Now), ("@I", _idTache));
                }
                // Whole-day span of the original. A task from 09:00 one day to 17:00 the next has
                // ecart 1, so a copy on day D runs from D 09:00 to D+1 17:00.
                int ecart = (fin.Date - debut.Date).Days;
                // A missing client is held as 0 and written back as null below.
                long client = _t["NUMCLIENT"] is System.DBNull ? 0 : System.Convert.ToInt64(_t["NUMCLIENT"]);
                long type = System.Convert.ToInt64(_t["IDTYPETACHE"]);
                string libelle = System.Convert.ToString(_t["LIBTACHE"]);
                string descrip = _t["DESCRIPTIF"] is System.DBNull ? "" : System.Convert.ToString(_t["DESCRIPTIF"]);
                string libelleType = ZalriTix.Commun.TachesSP.LibelleType(type);
                foreach (System.DateTime candidat in dates)
                {
                    // When TachesSP.DemoAtteinte returns true the loop stops, so later dates in
                    // the sorted list are not created, and the success message below is still
                    // shown.
                    if (ZalriTix.Commun.TachesSP.DemoAtteinte())
                        break;
                    // Candidates are midnight dates, so adding the original times and span
                    // reproduces the task's hours.
                    System.DateTime d0 = candidat + debut.TimeOfDay, d1 = candidat.AddDays(ecart) + fin.TimeOfDay;
                    // Each copy keeps the original's PECLEUNIK, type, label, description,
                    // IMPORTANCE and JE, and carries the shared reference. It starts with empty
                    // IMAGES and NUMTACHELIAISON, and its AUTEUR is the current gsGPWPersonne.
                    ZalriTix.Commun.Bdd.Ajoute("TACHE", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["PECLEUNIK"] = _t["PECLEUNIK"],
                        ["DATEDEBUT"] = d0,
                        ["DATEFIN"] = d1,
                        ["AUTEUR"] = ZalriTix.Commun.Globales.gsGPWPersonne,
                        ["BULLE"] = ZalriTix.Commun.TachesSP.Bulle(d0, d1, ZalriTix.Commun.Globales.gsGPWPersonne, libelle, libelleType, descrip, client),
                        ["LIBTACHE"] = libelle,
                        ["IDTYPETACHE"] = type,
                        ["NUMTACHEREPETEE"] = reference,
                        ["DESCRIPTIF"] = descrip,
                        ["IMAGES"] = "",
                        ["IMPORTANCE"] = _t["IMPORTANCE"],
                        ["NUMTACHELIAISON"] = "",
                        ["NUMCLIENT"] = client == 0 ? null : (object)client,
                        ["JE"] = _t["JE"],
                        ["DATEMODIF"] = System.DateTime.Now
                    });
                }
            }
            finally { this.Cursor = System.Windows.Forms.Cursors.Default; }
            ZalriTix.Commun.Outils.Info("La tâche a bien été répétée selon vos critères.");
            // OK tells the caller that copies were written.
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.Close();
        }
    }
}
