/*
 * Horizontal progress bar that paints a light grey background and a filled part proportional to
 * Valeur within BorneMin..BorneMax. It starts hidden.
 */
namespace ZalriTix.Fenetres;

using ZalriTix.Commun;


/// <summary>
/// Jauge horizontale simple : rectangle gris clair + remplissage bordeaux proportionnel.
/// </summary>
public class JaugeImport : Control
{
    public int BorneMin { get; set; } = 1;
    public int BorneMax { get; set; } = 100;

    private int _valeur;
    public int Valeur
    {
        get => _valeur;
        // Update repaints at once, so the bar moves even while the UI thread is busy in a long
        // loop.
        set { _valeur = value; Invalidate(); Update(); }
    }

    public JaugeImport()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (var fond = new SolidBrush(Theme.GrisClair))
        e.Graphics.FillRectangle(fond, ClientRectangle);
        int plage = BorneMax - BorneMin;
        // Example with the default bounds 1..100: Valeur 50 gives 49/99, about 0.49 of the width.
        // Values outside the bounds are clamped, and a range of zero or less fills the whole bar.
        double part = plage <= 0 ? 1 : Math.Clamp((double)(Valeur - BorneMin) / plage, 0, 1);
        using (var barre = new SolidBrush(Theme.Bordeaux))
            e.Graphics.FillRectangle(barre, 0, 0, (int)Math.Round(Width * part), Height);
    }
}
