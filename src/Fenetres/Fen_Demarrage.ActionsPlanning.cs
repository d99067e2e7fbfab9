using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using ZalriTix.Commun;
using Syncfusion.UI.Xaml.Scheduler;
using static ZalriTix.Commun.Outils;
using ComboBox = System.Windows.Forms.ComboBox;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using DataFormats = System.Windows.DataFormats;
using Point = System.Windows.Point;
using Timer = System.Windows.Forms.Timer;

namespace ZalriTix.Fenetres
{
    public partial class Fen_Demarrage
    {
        //--------------------------------------------------------------------- Contextuel ---

        private void MenuPlanning(Point pt)
        {
            var m = new ContextMenuStrip { Font = Theme.Police };

            void Ajoute(string titre, Action action)
            {
                m.Items.Add(titre, null, (_, _) => action());
            }
            // The task under the cursor becomes the selection for the "selected task" entries.
            // With none there, the previous selection stays.
            var tache = TacheSous(pt);                 // la tâche sous le curseur, s'il y en a une
            if (tache != null) _idTacheSelectionnee = tache.Id;

            if (CaseSous(pt, out var dateSurvol, out var ressourceSurvol))
            {
                Ops.DateSurvol = dateSurvol;            // renseigne la case survolée
                Ops.RessourceSurvol = ressourceSurvol;
            }
            else
            {
                // MinValue and 0 mark "no hovered cell", so no later action reuses the previous
                // cell.
                Ops.DateSurvol = DateTime.MinValue;
                Ops.RessourceSurvol = 0;
            }

            Ajoute("Rafraîchir l'affichage du planning", BT_RAFRAICHIR);
            m.Items.Add(new ToolStripSeparator());
            Ajoute("Tri par Ressources", () => TriPlanning("Ressources"));
            Ajoute("Tri par Groupes", () => TriPlanning("Groupes"));
            Ajoute("Copier la tâche sélectionnée (Ctrl + C)", Ops.BT_CopierTache);
            // The cell is the one under the right-click, noted above (BT_CollerTache does nothing
            // without one).
            Ajoute("Coller la tâche copiée à la personne et à la date survolée (Ctrl + V)", () =>
                    Ops.BT_CollerTache(Ops.DateSurvol, Ops.RessourceSurvol));
            Ajoute("Dupliquer la tâche sélectionnée", Ops.DupliquerTache);
            m.Items.Add(new ToolStripSeparator());
            Ajoute("Décaler la tâche sélectionnée d'un certain nombre de jour", Ops.DecalerTache);
            Ajoute("Décaler les tâches de la journée et de la ressource survolées", () => DecalerJourRessource(-1));
            Ajoute("Décaler les tâches de la semaine et de la ressource survolées", () => DecalerJourRessource(-7));
            m.Items.Add(new ToolStripSeparator());
            Ajoute("Affecter la tâche sélectionnée à une autre ressource", Ops.AffecterTache);
            Ajoute("Affecter les tâches de la journée de la ressource survolée à une autre ressource", () => AffecterJour(false));
            Ajoute("Affecter les tâches de la semaine de la ressource survolée à une autre ressource", () => AffecterJour(true));
            m.Items.Add(new ToolStripSeparator());
            Ajoute("Copier/coller Journée de la ressource survolée à une nouvelle date", () => CopierJourASemaine(false));
            Ajoute("Copier/coller Semaine de la ressource survolée à une nouvelle semaine", () => CopierJourASemaine(true));
            m.Items.Add(new ToolStripSeparator());
            Ajoute("Supprimer la tâche sélectionnée", SupprimerTacheSelectionnee);
            Ajoute("Supprimer les tâches de la journée de la ressource survolée", SupprimerJourRessource);
            Ajoute("Supprimer les tâches de la semaine de la ressource survolée", SupprimerSemaineRessource);
            m.Items.Add(new ToolStripSeparator());
            Ajoute("Répéter la tâche sélectionnée selon une périodicité", Ops.RepeterTache);
            Ajoute("Annuler la périodicité (suppression des tâches répétées)", Ops.AnnulerPeriodicite);
            Ajoute("Sortir la tâche sélectionnée de la périodicité", Ops.SortirPeriodicite);
            m.Items.Add(new ToolStripSeparator());
            Ajoute("Verrouiller la tâche sélectionnée (Ctrl + B)", Ops.Verrouiller);
            Ajoute("Déverrouiller la tâche sélectionnée (Ctrl + D)", Ops.Deverrouiller);
            m.Items.Add(new ToolStripSeparator());
            Ajoute("Créer un compte-rendu lié à la tâche sélectionnée", Ops.CreerCrv);
            Ajoute("Voir les comptes-rendus liés à la tâche sélectionnée", Ops.VoirCrv);
            Ajoute("Voir tous les rendez-vous de la fiche (" + TermeAffaire.Min + ") de la tâche sélectionnée", Ops.VoirRdvClient);
            m.Closed += (_, _) =>
            {
                // The scheduler is disabled then re-enabled once the menu closes. The pair must
                // stay in this order so it always ends enabled.
                PL_TACHE.IsEnabled = false;
                PL_TACHE.IsEnabled = true;
                // A new menu is built on every right-click: it is disposed once its click has run.
                BeginInvoke(new Action(m.Dispose));
            };
            // Shown at the screen cursor position, since pt is relative to PL_TACHE.
            m.Show(Cursor.Position);
        }
        // Tri des lignes du planning : "Ressource" (par nom) ou "Groupe" (par groupe puis nom)
        private void TriPlanning(string tri)
        {
            TriparTache = tri == "Groupes" ? "Groupe" : "Ressource";
            RessourceModifiee();
        }
        // Actions sur la journée (-1) ou la semaine (-7) de la ressource survolée, notées au clic droit
        private void DecalerJourRessource(int jours) => Ops.DecalerTaches(jours == -7);
        private void AffecterJour(bool semaine) => Ops.AffecterTaches(semaine);
        private void CopierJourASemaine(bool semaine) => Ops.CopierTaches(semaine);
        private void SupprimerTacheSelectionnee() => Ops.SupprimeTacheSelectionnee(_idTacheSelectionnee, false);
        private void SupprimerJourRessource() => Ops.SupprimerTaches(false);
        private void SupprimerSemaineRessource() => Ops.SupprimerTaches(true);
        //================================================================ Clavier ===
        private void BT_RAFRAICHIR()
        {
            // Cursor restored in finally, so a failing refresh does not leave the wait cursor.
            Cursor = Cursors.WaitCursor;
            try
            {
                JoursNonTravailles(true);        // rafraîchit aussi le tableau des ressources
                AjoutEnleveressource();
            }
            finally { Cursor = Cursors.Default; }
        }

        //====================================================== Dépôt depuis la palette d'actions ===

        private bool CaseSous(Point pt, out DateTime date, out long ressource)
        {
            return CaseSous(pt, out date, out ressource, out _);   // exacte ignorée : ces appelants soumettent la case
        }
        private bool CaseSous(Point pt, out DateTime date, out long ressource, out DateTime exacte)
        {
            date = DateTime.MinValue; ressource = 0; exacte = DateTime.MinValue;
            // Points left of LargeurRessources are the resource column and never map to a cell.
            if (pt.X < LargeurRessources) return false;                               // colonne des ressources

            DateTime? position = HeureSousX(pt.X);                      // la position réelle sous la souris
            // _au is exclusive: a 7-day view from 1 March has _au = 8 March 00:00, which is
            // outside.
            if (position == null || position < _du || position >= _au)  // hors plage visible de la ligne du temps
                return false;
            exacte = position.Value;
            // With Int_SIMPLE checked, the day of the position is kept but the hour comes from
            // Sai_HeureDeb. A position at 14:37 with "0830" entered gives 08:30 that day, and
            // midnight if the box is incomplete.
            date = Arrondi(exacte);                                     // la case sous la souris (la voie du bouton « Planifier »)
            if (Int_SIMPLE.Checked)                                     // Remplacer l'heure de ce que l'utilisateur a saisi en haut à droite
                date = exacte.Date.AddHours(HeureDecimale(HeureSaisie(Sai_HeureDeb), 0));
            ressource = RessourceSous(pt);
            // No resource row gives false, even though date and exacte are already filled.
            return ressource != 0;
        }
        // Id numérique de la ligne de ressource sous le point : elle reçoit le glissement
        private long RessourceSous(Point pt)
        {
            // The hit test runs at X = 75 in the resource column, so only the point's Y matters
            // and any point on a row resolves to that row's resource.
            var el = Ancetre(PL_TACHE.InputHitTest(new Point(75, pt.Y)) as System.Windows.DependencyObject, o =>
                         o is System.Windows.FrameworkElement f && f.DataContext is SchedulerResource) as System.Windows.FrameworkElement;
            return el?.DataContext is SchedulerResource r ? IdRessource(r.Id) : 0;
        }
        private TacheRdv TacheSous(Point pt)
        {
            var el = Ancetre(PL_TACHE.InputHitTest(pt) as System.Windows.DependencyObject,
                         o => o is System.Windows.FrameworkElement f && f.DataContext is ScheduleAppointment) as System.Windows.FrameworkElement;
            // Data est forcément un TacheRdv car on n'alimente l'affichage qu'avec cette sorte d'objets
            if ((el?.DataContext as ScheduleAppointment)?.Data is TacheRdv tache) return tache;
            if (el?.DataContext is TacheRdv direct) return direct;

            // When the hit test finds no appointment element, search the items of the hovered
            // resource covering the exact position, with Debut included and Fin excluded. The
            // shortest wins: at 10:15, a 10:00–10:30 task is chosen over a 09:00–12:00 one.
            if (!CaseSous(pt, out var date, out var ressource, out var exacte)) return null;
            string res = ressource.ToString();
            if (PL_TACHE.ItemsSource is not System.Collections.Generic.IEnumerable<TacheRdv> toutes) return null;

            return toutes.Where(x => x.Ressources.Any(r => Convert.ToString(r) == res) &&
                                    x.Debut <= exacte && exacte < x.Fin)
            .OrderBy(x => x.Fin - x.Debut).FirstOrDefault();
        }
        internal static DependencyObject Ancetre(DependencyObject o, Func<DependencyObject, bool> test)
        {
            // Visual parents for Visual and Visual3D, logical parents otherwise, since
            // VisualTreeHelper only accepts visuals. Returns the element itself if it matches,
            // null if the root is passed with no match.
            while (o != null && !test(o))
                o = (o is System.Windows.Media.Visual || o is System.Windows.Media.Media3D.Visual3D)
                  ? System.Windows.Media.VisualTreeHelper.GetParent(o)
                  : LogicalTreeHelper.GetParent(o);
            return o;
        }

        internal static string DonneeGlissee(System.Windows.IDataObject data)
        {
            // Only three payloads are accepted: a "TYPE:" prefix, "FAIT" or "IMPORTANT". Anything
            // else gives null and the drop is ignored.
            if (data == null || !data.GetDataPresent(DataFormats.Text)) return null;
            var txt = data.GetData(DataFormats.Text) as string;
            return txt != null && (txt.StartsWith("TYPE:") || txt == "FAIT" || txt == "IMPORTANT") ? txt : null;
        }
        // Dépôt d'une tâche dans une cellule du planning d'ensemble
        private void LacherTaches(string donnee, Point pt)
        {
            if (string.IsNullOrEmpty(donnee)) return;
            if (donnee.StartsWith("TYPE:"))
            {
                if (TachesSP.DemoAtteinte()) return;                      // Si limitation de tâches, ne rien faire
                if ( !Droit("A_TACHE")) return;
                if (!CaseSous(pt, out var date, out var ressource)) return;
                // Checks come before parsing. long.Parse throws if the text after "TYPE:" is not a
                // number.
                long type = long.Parse(donnee["TYPE:".Length..]);
                MaIdTypeTache = type;
                object d = Bdd.Valeur(
                                 "SELECT DUREEPARDEFAUT FROM TYPETACHE WHERE IDTYPETACHE = @T",
                                 ("@T", type));
                // A missing or null default duration passes code 0, which CalculDuree turns into 1
                // hour.
                double duree = CalculDuree(d == null || d is DBNull ? 0 : Convert.ToInt32(d));
                if (duree == 24) date = date.Date;                                     // journée entière
                // Code 14 gives 24, an all-day task from midnight to 23:59 the same day. Otherwise
                // the duration is added, so code 5 from 10:00 ends at 11:30.
                DateTime fin = duree == 24 ? date.AddHours(23).AddMinutes(59) : date.AddMinutes(duree * 60);
                using (var fiche = new Fiche_TACHE("Création", 0, date, fin, ressource, type, ListeType))
                    fiche.ShowDialog(this);
                // Reloaded after the dialog closes, whatever the user did in it.
                AjoutEnleveressource();
            }
            else if (donnee is "FAIT" or "IMPORTANT")
            {
                if (!Droit("M_TACHE")) return;
                var tache = TacheSous(pt);
                if (tache == null) return;
                _idTacheSelectionnee = tache.Id;
                // Row reread from the base, since both toggles depend on the stored value.
                var ligne = Bdd.LitRecherchePremier("TACHE", "IDTACHE", tache.Id);
                if (ligne == null) return;
                string liaison = Convert.ToString(ligne["NUMTACHELIAISON"]).Trim();
                if (donnee == "FAIT")
                {   // "Coche16.png" compté comme réalisée, "" comme non réalisée
                    // Toggle: empty becomes "Coche16.png", and any other value becomes empty.
                    string nouvelle = Convert.ToString(ligne["IMAGES"]).Trim() == "" ? "Coche16.png" : "";
                    Bdd.Execute("UPDATE TACHE SET IMAGES = @V, DATEMODIF = @D WHERE IDTACHE = @I",
                        ("@V", nouvelle), ("@D", DateTime.Now), ("@I", tache.Id));
                    // A linked task either carries the change to all its duplicates or is detached
                    // from them.
                    if (liaison != "")
                    {
                         if (QuestionDupliquees() == true)
                         {
                            TachesSP.ModifRealiseDupliquees(liaison, nouvelle);
                         }
                        else        // on vide NUMTACHELIAISON pour que la tâche ne soit plus considérée comme 'liée à d'autres' (et ne soit éligible à d'autres changements)
                        {
                            Bdd.Execute("UPDATE TACHE SET NUMTACHELIAISON = '', DATEMODIF = @D WHERE IDTACHE = @I",
                            ("@D", DateTime.Now), ("@I", tache.Id));
                        }
                    }
                }
                else
                {
                    // Toggle: null or 0 becomes 1, and any non-zero value becomes 0.
                    int imp = ligne["IMPORTANCE"] is not DBNull && Convert.ToInt32(ligne["IMPORTANCE"]) != 0 ? 0 : 1;
                    Bdd.Execute("UPDATE TACHE SET IMPORTANCE = @V, DATEMODIF = @D WHERE IDTACHE = @I",
                        ("@V", imp), ("@D", DateTime.Now), ("@I", tache.Id));
                    if (liaison != "")
                    {
                        if (QuestionDupliquees() == true)
                        {
                            TachesSP.ModifImportanceDupliquees(liaison, imp);
                        }
                        else
                        {
                            Bdd.Execute("UPDATE TACHE SET NUMTACHELIAISON = '', DATEMODIF = @D WHERE IDTACHE = @I",
                            ("@D", DateTime.Now), ("@I", tache.Id));
                        }
                    }
                }
                AjoutEnleveressource();
            }
        }
        internal static bool  QuestionDupliquees() { return Commun.Outils.OuiNon(
            "Voulez-vous modifier également les autres tâches dupliquées ?" + Environment.NewLine + Environment.NewLine +
            "ATTENTION : si vous répondez NON, la tâche sélectionnée ne sera plus liée aux autres tâches dupliquées.");
        }
        /// <summary>
        /// Code to hours. Codes outside 1–14, including 0, give 1 hour. 14 gives 24, which
        /// LacherTaches treats as a whole day.
        /// </summary>
        internal static double CalculDuree(int code) => code switch
        {
            1 => 0.25,
            2 => 0.5,
            3 => 0.75,
            4 => 1,
            5 => 1.5,
            6 => 2,
            7 => 2.5,
            8 => 3,
            9 => 4,
            10 => 5,
            11 => 6,
            12 => 7,
            13 => 8,
            14 => 24,
            _ => 1
        };
        // Touches du planning, réservées à l'onglet du planning.
        // Retour true si la touche a été traitée.
        private bool TouchePlanning(Keys k)
        {
            // Only on the planning tab (index 1), once the planning is initialised.
            if (_ongletActif != 1 || !_planningInitialise) return false;

            // La case d'édition active garde ses touches
            Control actif = ActiveControl;
            while (actif is ContainerControl cc && cc.ActiveControl != null) actif = cc.ActiveControl;
            // The innermost focused control is found through nested containers. Text boxes and
            // combo boxes keep Delete, arrows and Ctrl+C/V.
            if (actif is TextBoxBase || actif is ComboBox) return false;

            switch (k)
            {
                case Keys.F5: Protege(BT_RAFRAICHIR); return true;
                case Keys.Control | Keys.C: Protege(Ops.BT_CopierTache); return true;
                case Keys.Control | Keys.X: Protege(Ops.BT_ctrlX); return true;
                case Keys.Control | Keys.V:
                    Protege(() => {
                        Point c = Mouse.GetPosition(PL_TACHE);
                        if (CaseSous(c, out var date, out var ressource)) Ops.BT_CollerTache(date, ressource);
                    }); return true;
                case Keys.Delete: Protege(() => { Ops.SupprimeTacheSelectionnee(_idTacheSelectionnee, false); }); return true;       // modale : passe par Protege
                case Keys.Control | Keys.B: Protege(Ops.Verrouiller); return true;
                case Keys.Control | Keys.D: Protege(Ops.Deverrouiller); return true;
                // Left and Right slide the window by one day and keep its length.
                case Keys.Left: Protege(() => DecaleUnJour(-1)); return true;
                case Keys.Right: Protege(() => DecaleUnJour(1)); return true;
                    
                default: return false;
            }
        }
        //===================================================================== Affichage ===

        private void ChangeVue(SchedulerViewType vue, DateTime date, int nbJours)
        {
            // Month mode starts on the 1st and shows the month's day count, 29 for February 2024;
            // nbJours is ignored.
            if (vue == SchedulerViewType.TimelineMonth)
                Affiche(new DateTime(date.Year, date.Month, 1), DateTime.DaysInMonth(date.Year, date.Month), true);
            else
                Affiche(date, nbJours, false);
        }

        private void Affiche(DateTime du, int nbJours, bool mois, bool recharger = true)
        {
            // At least one day, so _au is always after _du.
            nbJours = Math.Max(1, nbJours);
            DebutAttente(MessagePeriode(du.Date, nbJours, mois));
            _modeMois = mois;
            _du = du.Date;
            _au = _du.AddDays(nbJours);
            _dateVoulue = _du;                                       // Date affichée attendue
            _recalages = 0;                                          // budget de recalage remis à zéro

            var tvs = PL_TACHE.TimelineViewSettings;
            // Set while this code itself changes view properties, and reset in finally even if a
            // setter throws.
            _bascule = true;
            try {
                tvs.DaysCount = nbJours;
                // Always TimelineDay with DaysCount days, month mode included.
                ReglesLargeur(SchedulerViewType.TimelineDay, nbJours);       // une ligne du temps sur-mesure (ne jamais Month)
                if (PL_TACHE.ViewType != SchedulerViewType.TimelineDay)
                    PL_TACHE.ViewType = SchedulerViewType.TimelineDay;
                PL_TACHE.FirstDayOfWeek = _du.DayOfWeek;
                // Ancrage : aller loin d'abord, puis sur la date voulue, pour que la valeur
                // soit effectivement appliquée
                PL_TACHE.DisplayDate = _du.AddYears(-2);
                PL_TACHE.DisplayDate = _du;
            }
            finally { _bascule = false; }
            AfficheRadTitre();
            JoursNonTravailles(false);
            // No reload during startup, nor on the rebuild path, which passes recharger = false.
            if (!CasDemarrage & recharger) AjoutEnleveressource();
            _entetePlanning?.Invalidate();                          // Redessine la zone de critère de sélection
            
            // Captured so the deferred pass acts only if no later Affiche has changed _du in the
            // meantime.
            DateTime voulu = _du;
            // Loaded priority runs this after the layout pass of the new view.
            PL_TACHE.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_du == voulu)
                {
                    // Le scheduler n'a pas retenu la date voulue : on la redemande dans un passage plus tard
                    if (PL_TACHE.DisplayDate.Date != voulu)
                        Protege(() => { _bascule = true; try { PL_TACHE.DisplayDate = voulu; } finally { _bascule = false; } });
                }
                _entetePlanning?.Invalidate();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            ProgrammeVerification();                                 // vérifie après le chargement que la date affichée est bien celle prévue
        }
        // Trace de diagnostic du planning
        [System.Diagnostics.Conditional("DEBUG")]   // absent des builds Release
        private void DiagPlanning(string quoi)
        {
            try
            {
                var ligne = $"{DateTime.Now:HH:mm:ss.fff}  {quoi}  [DisplayDate={PL_TACHE?.DisplayDate:dd/MM} DaysCount={PL_TACHE?.TimelineViewSettings?.DaysCount} voulue={_dateVoulue:dd/MM}]";
                System.IO.File.AppendAllText(@"C:\PROJETS_CLAUDE\SELVIVIAPLANNING\diag_planning.txt", ligne + Environment.NewLine);
            }
            catch { }
        }
        // Repousse le parcours d'état à la prochaine inactivité de la boucle
        private void ProgrammeVerification()
        {
            // Only one check pending at a time; further calls merge into it.
            if (_verificationProgrammee || PL_TACHE == null) return;
            _verificationProgrammee = true;
            PL_TACHE.Dispatcher.BeginInvoke(new Action(() =>
            {
                Protege(VerifiePeriode);
                // The wait state ends only when neither a check nor a rebuild is pending. A
                // correction in VerifiePeriode schedules a new check and so keeps the wait going.
                if (!_verificationProgrammee && !_reconstructionProgrammee)     // plus rien en attente : fin de l'affichage
                {
                    if (_planningMasque && _dateVoulue != null) RevelePlanning();
                    FinAttente();
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        private void VerifiePeriode()
        {
            // Cleared first, so the ProgrammeVerification call at the end of this method can
            // schedule another pass.
            _verificationProgrammee = false;
            if (_dateVoulue == null || _vueDebut == null) return;   // plus rien à vérifier (vue fermée, etc.)
            DateTime voulue = _dateVoulue.Value.Date;
            // At most two corrections per Affiche, which resets the counter, so a view that never
            // settles on the wanted date cannot loop forever.
            if (_vueDebut == voulue || _recalages >= 2) return;     // vue conforme, ou budget de recalage épuisé
            _recalages++;

            _bascule = true;
            try {
                PL_TACHE.FirstDayOfWeek = voulue.DayOfWeek;          // appliqué AVANT le recalage, sinon il retombe sur le lundi
                PL_TACHE.DisplayDate = voulue.AddYears(-2);
                PL_TACHE.DisplayDate = voulue;
            }
            finally { _bascule = false; }

            // Si la vue n'encadre pas encore la bonne période, les éléments placés sur
            // une période qui n'existait pas peuvent s'afficher en doublons décalés.
            // On redemande l'affichage une fois le recalage passé.
            if (PL_TACHE.ItemsSource is System.Collections.ObjectModel.ObservableCollection<TacheRdv> src)
            {
                // Assigning null and then the same collection makes the scheduler rebuild its
                // appointments. Assigning the same instance directly is not seen as a change by a
                // WPF dependency property.
                PL_TACHE.ItemsSource = null;
                PL_TACHE.ItemsSource = src;
            }
            _entetePlanning?.Invalidate();
            ProgrammeVerification();                                 // s'assure que le recalage a bien pris effet
        }
        //--------------------------------------------------------------- Navigation ---
        private void DecalePeriode(int sens)
        {
            if (_modeMois)
                ChangeVue(SchedulerViewType.TimelineMonth, _du.AddMonths(sens), 0);
            else
            {
                // Moves by a whole period of at least one day: a 7-day view from 1 March with sens
                // = -1 starts on 22 February.
                int n = Math.Max(1, (_au - _du).Days);
                ChangeVue(SchedulerViewType.TimelineDay, _du.AddDays(sens * n), n);
            }
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Left || keyData == Keys.Right)      // déplacement dans le planning si on clique dans la zone de planning et qu'on utilise les flèches du clavier
            {
                // Arrows are taken for the planning only when focus is outside the ElementHost.
                // Inside it, the hosted control handles them itself.
                if (_ongletActif == 1 && !(ActiveControl is ElementHost) && TouchePlanning(keyData))  // L'hôte a ses propres touches
                    return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        private void DecaleUnJour(int sens)
        {
            int n = Math.Max(1, (_au - _du).Days);
            Affiche(_du.AddDays(sens), n, false);
        }

        //------------------------------------- Heures : plages masquées ET saisie libre ---

        private void BT_GO()
        {
            if (HeureSaisie(Sai_HeureDeb) == null) { Info("Indiquez une heure de début."); Sai_HeureDeb.Focus(); return; }
            if (HeureSaisie(Sai_HeureFIN) == null) { Info("Indiquez une heure de fin."); Sai_HeureFIN.Focus(); return; }
            // Ordinal comparison works because both are four-digit HHmm, "0830" < "1700". Equal
            // times are rejected too.
            if (string.CompareOrdinal(HeureSaisie(Sai_HeureDeb), HeureSaisie(Sai_HeureFIN)) >= 0)
                { Info("L'heure de début ne peut être supérieure ou égale à l'heure de fin."); Sai_HeureFIN.Focus(); return; }
            AppliqueHeures(true);
        }
        private void BT_ParDefaut() {_hauteurRessource = 60; _largeurJour = -1; AppliqueHauteurLignes(PL_TACHE); Reconstruit(); }   // ligne du temps comme à l'origine (_largeurJour=-1 = largeur par défaut)
        // Heure au format HHmm prête pour DateTime.ParseExact, ou null si la case est incomplète
        private static string HeureSaisie(MaskedTextBox m)
        {
            // Digits only, so mask literals drop out: "08:30" gives "0830". Anything other than
            // four digits gives null.
            string brut = new string((m.Text ?? "").Where(char.IsDigit).ToArray());
            if (brut.Length != 4) return null;
            int hh = int.Parse(brut[..2]), mm = int.Parse(brut[2..]);
            return hh > 23 || mm > 59 ? null : brut;
        }
        private static double HeureDecimale(string hhmm, double defaut) =>
            hhmm == null ? defaut : hhmm == "2359" ? 24 : int.Parse(hhmm[..2]) + int.Parse(hhmm[2..]) / 60.0;
        private void AppliqueHeures(bool redessine)
        {
            var tvs = PL_TACHE.TimelineViewSettings;
            double debut = HeureDecimale(HeureSaisie(Sai_HeureDeb), 0), fin = HeureDecimale(HeureSaisie(Sai_HeureFIN), 24);
            // An end at or before the start, such as "0000", falls back to the full day.
            if (fin <= debut) { debut = 0; fin = 24; }              // case sans plage valide → plage complète
            tvs.StartHour = debut;
            tvs.EndHour = fin;
            if (redessine) Reconstruit();
        }
        //==================================================================== Dimensionnement ===
        // Hauteur des lignes de ressource : plage 20 à 400.
        private void ChangeHauteur(int pas)
        {
            // Example: 390 + 20 is clamped to 400.
            _hauteurRessource = Math.Clamp(_hauteurRessource + pas, 20, 400);
            AppliqueHauteurLignes(PL_TACHE);
            Reconstruit();
        }

        private void ChangeLargeur(int pas)
        {
            // Starts from the custom width, else the current one, else 150, then clamps to
            // LargeurMini–LargeurMaxi: 150.4 + 10 gives 160.
            double depart = _largeurJour > 0 ? _largeurJour : LargeurJour;
            if (depart <= 0) depart = 150;
            _largeurJour = (int)Math.Clamp(Math.Round(depart) + pas, LargeurMini, LargeurMaxi);
            ReglesLargeur(PL_TACHE.ViewType, (_au - _du).Days);
            _entetePlanning.Invalidate();
            Reconstruit();
        }

        private void AppliqueHauteurLignes(SfScheduler pl)
        {
            var tvs = pl.TimelineViewSettings;
            tvs.RowMinHeight = _hauteurRessource;

            tvs.CellBottomPadding = 4;
            // The appointment is 6 below the row height but never under 16, so a 20-high row gets
            // 16.
            tvs.TimelineAppointmentHeight = Math.Max(16, _hauteurRessource - 6);
        }

        private void Reconstruit()
        {
            // Several size changes merge into one Affiche, without reloading data.
            if (_reconstructionProgrammee) return;
            _reconstructionProgrammee = true;
            PL_TACHE.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared before Affiche runs, so a rebuild requested during it is scheduled
                // again.
                _reconstructionProgrammee = false;
                Protege(() => Affiche(_du, (_au - _du).Days, _modeMois, false));
            }));
        }

        //=============================================================== Attente affichage ===

        private void MasquePlanning()
        {
            _planningMasque = true;
            PL_TACHE.Opacity = 0;                              // invisible, mais reste dimensionné et interactif
            DebutAttente("Affichage du planning en cours…");
            _gardeMasque = new Timer { Interval = 8000 };      // filet de secours : révèle tout seul si rien n'aboutit
            _gardeMasque.Tick += (_, _) => RevelePlanning();
            _gardeMasque.Start();
        }

        private void RevelePlanning()
        {
            // Repeat calls do nothing; the timer and the end of a check may both call it.
            if (!_planningMasque) return;
            _planningMasque = false;
            _gardeMasque?.Stop();
            _gardeMasque?.Dispose();
            _gardeMasque = null;
            PL_TACHE.Opacity = 1;
        }
        private void DebutAttente(string message)
        {
            // Cursors are set once per wait, and repeat calls only change the message.
            // Mouse.OverrideCursor covers the WPF part.
            if (!_attente)
            {
                _attente = true;
                Cursor.Current = Cursors.WaitCursor;                           // curseur de la fenêtre
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;      // curseur du Planning (si survolé)
            }
            AfficheMessageAttente(message);
            // Each wait schedules a check, and the end of that check is what calls FinAttente.
            ProgrammeVerification();
        }
    }
}
