using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Syncfusion.UI.Xaml.Scheduler;
using Point = System.Windows.Point;

namespace ZalriTix.Commun;

// Bulle des plannings : l'horaire d'arrivée pendant un glissé, un étirement ou une création,
// posée près du curseur au-dessus du planning.
public sealed class BulleHeure
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private readonly SfScheduler _pl;
    private readonly Popup _popup;
    private readonly TextBlock _texte = new() { FontSize = 12, Foreground = Look.Pinceau("#1B2B3C") };

    public BulleHeure(SfScheduler pl)
    {
        _pl = pl;
        // Ni clic ni focus : la bulle ne prend jamais la souris au glissé en cours.
        _popup = new Popup
        {
            AllowsTransparency = true, IsHitTestVisible = false, Focusable = false, StaysOpen = true,
            Placement = PlacementMode.Relative, PlacementTarget = pl,
            Child = new Border
            {
                Background = System.Windows.Media.Brushes.White, BorderBrush = Look.Pinceau("#B8C4D2"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 3, 6, 3), IsHitTestVisible = false, Child = _texte
            }
        };
    }

    /// <summary>Montre le texte près du point (coordonnées du planning).</summary>
    public void Montre(Point pt, string texte)
    {
        _texte.Text = texte;
        _popup.HorizontalOffset = pt.X + 14;
        _popup.VerticalOffset = pt.Y + 18;
        if (!_popup.IsOpen) _popup.IsOpen = true;
    }

    /// <summary>Montre le texte près du curseur : pendant un glisser-déposer, seule la position de l'écran suit la souris.</summary>
    public void MontreSouris(string texte) =>
        Montre(_pl.PointFromScreen(new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y)), texte);

    public void Cache() => _popup.IsOpen = false;

    /// <summary>"09:00 - 10:30", précédé du jour ("lun. 13  09:00 - mar. 14  10:30") si avecJour.</summary>
    public static string Texte(DateTime debut, DateTime fin, bool avecJour)
    {
        if (!avecJour) return debut.ToString("HH:mm") + " - " + fin.ToString("HH:mm");
        return debut.ToString("ddd d", Fr) + "  " + debut.ToString("HH:mm") + " - "
            + (fin.Date == debut.Date ? "" : fin.ToString("ddd d", Fr) + "  ") + fin.ToString("HH:mm");
    }

    /// <summary>Jours seuls, dernier jour compris : "lundi 13" ou "lundi 13 - mercredi 15".</summary>
    public static string TexteJours(DateTime debut, DateTime fin) =>
        fin.Date <= debut.Date ? debut.ToString("dddd d", Fr) : debut.ToString("dddd d", Fr) + " - " + fin.ToString("dddd d", Fr);
}
