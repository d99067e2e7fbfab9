/*
 * On-screen keyboard built from fixed rows of characters. Each key button calls Touche with its
 * character, which either toggles case on every letter key or edits the selection of
 * ChampDestination. Place sizes the keys on a grid of eleven columns.
 */
namespace ZalriTix.Commun;

/// <summary>Clavier à l'écran (AZERTY) : chaque touche écrit dans ChampDestination, à la place de
/// la sélection ; ⇧ passe des minuscules aux majuscules.</summary>
public class ClavierTactile : UserControl
{
    /// <summary>
    /// The last row holds only the space character, which Place draws as a wide bar.
    /// </summary>
    private static readonly string[] Rangees = { "1234567890⌫", "azertyuiop/", "qsdfghjklm-", "⇧wxcvbn,.@_", " " };
    private readonly List<(Button touche, int rang, int colonne)> _touches = new();
    private bool _majuscules;

    public TextBox? ChampDestination { get; set; }

    public ClavierTactile()
    {
        BackColor = Theme.Bordure;
        for (int rang = 0; rang < Rangees.Length; rang++)
            for (int colonne = 0; colonne < Rangees[rang].Length; colonne++)
            {
                // Declared inside the loop, so each Click lambda captures its own character.
                char c = Rangees[rang][colonne];
                var b = new Button
                {
                    Text = c == ' ' ? "Espace" : c.ToString(), TabStop = false, FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White, ForeColor = Theme.Texte, Font = new Font(Theme.Police.FontFamily, 14F)
                };
                b.FlatAppearance.BorderColor = Theme.Bordure;
                b.Click += (_, _) => Touche(c);
                _touches.Add((b, rang, colonne));
                Controls.Add(b);
            }
        Resize += (_, _) => Place();
    }

    private void Touche(char c)
    {
        if (c == '⇧')
        {
            _majuscules = !_majuscules;
            // Only single-letter captions change case, so digits, symbols and the Espace caption
            // stay as they are.
            foreach (var (b, _, _) in _touches)
                if (b.Text.Length == 1 && char.IsLetter(b.Text[0]))
                    b.Text = _majuscules ? b.Text.ToUpperInvariant() : b.Text.ToLowerInvariant();
            return;
        }
        TextBox? t = ChampDestination;
        if (t == null) return;
        if (c == '⌫')
        {
            // With nothing selected, the character before the caret is selected so that the empty
            // replacement deletes it; at position zero with no selection, nothing is deleted.
            if (t.SelectionLength == 0 && t.SelectionStart > 0) t.Select(t.SelectionStart - 1, 1);
            t.SelectedText = "";
        }
        else t.SelectedText = (_majuscules ? char.ToUpperInvariant(c) : c).ToString();
        t.Focus();
    }

    /// <summary>Onze touches par rangée sur toute la largeur ; la barre d'espace occupe la dernière.</summary>
    private void Place()
    {
        const int marge = 6;
        // Example: width 666 and height 306 give l 60 and h 60. A normal key is 54 by 54 at x 6 +
        // column × 60, and the space bar starts at x 126 with width 414, covering columns two to
        // eight.
        int l = (Width - marge) / 11, h = (Height - marge) / Rangees.Length;
        foreach (var (b, rang, colonne) in _touches)
            if (rang == Rangees.Length - 1) b.SetBounds(marge + 2 * l, marge + rang * h, 7 * l - marge, h - marge);
            else b.SetBounds(marge + colonne * l, marge + rang * h, l - marge, h - marge);
    }
}
