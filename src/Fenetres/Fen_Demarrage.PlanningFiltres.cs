/*
 * Builds the Syncfusion timeline scheduler for the planning tab and keeps its resource and
 * task-type filters in step with the database and the saved settings. ConstruitPlanning creates
 * the control, binds TacheRdv properties to appointments, and routes mouse, drag, key and view
 * events to form handlers, most of them wrapped in Protege. InitialisePlanning reads the last
 * values from the task settings file, falls back to database lists or defaults, fills the group,
 * person and type grids, then opens either a month view or a day range. The grid fill methods
 * raise _remplissage while they rewrite rows. The change handlers rebuild ListeRessource,
 * ListeType and the scheduler's resource collection, and skip AjoutEnleveressource while
 * CasDemarrage is set, so that InitialisePlanning runs it once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using System.Windows.Media;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Concurrent;
using System.Windows.Threading;
using Syncfusion.UI.Xaml.Scheduler;
using System.Drawing;
using static ZalriTix.Commun.Bdd;
using static ZalriTix.Commun.Outils;

namespace ZalriTix.Fenetres
{
    public partial class Fen_Demarrage : Form
    {
        /// <summary>
        /// Returns a fully wired scheduler; nothing here loads appointments, the resources come
        /// later from RessourceModifiee.
        /// </summary>
        SfScheduler ConstruitPlanning()
        {
            // The mapping uses nameof so the bindings follow TacheRdv property names; editing is
            // limited to drag and drop and HeaderHeight 0 hides the control's own date header.
            var pl = new SfScheduler
            {
                ViewType = SchedulerViewType.TimelineDay,
                ResourceGroupType = ResourceGroupType.Date,
                AppointmentEditFlag = AppointmentEditFlag.DragDrop,
                FirstDayOfWeek = DayOfWeek.Monday,
                HeaderHeight = 0,
                Language = System.Windows.Markup.XmlLanguage.GetLanguage("fr-FR"),
                AllowDrop = true,
                EnableToolTip = true,
                AppointmentMapping = new AppointmentMapping
                {
                    Id = nameof(TacheRdv.Id), Subject = nameof(TacheRdv.Titre), Notes = nameof(TacheRdv.Detail),
                    StartTime = nameof(TacheRdv.Debut), EndTime = nameof(TacheRdv.Fin),
                    AppointmentBackground = nameof(TacheRdv.Fond), Foreground = nameof(TacheRdv.Texte),
                    ResourceIdCollection = nameof(TacheRdv.Ressources)
                }
            };
            // The left-button handler below compares click X with LargeurRessources, so both must
            // keep the same value.
            pl.TimelineViewSettings.ResourceHeaderSize = LargeurRessources;
            pl.TimelineViewSettings.RowAutoHeight = false;
            // Row height comes from _hauteurRessource only because automatic row height was turned
            // off just before.
            AppliqueHauteurLignes(pl);
            pl.TimelineViewSettings.ViewHeaderDayFormat = "dd/MM";
            pl.TimelineViewSettings.ViewHeaderHeight = 30;
            // The templates are parsed from XAML strings at run time, so a malformed template
            // string throws here while the planning is being built.
            pl.TimelineViewSettings.ViewHeaderTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(ModeleJour);
            pl.ResourceHeaderTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(ModeleRessource);
            pl.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            pl.FontSize = 11;
            pl.TimelineViewSettings.ShowMonthTimeRegions = true;
            pl.TimelineViewSettings.AppointmentTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(ModeleTacheRapide);
            pl.ToolTipTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(ModeleBulle);
            // _bulle is created first because the stretching helper and both drag-over handlers
            // share this single tooltip.
            _bulle = new Commun.BulleHeure(pl);
            // Callbacks passed: pixel/time conversion both ways, the real start and end for
            // TacheRdv data (null otherwise), permission, a Protege-wrapped save, rounding,
            // tooltip text, a 5-minute step and offset snapping. With ParJournees an offset of 1.6
            // days snaps to 2 days, and one minute is taken off the end so a task ending at
            // midnight shows the previous day as its last day. The Texte flag is true when the
            // displayed period spans more than one day.
            new Commun.EtirementPlanning(pl,
                x => HeureSousX(x),
                d => XSousHeure(d),
                d => d is TacheRdv x ? ((DateTime, DateTime)?)(x.VraiDebut, x.VraiFin) : null,
                d => AutoriseEtirement(d),
                (d, deb, fin) => Protege(() => EnregistreEtirement(d, deb, fin)),
                Arrondi,
                (deb, fin) => ParJournees ? Commun.BulleHeure.TexteJours(deb, fin.AddMinutes(-1)) : Commun.BulleHeure.Texte(deb, fin, (_au - _du).Days > 1),
                _bulle, TimeSpan.FromMinutes(5),
                dec => ParJournees ? TimeSpan.FromDays(Math.Round(dec.TotalDays)) : dec);
            ZalriTix.Commun.GlisseSyncfusion.Active(pl);
            BloqueVerrouillees(pl, this);
            ZalriTix.Commun.FondCase.Active(pl, true);
            // Records where and at what time the button went down, and clears _xLacher so a drop
            // position from an earlier drag is not reused.
            pl.PreviewMouseLeftButtonDown += (s, e) => { _xAppui = e.GetPosition(pl).X; _heureAppui = HeureSousX(_xAppui.Value); _xLacher = null; };
            // Keeps _xLacher on the current pointer X throughout any drag over the control.
            pl.PreviewDragOver += (s, e) => _xLacher = e.GetPosition(pl).X;

            // The built-in editor never opens; double-click is handled by DoubleClicPlanning
            // instead.
            pl.AppointmentEditorOpening += (s,e) => e.Cancel = true;
            // Remembers the tapped task id, or 0 when the tapped item is not a TacheRdv.
            pl.AppointmentTapped += (s, e) => _idTacheSelectionnee = (e.Appointment?.Data as TacheRdv)?.Id ?? 0;
            pl.CellDoubleTapped += (s, e) => Protege(() =>
            {
                DateTime date = e.DateTime;
                var ressource = e.Resource;
                // On an empty cell, the cell under the mouse replaces the event's date and
                // resource; if no resource has that id the event's resource is kept.
                if (e.Appointment == null && CaseSous(System.Windows.Input.Mouse.GetPosition(pl), out DateTime dateCase, out long idRess))
                {
                    date = dateCase;
                    ressource = pl.ResourceCollection?.OfType<SchedulerResource>().FirstOrDefault(x => IdRessource(x.Id) == idRess) ?? ressource;
                }
                DoubleClicPlanning(e.Appointment?.Data as TacheRdv, date, ressource);
            });
            // Clicking a day header narrows the view to that single day.
            pl.ViewHeaderCellTapped += (s, e) => Protege(() => ChangeVue(SchedulerViewType.TimelineDay, e.DateTime.Date, 1));
            // _vueDebut is updated even during _bascule, but the header redraw and the scheduled
            // check are skipped while it is set.
            pl.ViewChanged += (s, e) => { if (e?.NewValue != null) _vueDebut = e.NewValue.StartDate.Date; if (_bascule) return; _entetePlanning?.Invalidate(); ProgrammeVerification(); };
            pl.SizeChanged += (s, e) => Protege(() => { AjusteLargeur(true); _entetePlanning?.Invalidate(); });
            pl.Loaded += (s, e) =>
            {
                // If the control loaded on another date than _dateVoulue, the date is set again
                // after loading completes; HasValue is checked again because the value may be
                // cleared in between.
                if (_dateVoulue.HasValue && pl.DisplayDate.Date != _dateVoulue.Value.Date)
                    pl.Dispatcher.BeginInvoke(new Action(() => { if (_dateVoulue.HasValue) pl.DisplayDate = _dateVoulue.Value; }));
            };
            pl.AppointmentDropping += (s, e) => Protege(() => DeplacementTache(e));
            // A failure while computing the drag tooltip only hides the tooltip, so the drag
            // itself continues.
            pl.AppointmentDragOver += (s, e) => { try { BulleGlisse(e); } catch { _bulle.Cache(); } };
            // Cancelling stops the control from removing the item itself; deletion goes through
            // Ops using the task id, 0 when none.
            pl.AppointmentDeleting += (s, e) => { e.Cancel = true; Protege(() => Ops.SupprimeTacheSelectionnee((e.Appointment?.Data as TacheRdv)?.Id ?? 0, true)); };
            pl.SchedulerContextMenuOpening += (s, e) => e.Cancel = true;
            // The control's own context menu is cancelled; the position is taken now and the
            // form's menu opens after the event finishes, through the form's message queue.
            pl.PreviewMouseRightButtonUp += (s, e) =>
            {
                e.Handled = true;
                var pt = e.GetPosition(pl);
                BeginInvoke(new Action(() => Protege(() => MenuPlanning(pt))));
            };
            // passer Handled bloque aussi les poignées d'étirement : onglets de ressources seulement.
            pl.PreviewMouseLeftButtonUp += (s, e) =>
            {
                var pt = e.GetPosition(pl);
                // LargeurRessources must stay equal to the ResourceHeaderSize set above, or clicks on task cells
                // would be swallowed.
                if (pt.X >= LargeurRessources) return;
                // RessourceSous returns 0 when the point is over no resource row, and the click is
                // then left alone.
                long res = RessourceSous(pt);
                if (res == 0) return;
                e.Handled = true;
                // The individual planning opens after the mouse event completes, so the click has
                // finished before the new view appears.
                BeginInvoke(new Action(() => Protege(() => OuvrePlanningIndividuel(res))));
            };
            // glisser une tâche depuis la liste des Tâches vers le planning
            pl.PreviewDragOver += (s, e) =>
            {
                // A second drag-over handler for items dragged in from the task list;
                // DonneeGlissee returns null for other data, which leaves appointment drags to the
                // control. Data starting with "TYPE:" shows the creation tooltip.
                var donnee = DonneeGlissee(e.Data); if (donnee == null) return;
                e.Effects = System.Windows.DragDropEffects.Copy; e.Handled = true;
                if (donnee.StartsWith("TYPE:")) { try { BulleCreation(e.GetPosition(pl)); } catch { _bulle.Cache(); } }
            };
            pl.PreviewDrop += (s, e) =>
            {
                // The drop X is stored before the data check so that appointment moves also see
                // the final position.
                _xLacher = e.GetPosition(pl).X;
                var donnee = DonneeGlissee(e.Data); if (donnee == null) return;
                e.Handled = true;
                var pt = e.GetPosition(pl);
                Protege(() => LacherTaches(donnee, pt));
            };
            pl.PreviewKeyDown += (s, e) =>
            {
                // Converts the WPF key into a WinForms Keys value and adds Control when held, so
                // TouchePlanning works with the same key codes as the form; the key is consumed
                // only when it returns true.
                var k = (Keys)System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key);
                if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) k |= Keys.Control;
                if (TouchePlanning(k)) e.Handled = true;
            };
            return pl;
        }

        /// <summary>
        /// Order matters: lists and settings are read first, the grids are filled from those lists,
        /// and only then are the resources and view built.
        /// </summary>
        void InitialisePlanning()
        {
            MasquePlanning();
            var ini = FichierTache;
            // CasDemarrage stops RessourceModifiee and TypeModifie from reloading tasks; the
            // finally resets it even on error, and the single reload runs after it.
            CasDemarrage = true;
            try
            {
                ListeRessource = Ids(IniLit("LASTVALUES", "ListeRessource", "", ini));
                ListeGroupeRessource = Ids(IniLit("LASTVALUES", "ListeGroupeRessource", "", ini));
                // An empty saved list means every person, ordered by name; the same fallback is
                // applied to groups below.
                if (ListeRessource.Count == 0)
                    ListeRessource = Commun.Bdd.Requete("SELECT PECLEUNIK FROM PERSONNE ORDER BY NOMPRENOM").Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt64(r["PECLEUNIK"])).ToList();
                if (ListeGroupeRessource.Count == 0)
                    ListeGroupeRessource = Commun.Bdd.Requete("SELECT GRCLEUNIK FROM GROUPE").Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt64(r["GRCLEUNIK"])).ToList();
                // ListeType may stay empty here; RemplitTypes then checks every type.
                ListeType = IniLit("LASTVALUES", "ListeType", "", ini).Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
                TriparTache = IniLit("LASTVALUES", "Tri", "", ini);
                if (TriparTache == "") TriparTache = "Ressource";
                var deb = IniLit("LASTVALUES", "HeureDeb", "", ini); var fin = IniLit("LASTVALUES", "HeureFin", "", ini);
                // Missing hours default to 0800 and 1800.
                Sai_HeureDeb.Text = deb == "" ? "0800" : deb; Sai_HeureFIN.Text = fin == "" ? "1800" : fin;
                // Only a saved value of 5 selects the five-day week; anything else, including a
                // missing key, selects seven days.
                if ((int)Val(IniLit("LASTVALUES", "NBJOURSEM", "", ini)) == 5) Rad5Jours.Checked = true; else Rad7Jours.Checked = true;
                var larg = (int)Val(IniLit("LASTVALUES", "LARGEUR", "", ini));
                // Widths above LargeurMaxi are clamped to it, while widths below LargeurMini give
                // -1.
                _largeurJour = larg >= LargeurMini ? Math.Min(larg, LargeurMaxi) : -1; // hors plage → retour à la fenêtre
                Int_SIMPLE.Checked = IniLit("LASTVALUES", "RAPIDE", "", ini) == "1";
                var haut = (int)Val(IniLit("LASTVALUES", "HAUTEUR", "", ini));
                _hauteurRessource = haut >= PasLargeur ? haut : 60; // 60 par défaut (lignes)
                AppliqueHauteurLignes(PL_TACHE);
                AppliqueHeures(false);
                // Without a saved Du the first day of the current month is used; without Au, one
                // month after Du minus a day, so Du on the 1st gives the last day of that month.
                DateTime du = DateIni(IniLit("LASTVALUES", "Du", "", ini)) ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                DateTime au = DateIni(IniLit("LASTVALUES", "Au", "", ini)) ?? du.AddMonths(1).AddDays(-1);
                if (au < du) au = du;
                // Inclusive day count: Du equal to Au gives 1, and a longer range is cut to 62.
                int nbJours = Math.Min(62, (au - du).Days + 1); // au plus 62 jours
                string valeurMois = IniLit("LASTVALUES", "MOIS", "", ini);
                // Full-month mode comes from MOIS = "1", or from a missing MOIS together with no
                // readable saved Du.
                bool moisPlein = valeurMois == "1" || (valeurMois == "" && DateIni(IniLit("LASTVALUES", "Du", "", ini)) == null); // pas de Du : 1er-dernier jour du mois
                RemplitGroupes();
                RemplitPersonnes();
                RemplitTypes();
                RemplitTypesTaches();
                RemplitClientsPlanning();
                // Set before RessourceModifiee so it shows the waiting message, and before the
                // view change.
                _planningInitialise = true;
                RessourceModifiee();
                // Month view takes no day count; the day timeline gets nbJours.
                if (moisPlein)
                    ChangeVue(SchedulerViewType.TimelineMonth, du, 0);
                else
                    ChangeVue(SchedulerViewType.TimelineDay, du, nbJours);
            }
            finally { CasDemarrage = false; }          
            AjoutEnleveressource();
        }

        /// <summary>
        /// Splits on ';', trims, drops entries that do not parse or are 0, and removes duplicates
        /// keeping the first order: "3; 5;x;3;0" gives 3, 5.
        /// </summary>
        static List<long> Ids(string s) => s.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x.Trim(), out var n) ? n : 0).Where(n => n != 0).Distinct().ToList();

        /// <summary>
        /// Sets the window title from the displayed period, only while tab 1 is active.
        /// </summary>
        void AfficheRadTitre()
        {
            // titre du planning : "du lundi 13 juillet 2026 au mercredi 15 juillet 2026" / un seul jour si « Du »=« Au »
			if(_ongletActif != 1)return;
            DateTime dernier = _au.AddDays(-1); // _au est la borne exclusive
            // Formats a date in French and capitalises each word, so "lundi" becomes "Lundi" and
            // the month name is capitalised the same way.
            string Jour(DateTime d)
            {
                string s = d.ToString("dddd dd MMMM yyyy", Fr);
                return string.Join(" ", s.Split(' ').Select(m => m.Length == 0 ? m : char.ToUpper(m[0], Fr) + m.Substring(1)));
            }
            Text = "Planning" + (_du == dernier ? " du " + Jour(_du) : " du " + Jour(_du) + " au " + Jour(dernier));
        }

        /// <summary>
        /// Rows are checkbox, name, id; the id sits in column 2 where GroupeModifie reads it.
        /// _remplissage stays raised during the fill and is reset even on error.
        /// </summary>
        void RemplitGroupes()
        {
            _remplissage = true;
            try
            {
                TABLE_GROUPE.Rows.Clear();
                foreach (System.Data.DataRow r in Requete("SELECT GRCLEUNIK, GROUPE_RESSOURCE FROM GROUPE ORDER BY GROUPE_RESSOURCE").Rows)
                {
                    long id = Convert.ToInt64(r["GRCLEUNIK"]);
                    TABLE_GROUPE.Rows.Add(ListeGroupeRessource.Contains(id), Convert.ToString(r["GROUPE_RESSOURCE"]), id);
                }
            }
            finally { _remplissage = false; }
        }

        /// <summary>
        /// Same layout and guard as the group grid, one row per person ordered by name, checked
        /// when the id is in ListeRessource.
        /// </summary>
        void RemplitPersonnes()
        {
            _remplissage = true;
            try
            {
                TABLE_RESSOURCE.Rows.Clear();
                foreach (System.Data.DataRow r in Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY NOMPRENOM").Rows)
                {
                    long id = Convert.ToInt64(r["PECLEUNIK"]);
                    TABLE_RESSOURCE.Rows.Add(ListeRessource.Contains(id), Convert.ToString(r["NOMPRENOM"]), id);
                }
            }
            finally { _remplissage = false; }
        }

        void RemplitTypes()
        {
            _remplissage = true;
            try
            {
                TABLE_TYPE.Rows.Clear();
                bool premier = ListeType.Count == 0; // premier affichage : tous cochés
                foreach (System.Data.DataRow r in Requete("SELECT IDTYPETACHE, LIBTACHE FROM TYPETACHE ORDER BY LIBTACHE").Rows)
                {
                    string lib = Convert.ToString(r["LIBTACHE"]);
                    TABLE_TYPE.Rows.Add(premier || ListeType.Contains(lib), lib, Convert.ToInt64(r["IDTYPETACHE"]));
                }
                // ListeType is rebuilt from the grid so it matches the all-checked state shown on
                // first display.
                if (premier) ListeType = TextesCoches(TABLE_TYPE);
            }
            finally { _remplissage = false; }
        }

        /// <summary>
        /// Applies each group's checkbox to all its members, so an unchecked group unchecks its
        /// people; persons with no group (mapped to 0) or absent from the map are not touched.
        /// </summary>
        void GroupeModifie()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                var groupeDe = Requete("SELECT PECLEUNIK, GRCLEUNIK FROM PERSONNE").Rows.Cast<System.Data.DataRow>()
                    .ToDictionary(r => Convert.ToInt64(r["PECLEUNIK"]), r => r["GRCLEUNIK"] is DBNull ? 0L : Convert.ToInt64(r["GRCLEUNIK"]));
                _remplissage = true;
                try
                {
                    foreach (DataGridViewRow g in TABLE_GROUPE.Rows)
                    {
                        long id = Convert.ToInt64(g.Cells[2].Value);
                        bool coche = g.Cells[0].Value is bool b && b;
                        foreach (DataGridViewRow p in TABLE_RESSOURCE.Rows)   // coche les personnes du groupe
                            if (groupeDe.TryGetValue(Convert.ToInt64(p.Cells[2].Value), out long groupePersonne) && groupePersonne == id) p.Cells[0].Value = coche;
                    }
                }
                finally { _remplissage = false; }
                ListeGroupeRessource = IdsCoches(TABLE_GROUPE);
                RessourceModifiee();
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Rebuilds ListeRessource from the checked people, reloads names with their group (empty
        /// when there is none, from the left join), sorts, and replaces the scheduler's resources.
        /// </summary>
        void RessourceModifiee()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                ListeRessource = IdsCoches(TABLE_RESSOURCE);
                _personnes = Requete("SELECT P.PECLEUNIK, P.NOMPRENOM, G.GROUPE_RESSOURCE FROM PERSONNE P LEFT JOIN GROUPE G ON G.GRCLEUNIK = P.GRCLEUNIK")
                    .Rows.Cast<System.Data.DataRow>().ToDictionary(r => Convert.ToInt64(r["PECLEUNIK"]),
                        r => (Convert.ToString(r["NOMPRENOM"]).Trim(), r["GROUPE_RESSOURCE"] is DBNull ? "" : Convert.ToString(r["GROUPE_RESSOURCE"]).Trim()));
                // Sorting also drops ids missing from _personnes, so deleted people disappear from
                // the planning.
                ListeRessource = TriListeTache(ListeRessource, TriparTache);
                if (_planningInitialise) DebutAttente(MessagePeriode(_du, (_au - _du).Days, _modeMois));
                var coll = new System.Collections.ObjectModel.ObservableCollection<SchedulerResource>();
                foreach (var n in ListeRessource)
                    if (_personnes.TryGetValue(n, out var p)) coll.Add(new SchedulerResource { Id = n.ToString(), Name = p.Nom + "\n" + p.Groupe });
                PL_TACHE.ResourceCollection = coll;
                _entetePlanning?.Invalidate();
                if (!CasDemarrage) AjoutEnleveressource();
            }
            finally { Cursor = Cursors.Default; }
        }

        void TypeModifie()
        {
            ListeType = TextesCoches(TABLE_TYPE);
            if (!CasDemarrage) AjoutEnleveressource();
        }

        /// <summary>
        /// With "Groupe", people without a group are left out and the rest are sorted by group,
        /// then by name; any other value keeps every known person sorted by name, ignoring case.
        /// </summary>
        List<long> TriListeTache(List<long> liste, string tri)
        {
            if (tri == "Groupe")
            {
                var avecGroupe = liste.Where(n => _personnes.TryGetValue(n, out var p) && p.Groupe != "").ToList();
                avecGroupe.Sort((a, b) => { int c = string.Compare(_personnes[a].Groupe, _personnes[b].Groupe, StringComparison.OrdinalIgnoreCase); return c != 0 ? c : string.Compare(_personnes[a].Nom, _personnes[b].Nom, StringComparison.OrdinalIgnoreCase); });
                return avecGroupe;
            }
            var ordonnee = liste.Where(n => _personnes.ContainsKey(n)).ToList();
            ordonnee.Sort((a, b) => string.Compare(_personnes[a].Nom, _personnes[b].Nom, StringComparison.OrdinalIgnoreCase));
            return ordonnee;
        }

        // modifications des tables de base rechargées par les onglets et la Boîte à Taches : replanifie en place
        void RessourcesModifiees()       // Ressources_SOFT : personne ajoutée / renommée / groupe changé
        {
            if (!_planningInitialise) return;
            // People and groups are refilled before RessourceModifiee so it reads the new checkbox
            // states.
            RemplitPersonnes();
            RemplitGroupes();
            RessourceModifiee();
            RemplitClientsPlanning();
        }

        void TypesTachesModifies()     // Ressources_SOFT : type de tâche ajouté / renommé / détruit
        {
            if (!_planningInitialise) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                RemplitTypesTaches();
                RemplitTypes();
                AjoutEnleveressource();
            }
            finally { Cursor = Cursors.Default; }
        }

        void FeriesModifies()          // Ressources_SOFT : jour férié ajouté / retiré
        {
            if (!_planningInitialise) return;
            // Holiday changes go through the full refresh of BT_RAFRAICHIR.
            BT_RAFRAICHIR();
        }

        void RafraichitTaches()        // modifications apportées dans la Boîte à Taches
        {
            // Reloads tasks only once the planning has been initialised.
            if (_planningInitialise) AjoutEnleveressource();
        }
    }
    }
