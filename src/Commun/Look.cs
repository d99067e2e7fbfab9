namespace ZalriTix.Commun;

/// <summary>Couleurs de la fenêtre principale et des planning (Windows Forms et WPF).</summary>
public static class Look
{
    public static readonly Color Fond = Color.FromArgb(244, 247, 250);
    public static readonly Color BarreEtat = Color.FromArgb(214, 222, 230);
    public static readonly Color TexteTitre = Color.FromArgb(27, 43, 60);
    public static readonly Color ClairCote = Color.White;
    public static readonly Color Cadre = Color.FromArgb(184, 196, 210);
    public static readonly Color FondTitre = Color.FromArgb(227, 236, 245);
    public static readonly Brush Fonce = new SolidBrush(TexteTitre);

    /// <summary>Carte : fond blanc bordé du cadre.</summary>
    public static void Carte(Control c)
    {
        c.BackColor = Color.White;
        c.Paint += (_, e) => { using var stylo = new Pen(Cadre); e.Graphics.DrawRectangle(stylo, 0, 0, c.Width - 1, c.Height - 1); };
    }

    /// <summary>Pinceau WPF figé d'une couleur "#RRGGBB".</summary>
    public static System.Windows.Media.Brush Pinceau(string couleur)
    {
        var pinceau = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(couleur));
        pinceau.Freeze();
        return pinceau;
    }
}

/// <summary>Relief d'une barre : un trait clair sur son bord haut.</summary>
public static class Ombre
{
    public static void DessinRelief(Graphics g, Color clair)
    {
        using var stylo = new Pen(clair);
        RectangleF zone = g.VisibleClipBounds;
        g.DrawLine(stylo, zone.Left, 0, zone.Right, 0);
    }
}
