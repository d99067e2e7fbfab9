/*
 * Draws one appointment straight into a DrawingContext instead of building child elements. It
 * draws a rounded background and border, a one-line bold title, a wrapped detail and a bottom row
 * of icons, all taken from a TacheRdv set through Tache. Everything is drawn inside a rounded
 * clip, with nested clips for the icon row and the detail so neither spills over the other.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ZalriTix.Fenetres;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace ZalriTix.Commun;

// Gabarit d'un rendez-vous dessine en direct sur la cellule du calendrier hebdo :
// fond du type de tache, titre en gras, detail dessous, icones liees en bas (fait, important, client, crv,
// verrou, repete, duplique). Lie au RDV via la propriete Tache.
public sealed class DessinTache : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any new Tache value run OnRender again.
    /// </summary>
    public static readonly DependencyProperty TacheProperty =
        DependencyProperty.Register(nameof(Tache), typeof(object), typeof(DessinTache),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public object Tache
    {
        get => GetValue(TacheProperty);
        set => SetValue(TacheProperty, value);
    }

    private static readonly Typeface Police = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface PoliceGras = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    /// <summary>
    /// Frozen so the one static pen can be shared by every instance.
    /// </summary>
    private static readonly Pen Bord = Fige(new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, 0, 0, 0)), 0.5));
    private static Pen Fige(Pen p) { p.Freeze(); return p; }

    /// <summary>
    /// Reports zero desired size, so the element never enlarges its cell and draws in whatever size
    /// layout arranges.
    /// </summary>
    protected override Size MeasureOverride(Size disponible) => new(0, 0); // ne prend pas de place

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Nothing is drawn at zero size or when Tache holds anything but a TacheRdv.
        if (w <= 0 || h <= 0 || Tache is not Fenetres.Fen_Demarrage.TacheRdv vm) return;

        // Inset by half the 0.5 pen width so the border stroke falls fully inside the element.
        Rect cadre = new(0.25, 0.25, Math.Max(0, w - 0.5), Math.Max(0, h - 0.5));
        var clip = new RectangleGeometry(new Rect(0, 0, w, h), 4, 4); // coins arrondis
        dc.PushClip(clip);
        dc.DrawRoundedRectangle(vm.Fond, Bord, cadre, 4, 4);

        const double marge = 4.5;
        double largeurTexte = w - 2 * marge;
        double y = 2.5;
        double echelle = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Brush texte = vm.Texte ?? Brushes.Black;

        // Titre (1 ligne), puis detail (lignes restantes, coupees par le clip). On reserve en bas la ligne d'icones.
        if (largeurTexte > 1)
        {
            if (!string.IsNullOrEmpty(vm.Titre))
            {
                var t = new FormattedText(vm.Titre, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                    PoliceGras, 11, texte, echelle) { MaxTextWidth = largeurTexte, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
                dc.DrawText(t, new Point(marge, y));
                y += t.Height;
            }
            else y += Math.Ceiling(11 * PoliceGras.FontFamily.LineSpacing);
        }

        bool icones = vm.VisIcones == Visibility.Visible;
        double fin = h - 0.5;
        if (icones)
        {
            // The 16-pixel icon row sits 10 pixels above the bottom edge: for h = 60, iy = 33.5,
            // and fin stops the detail there.
            double iy = h - 0.5 - 10 - 16; // ligne d'icones ancree en bas
            fin = iy;
            dc.PushClip(new RectangleGeometry(new Rect(marge, iy, Math.Max(0, w - marge - 2.5), 16)));
            double x = marge;
            Icone(dc, vm.ImgFait, vm.VisFait, ref x, iy);
            Icone(dc, vm.ImgImportant, vm.VisImportant, ref x, iy);
            Icone(dc, vm.ImgClient, vm.VisClient, ref x, iy);
            Icone(dc, vm.ImgCrv, vm.VisCrv, ref x, iy);
            Icone(dc, vm.ImgVerrou, vm.VisVerrou, ref x, iy);
            Icone(dc, vm.ImgRepete, vm.VisRepete, ref x, iy);
            Icone(dc, vm.ImgDuplique, vm.VisDuplique, ref x, iy);
            dc.Pop();
        }

        // Detail is drawn only if more than 4 pixels remain between the title and the icons or the
        // bottom.
        if (!string.IsNullOrEmpty(vm.Detail) && largeurTexte > 1 && fin - y > 4)
        {
            var d = new FormattedText(vm.Detail, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                Police, 10, texte, echelle) { MaxTextWidth = largeurTexte };
            dc.PushClip(new RectangleGeometry(new Rect(marge, y, largeurTexte, fin - y)));
            dc.DrawText(d, new Point(marge, y));
            dc.Pop();
        }

        // Pops the rounded clip pushed before the background.
        dc.Pop();
    }

    private static void Icone(DrawingContext dc, ImageSource? img, Visibility vis, ref double x, double y)
    {
        if (vis != Visibility.Visible || img == null) return;
        dc.DrawImage(img, new Rect(x, y, 16, 16));
        // Each drawn icon takes 16 pixels plus a 2-pixel gap; hidden or missing icons take no
        // place, so the rest close up.
        x += 18;
    }
}
