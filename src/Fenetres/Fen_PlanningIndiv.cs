/*
 * Shows the tasks of one person or one material resource in a Syncfusion WPF scheduler hosted in a
 * WinForms window, and turns mouse and keyboard gestures on it into database changes. Appointments
 * are only ever rebuilt by AjoutEnleveressource, from the TACHE rows overlapping the range [_du,
 * _au) that the ViewChanged handler records. View buttons, navigation and the initial Load only
 * change DisplayDate or ViewType and let ViewChanged trigger that reload. Drops and resizes are
 * cancelled in the scheduler, written to the database through TachesSP, then followed by a queued
 * reload. Drags from the type buttons or status images arrive through PreviewDrop and are
 * dispatched by Lacher, while menu and shortcut operations go to OperationsTaches, which reads the
 * selection kept in _idTacheSelectionnee.
 */
using System;
using System.Data;
using System.Linq;
using SW = System.Windows;
using SWD = System.Windows.DragDropEffects;
using SWF = System.Windows.Forms;
using SWI = System.Windows.Input;
using SWM = System.Windows.Media;
using SX = Syncfusion.UI.Xaml.Scheduler;
using TacheRdv = ZalriTix.Fenetres.Fen_Demarrage.TacheRdv;

namespace ZalriTix.Fenetres
{
    // ===================================================================
    //  Fen_PlanningIndiv.cs : un planning individuel (par agent ou par
    //  ressource matérielle), filtré sur les types de tâche et,
    //  facultativement, sur un client.
    //
    //  AgendaSP est un SfScheduler WPF hébergé dans un ElementHost.
    //  Le drag & drop passe par les événements
    //  AppointmentDropping/Resizing/DragOver du scheduler.
    // ===================================================================
    public class Fen_PlanningIndiv : ZalriTix.Commun.FenetreTitre
    {
        /// <summary>
        /// French culture used for the long dates of the title, so day and month names are French
        /// whatever the machine's culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Fr = new System.Globalization.CultureInfo("fr-FR");

        // Gabarit des rendez-vous (liaisons directes sur TacheRdv)
        private const string RDV_TEMPLATE =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
            "<Border Background=\"{Binding Data.Fond}\" BorderBrush=\"#40000000\" BorderThickness=\"0.5\" CornerRadius=\"4\" Padding=\"1,1,1,0\" ClipToBounds=\"True\">" +
            "<DockPanel LastChildFill=\"True\">" +
            "<TextBlock DockPanel.Dock=\"Top\" Text=\"{Binding Data.Titre}\" Foreground=\"{Binding Data.Texte}\" FontWeight=\"Bold\" FontSize=\"11\" Margin=\"3,1,3,0\" TextTrimming=\"CharacterEllipsis\"/>" +
            "<StackPanel DockPanel.Dock=\"Bottom\" Orientation=\"Horizontal\" Height=\"16\" Margin=\"3,0,2,10\" ClipToBounds=\"True\" Visibility=\"{Binding Data.VisIcones}\">" +
            "<Image Width=\"16\" Height=\"16\" Margin=\"0,0,2,0\" Source=\"{Binding Data.ImgFait}\" Visibility=\"{Binding Data.VisFait}\"/>" +
            "<Image Width=\"16\" Height=\"16\" Margin=\"0,0,2,0\" Source=\"{Binding Data.ImgImportant}\" Visibility=\"{Binding Data.VisImportant}\"/>" +
            "<Image Width=\"16\" Height=\"16\" Margin=\"0,0,2,0\" Source=\"{Binding Data.ImgClient}\" Visibility=\"{Binding Data.VisClient}\"/>" +
            "<Image Width=\"16\" Height=\"16\" Margin=\"0,0,2,0\" Source=\"{Binding Data.ImgCrv}\" Visibility=\"{Binding Data.VisCrv}\"/>" +
            "<Image Width=\"16\" Height=\"16\" Margin=\"0,0,2,0\" Source=\"{Binding Data.ImgVerrou}\" Visibility=\"{Binding Data.VisVerrou}\"/>" +
            "<Image Width=\"16\" Height=\"16\" Margin=\"0,0,2,0\" Source=\"{Binding Data.ImgRepete}\" Visibility=\"{Binding Data.VisRepete}\"/>" +
            "<Image Width=\"16\" Height=\"16\" Margin=\"0,0,2,0\" Source=\"{Binding Data.ImgDuplique}\" Visibility=\"{Binding Data.VisDuplique}\"/>" +
            "</StackPanel>" +
            "<TextBlock Text=\"{Binding Data.Detail}\" Foreground=\"{Binding Data.Texte}\" FontSize=\"10\" TextWrapping=\"Wrap\" Margin=\"3,0,3,0\"/>" +
            "</DockPanel></Border></DataTemplate>";

        // Gabarit de l'infobulle (description longue)
        private const string INFOBULLE_TEMPLATE =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
            "<Border Background=\"White\" BorderBrush=\"#B8C4D2\" BorderThickness=\"1\" CornerRadius=\"4\" Padding=\"8,6,8,6\">" +
            "<Border.Effect><DropShadowEffect BlurRadius=\"8\" ShadowDepth=\"2\" Opacity=\"0.25\"/></Border.Effect>" +
            "<TextBlock Text=\"{Binding Data.Bulle}\" TextWrapping=\"Wrap\" MaxWidth=\"420\" Foreground=\"#1B2B3C\" FontSize=\"12\"/>" +
            "</Border></DataTemplate>";

        // Tâches de la personne qui chevauchent la plage affichée
        private const string SQL_TACHE_PLAGE =
            "SELECT T.*, Y.COULEURFOND, Y.COULEURTEXTE, Y.LIBTACHE AS LIBTACHE_TY FROM TACHE T JOIN TYPETACHE Y ON Y.IDTYPETACHE = T.IDTYPETACHE " +
            "WHERE T.PECLEUNIK = @P AND ((T.DATEDEBUT >= @DD AND T.DATEDEBUT <= @DF) OR (T.DATEDEBUT <= @DD AND T.DATEFIN >= @DD) OR (T.DATEFIN <= @DF AND T.DATEFIN >= @DF))";

        // ===================================================================
        //  L'agenda
        // ===================================================================
        private readonly SX.SfScheduler PT_AGENDA;
        private readonly ZalriTix.Commun.ChampCombo Combo_PERSONNE;
        /// <summary>
        /// Panel of task-type drag sources, one per TYPETACHE row, laid out top to bottom in
        /// columns and scrolling when they overflow its height.
        /// </summary>
        private readonly SWF.FlowLayoutPanel ListeTypeTache;
        /// <summary>
        /// Banner repeating the window title; UseMnemonic is off so an ampersand in a person's name
        /// is shown as typed instead of being read as an access key.
        /// </summary>
        private readonly SWF.Label _titre;
        // listeType : ensemble des libellés des types de tâche à afficher
        // varClient : critère facultatif de filtrage sur le client (null = tous)
        private readonly System.Collections.Generic.ICollection<string> VarListeType;
        private readonly object VarClient;
        // 5 = semaine de travail, 7 = semaine complète
        private readonly int _nbJoursSemaine;
        // Identifiant de la tâche actuellement sélectionnée, utilisé comme source aux opérations
        // du menu contextuel et aux raccourcis clavier (Ctrl+C, Ctrl+V, Delete, Ctrl+B, Ctrl+D).
        private long _idTacheSelectionnee;
        // Dernier type de tâche choisi
        private long MaIdTypeTache;
        // ===================================================================
        //  Plage affichée dans le scheduler (renseignée à chaque changement de vue)
        // ===================================================================
        private System.DateTime _du; // premier jour affiché (minuit)
        /// <summary>
        /// For a week shown from Monday to Sunday, _au is the following Monday at midnight, and the
        /// title shows _au minus one day as the last day.
        /// </summary>
        private System.DateTime _au; // jour suivant le dernier affiché (minuit) → exclusif
        // Opérations sur les tâches (presse-papier, décalages, périodicité, verrouillage, comptes-rendus)
        private readonly OperationsTaches Ops;
        // Position d'appui dans l'écran (null = pas d'appui en cours)
        private System.Windows.Point? _appuiEcran;
        // Bulle d'encodage de l'heure pendant les glissements
        private ZalriTix.Commun.BulleHeure _bulle;
        /// <summary>
        /// mode picks the first view ("J" day, "M" month, anything else week); jourDeb is shown
        /// once the form loads; heureDebut and heureFin bound the visible hours of day views only
        /// when heureFin is greater, so the defaults 0 and 24 show the whole day.
        /// </summary>
        public Fen_PlanningIndiv(long idPecleunik, string mode, System.DateTime jourDeb,
            System.Collections.Generic.ICollection<string> listeType, object varClient,
            int nbJoursSemaine = 7, double heureDebut = 0, double heureFin = 24)
            : base("SoftyGest Planning®", 1024, 768, false)
        {
            // The type list and the client filter are read again on every reload; a null or empty
            // type list makes each reload show no task.
            VarListeType = listeType; VarClient = varClient; _nbJoursSemaine = nbJoursSemaine;
            BoutonsTitre(true, true);
            StartPosition = SWF.FormStartPosition.CenterParent;
            // Ops reads the selection through a delegate, so it sees the latest tapped or
            // right-clicked task, and gets AjoutEnleveressource to reload the agenda after its
            // changes.
            Ops = new OperationsTaches(this, () => _idTacheSelectionnee, AjoutEnleveressource);
            var infobulle = new SWF.ToolTip();
            // Barre de navigation : précédent / suivant
            var bPrev = new ZalriTix.Commun.BoutonCampinGest { Text = "◀", Location = new System.Drawing.Point(8, 34), Size = new System.Drawing.Size(36, 36) };
            var bNext = new ZalriTix.Commun.BoutonCampinGest { Text = "▶", Location = new System.Drawing.Point(8, 72), Size = new System.Drawing.Size(36, 36) };
            infobulle.SetToolTip(bPrev, "Période précédente");
            infobulle.SetToolTip(bNext, "Période suivante");
            // Navigation only moves the scheduler's period; the ViewChanged event that follows
            // reloads tasks and title.
            bPrev.Click += (s, e) => Protege(() => Decale(-1));
            bNext.Click += (s, e) => Protege(() => Decale(+1));
            // Boutons de changement de vue
            var bMois = new ZalriTix.Commun.BoutonCampinGest { Text = "Affichage Mois", Location = new System.Drawing.Point(46, 34), Size = new System.Drawing.Size(130, 24) };
            var bSemaine = new ZalriTix.Commun.BoutonCampinGest { Text = "Affichage Semaine", Location = new System.Drawing.Point(46, 59), Size = new System.Drawing.Size(130, 24) };
            var bJour = new ZalriTix.Commun.BoutonCampinGest { Text = "Affichage Jour", Location = new System.Drawing.Point(46, 84), Size = new System.Drawing.Size(130, 24) };
            // DateAffichee keeps the current period when switching views, so going from month to
            // week lands on the week of the month's first day.
            bMois.Click += (s, e) => Protege(() => ChangeMode(SX.SchedulerViewType.Month, DateAffichee));
            bSemaine.Click += (s, e) => Protege(() => ChangeMode(SX.SchedulerViewType.Week, DateAffichee));
            bJour.Click += (s, e) => Protege(() => ChangeMode(SX.SchedulerViewType.Day, DateAffichee));
            // Combo de la personne
            Controls.Add(new SWF.Label { Text = "Afficher\r\nl'agenda de", Location = new System.Drawing.Point(182, 36), Size = new System.Drawing.Size(150, 36), TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Font = ZalriTix.Commun.Theme.PoliceTitre, ForeColor = ZalriTix.Commun.Theme.Texte });
            Combo_PERSONNE = new ZalriTix.Commun.ChampCombo { Libelle = "", LargeurLibelle = 0, Location = new System.Drawing.Point(184, 78), Size = new System.Drawing.Size(150, 26) };
            // Every person is listed, agents and material resources alike, sorted by name; the
            // initial value is the person the window was opened for.
            Combo_PERSONNE.Remplit(ZalriTix.Commun.Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY NOMPRENOM"), "NOMPRENOM", "PECLEUNIK", null);
            Combo_PERSONNE.Valeur = idPecleunik;
            // Choosing another person reloads the current range for that person and rewrites the
            // title; the range itself does not change.
            Combo_PERSONNE.SelectionLigne += (s, e) => Protege(() => { AjoutEnleveressource(); AfficheRadTitre(); });
            // Types de tâche : un bouton par type, à tirer sur le planning pour créer une tâche
            ListeTypeTache = new SWF.FlowLayoutPanel
            {
                Location = new System.Drawing.Point(340, 34),
                Size = new System.Drawing.Size(556, 74),
                FlowDirection = SWF.FlowDirection.TopDown,
                WrapContents = true,
                AutoScroll = true,
                BackColor = System.Drawing.Color.White,
                Anchor = SWF.AnchorStyles.Top | SWF.AnchorStyles.Left | SWF.AnchorStyles.Right
            };
            infobulle.SetToolTip(ListeTypeTache, "Faites glisser un type de tâche sur l'agenda pour créer une tâche");
            // RemplitTypes needs ListeTypeTache to exist already, and receives the shared tooltip
            // so each type button can carry its own hint.
            RemplitTypes(infobulle);
            Controls.AddRange(new SWF.Control[] { bPrev, bNext, bMois, bSemaine, bJour, Combo_PERSONNE, ListeTypeTache });
            var ancrage = SWF.AnchorStyles.Top | SWF.AnchorStyles.Right;
            // The two status images are given the texts FAIT and IMPORTANT, the values Lacher
            // compares the dropped data with to toggle the done or importance state of the task
            // under the drop.
            Controls.Add(Fen_Demarrage.BoutonAGlisser("IA_TacheRealisee_Vert_16.png", new System.Drawing.Point(910, 38), ancrage, "FAIT", "Faites glisser l'image sur une tâche pour changer le statut \"Tâche réalisée\"", infobulle));
            Controls.Add(Fen_Demarrage.BoutonAGlisser("IA_TacheImportance_Orange_16.png", new System.Drawing.Point(960, 38), ancrage, "IMPORTANT", "Faites glisser l'image sur une tâche pour changer le statut \"Importance\"", infobulle));
            // Titre de l'agenda affiché : personne et plage
            _titre = new SWF.Label
            {
                Location = new System.Drawing.Point(6, 114),
                Size = new System.Drawing.Size(1012, 30),
                BackColor = System.Drawing.Color.FromArgb(51, 102, 153),
                ForeColor = System.Drawing.Color.White,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Font = new System.Drawing.Font("Segoe UI", 12f, System.Drawing.FontStyle.Bold),
                Anchor = SWF.AnchorStyles.Top | SWF.AnchorStyles.Left | SWF.AnchorStyles.Right,
                UseMnemonic = false
            };
            Controls.Add(_titre);
            // Ligne d'info
            var info = new SWF.Label { Text = "ATTENTION : l'affichage du planning individuel est fonction des filtrages effectués sur le planning global", Location = new System.Drawing.Point(6, 740), Size = new System.Drawing.Size(1012, 22), BackColor = System.Drawing.Color.FromArgb(51, 102, 153), ForeColor = System.Drawing.Color.Orange, Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Anchor = SWF.AnchorStyles.Right | SWF.AnchorStyles.Bottom | SWF.AnchorStyles.Left };
            Controls.Add(info);
            // L'agenda
            PT_AGENDA = new SX.SfScheduler
            {
                ViewType = SX.SchedulerViewType.Week,
                FirstDayOfWeek = System.DayOfWeek.Monday,
                Language = System.Windows.Markup.XmlLanguage.GetLanguage("fr-FR"),
                AppointmentEditFlag = SX.AppointmentEditFlag.DragDrop | SX.AppointmentEditFlag.Resize,
                // Le contenu de l'infobulle passe par le gabarit ToolTipTemplate
                EnableToolTip = true,
                AllowDrop = true, // AllowDrop = autoriser le drop avec la souris
                HeaderHeight = 0,
                AppointmentMapping = new SX.AppointmentMapping
                {
                    Id = nameof(TacheRdv.Id),
                    Subject = nameof(TacheRdv.Titre), // Nom du type de tâche (affichage court)
                    Notes = nameof(TacheRdv.Detail),
                    StartTime = nameof(TacheRdv.Debut), // Début
                    EndTime = nameof(TacheRdv.Fin), // Fin
                    AppointmentBackground = nameof(TacheRdv.Fond), // Couleur de fond
                    Foreground = nameof(TacheRdv.Texte), // Couleur du text
                    IsAllDay = nameof(TacheRdv.JourneeEntiere) // Journée entière (true)
                }
            };
            // Gabarit des rendez-vous :
            var modeleRdv = (SW.DataTemplate)SW.Markup.XamlReader.Parse(RDV_TEMPLATE);
            // One parsed template serves both the day-type views and month view; its bindings go
            // through Data, the TacheRdv behind each appointment, so TacheRdv must expose Fond,
            // Texte, Titre, Detail, VisIcones and the seven Img and Vis properties.
            PT_AGENDA.DaysViewSettings.AppointmentTemplate = modeleRdv;
            PT_AGENDA.MonthViewSettings.AppointmentTemplate = modeleRdv;
            // The tooltip template binds Data.Bulle, so the long description shown comes from the
            // BULLE column loaded in AjoutEnleveressource.
            PT_AGENDA.ToolTipTemplate = (SW.DataTemplate)SW.Markup.XamlReader.Parse(INFOBULLE_TEMPLATE);
            PT_AGENDA.DaysViewSettings.TimeRulerFormat = "H:mm";
            // When the range is empty or inverted, e.g. 8 and 8, the scheduler keeps its own start
            // and end hours.
            if (heureFin > heureDebut)
            {
                PT_AGENDA.DaysViewSettings.StartHour = heureDebut;
                PT_AGENDA.DaysViewSettings.EndHour = heureFin;
            }
            PT_AGENDA.FontFamily = new SWM.FontFamily("Segoe UI");
            // Pas de dialogue natif de création/édition du scheduler
            PT_AGENDA.AppointmentEditorOpening += (s, e) => e.Cancel = true;
            PT_AGENDA.SchedulerContextMenuOpening += (s, e) => e.Cancel = true;
            ZalriTix.Commun.GlisseSyncfusion.Active(PT_AGENDA);
            Fen_Demarrage.BloqueVerrouillees(PT_AGENDA, this);
            // Fond de couleur des cases
            ZalriTix.Commun.FondCase.Active(PT_AGENDA, false);
            // Tapping outside an appointment resets the selection to 0, and that 0 is what the Ops
            // operations then receive as the selected id.
            PT_AGENDA.AppointmentTapped += (s, e) => _idTacheSelectionnee = (e.Appointment?.Data as TacheRdv)?.Id ?? 0;
            // A double-click on an appointment passes its TacheRdv for editing; on an empty cell
            // the TacheRdv is null and the cell time starts a new one-hour task.
            PT_AGENDA.CellDoubleTapped += (s, e) => Protege(() => DoubleClic((e.Appointment?.Data as TacheRdv), e.DateTime));
            // Clicking a day header opens the day view of that date.
            PT_AGENDA.ViewHeaderCellTapped += (s, e) => Protege(() => ChangeMode(SX.SchedulerViewType.Day, (e.DateTime).Date));
            // ViewChanged se déclenche dès l'affichage initial ; l'affichage initial attend Load.
            PT_AGENDA.ViewChanged += (s, e) =>
            {
                // A null new value carries no range, so the previous _du and _au are kept.
                if (e.NewValue == null) return;
                _du = e.NewValue.StartDate.Date;
                // EndDate's day is the last visible day; one day is added to make _au an exclusive
                // bound.
                _au = e.NewValue.EndDate.Date.AddDays(1);
                // Reload comes first because DefileVersTaches reads the ItemsSource built here;
                // the scroll is queued at Loaded priority so it runs after the scheduler has laid
                // out the new range.
                Protege(() => { AjoutEnleveressource(); AfficheRadTitre(); });
                // Au changement de plage, défilement vers les premières tâches
                PT_AGENDA.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() => Protege(DefileVersTaches)));
            };
            // Enregistrer la position d'appui (AppointmentDropping ne la donne pas)
            PT_AGENDA.PreviewMouseLeftButtonDown += (s, e) => _appuiEcran = PT_AGENDA.PointToScreen(e.GetPosition(PT_AGENDA));
            // The press position stored by PreviewMouseLeftButtonDown lets Deplacement measure how
            // far the pointer travelled from the grab point.
            PT_AGENDA.AppointmentDropping += (s, e) => Protege(() => Deplacement(e));
            // Two handlers share AppointmentResizing: Redimensionnement acts only on Commit, and
            // BulleEtirement, attached below, acts only on Progress and hides the bubble for any
            // other action.
            PT_AGENDA.AppointmentResizing += (s, e) => Protege(() => Redimensionnement(e));
            // Bulle d'encodage de l'heure sous le curseur pendant le glisser-déplacer
            _bulle = new ZalriTix.Commun.BulleHeure(PT_AGENDA);
            // A failing bubble only hides itself and is not reported through Protege, so the drag
            // goes on without an error message.
            PT_AGENDA.AppointmentDragOver += (s, e) => { try { BulleGlisse(e); } catch { _bulle.Cache(); } };
            PT_AGENDA.AppointmentResizing += (s, e) => { try { BulleEtirement(e); } catch { _bulle.Cache(); } };
            // The scheduler's own deletion is cancelled; Ops deletes the task in the database,
            // given the id of the appointment being deleted rather than the current selection.
            PT_AGENDA.AppointmentDeleting += (s, e) => { e.Cancel = true; Protege(() => Ops.SupprimeTacheSelectionnee((e.Appointment?.Data as TacheRdv)?.Id ?? 0, true)); };
            // Menu contextuel
            PT_AGENDA.PreviewMouseRightButtonUp += (s, e) => { e.Handled = true; System.Windows.Point pt = e.GetPosition(PT_AGENDA); BeginInvoke(new System.Action(() => Protege(() => Menu(pt)))); };
            // ===============================================================
            //  Glisser-déplacement TYPE / STATUT → PLANNING
            // ===============================================================
            PT_AGENDA.PreviewDragOver += (s, e) =>
            {
                // When DonneeGlissee yields null the event is not handled here and continues to
                // the scheduler.
                var d = Fen_Demarrage.DonneeGlissee(e.Data); if (d == null) return;
                // Handled with a Copy effect so the drop is accepted; only type drags show the
                // time bubble, since a status drop targets a task rather than a time.
                e.Effects = SWD.Copy; e.Handled = true;
                // Bulle d'encodage de l'heure sous le curseur pendant la création
                if (d.StartsWith("TYPE:")) { try { BulleCreation(e.GetPosition(PT_AGENDA)); } catch { _bulle.Cache(); } }
            };
            PT_AGENDA.PreviewDrop += (s, e) =>
            {
                // The drop point is taken in agenda coordinates, the frame in which DateSous and
                // TacheSous hit-test.
                var d = Fen_Demarrage.DonneeGlissee(e.Data); if (d == null) return;
                e.Handled = true; System.Windows.Point pt = e.GetPosition(PT_AGENDA);
                Protege(() => Lacher(d, pt));
            };
            // ===============================================================
            //  Raccourcis clavier (Ctrl+C, Ctrl+X, Ctrl+V, Delete, Ctrl+B, Ctrl+D, F5),
            //  traités avant que le scheduler ne les reçoive.
            // ===============================================================
            PT_AGENDA.PreviewKeyDown += (s, e) =>
            {
                // The WPF key is converted to its virtual-key code, whose values are those of the
                // WinForms Keys enum, so Touche can switch on WinForms values.
                var touche = (SWF.Keys)System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key);
                // Only Control is added: with Shift or Alt also held, Ctrl+Shift+C still matches
                // Ctrl+C and Alt+Delete matches Delete.
                if ((SWI.Keyboard.Modifiers & SWI.ModifierKeys.Control) != 0) touche |= SWF.Keys.Control;
                // Marked handled only when Touche recognises the key; any other key still reaches
                // the scheduler.
                if (Touche(touche)) e.Handled = true;
            };
            // Hébergement de l'agenda WPF dans la fenêtre WinForms
            var host = new SWF.Integration.ElementHost { Location = new System.Drawing.Point(6, 146), Size = new System.Drawing.Size(1012, 592), Child = PT_AGENDA, Anchor = SWF.AnchorStyles.Top | SWF.AnchorStyles.Bottom | SWF.AnchorStyles.Left | SWF.AnchorStyles.Right };
            // The host fills the space between the title banner and the info line and is anchored
            // on all sides, so the agenda is what grows with the window.
            Controls.Add(host);
            // Mode de vue initial et affichage
            SX.SchedulerViewType vue = mode == "J" ? SX.SchedulerViewType.Day : (mode == "M" ? SX.SchedulerViewType.Month : SX.SchedulerViewType.Week);
            // The first display waits for Load; until ViewChanged has run, _du stays MinValue, so
            // loading, the title's date part and scrolling do nothing.
            Load += (s, e) => Protege(() => ChangeMode(vue, jourDeb));
        }
        // Protection centralisée : arrêt du traitement en cas d'exception, sans pour autant tuer l'application
        private void Protege(System.Action a) { try { a(); } catch (System.Exception ex) { ZalriTix.Commun.JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); } }
        // Remplissage des boutons (types de tâche)
        private void RemplitTypes(SWF.ToolTip bulle)
        {
            // One drag source per type, ordered by label; a null background colour falls back to
            // white.
            foreach (System.Data.DataRow dr in ZalriTix.Commun.Bdd.Requete("SELECT IDTYPETACHE, LIBTACHE, COULEURFOND, COULEURTEXTE FROM TYPETACHE ORDER BY LIBTACHE").Rows)
            {
                long id = System.Convert.ToInt64(dr["IDTYPETACHE"]);
                // MaIdTypeTache == id marks the last chosen type; the callback stores a type
                // picked on its button, which DoubleClic then uses for new tasks.
                ListeTypeTache.Controls.Add(Fen_Demarrage.LigneType(id, System.Convert.ToString(dr["LIBTACHE"]).Trim(),
                    dr["COULEURFOND"] is System.DBNull ? System.Drawing.Color.White : TableauSP.Couleur(System.Convert.ToInt32(dr["COULEURFOND"])),
                    MaIdTypeTache == id, bulle, x => MaIdTypeTache = x));
            }
        }
        // Bloque la navigation au-delà de 50 tâches en version DEMO
        private static bool DemoBloquee()
        {
            // Activated copies are never blocked; otherwise 49 tasks still allow navigation while
            // 50 or more block it and show the message.
            if (ZalriTix.Commun.Globales.gbActivé || ZalriTix.Commun.TachesSP.NbTaches() <= 49) return false;
            ZalriTix.Commun.Outils.Info("Vous avez dépassé la limite de 50 tâches en version DEMO." + System.Environment.NewLine + "Vous ne pouvez plus naviguer dans SoftyGest Planning®.");
            return true;
        }
        // Changement de mode ; la semaine commence le lundi
        private void ChangeMode(SX.SchedulerViewType vue, System.DateTime date)
        {
            // A blocked demo copy keeps its current view and date.
            if (DemoBloquee()) return;
            if (vue == SX.SchedulerViewType.Week)
            {
                // Week requests honour the five- or seven-day setting, and the date is moved to
                // its Monday so the week shown starts on FirstDayOfWeek.
                vue = _nbJoursSemaine == 5 ? SX.SchedulerViewType.WorkWeek : SX.SchedulerViewType.Week;
                date = Fen_Demarrage.Lundi(date);
            }
            // DisplayDate is set before ViewType; the change raises ViewChanged, which records the
            // new range and reloads.
            PT_AGENDA.DisplayDate = date; PT_AGENDA.ViewType = vue;
        }
        // Date de départ des boutons de vue : en vue mois, la plage commence par les derniers jours
        // du mois précédent (une semaine au plus), c'est donc le 1er du mois de _du + 7 jours.
        private System.DateTime DateAffichee => PT_AGENDA.ViewType == SX.SchedulerViewType.Month
            ? new System.DateTime(_du.AddDays(7).Year, _du.AddDays(7).Month, 1) : _du;
        // Navigation vers la période précédente / suivante (sens = -1 / +1)
        private void Decale(int sens)
        {
            // Forward and Backward move by the current view's period; the reload comes from
            // ViewChanged.
            if (DemoBloquee()) return;
            if (sens > 0) PT_AGENDA.Forward(); else PT_AGENDA.Backward();
        }
        // Titre de l'agenda : nom de la personne + plage affichée
        private void AfficheRadTitre()
        {
            // Date longue, chaque mot avec une majuscule initiale
            string Long(System.DateTime g) => string.Join(" ", g.ToString("dddd dd MMMM yyyy", Fr).Split(' ')
                .Select(m => m.Length <= 0 ? m : char.ToUpper(m[0], Fr) + m.Substring(1)));
            // The person is read again from PERSONNE on each call; when no row is found the title
            // is blanked.
            DataRow dr = ZalriTix.Commun.Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Combo_PERSONNE.ValeurId);
            if (dr == null) { _titre.Text = ""; return; }
            // 1 : madame, 2 : mademoiselle, 3 : monsieur, 4 : ressource matérielle
            int cv = dr["CIVILITE"] is System.DBNull ? 0 : System.Convert.ToInt32(dr["CIVILITE"]);
            string nom = System.Convert.ToString(dr["NOMPRENOM"]).Trim();
            // A null or unknown civility code gives the plain prefix; code 4 has its own wording
            // for material resources.
            string t = cv == 1 ? "Agenda de Madame " : cv == 2 ? "Agenda de Mademoiselle " : cv == 3 ? "Agenda de Monsieur " : cv == 4 ? "Agenda de la ressource matérielle " : "Agenda de ";
            t += nom;
            // The last day shown is the day before the exclusive bound.
            System.DateTime dernier = _au.AddDays(-1);
            // Before the first ViewChanged there is no range and the title holds only the name; a
            // one-day range, as in day view, shows a single date, any longer range a from-to pair.
            if (_du != System.DateTime.MinValue)
                t += _du == dernier ? " du " + Long(_du) : " du " + Long(_du) + " au " + Long(dernier);
            _titre.Text = t;
            // The window caption is kept identical to the banner.
            Text = t;
        }
        // ===============================================================
        //  Chargement de l'agenda : les tâches de la plage affichée pour la personne,
        //  limitées aux types de tâche de la liste de départ et, si un critère client
        //  est passé en entrée, aux tâches de ce client.
        //  Les visibilités sont résolues ici pour que le gabarit
        //  des rendez-vous ne contienne que des liaisons directes.
        // ===============================================================
        private void AjoutEnleveressource()
        {
            // Nothing is loaded until ViewChanged has supplied a range.
            if (_du == System.DateTime.MinValue) return;
            // A new collection on each call replaces the ItemsSource as a whole, so tasks removed
            // in the database disappear from the agenda as well.
            var liste = new System.Collections.ObjectModel.ObservableCollection<TacheRdv>();
            long id = Combo_PERSONNE.ValeurId;
            // Without a person or without selected types the list stays empty, which clears the
            // agenda.
            if (id != 0 && VarListeType != null && VarListeType.Count > 0)
            {
                // @DF is one minute before the exclusive end, i.e. 23:59 of the last shown day;
                // SQL_TACHE_PLAGE keeps, among others, tasks starting within [@DD, @DF] and tasks
                // already running at @DD.
                var prm = new System.Collections.Generic.List<(string, object)> { ("@DD", _du), ("@DF", _au.AddMinutes(-1)), ("@P", id) };
                string sql = SQL_TACHE_PLAGE;
                // The client condition is appended after the parenthesised date condition, so it
                // restricts every date case.
                if (VarClient != null) { sql += " AND T.NUMCLIENT = @C"; prm.Add(("@C", VarClient)); }
                // Tâches qui ont un compte-rendu, pour afficher l'icône dédiée
                var tachesAvecCrv = new System.Collections.Generic.HashSet<long>(
                    ZalriTix.Commun.Bdd.Requete("SELECT DISTINCT IDTACHE FROM CRV WHERE IDTACHE IS NOT NULL").Rows.Cast<System.Data.DataRow>()
                                          .Select(r => System.Convert.ToInt64(r["IDTACHE"])));
                // Visibility is chosen per icon below so the template binds it directly; whether a
                // task has a report comes from the set gathered once above instead of one query
                // per task.
                var vRdv = SW.Visibility.Visible;
                var vSansRdv = SW.Visibility.Collapsed;
                // Parameters are matched by name, so the optional @C appended last works wherever
                // it appears in the query.
                foreach (System.Data.DataRow dr in ZalriTix.Commun.Bdd.Requete(sql, prm.ToArray()).Rows)
                {
                    // Types de tâche non retenus au départ : exclus
                    if (!VarListeType.Contains(System.Convert.ToString(dr["LIBTACHE_TY"]))) continue;
                    // The type filter above compares the type's label, not its id, with
                    // VarListeType; rows lacking either date cannot be placed and are skipped.
                    if (dr["DATEDEBUT"] is System.DBNull || dr["DATEFIN"] is System.DBNull) continue;
                    long idTache = System.Convert.ToInt64(dr["IDTACHE"]);
                    // A task counts as done when IMAGES holds any text; the FAIT drop in Lacher
                    // writes or clears that text.
                    bool fait = System.Convert.ToString(dr["IMAGES"]).Trim() != "";
                    // Null importance counts as not important, any non-zero value as important.
                    bool important = !(dr["IMPORTANCE"] is System.DBNull) && System.Convert.ToInt32(dr["IMPORTANCE"]) != 0;
                    // A null client or lock holder becomes 0, which the visibility tests below
                    // read as none.
                    long client = dr["NUMCLIENT"] is System.DBNull ? 0L : System.Convert.ToInt64(dr["NUMCLIENT"]);
                    long verrou = dr["VERROUILLEPAR"] is System.DBNull ? 0L : System.Convert.ToInt64(dr["VERROUILLEPAR"]);
                    // NUMTACHEREPETEE : non vide = tâche répétée ; NUMTACHELIAISON : non vide = tâche dupliquée
                    string repetee = System.Convert.ToString(dr["NUMTACHEREPETEE"]).Trim();
                    string liaison = System.Convert.ToString(dr["NUMTACHELIAISON"]).Trim();
                    bool avecCrv = tachesAvecCrv.Contains(idTache);
                    DateTime debut = System.Convert.ToDateTime(dr["DATEDEBUT"]);
                    DateTime fin = System.Convert.ToDateTime(dr["DATEFIN"]);
                    // A zero or negative duration is displayed as 15 minutes, e.g. 10:00-10:00
                    // appears as 10:00-10:15, without changing the database.
                    if (fin <= debut) fin = debut.AddMinutes(15);
                    // Property names match AppointmentMapping and the template bindings;
                    // Ressources holds the person's id as text.
                    liste.Add(new TacheRdv
                    {
                        Id = idTache,
                        Titre = System.Convert.ToString(dr["LIBTACHE"]),     // libellé de la tâche -> affiché en gras dans le rendez-vous
                        Detail = System.Convert.ToString(dr["DESCRIPTIF"]),
                        Bulle = System.Convert.ToString(dr["BULLE"]),          // Description longue (affichée dans l'infobulle WPF)
                        Debut = debut,
                        Fin = fin,
                        Fond = dr["COULEURFOND"] is System.DBNull ? SWM.Brushes.White : Fen_Demarrage.Pinceau(System.Convert.ToInt32(dr["COULEURFOND"])),
                        Texte = dr["COULEURTEXTE"] is System.DBNull ? SWM.Brushes.Black : Fen_Demarrage.Pinceau(System.Convert.ToInt32(dr["COULEURTEXTE"])),
                        Ressources = new System.Collections.ObjectModel.ObservableCollection<object> { id.ToString() },
                        Liaison = liaison,
                        Repetee = repetee,
                        Verrou = verrou,
                        Client = client,
                        JourneeEntiere = !(dr["JE"] is System.DBNull) && System.Convert.ToInt32(dr["JE"]) != 0,
                        ImgFait = Fen_Demarrage.ImageWpf("IA_TacheRealisee_Vert_16.png"),
                        ImgImportant = Fen_Demarrage.ImageWpf("IA_TacheImportanceRDV_Orange_16.png"),
                        ImgClient = Fen_Demarrage.ImageWpf("IA_client_bordeaux_16.png"),
                        ImgCrv = Fen_Demarrage.ImageWpf("IA_file-pencil_gris_24.png"),
                        ImgVerrou = Fen_Demarrage.ImageWpf("IA_Verrou_16.png"),
                        ImgRepete = Fen_Demarrage.ImageWpf("IA_calendrier_gris_24.png"),
                        ImgDuplique = Fen_Demarrage.ImageWpf("IA_Dupliquer_Bleu_16.png"),
                        // Visibilités résolues ici pour que le gabarit XAML ne contienne aucun converter
                        VisFait = fait ? vRdv : vSansRdv,
                        VisImportant = important ? vRdv : vSansRdv,
                        VisClient = client != 0 ? vRdv : vSansRdv,
                        VisCrv = avecCrv ? vRdv : vSansRdv,
                        VisVerrou = verrou != 0 ? vRdv : vSansRdv,
                        VisRepete = repetee != "" ? vRdv : vSansRdv,
                        VisDuplique = liaison != "" ? vRdv : vSansRdv,
                        VisIcones = (fait || important || client != 0 || avecCrv || verrou != 0 || repetee != "" || liaison != "") ? vRdv : vSansRdv
                    });
                }
            }
            // Assigned even when empty, so a person or range without tasks clears the previous
            // appointments.
            PT_AGENDA.ItemsSource = liste;
        }
        // Double-clic sur une tâche (modification) ou sur une case vide (création d'une heure)
        private void DoubleClic(TacheRdv? t, System.DateTime date)
        {
            // Editing needs the M_TACHE right, an existing row and a task that Verrouillee does
            // not refuse.
            if (t != null)
            {
                if (!ZalriTix.Commun.Droits.Autorise("M_TACHE")) return;
                System.Data.DataRow dr = ZalriTix.Commun.Bdd.LitRecherchePremier("TACHE", "IDTACHE", t.Id);
                if (dr == null || Fen_Demarrage.Verrouillee(dr, "Cette tâche est verrouillée. Vous ne pouvez pas la modifier.")) return;
                using var fiche = new Fiche_TACHE("Modif", t.Id, null, null, 0L, 0L, null);
                fiche.ShowDialog(this);
            }
            else
            {
                // Creation needs A_TACHE and a demo not at its limit; the new task lasts one hour
                // from the clicked time and uses this person and the last chosen type.
                if (!ZalriTix.Commun.Droits.Autorise("A_TACHE") || ZalriTix.Commun.TachesSP.DemoAtteinte()) return;
                using var fiche = new Fiche_TACHE("Création", 0L, date, date.AddHours(1), Combo_PERSONNE.ValeurId, MaIdTypeTache, VarListeType);
                fiche.ShowDialog(this);
            }
            // Reloaded whatever the dialog's outcome, since it may have saved changes.
            AjoutEnleveressource();
        }
        // Déplacement d'une tâche par glisser-déplacer : le drop est appliqué en base
        private void Deplacement(SX.AppointmentDroppingEventArgs e)
        {
            // Cancelled first, so the scheduler never moves the appointment itself even when a
            // check below returns early; the shown position changes only through the reload.
            e.Cancel = true;
            TacheRdv? t = e.Appointment?.Data as TacheRdv; if (t == null) return;
            if (!ZalriTix.Commun.Droits.Autorise("M_TACHE")) return;
            DataRow dr = ZalriTix.Commun.Bdd.LitRecherchePremier("TACHE", "IDTACHE", t.Id);
            if (dr == null || Fen_Demarrage.Verrouillee(dr, "Cette tâche est verrouillée." + System.Environment.NewLine + System.Environment.NewLine + "Vous ne pouvez pas la modifier.")) return;
            // DebutGlisse keeps the offset between grab point and task start instead of using the
            // drop time alone.
            System.DateTime debut = DebutGlisse(t, e.DropTime);
            // The end keeps the displayed duration, e.g. a 09:00-10:30 task moved to 14:00 ends at
            // 15:30; for a task stored with no duration that is the 15 minutes added at load.
            ZalriTix.Commun.TachesSP.Modifie(t.Id, new System.Collections.Generic.Dictionary<string, object> { ["DATEDEBUT"] = debut, ["DATEFIN"] = debut + (t.Fin - t.Debut) }, true);
            // Linked duplicates are then handled by SuiteDupliquees, using the NUMTACHELIAISON
            // read before the update.
            Fen_Demarrage.SuiteDupliquees(t.Id, System.Convert.ToString(dr["NUMTACHELIAISON"]).Trim());
            // The reload is queued on the dispatcher so it runs after the scheduler has finished
            // the drop event.
            PT_AGENDA.Dispatcher.BeginInvoke(new System.Action(() => Protege(AjoutEnleveressource)));
        }
        // Redimensionnement d'une tâche par "étirement" avec la souris
        private void Redimensionnement(SX.AppointmentResizingEventArgs e)
        {
            // Progress steps are left to BulleEtirement; only the final commit is written.
            if (e.Action != SX.ResizeAction.Commit) return;
            // CanCommit false keeps the scheduler from applying the resize; the new times reach
            // the agenda through the database and the reload.
            e.CanCommit = false;
            TacheRdv? t = e.Appointment?.Data as TacheRdv; if (t == null) return;
            if (!ZalriTix.Commun.Droits.Autorise("M_TACHE")) return;
            DataRow dr = ZalriTix.Commun.Bdd.LitRecherchePremier("TACHE", "IDTACHE", t.Id);
            if (dr == null || Fen_Demarrage.Verrouillee(dr, "Cette tâche est verrouillée." + System.Environment.NewLine + System.Environment.NewLine + "Vous ne pouvez pas la modifier.")) return;
            // HeuresEtirement rounds only the edge that actually moved.
            var (debut, fin) = HeuresEtirement(e);
            ZalriTix.Commun.TachesSP.Modifie(t.Id, new System.Collections.Generic.Dictionary<string, object> { ["DATEDEBUT"] = debut, ["DATEFIN"] = fin }, true);
            Fen_Demarrage.SuiteDupliquees(t.Id, System.Convert.ToString(dr["NUMTACHELIAISON"]).Trim());
            PT_AGENDA.Dispatcher.BeginInvoke(new System.Action(() => Protege(AjoutEnleveressource)));
        }
        // Début de destination d'un glisser de tâche, calculé d'après l'écart entre
        // le point d'appui et la position actuelle du curseur.
        private System.DateTime DebutGlisse(TacheRdv t, System.DateTime depot)
        {
            // The cursor is read in screen pixels, the same frame as _appuiEcran.
            var cur = new System.Windows.Point(SWF.Cursor.Position.X, SWF.Cursor.Position.Y);
            // Month cells are whole days, so the move is a whole number of days and the time of
            // day is kept.
            if (PT_AGENDA.ViewType == SX.SchedulerViewType.Month)
            {
                // En vue Mois : décalage en jours entre la case d'appui et la case sous le curseur
                System.DateTime? jourAppui = _appuiEcran != null ? ZalriTix.Commun.GlisseSyncfusion.JourSous(PT_AGENDA, _appuiEcran.Value) : null;
                System.DateTime? jourCurseur = ZalriTix.Commun.GlisseSyncfusion.JourSous(PT_AGENDA, cur);
                // E.g. a task on Tuesday 14:00 grabbed in Tuesday's cell and released over
                // Friday's cell moves to Friday 14:00; if either cell is not found, the drop day
                // is combined with the original time.
                return (jourAppui != null && jourCurseur != null) ? t.Debut.AddDays((jourCurseur.Value - jourAppui.Value).Days) : depot.Date + t.Debut.TimeOfDay;
            }
            // Autres vues : écart d'heure entre le point d'appui et le curseur
            System.DateTime? hAppui = _appuiEcran != null ? ZalriTix.Commun.GlisseSyncfusion.HeureSous(PT_AGENDA, _appuiEcran.Value) : null;
            System.DateTime? hCurseur = ZalriTix.Commun.GlisseSyncfusion.HeureSous(PT_AGENDA, cur);
            if (hAppui == null || hCurseur == null) return Fen_Demarrage.Arrondi(depot);
            // E.g. grabbed at 09:00 on a task starting 08:30 and released over 11:00 gives 08:30 +
            // 2 h = 10:30 before Arrondi, so the task moves by the pointer's travel; without both
            // times the scheduler's drop time is rounded instead.
            return Fen_Demarrage.Arrondi(t.Debut + (hCurseur.Value - hAppui.Value));
        }
        // Heures d'un étirement : les valeurs inchangées sont rendues telles quelles
        private static (System.DateTime debut, System.DateTime fin) HeuresEtirement(SX.AppointmentResizingEventArgs e)
        {
            TacheRdv? t = e.Appointment?.Data as TacheRdv;
            // An edge equal to its current value is returned unrounded, so dragging only the end
            // of an 08:07-09:00 task keeps 08:07 as its start.
            System.DateTime debut = t != null && e.StartTime == t.Debut ? t.Debut : Fen_Demarrage.Arrondi(e.StartTime);
            System.DateTime fin = t != null && e.EndTime == t.Fin ? t.Fin : Fen_Demarrage.Arrondi(e.EndTime);
            // A collapsed or inverted result is widened to end 5 minutes after the start.
            if (fin <= debut) fin = debut.AddMinutes(5);
            return (debut, fin);
        }
        // Le jour est affiché dans la bulle sauf en vue Jour
        private bool AvecJour => PT_AGENDA.ViewType != SX.SchedulerViewType.Day;
        // Pendant le glisser-déplacer d'une tâche : montrer où elle atterrira (la tâche conserve sa durée)
        private void BulleGlisse(SX.AppointmentDragOverEventArgs e)
        {
            TacheRdv? t = e.Appointment?.Data as TacheRdv;
            // Appointments without a TacheRdv hide the bubble.
            if (t == null) { _bulle.Cache(); return; }
            // Same computation as Deplacement, so the bubble shows what the drop will write.
            System.DateTime debut = DebutGlisse(t, e.DraggingTime);
            // In month view the day text receives the end minus one minute, so an end at midnight
            // counts on the day before.
            System.DateTime fin = debut + (t.Fin - t.Debut);
            // En vue Mois : les jours seulement
            _bulle.MontreSouris(
                PT_AGENDA.ViewType == SX.SchedulerViewType.Month ? ZalriTix.Commun.BulleHeure.TexteJours(debut, fin.AddMinutes(-1)) :
                ZalriTix.Commun.BulleHeure.Texte(debut, fin, AvecJour));
        }
        // Bulle pendant l'étirement d'une tâche
        private void BulleEtirement(SX.AppointmentResizingEventArgs e)
        {
            // Only Progress steps show the bubble; Commit and any other action hide it, which also
            // clears it after the final resize.
            if (e.Action != SX.ResizeAction.Progress || !(e.Appointment?.Data is TacheRdv)) { _bulle.Cache(); return; }
            var (debut, fin) = HeuresEtirement(e);
            _bulle.Montre(SWI.Mouse.GetPosition(PT_AGENDA), ZalriTix.Commun.BulleHeure.Texte(debut, fin, AvecJour));
        }
        // Bulle pendant un glisser d'un type de tâche vers le planning (date survolée)
        private void BulleCreation(System.Windows.Point pt)
        {
            System.DateTime date;
            // Outside any cell the bubble is hidden.
            if (DateSous(pt) is System.DateTime d) date = d; else { _bulle.Cache(); return; }
            // Mois : jour seul ; autres vues : heure HH:mm (précédée du jour sauf en vue Jour)
            System.Globalization.CultureInfo cf = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            _bulle.Montre(pt,
                PT_AGENDA.ViewType == SX.SchedulerViewType.Month ? date.ToString("dddd d", cf) :
                (AvecJour ? date.ToString("ddd d", cf) + "  " : "") + date.ToString("HH:mm"));
        }
        // ===============================================================
        //  Défilement automatique vers la première heure occupée de la plage
        //  (une seule fois par plage, hors vue Mois)
        // ---------------------------------------------------------------
        private System.DateTime _defileFait = System.DateTime.MinValue;
        private void DefileVersTaches()
        {
            // Skipped in month view, before a range exists, and when this range start was already
            // scrolled, so a later ViewChanged with the same start does not scroll again.
            if (PT_AGENDA.ViewType == SX.SchedulerViewType.Month || _du == System.DateTime.MinValue || _defileFait == _du) return;
            _defileFait = _du;
            // Only timed tasks starting inside [_du, _au) count; all-day tasks and tasks begun
            // before the range are ignored.
            var heures = (PT_AGENDA.ItemsSource as System.Collections.Generic.IEnumerable<TacheRdv>)?
                .Where(t => !t.JourneeEntiere && t.Debut >= _du && t.Debut < _au).Select(t => t.Debut.Hour).ToList();
            // With no such task the target hour is 8.
            int premiere = heures is { Count: > 0 } ? heures.Min() : 8;
            // Never above StartHour: a first task at 10:15 with StartHour 7 navigates to 10:00 of
            // the first day, and with StartHour 9 and no task to 9:00.
            PT_AGENDA.NavigateTo(_du.Date.AddHours(System.Math.Max(PT_AGENDA.DaysViewSettings.StartHour, premiere)));
        }
        // Date (et heure hors vue Mois) sous le point donné, en coordonnées de l'agenda
        private System.DateTime? DateSous(System.Windows.Point pt)
        {
            // Hit-tests the point and climbs to the enclosing scheduler cell; outside month view
            // the finer time under the pointer is used when it lies on that cell's day, otherwise
            // the cell's own time, both passed through Arrondi; outside any cell the result is
            // null.
            return Fen_Demarrage.Ancetre(PT_AGENDA.InputHitTest(pt) as System.Windows.DependencyObject, o => o is SX.ISchedulerCell)
                    is SX.ISchedulerCell c
                    ? (PT_AGENDA.ViewType != SX.SchedulerViewType.Month
                       && ZalriTix.Commun.GlisseSyncfusion.HeureSous(PT_AGENDA, PT_AGENDA.PointToScreen(pt)) is System.DateTime hh
                       && hh.Date == c.DateTime.Date ? Fen_Demarrage.Arrondi(hh) : Fen_Demarrage.Arrondi(c.DateTime))
                    : null;
        }
        // Tâche sous le curseur (point en coordonnées de l'agenda)
        private TacheRdv? TacheSous(System.Windows.Point pt)
        {
            // Climbs from the hit element to the first one whose DataContext is a
            // ScheduleAppointment wrapper or a TacheRdv itself.
            var el = Fen_Demarrage.Ancetre(PT_AGENDA.InputHitTest(pt) as System.Windows.DependencyObject,
                                   o => o is System.Windows.FrameworkElement fe && (fe.DataContext is SX.ScheduleAppointment || fe.DataContext is TacheRdv)) as System.Windows.FrameworkElement;
            TacheRdv? t = (el?.DataContext as SX.ScheduleAppointment)?.Data as TacheRdv;
            // Null when the point is not over an appointment.
            return t ?? (el?.DataContext as TacheRdv);
        }
        // ===============================================================
        //  Menu contextuel par clic droit sur le planning
        // ===============================================================
        private void Menu(System.Windows.Point pt)
        {
            // Right-clicking a task makes it the selection; on empty space the previous selection
            // stays.
            TacheRdv? t0 = TacheSous(pt);
            if (t0 != null) _idTacheSelectionnee = t0.Id; // le clic droit sélectionne la tâche
            // Case survolée
            Ops.DateSurvol = DateSous(pt) ?? System.DateTime.MinValue; Ops.RessourceSurvol = Combo_PERSONNE.ValeurId;
            // The menu is rebuilt on each right click, after the hovered date and person have been
            // given to Ops; MinValue stands for no cell under the click.
            SWF.ContextMenuStrip m = new SWF.ContextMenuStrip { Font = ZalriTix.Commun.Theme.Police };
            void Ajoute(string texte, System.Action a) => m.Items.Add(texte, null, (s, e) => Protege(a));
            void Separateur() => m.Items.Add(new SWF.ToolStripSeparator());
            // Paste uses the date stored when the menu opened, not the pointer position when the
            // item is clicked.
            Ajoute("Copier la tâche sélectionnée (Ctrl + C)", Ops.BT_CopierTache); Ajoute("Coller la tâche copiée à la date survolée (Ctrl + V)", () => Ops.BT_CollerTache(Ops.DateSurvol, Ops.RessourceSurvol));
            Separateur();
            // Items on the selected task read _idTacheSelectionnee when clicked, not when the menu
            // was built.
            Ajoute("Supprimer la tâche sélectionnée", () => Ops.SupprimeTacheSelectionnee(_idTacheSelectionnee, false));
            Ajoute("Supprimer les tâches de la journée survolée", () => Ops.SupprimerTaches(false));
            Ajoute("Supprimer les tâches de la semaine survolée", () => Ops.SupprimerTaches(true));
            Separateur();
            Ajoute("Copier/coller Journée survolée à une nouvelle date", () => Ops.CopierTaches(false));
            Ajoute("Copier/coller Semaine survolée à une nouvelle semaine", () => Ops.CopierTaches(true));
            Separateur();
            Ajoute("Décaler la tâche sélectionnée d'un certain nombre de jour", Ops.DecalerTache);
            Ajoute("Décaler les tâches de la journée survolée", () => Ops.DecalerTaches(false));
            Ajoute("Décaler les tâches de la semaine survolée", () => Ops.DecalerTaches(true));
            Separateur();
            Ajoute("Répéter la tâche sélectionnée selon une périodicité", Ops.RepeterTache);
            Ajoute("Annuler la périodicité (suppression des tâches répétées)", Ops.AnnulerPeriodicite);
            Ajoute("Sortir la tâche sélectionnée de la périodicité", Ops.SortirPeriodicite);
            Separateur();
            Ajoute("Verrouiller la tâche sélectionnée (Ctrl + B)", Ops.Verrouiller); Ajoute("Déverrouiller la tâche sélectionnée (Ctrl + D)", Ops.Deverrouiller);
            Separateur();
            Ajoute("Créer un compte-rendu lié à la tâche sélectionnée", Ops.CreerCrv);
            Ajoute("Voir les comptes-rendus liés à la tâche sélectionnée", Ops.VoirCrv);
            // Disposal is queued so the strip is not disposed while its own Closed event is still
            // running.
            m.Closed += (s, e) => BeginInvoke(new System.Action(m.Dispose));
            // Shown at the screen cursor; pt served only for hit-testing.
            m.Show(SWF.Cursor.Position);
        }
        // ---------------------------------------------------------------
        //  Raccourcis clavier sur le planning (CTRL+C, CTRL+X, CTRL+V, DELETE, CTRL+B,
        //  CTRL+D et F5).
        // ---------------------------------------------------------------
        private bool Touche(SWF.Keys k)
        {
            // Returns true for each shortcut it handles even when the action fails inside Protege,
            // so the scheduler never receives these keys.
            switch (k)
            {
                case SWF.Keys.Control | SWF.Keys.C: Protege(Ops.BT_CopierTache); return true;
                case SWF.Keys.Control | SWF.Keys.X: Protege(Ops.BT_ctrlX); return true;
                case SWF.Keys.Control | SWF.Keys.V: Protege((() =>
                {
                    // Pastes at the cell under the mouse for the current person; outside any cell
                    // nothing is pasted.
                    System.DateTime? d = DateSous(SWI.Mouse.GetPosition(PT_AGENDA)); if (d != null) Ops.BT_CollerTache(d.Value, Combo_PERSONNE.ValeurId);
                })); return true;
                // Delete removes the current selection with false as second argument, like the
                // menu item.
                case SWF.Keys.Delete: Protege((() => Ops.SupprimeTacheSelectionnee(_idTacheSelectionnee, false))); return true;
                case SWF.Keys.Control | SWF.Keys.B: Protege(Ops.Verrouiller); return true;
                case SWF.Keys.Control | SWF.Keys.D: Protege(Ops.Deverrouiller); return true;
                // F5 reloads the current range from the database.
                case SWF.Keys.F5: Protege(AjoutEnleveressource); return true;
                default: return false;
            }
        }
        // ===================================================================
        //  Lâcher sur le planning : type de tâche (création) ou statut (FAIT / IMPORTANT)
        // ===================================================================
        private void Lacher(string donnee, System.Windows.Point pt)
        {
            // Type drops carry "TYPE:" followed by the type id, parsed from the sixth character
            // on.
            if (donnee.StartsWith("TYPE:"))
            {
                // The demo limit and the A_TACHE right are checked before the drop point is read.
                if (ZalriTix.Commun.TachesSP.DemoAtteinte() || !ZalriTix.Commun.Droits.Autorise("A_TACHE")) return;
                // Drops outside any cell do nothing.
                System.DateTime? date = DateSous(pt); if (date == null) return;   // hors des cases
                long idType = long.Parse(donnee.Substring(5));
                // The dropped type becomes the default for later double-click creations.
                MaIdTypeTache = idType;
                // Durée par défaut du type (DUREEPARDEFAUT)
                var dureeDefaut = ZalriTix.Commun.Bdd.Valeur("SELECT DUREEPARDEFAUT FROM TYPETACHE WHERE IDTYPETACHE = @T", ("@T", idType));
                // A missing or null default duration is passed to CalculDuree as 0, and its result
                // is read as hours.
                double duree = Fen_Demarrage.CalculDuree(dureeDefaut == null || dureeDefaut is System.DBNull ? 0 : System.Convert.ToInt32(dureeDefaut));
                System.DateTime debut = date.Value, fin;
                // Journée entière : de 00h00 à 23h59
                if (duree == 24) { debut = debut.Date; fin = debut.AddHours(23).AddMinutes(59); }
                else fin = debut.AddMinutes(duree * 60);
                using var fiche = new Fiche_TACHE("Création", 0L, debut, fin, Combo_PERSONNE.ValeurId, idType, VarListeType);
                fiche.ShowDialog(this);
                // Reload after the dialog closes, whether or not it saved.
                AjoutEnleveressource();
            }
            else
            {
                // Status drops change an existing task, so they need M_TACHE and a task under the
                // drop point, which also becomes the selection.
                if (!ZalriTix.Commun.Droits.Autorise("M_TACHE")) return;
                // Sur quelle tâche a-t-on glissé le bouton ?
                TacheRdv? t = TacheSous(pt); if (t == null) return;
                _idTacheSelectionnee = t.Id;
                DataRow dr = ZalriTix.Commun.Bdd.LitRecherchePremier("TACHE", "IDTACHE", t.Id); if (dr == null) return;
                string liaison = System.Convert.ToString(dr["NUMTACHELIAISON"]).Trim();
                if (donnee == "FAIT")
                {
                    // Toggles done: an empty IMAGES becomes Coche16.png and any other value
                    // becomes empty; DATEMODIF is stamped with the same update.
                    string v = System.Convert.ToString(dr["IMAGES"]).Trim() == "" ? "Coche16.png" : "";
                    ZalriTix.Commun.Bdd.Execute("UPDATE TACHE SET IMAGES = @V, DATEMODIF = @D WHERE IDTACHE = @I", ("@V", v), ("@D", System.DateTime.Now), ("@I", t.Id));
                    // For a linked task QuestionDupliquees decides: yes applies the same value to
                    // the linked tasks, no detaches this task by clearing its NUMTACHELIAISON.
                    if (liaison != "") { if (Fen_Demarrage.QuestionDupliquees()) ZalriTix.Commun.TachesSP.ModifRealiseDupliquees(liaison, v); else ZalriTix.Commun.Bdd.Execute("UPDATE TACHE SET NUMTACHELIAISON = '', DATEMODIF = @D WHERE IDTACHE = @I", ("@D", System.DateTime.Now), ("@I", t.Id)); }
                }
                else if (donnee == "IMPORTANT")
                {
                    // Toggles importance between 1 and 0, a null value counting as 0.
                    int v = dr["IMPORTANCE"] is System.DBNull || System.Convert.ToInt32(dr["IMPORTANCE"]) == 0 ? 1 : 0;
                    ZalriTix.Commun.Bdd.Execute("UPDATE TACHE SET IMPORTANCE = @V, DATEMODIF = @D WHERE IDTACHE = @I", ("@V", v), ("@D", System.DateTime.Now), ("@I", t.Id));
                    if (liaison != "") { if (Fen_Demarrage.QuestionDupliquees()) ZalriTix.Commun.TachesSP.ModifImportanceDupliquees(liaison, v); else ZalriTix.Commun.Bdd.Execute("UPDATE TACHE SET NUMTACHELIAISON = '', DATEMODIF = @D WHERE IDTACHE = @I", ("@D", System.DateTime.Now), ("@I", t.Id)); }
                }
                // The reload shows the new icons, and the dropped-on task stays selected.
                AjoutEnleveressource();
            }
        }
    }
}
