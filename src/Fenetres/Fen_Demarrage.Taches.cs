using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;
using Syncfusion.Licensing;
using Syncfusion.UI.Xaml.Scheduler;
using TextBox = System.Windows.Forms.TextBox;
using Wpf = System.Windows;
using WpfInput = System.Windows.Input;
using WpfMedia = System.Windows.Media;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fen_Demarrage - Gestion de planning
/// </summary>
public partial class Fen_Demarrage : Form
{
    // ========================================
    // INITIALISATION DU FORMULAIRE
    // ========================================

    /// <summary>
    /// Remplit la liste des types de tâches (cases à deux colonnes) :
    /// - Ecran = liste des types sélectionnés pour création/filtre planning
    /// </summary>
    private void RemplitTypesTaches()
    {
        ListeTypeTache.SuspendLayout();
        // The list is copied first because disposing a control removes it from Controls during the
        // loop. Clear alone would leave the controls undisposed.
        foreach (Control cadre in ListeTypeTache.Controls.Cast<Control>().ToList()) cadre.Dispose();
        ListeTypeTache.Controls.Clear();
        DataTable dt = Bdd.Requete("SELECT IDTYPETACHE, LIBTACHE, COULEURFOND, COULEURTEXTE FROM TYPETACHE ORDER BY LIBTACHE");

        foreach (DataRow row in dt.Rows)
        {
            long idTypeTache = Convert.ToInt64(row["IDTYPETACHE"]);
            // Missing colours fall back to a white background and black text.
            Color couleurFond = row["COULEURFOND"] is DBNull ? Color.White : CouleurWinDev(Convert.ToInt32(row["COULEURFOND"]));
            Color couleurTexte = row["COULEURTEXTE"] is DBNull ? Color.Black : CouleurWinDev(Convert.ToInt32(row["COULEURTEXTE"]));
            string libTache = Convert.ToString(row["LIBTACHE"])!.Trim();
            // Une rangée par type ; un appui sélectionne le type pour la création
            ListeTypeTache.Controls.Add(LigneType(idTypeTache, libTache, couleurFond, MaIdTypeTache == idTypeTache, bulleTypes, x => MaIdTypeTache = x));
        }
        ListeTypeTache.ResumeLayout();
    }

    /// <summary>
    /// Pinceau WPF figé depuis une couleur WinDev (octets rouge, vert, bleu du poids faible au poids fort)
    /// </summary>
    internal static WpfMedia.SolidColorBrush Pinceau(int c)
    {
        // The low byte is red, then green, then blue. For example, 0x123456 gives R 0x56, G 0x34,
        // B 0x12. Freezing makes the brush read-only and shareable across threads.
        var p = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb((byte)(c & 0xFF), (byte)((c >> 8) & 0xFF), (byte)((c >> 16) & 0xFF)));
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Image WPF mise en cache, lue dans le dossier images.
    /// </summary>
    internal static WpfMedia.ImageSource? ImageWpf(string fichier)
    {
        // Failed or missing images are cached as null too, so they are not looked up again.
        if (_imagesWpf.TryGetValue(fichier, out WpfMedia.ImageSource? enCache)) return enCache;
        WpfMedia.ImageSource? img = null;
        try
        {
            string chemin = System.IO.Path.Combine(Parametres.DossierImages, fichier);
            if (System.IO.File.Exists(chemin))
            {
                var bi = new WpfMedia.Imaging.BitmapImage();
                // OnLoad reads the whole file at EndInit, so the file is not kept open afterwards.
                bi.BeginInit(); bi.UriSource = new Uri(chemin); bi.CacheOption = WpfMedia.Imaging.BitmapCacheOption.OnLoad; bi.EndInit(); bi.Freeze();
                img = bi;
                // Planche d'états (largeur multiple de la hauteur) : on garde le premier carré
                if (bi.PixelHeight > 0 && bi.PixelWidth > bi.PixelHeight && bi.PixelWidth % bi.PixelHeight == 0)
                {
                    // A 64×16 strip becomes its top-left 16×16 square.
                    var c = new WpfMedia.Imaging.CroppedBitmap(bi, new Wpf.Int32Rect(0, 0, bi.PixelHeight, bi.PixelHeight));
                    c.Freeze(); img = c;
                }
            }
        }
        catch (Exception) { img = null; }
        _imagesWpf[fichier] = img;
        return img;
    }

    /// <summary>
    /// Rafraîchit les rendez-vous du planning (ou du mois) à partir de la base.
    /// </summary>
    private void AjoutEnleveressource()
    {
        if (!_planningInitialise || PL_TACHE is null) return;
        // Message d'attente pendant le rechargement
        DebutAttente(MessagePeriode(_du, (_au - _du).Days, _modeMois));
        var taches = new ObservableCollection<TacheRdv>();
        if (ListeRessource.Count > 0 && ListeType.Count > 0)
        {
            // The end bound is one minute before _au, so a task starting exactly at _au, the next
            // period's midnight, is not loaded.
            var ps = new List<(string, object)> { ("@DD", _du), ("@DF", _au.AddMinutes(-1)) };
            string sql = "SELECT T.IDTACHE, T.LIBTACHE, T.DATEDEBUT, T.DATEFIN, T.IMPORTANCE, T.DESCRIPTIF, T.IMAGES, T.BULLE, T.PECLEUNIK, T.NUMTACHEREPETEE, T.NUMTACHELIAISON, T.VERROUILLEPAR, T.NUMCLIENT, T.JE, Y.COULEURFOND, Y.COULEURTEXTE, Y.LIBTACHE AS LIBTACHE_TY, CASE WHEN EXISTS (SELECT 1 FROM CRV C WHERE C.IDTACHE = T.IDTACHE) THEN 1 ELSE 0 END AS ACRV FROM TACHE T JOIN TYPETACHE Y ON Y.IDTYPETACHE = T.IDTYPETACHE WHERE ((T.DATEDEBUT >= @DD AND T.DATEDEBUT <= @DF) OR (T.DATEDEBUT <= @DD AND T.DATEFIN >= @DD) OR (T.DATEFIN <= @DF AND T.DATEFIN >= @DF))";
            if (VarClient != null)
            {
                // Filtre dossier intégré : rendez-vous de ce numéro seulement (NUMCLIENT)
                sql += " AND T.NUMCLIENT = @C"; ps.Add(("@C", VarClient));
            }
            if (CasRealise != null)
            {
                // Réalisé / non réalisé selon le marqueur : déjà fait ou à faire
                sql += " AND COALESCE(T.IMAGES, '') = @R"; ps.Add(("@R", CasRealise));
            }
            // Rows are grouped by resource, then by start.
            sql += " ORDER BY T.PECLEUNIK, T.DATEDEBUT";
            DataTable dt = Bdd.Requete(sql, ps.ToArray());

            // Hashset pour les filtres (comparaison ordinale, case-sensitive comme WinDev)
            var typesRetenus = new HashSet<string>(ListeType, StringComparer.Ordinal);
            var ressourcesRetenues = new HashSet<long>(ListeRessource);

            bool masqueCreation = !Int_icone.Checked;
            bool parJournees = Int_SIMPLE.Checked;
            var vis = Wpf.Visibility.Visible;
            var hid = Wpf.Visibility.Collapsed;

            foreach (DataRow row in dt.Rows)
            {
                // A missing resource becomes 0 and is kept only if 0 is in ListeRessource.
                long idRes = row["PECLEUNIK"] is DBNull ? 0L : Convert.ToInt64(row["PECLEUNIK"]);

                // Filtre ressource
                if (!ressourcesRetenues.Contains(idRes)) continue;

                // Dates valides
                if (row["DATEDEBUT"] is DBNull || row["DATEFIN"] is DBNull) continue;

                string libTypeTache = Convert.ToString(row["LIBTACHE_TY"])!;
                if (!typesRetenus.Contains(libTypeTache)) continue;

                // Champs tâche
                long idTache = Convert.ToInt64(row["IDTACHE"]);
                string images = Convert.ToString(row["IMAGES"])!.Trim();
                bool aImportance = row["IMPORTANCE"] is not DBNull && Convert.ToInt32(row["IMPORTANCE"]) != 0;
                long numclient = row["NUMCLIENT"] is DBNull ? 0L : Convert.ToInt64(row["NUMCLIENT"]);
                long verrou = row["VERROUILLEPAR"] is DBNull ? 0L : Convert.ToInt64(row["VERROUILLEPAR"]);
                string repetee = Convert.ToString(row["NUMTACHEREPETEE"])!.Trim();
                string liaison = Convert.ToString(row["NUMTACHELIAISON"])!.Trim();
                bool aCrv = Convert.ToInt32(row["ACRV"]) == 1;
                DateTime vraiDebut = Convert.ToDateTime(row["DATEDEBUT"]);
                // An end not after the start is forced to 15 minutes, so the appointment still has
                // a length.
                DateTime vraiFin = Convert.ToDateTime(row["DATEFIN"]); if (vraiFin <= vraiDebut) vraiFin = vraiDebut.AddMinutes(15);

                // In day mode, an end at midnight on a later day is the exclusive end; any other
                // end is extended to the next midnight. Monday 09:00 to Wednesday 00:00 covers
                // Monday and Tuesday. In hour mode, an end at midnight is pulled back one minute
                // so it stays in the previous day's column, so 22:00 to 00:00 shows until 23:59.
                var t = new TacheRdv
                {
                    Id = idTache,
                    Titre = Convert.ToString(row["LIBTACHE"])!,
                    Detail = Convert.ToString(row["DESCRIPTIF"])!,
                    Bulle = Convert.ToString(row["BULLE"])!,
                    VraiDebut = vraiDebut,
                    VraiFin = vraiFin,
                    // Mode jour : chaque tâche occupe des journées entières
                    Debut = parJournees ? vraiDebut.Date : vraiDebut,
                    Fin = parJournees
                        ? (vraiFin.TimeOfDay == TimeSpan.Zero && vraiFin.Date > vraiDebut.Date ? vraiFin.Date : vraiFin.Date.AddDays(1))
                        : (vraiFin.TimeOfDay == TimeSpan.Zero && vraiFin > vraiDebut.AddMinutes(1) ? vraiFin.AddMinutes(-1) : vraiFin),
                    Fond = row["COULEURFOND"] is DBNull ? WpfMedia.Brushes.White : Pinceau(Convert.ToInt32(row["COULEURFOND"])),
                    Texte = row["COULEURTEXTE"] is DBNull ? WpfMedia.Brushes.Black : Pinceau(Convert.ToInt32(row["COULEURTEXTE"])),
                    Ressources = new ObservableCollection<object> { idRes.ToString() },
                    Liaison = liaison,
                    Repetee = repetee,
                    Verrou = verrou,
                    Client = numclient,
                    JourneeEntiere = !(row["JE"] is DBNull) && Convert.ToInt32(row["JE"]) != 0,
                    ImgFait = ImageWpf("IA_TacheRealisee_Vert_16.png"),
                    ImgImportant = ImageWpf("IA_TacheImportanceRDV_Orange_16.png"),
                    ImgClient = ImageWpf("IA_client_bordeaux_16.png"),
                    ImgCrv = ImageWpf("IA_file-pencil_gris_24.png"),
                    ImgVerrou = ImageWpf("IA_Verrou_16.png"),
                    ImgRepete = ImageWpf("IA_calendrier_gris_24.png"),
                    ImgDuplique = ImageWpf("IA_Dupliquer_Bleu_16.png"),
                    VisFait = images.Trim() != "" ? vis : hid,
                    VisImportant = aImportance ? vis : hid,
                    VisClient = numclient != 0 ? vis : hid,
                    VisCrv = aCrv ? vis : hid,
                    VisVerrou = verrou != 0 ? vis : hid,
                    VisRepete = repetee != "" ? vis : hid,
                    VisDuplique = liaison != "" ? vis : hid,
                    VisIcones = masqueCreation && (images.Trim() != "" || aImportance || numclient != 0 || aCrv || verrou != 0 || repetee != "" || liaison != "") ? vis : hid,
                };
                taches.Add(t);
            }
        }

        PL_TACHE.ItemsSource = taches;
        // The fingerprint is taken after loading, so VerifVersion compares against what is on
        // screen.
        _versionTaches = VersionTaches();
    }

    /// <summary>
    /// Capture PNG du planning en double résolution, sur fond blanc
    /// </summary>
    private byte[]? ImagePlanning()
    {
        var c = PL_TACHE;
        // At least one pixel, so a collapsed planning never yields an empty bitmap.
        double l = Math.Max(1, c.ActualWidth), h = Math.Max(1, c.ActualHeight);
        // Pixel size and DPI are both doubled, so an 800×600 view gives a 1600×1200 image at the
        // same logical size.
        var cible = new WpfMedia.Imaging.RenderTargetBitmap((int)(l * 2), (int)(h * 2), 192, 192, WpfMedia.PixelFormats.Pbgra32);
        // Fond blanc peint d'abord, sous les zones transparentes du planning
        var fond = new WpfMedia.DrawingVisual();
        using (WpfMedia.DrawingContext dc = fond.RenderOpen()) dc.DrawRectangle(WpfMedia.Brushes.White, null, new Wpf.Rect(0, 0, l, h));
        cible.Render(fond);
        // Le planning par-dessus
        cible.Render(c);
        var enc = new WpfMedia.Imaging.PngBitmapEncoder();
        enc.Frames.Add(WpfMedia.Imaging.BitmapFrame.Create(cible));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms); return ms.ToArray();
    }

    /// <summary>
    /// Contrôle très léger (une seule requête) : si rien n'a changé dans les tâches, on laisse la grille
    /// </summary>
    private static string VersionTaches()
    {
        // A change is noticed only if it moves the task count, the latest DATEMODIF, the highest
        // IDTACHE, or the CRV count or highest IDCRV. Any write that should refresh other screens
        // must update DATEMODIF.
        DataRow r = Bdd.Requete("SELECT COUNT(*) AS NB, MAX(DATEMODIF) AS DM, MAX(IDTACHE) AS MI, (SELECT COUNT(*) FROM CRV) AS NC, (SELECT MAX(IDCRV) FROM CRV) AS MC FROM TACHE").Rows[0];
        return $"{r["NB"]}|{r["DM"]}|{r["MI"]}|{r["NC"]}|{r["MC"]}";
    }

    private void VerifVersion()
    {
        if (!_planningInitialise || _ongletActif != 1 || !Visible || WindowState == FormWindowState.Minimized) return;
        // Seule la fenêtre au premier plan rafraîchit : une autre fenêtre active arrête le rafraîchissement,
        // mais pas l'absence de fenêtre active (session ouverte sans écran)
        if (ActiveForm is not null && ActiveForm != this) return;
        // Mode accès distant : sans fenêtre au premier plan, on ne rafraîchit pas
        if (ActiveForm is null && AccesDistant.Actif) return;
        // A reload is skipped while a button is held, so items are not replaced during a drag or
        // resize.
        if (MouseButtons != MouseButtons.None) return;
        if (VersionTaches() == _versionTaches) return;
        AjoutEnleveressource();
    }

    /// <summary>
    /// Jours non travaillés (FERIE) : relit les jours fériés si besoin et fait redessiner les fonds
    /// </summary>
    private void JoursNonTravailles(bool relire = false)
    {
        // Relu au premier passage puis à la demande
        if (relire || !_feriesLus)
        {
            // Holidays are kept as trimmed text.
            FondCase.Feries = new HashSet<string>(Bdd.Requete("SELECT JOUR FROM FERIE").Rows.Cast<DataRow>().Select(r => Convert.ToString(r["JOUR"])!.Trim()));
            _feriesLus = true;
        }
        // Existing time regions and the cached key are cleared so backgrounds are rebuilt rather
        // than reused.
        PL_TACHE.TimelineViewSettings.SpecialTimeRegions.Clear();
        _cleFond = "";
        _entetePlanning?.Invalidate();
    }

    /// <summary>
    /// numéro de ressource du Planning depuis l'identifiant : Syncfusion rend-il un string ou un int selon la version
    /// </summary>
    private static long IdRessource(object? id) { long n; return long.TryParse(Convert.ToString(id), out n) ? n : 0; }

    /// <summary>
    /// Double-clic : tâche → fiche de consultation/modif ; case vide → création
    /// </summary>
    private void DoubleClicPlanning(TacheRdv? tache, DateTime date, SchedulerResource? ressource)
    {
        if (tache != null)
        {
            // Modification d'une tâche existante : fiche Fiche_TACHE au mode "Modif"
            if (!Droit("M_TACHE")) { AjoutEnleveressource(); return; }
            // The row is re-read because the grid may be stale, and the lock is checked on the
            // current row. If the row is gone, nothing reloads.
            DataRow? cur = Bdd.LitRecherchePremier("TACHE", "IDTACHE", tache.Id);
            if (cur is null) return;
            if (cur["VERROUILLEPAR"] is not DBNull && Convert.ToInt64(cur["VERROUILLEPAR"]) != 0)
            {
                Outils.Info("Cette tâche est verrouillée. Vous ne pouvez pas la modifier.");
                return;
            }
            using var f = new Fiche_TACHE("Modif", tache.Id);
            f.ShowDialog(this);
        }
        else
        {
            // Création : ouvre Fiche_TACHE au mode "Création" pour la date cliquée
            if (!Droit("A_TACHE")) return;
            // Version de démonstration : limite atteinte
            if (TachesSP.DemoAtteinte()) return;
            // A click outside any resource gives resource 0. The new task defaults to one hour.
            long idRes = IdRessource(ressource?.Id);
            using var f = new Fiche_TACHE("Création", 0, date, date.AddHours(1), idRes, MaIdTypeTache, ListeType);
            f.ShowDialog(this);
        }

        // The grid is reloaded after either dialog, whatever it returned.
        AjoutEnleveressource();
    }

    /// <summary>
    /// Empêche de glisser ou d'étirer une tâche verrouillée, et le signale au relâchement du bouton.
    /// </summary>
    internal static void BloqueVerrouillees(SfScheduler pl, Control fenetre)
    {
        // One flag per scheduler. It is reset on each press and set when a locked drag is
        // cancelled. The message waits for the button release and is queued with BeginInvoke so it
        // opens after the mouse event has finished. Resizes are refused without a message.
        bool refuse = false;
        pl.PreviewMouseLeftButtonDown += (s, e) => refuse = false;
        pl.AppointmentDragStarting += (s, e) =>
        {
            // A missing or non-TacheRdv appointment compares as false and is not blocked.
            if (!((e.Appointment?.Data as TacheRdv)?.Verrou > 0)) return;
            e.Cancel = true;
            refuse = true;
        };
        pl.AppointmentResizing += (s, e) =>
        {
            if (e.Action == ResizeAction.Starting && (e.Appointment?.Data as TacheRdv)?.Verrou > 0) e.CanContinueResize = false;
        };
        pl.PreviewMouseLeftButtonUp += (s, e) =>
        {
            if (!refuse) return;
            refuse = false;
            fenetre.BeginInvoke(new Action(() => Outils.Info("Cette tâche est verrouillée." + Environment.NewLine + Environment.NewLine + "Vous ne pouvez pas la modifier.")));
        };
    }

    /// <summary>
    /// Tâche verrouillée (VERROUILLEPAR non nul) : affiche le message et renvoie vrai.
    /// </summary>
    /// <param name="t">Ligne TACHE lue dans la base</param>
    /// <param name="message">Message d'information si verrouillée</param>
    internal static bool Verrouillee(DataRow t, string message)
    {
        if (t["VERROUILLEPAR"] is not DBNull && Convert.ToInt64(t["VERROUILLEPAR"]) != 0) { Outils.Info(message); return true; }
        return false;
    }

    /// <summary>
    /// Tâche dupliquée : propose d'appliquer la modification aux autres tâches liées
    /// </summary>
    internal static void SuiteDupliquees(long idTache, string liaison)
    {
        // Without a link value nothing is asked.
        if (string.IsNullOrEmpty(liaison)) return;
        if (Outils.OuiNon("Voulez-vous modifier également les autres tâches dupliquées ?" + Environment.NewLine + Environment.NewLine + "ATTENTION : si vous répondez NON, la tâche sélectionnée ne sera plus liée aux autres tâches dupliquées."))
            TachesSP.ModificationdesTachesDupliquees(idTache, liaison);
        else
            Bdd.Execute(
                "UPDATE TACHE SET NUMTACHELIAISON = '', DATEMODIF = @D WHERE IDTACHE = @I",
                ("@D", DateTime.Now), ("@I", idTache));
    }

    /// <summary>
    /// Déplacement (glissement) d'une tâche dans le planning : nouvelle date + nouvelle ressource.
    /// </summary>
    private void DeplacementTache(AppointmentDroppingEventArgs e)
    {
        // The scheduler's own move is always cancelled. The new position is written to the base
        // and the grid is reloaded from it.
        e.Cancel = true;
        if (e.Appointment?.Data is not TacheRdv t) return;
        if (!Droits.Autorise("M_TACHE")) { AjoutEnleveressource(); return; }               // déplacement = modification
        DataRow? tt = Bdd.LitRecherchePremier("TACHE", "IDTACHE", t.Id);
        if (tt is null || Verrouillee(tt, "Cette tâche est verrouillée." + Environment.NewLine + Environment.NewLine + "Vous ne pouvez pas la modifier.")) { AjoutEnleveressource(); return; }

        DateTime drop = e.DropTime;   // heure de dépôt donnée par le planning
        // Abscisse exacte de la souris au lâcher (coordonnées du planning)
        try
        {
            // If the conversion fails, _xLacher keeps its previous value.
            System.Windows.Point p = PL_TACHE.PointFromScreen(new System.Windows.Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y));
            _xLacher = p.X;
        }
        catch { }
        // Nouveau début : décalage entre l'heure sous la souris au lâcher et l'heure enfoncée au début de la glisse
        //  - mode heures : arrondi aux 5 minutes
        //  - mode jours : décalage arrondi en jours, heure d'origine conservée
        DateTime nouveauDebut = DebutGlisse(t, _xLacher, drop);
        // The duration is kept unchanged.
        DateTime nouvelleFin = nouveauDebut + (t.VraiFin - t.VraiDebut);

        // Ressource d'arrivée : nouvelle ligne, sinon l'actuelle
        long idRessourceArrivee = IdRessource(e.TargetResource?.Id ?? t.Ressources.FirstOrDefault());

        TachesSP.Modifie(t.Id, new() { ["DATEDEBUT"] = nouveauDebut, ["DATEFIN"] = nouvelleFin, ["PECLEUNIK"] = idRessourceArrivee }, true);
        SuiteDupliquees(t.Id, Convert.ToString(tt["NUMTACHELIAISON"])!.Trim());
        // The reload is deferred through the dispatcher so ItemsSource is not replaced while the
        // drop event is still running.
        _ = PL_TACHE.Dispatcher.BeginInvoke(new Action(() => Protege(AjoutEnleveressource)));
    }

    /// <summary>
    /// Début de la tâche au lâcher d'une glisse
    /// </summary>
    private DateTime DebutGlisse(TacheRdv t, double? xLacher, DateTime depot)
    {
        // The shift is the time under the cursor now minus the time under it at the press. If
        // either time is unknown, the drop time is used instead. In day mode the shift is rounded
        // to whole days and the original time of day is kept. Math.Round rounds half to even, so
        // 1.6 days moves 2 days and 0.5 day moves none.
        TimeSpan? delta = _heureAppui is DateTime a && xLacher is double x0 && HeureSousX(x0) is DateTime lacher ? lacher - a : null;
        if (ParJournees) return delta is null ? depot.Date + t.VraiDebut.TimeOfDay : t.VraiDebut.AddDays(Math.Round(delta.Value.TotalDays));
        return delta is null ? Arrondi(depot) : Arrondi(t.VraiDebut + delta.Value);
    }

    /// <summary>
    /// Bulle "heure réelle" pendant la glisse : l'intervalle d'arrivée
    /// </summary>
    private void BulleGlisse(AppointmentDragOverEventArgs e)
    {
        if (e.Appointment?.Data is not TacheRdv t) { _bulle.Cache(); return; }
        double? x = null; try { x = PL_TACHE.PointFromScreen(new System.Windows.Point(Cursor.Position.X, Cursor.Position.Y)).X; } catch { }
        DateTime debut = DebutGlisse(t, x, e.DraggingTime);
        DateTime fin = debut + (t.VraiFin - t.VraiDebut);
        // Mode jours : dates seules (fin reculée d'une minute) ; mode heures : dates affichées si plusieurs jours
        _bulle.MontreSouris(ParJournees ? BulleHeure.TexteJours(debut, fin.AddMinutes(-1)) : BulleHeure.Texte(debut, fin, (_au - _du).Days > 1));
    }

    /// <summary>
    /// Bulle pendant la création : date + heure (mode semaine) ou date seule (mode jour)
    /// </summary>
    private void BulleCreation(System.Windows.Point pt)
    {
        if (!CaseSous(pt, out DateTime d, out _)) { _bulle.Cache(); return; }
        // French day names are used whatever the system culture is. The day is added in hour mode
        // only when more than one day is shown.
        string txt = Int_SIMPLE.Checked ? d.ToString("dddd d", CultureInfo.GetCultureInfo("fr-FR"))
                   : ((_au - _du).Days > 1 ? d.ToString("ddd d", CultureInfo.GetCultureInfo("fr-FR")) + "  " : "") + d.ToString("HH:mm");
        _bulle.Montre(pt, txt);
    }

    /// <summary>
    /// Date-heure du planning sous une abscisse (coordonnées du planning)
    /// </summary>
    private DateTime? HeureSousX(double x)
    {
        TimelineViewSettings r = PL_TACHE.TimelineViewSettings;
        double pas = r.TimeInterval.TotalHours, l = LargeurJour;  // pas de la grille en heures
        int nb = (_au - _du).Days; if (pas <= 0 || l <= 0 || nb <= 0) return null;
        // Worked example with Decalage 0, day width 480, step 0.5 h, TimeIntervalSize 40 and
        // StartHour 8: x = 650 gives rel 500, column 1, remainder 20 px, so 08:15 on the second
        // day. Columns are not bounded, so x past either edge gives dates outside _du.._au.
        double rel = (x - LargeurRessources) + Decalage; int col = (int)Math.Floor(rel / l); double reste = rel - col * l;
        return _du.AddDays(col).AddHours(r.StartHour + reste * pas / r.TimeIntervalSize);
    }

    /// <summary>
    /// Affichage par journées (case SIMPLE cochée)
    /// </summary>
    private bool ParJournees => Int_SIMPLE.Checked;

    /// <summary>
    /// A locked task shows the message as a side effect of this check.
    /// </summary>
    private bool AutoriseEtirement(object? d) =>
        d is TacheRdv t && Droits.Autorise("M_TACHE") &&
        Bdd.LitRecherchePremier("TACHE", "IDTACHE", t.Id) is DataRow cur && !Verrouillee(cur, "Cette tâche est verrouillée." + Environment.NewLine + Environment.NewLine + "Vous ne pouvez pas la modifier.");

    private void EnregistreEtirement(object? d, DateTime deb, DateTime fin)
    {
        if (d is not TacheRdv t) return;
        // On relit la tâche au moment du lâcher : si elle a disparu, l'étirement s'annule et le planning se recharge
        DataRow? cur = Bdd.LitRecherchePremier("TACHE", "IDTACHE", t.Id); if (cur is null) { AjoutEnleveressource(); return; }
        TachesSP.Modifie(t.Id, new() { ["DATEDEBUT"] = deb, ["DATEFIN"] = fin }, true);
        SuiteDupliquees(t.Id, Convert.ToString(cur["NUMTACHELIAISON"])!.Trim());
        AjoutEnleveressource();
    }

    /// <summary>
    /// Abscisse d'une heure sur le planning (même convention que HeureSousX)
    /// </summary>
    private double? XSousHeure(DateTime h)
    {
        TimelineViewSettings r = PL_TACHE.TimelineViewSettings;
        double pas = r.TimeInterval.TotalHours, l = LargeurJour;  // pas de la grille en heures
        if (pas <= 0 || l <= 0 || h < _du || h > _au) return null;
        int col = (h.Date - _du).Days;
        // The visible range is at least a quarter hour. Hours are clamped into it, so a time
        // before StartHour sits at the top of its column.
        double plage = Math.Max(0.25, r.EndHour - r.StartHour), heures = Math.Clamp(h.TimeOfDay.TotalHours - r.StartHour, 0, plage);
        // A time of exactly midnight is placed at the bottom of the previous day's column. This is
        // the inverse of HeureSousX.
        if (h.TimeOfDay == TimeSpan.Zero && col > 0) { col--; heures = plage; }  // minuit pile = tout en bas de la colonne de la veille (pas la case suivante vide)
        return LargeurRessources + col * l + heures * r.TimeIntervalSize / pas - Decalage;
    }

    internal static DateTime Arrondi(DateTime d)
    {
        // Arrondi aux 5 minutes les plus proches (demi vers le haut)
        const long q = PasMinutes * TimeSpan.TicksPerMinute;
        // Integer division snaps to 5-minute steps after adding half a step. 10:02:30 gives 10:05
        // and 10:02:29 gives 10:00. Kind is kept.
        return new DateTime((d.Ticks + q / 2) / q * q, d.Kind);
    }

    /// <summary>
    /// Ouvre le planning individuel d'une ressource.
    /// </summary>
    private void OuvrePlanningIndividuel(long ressource)
    {
        using var planningIndiv = new Fen_PlanningIndiv(
            ressource,
            _modeMois ? "M" : (_au - _du).Days == 1 ? "J" : "S",
            _du,
            ListeType,
            VarClient,
            NbJoursSemaine,
            PL_TACHE.TimelineViewSettings.StartHour,
            PL_TACHE.TimelineViewSettings.EndHour);
        planningIndiv.ShowDialog(this);
        // Le planning DÉTACHÉ est modal (ShowDialog) : pendant qu'il est ouvert, le rafraîchissement du planning principal est
        // inerte (il ne se rafraîchit que sur sa propre fenêtre active) → au retour, on recharge ici.
        AjoutEnleveressource();
    }

    /// <summary>Opérations sur la tâche sélectionnée, créées au premier besoin.</summary>
    private OperationsTaches Ops => _opsCache ??= new OperationsTaches(this, () => TacheSelectionnee?.Id ?? 0, AjoutEnleveressource);

    /// <summary>Tâche ciblée par le menu contextuel, retrouvée dans le planning courant.</summary>
    private TacheRdv? TacheSelectionnee =>
        (PL_TACHE.ItemsSource as IEnumerable<TacheRdv>)?.FirstOrDefault(x => x.Id == _idTacheSelectionnee);
}
