/*
 * Replaces the SplitContainer's own drag with mouse handlers. Pressing on the splitter starts a
 * drag, moving sets SplitterDistance at once within the panel minimums, and releasing ends the
 * drag and calls apres.
 */
namespace ZalriTix.Commun;

/// <summary>Séparateur qui déplace les volets en direct pendant le glissement, sans la barre
/// fantôme de Windows ; apres est appelé au lâcher.</summary>
public static class SeparateurDirect
{
    public static void Active(SplitContainer s, Action? apres)
    {
        bool glisse = false;
        int prise = 0;
        bool vertical() => s.Orientation == Orientation.Vertical;
        int position(MouseEventArgs e) => vertical() ? e.X : e.Y;
        // Fixing the splitter turns off the built-in drag and its ghost bar.
        s.IsSplitterFixed = true;
        s.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || !s.SplitterRectangle.Contains(e.Location)) return;
            glisse = true;
            // prise keeps the point in the bar where the mouse grabbed it, so the bar doesn't jump
            // under the cursor.
            prise = position(e) - s.SplitterDistance;
            s.Capture = true;
        };
        s.MouseMove += (_, e) =>
        {
            if (!glisse)
            {
                s.Cursor = s.SplitterRectangle.Contains(e.Location) ? (vertical() ? Cursors.VSplit : Cursors.HSplit) : Cursors.Default;
                return;
            }
            // Example: width 800, Panel2MinSize 25 and SplitterWidth 4 give a maximum of 771.
            int maxi = (vertical() ? s.Width : s.Height) - s.Panel2MinSize - s.SplitterWidth;
            int d = Math.Max(s.Panel1MinSize, Math.Min(maxi, position(e) - prise));
            if (d != s.SplitterDistance) { s.SplitterDistance = d; s.Update(); }
        };
        s.MouseUp += (_, _) =>
        {
            // apres runs only after a drag that started on the splitter.
            if (!glisse) return;
            glisse = false;
            s.Capture = false;
            apres?.Invoke();
        };
    }
}
