/*
 * Lets the user drag the left or right edge of a scheduler appointment to change its start or end
 * time. With no button pressed, mouse moves hit-test appointment edges to show a resize cursor. A
 * left press on an edge records the original times and the time under the pointer, captures the
 * mouse and sets _actif. Each later move shifts the dragged bound by the pointer's time offset,
 * rounds it, clamps it to the minimum duration, and redraws a popup rectangle and a time bubble.
 * Release ends the drag and, if the times changed, queues the caller's save callback; losing
 * capture or pressing Escape cancels without saving.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SchedulerSf = Syncfusion.UI.Xaml.Scheduler.SfScheduler;
using RdvSf = Syncfusion.UI.Xaml.Scheduler.ScheduleAppointment;
using ControleRdvSf = Syncfusion.UI.Xaml.Scheduler.AppointmentControl;
using Color = System.Windows.Media.Color;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;

namespace ZalriTix.Commun
{
    /// <summary>
    /// Allonge ou raccourcit un rendez-vous en tirant son bord : un aperçu suit
    /// le curseur, une bulle affiche l'horaire, et le nouvel horaire est
    /// enregistré au lâcher.
    /// </summary>
    internal sealed class EtirementPlanning
    {
        /// <summary>Zone sensible, de chaque côté du bord.</summary>
        private const double Zone = 7;

        /// <summary>
        /// Scheduler whose mouse and key events drive the drag; positions and the preview popup are
        /// expressed in its coordinates.
        /// </summary>
        private readonly SchedulerSf _pl;
        /// <summary>
        /// Converts between an x position in _pl and a time. A null result aborts a press, skips a
        /// move, or hides the preview.
        /// </summary>
        private readonly Func<double, DateTime?> _heureSousX;
        private readonly Func<DateTime, double?> _xSousHeure;
        /// <summary>
        /// Returns null for items that must not be stretched, and BordSous skips their appointments
        /// entirely.
        /// </summary>
        private readonly Func<object, (DateTime Deb, DateTime Fin)?> _heures;
        private readonly Func<object, bool> _autorise;
        private readonly Action<object, DateTime, DateTime> _enregistre;
        private readonly Func<DateTime, DateTime> _arrondi;
        private readonly Func<DateTime, DateTime, string> _texteBulle;
        private readonly BulleHeure _bulle;
        /// <summary>
        /// Shortest duration a drag may produce; the moving bound is clamped against the fixed one.
        /// </summary>
        private readonly TimeSpan _minimum;
        /// <summary>
        /// Applied to the raw pointer offset before it is added to the original bound; it defaults
        /// to identity.
        /// </summary>
        private readonly Func<TimeSpan, TimeSpan> _decalage;
        private readonly Popup _apercu;
        private readonly Border _cadre;

        /// <summary>
        /// _actif is true from a successful press until release or cancel. _debut is true when the
        /// start edge is being dragged.
        /// </summary>
        private bool _actif, _debut;
        /// <summary>
        /// Top and bottom of the grabbed appointment's on-screen rectangle, captured at press; they
        /// fix the preview's vertical extent.
        /// </summary>
        private double _haut, _bas;
        private RdvSf _rdv;
        private object _donnee;
        /// <summary>
        /// _deb0/_fin0 are the item's times at press and _deb/_fin are the current proposal.
        /// _heureAppui is the time under the pointer at press, the origin of every offset.
        /// </summary>
        private DateTime _heureAppui, _deb0, _fin0, _deb, _fin;
        private DateTime _affDeb0, _affFin0;

        /// <summary>
        /// Property named "Appointment" on the appointment control, looked up whether public or
        /// not. It is used when a control's DataContext is not the appointment, and may be null if
        /// no such property exists.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo _rdvInterne =
            typeof(ControleRdvSf).GetProperty("Appointment",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <param name="heures">L'horaire que l'élément porte, ou null s'il ne doit
        /// pas être étiré.</param>
        /// <param name="autorise">L'étirement de l'élément est-il permis.</param>
        /// <param name="arrondi">Quantification de l'heure lâchée sous le curseur.</param>
        /// <param name="minimum">Durée plancher de l'intervention.</param>
        public EtirementPlanning(SchedulerSf pl,
            Func<double, DateTime?> heureSousX, Func<DateTime, double?> xSousHeure,
            Func<object, (DateTime Deb, DateTime Fin)?> heures,
            Func<object, bool> autorise,
            Action<object, DateTime, DateTime> enregistre,
            Func<DateTime, DateTime> arrondi,
            Func<DateTime, DateTime, string> texteBulle, BulleHeure bulle,
            TimeSpan minimum,
            Func<TimeSpan, TimeSpan> decalage = null)
        {
            _pl = pl;
            _heureSousX = heureSousX;
            _xSousHeure = xSousHeure;
            _cadre = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x40, 0x33, 0x66, 0x99)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x66, 0x99)),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(4),
                IsHitTestVisible = false
            };
            _apercu = new Popup
            {
                AllowsTransparency = true,
                IsHitTestVisible = false,
                Focusable = false,
                StaysOpen = true,
                Placement = PlacementMode.Relative,
                PlacementTarget = pl,
                Child = _cadre
            };
            _heures = heures;
            _autorise = autorise;
            _enregistre = enregistre;
            _arrondi = arrondi;
            _texteBulle = texteBulle;
            _bulle = bulle;
            _minimum = minimum;
            // Identity when no offset transform is given.
            _decalage = decalage ?? (d => d);

            // Preview (tunnelling) events let these handlers run before the scheduler's own
            // handling; setting Handled keeps the scheduler from acting on the same gesture.
            pl.PreviewMouseMove += SourisBouge;
            pl.PreviewMouseLeftButtonDown += Appui;
            pl.PreviewMouseLeftButtonUp += Lacher;
            // Perdre la capture en plein glissé (fenêtre réduite, Alt-Tab...) doit
            // annuler l'étirement, pas le laisser actif.
            pl.LostMouseCapture += (_, _) => { if (_actif) Annule(); };
            pl.PreviewKeyDown += (_, e) =>
            {
                // Releasing capture raises LostMouseCapture, which runs Annule, so Escape discards
                // the drag without saving.
                if (_actif && e.Key == Key.Escape) { e.Handled = true; pl.ReleaseMouseCapture(); }
            };
        }

        public bool Actif => _actif;

        /// <summary>Bord d'un rendez-vous étirable sous le curseur : le plus
        /// proche parmi tous les rendez-vous affichés.</summary>
        private bool BordSous(Point pt, out RdvSf rdv, out bool debut)
            => BordSous(pt, out rdv, out debut, out _);

        /// <summary>
        /// Scans every appointment control. The pointer must lie within the control's vertical
        /// span. Each edge zone reaches Zone px outside and min(Zone, width/3) px inside, and the
        /// closest edge wins. Example: for a 12 px wide appointment the inner reach is 4 px, so a
        /// pointer 3 px right of the left edge selects the start edge at distance 3.
        /// </summary>
        private bool BordSous(Point pt, out RdvSf rdv, out bool debut, out Rect cadre)
        {
            rdv = null;
            debut = false;
            cadre = Rect.Empty;
            double meilleur = double.MaxValue;
            foreach (var ctl in Controles(_pl))
            {
                if (!ctl.IsVisible || ctl.ActualWidth <= 0) continue;
                var r = ctl.DataContext as RdvSf;
                // Fallback through reflection; any exception there leaves r null and the control
                // is skipped.
                try { r ??= _rdvInterne?.GetValue(ctl) as RdvSf; } catch { }
                if (r == null) continue;
                if (_heures(r.Data) == null) continue;
                Rect cadreRdv;
                try
                {
                    // TransformToAncestor throws when the control is not under _pl, so such
                    // controls are skipped.
                    cadreRdv = ctl.TransformToAncestor(_pl)
                        .TransformBounds(new Rect(0, 0, ctl.ActualWidth, ctl.ActualHeight));
                }
                catch
                {
                    continue;
                }
                if (pt.Y < cadreRdv.Top || pt.Y > cadreRdv.Bottom) continue;

                // Capping the inner reach at a third of the width keeps the two zones apart on
                // narrow appointments. At 12 px wide, the middle 4 px belong to neither edge.
                double dedans = Math.Min(Zone, cadreRdv.Width / 3), d1 = Math.Abs(pt.X - cadreRdv.Left),
                    d2 = Math.Abs(pt.X - cadreRdv.Right);
                if (pt.X >= cadreRdv.Left - Zone && pt.X <= cadreRdv.Left + dedans && d1 < meilleur)
                { meilleur = d1; rdv = r; debut = true; cadre = cadreRdv; }
                // On a narrow appointment both tests can match; the end edge replaces the start
                // edge only when strictly closer.
                if (pt.X >= cadreRdv.Right - dedans && pt.X <= cadreRdv.Right + Zone && d2 < meilleur)
                { meilleur = d2; rdv = r; debut = false; cadre = cadreRdv; }
            }
            return rdv != null;
        }

        /// <summary>
        /// Depth-first walk of the visual tree that does not descend into an appointment control
        /// once found.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ControleRdvSf> Controles(DependencyObject o)
        {
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(o); i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(o, i);
                if (c is ControleRdvSf ac) yield return ac;
                else foreach (var r in Controles(c)) yield return r;
            }
        }

        private void SourisBouge(object sender, MouseEventArgs e)
        {
            var pt = e.GetPosition(_pl);
            if (!_actif)
            {
                // While a button is held outside a drag, the cursor is left to the scheduler.
                if (e.LeftButton == MouseButtonState.Pressed) return;
                bool bord = BordSous(pt, out _, out _);
                _pl.Cursor = bord ? System.Windows.Input.Cursors.SizeWE : null;
                _pl.ForceCursor = bord;
                return;
            }

            e.Handled = true;
            // Outside the time range, the last proposal is kept.
            if (_heureSousX(pt.X) is not DateTime heure) return;
            // The offset is measured from the press time, not from the edge itself, and is always
            // applied to _deb0/_fin0, so grabbing slightly off the edge causes no jump and
            // rounding never accumulates. Example: press at 10:07 with end 11:00, pointer now at
            // 10:37, gives an offset of 30 min and an end of 11:30 before rounding.
            var decalage = _decalage(heure - _heureAppui);
            if (_debut)
            {
                _fin = _fin0;
                _deb = _arrondi(_deb0 + decalage);
                // Example: end 11:00, minimum 15 min, start dragged to 10:55 gives a start of
                // 10:45.
                if (_deb > _fin - _minimum) _deb = _fin - _minimum;
            }
            else
            {
                _deb = _deb0;
                _fin = _arrondi(_fin0 + decalage);
                if (_fin < _deb + _minimum) _fin = _deb + _minimum;
            }
            MontreApercu();
            try { _bulle.Montre(pt, _texteBulle(_deb, _fin)); } catch { }
        }

        private void Appui(object sender, MouseButtonEventArgs e)
        {
            // Double clicks are left unhandled for the scheduler, and a second press during a drag
            // is ignored.
            if (_actif || e.ClickCount > 1) return;
            var pt = e.GetPosition(_pl);
            if (!BordSous(pt, out var rdv, out bool bordDebut, out var cadre)) return;
            if (_heureSousX(pt.X) is not DateTime heure) return;
            // Marked handled even when _autorise refuses, so a press on a forbidden edge does not
            // fall through to the scheduler.
            e.Handled = true;
            if (!_autorise(rdv.Data)) return;
            // Non-null, since BordSous only returns appointments for which _heures gave a value.
            var (deb, fin) = _heures(rdv.Data).Value;
            _rdv = rdv; _donnee = rdv.Data; _debut = bordDebut;
            _heureAppui = heure;
            _deb0 = _deb = deb; _fin0 = _fin = fin;
            _affDeb0 = rdv.StartTime; _affFin0 = rdv.EndTime;
            _haut = cadre.Top; _bas = cadre.Bottom;
            _actif = true;
            _pl.Cursor = System.Windows.Input.Cursors.SizeWE;
            _pl.ForceCursor = true;
            // Capture keeps move and release events coming to _pl even when the pointer leaves it.
            _pl.CaptureMouse();
            MontreApercu();
            try { _bulle.Montre(pt, _texteBulle(_deb, _fin)); } catch { }
        }

        private void MontreApercu()
        {
            try
            {
                // The preview is hidden if either bound has no x position or the captured height
                // is not positive.
                if (_xSousHeure(_deb) is not double x1 || _xSousHeure(_fin) is not double x2 || _bas <= _haut)
                { _apercu.IsOpen = false; return; }
                // Width is kept at least 4 px so a very short span stays visible.
                _cadre.Width = Math.Max(4, x2 - x1);
                _cadre.Height = _bas - _haut;
                // Offsets are relative to _pl because the popup uses PlacementMode.Relative with
                // _pl as target.
                _apercu.HorizontalOffset = x1;
                _apercu.VerticalOffset = _haut;
                if (!_apercu.IsOpen) _apercu.IsOpen = true;
            }
            catch
            {
                _apercu.IsOpen = false;
            }
        }

        private void Lacher(object sender, MouseButtonEventArgs e)
        {
            if (!_actif) return;
            e.Handled = true;
            // _actif is cleared before capture is released, so the LostMouseCapture handler does
            // not also run Annule.
            _actif = false;
            _pl.ReleaseMouseCapture();
            _pl.Cursor = null;
            _pl.ForceCursor = false;
            _bulle.Cache();
            _apercu.IsOpen = false;
            // An unchanged span saves nothing.
            if (_deb == _deb0 && _fin == _fin0) return;
            // Values are copied to locals so that a new drag overwriting the fields cannot alter
            // the queued save.
            var donnee = _donnee;
            var (d, f) = (_deb, _fin);
            // BeginInvoke runs the save after the mouse-up handling has finished.
            _pl.Dispatcher.BeginInvoke(new Action(() => _enregistre(donnee, d, f)));
        }

        /// <summary>
        /// Same teardown as Lacher but without saving. Capture is not released here because the
        /// method runs when capture is already lost.
        /// </summary>
        private void Annule()
        {
            _actif = false;
            _pl.Cursor = null;
            _pl.ForceCursor = false;
            _bulle.Cache();
            _apercu.IsOpen = false;
        }
    }
}
