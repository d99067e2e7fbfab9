using System.Runtime.CompilerServices;

namespace ZalriTix.Commun;

/// <summary>Position (et taille d'une fenêtre redimensionnable) retrouvée d'une ouverture à
/// l'autre, dans fenetres.ini du poste ; une fenêtre agrandissable retrouve aussi son état agrandi.</summary>
public static class PositionFenetre
{
    private static readonly ConditionalWeakTable<Form, StrongBox<bool>> _suivies = new();

    private static string Fichier => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalriTix", "fenetres.ini");

    /// <summary>Appelable plusieurs fois sur une fenêtre : le second appel peut seulement la
    /// rendre agrandissable.</summary>
    public static void Memorise(Form f, bool agrandissable = false)
    {
        if (_suivies.TryGetValue(f, out var suivie)) { suivie.Value |= agrandissable; return; }
        var agrandir = new StrongBox<bool>(agrandissable);
        _suivies.Add(f, agrandir);
        f.Load += (_, _) => Restaure(f, agrandir.Value);
        f.FormClosing += (_, _) => Enregistre(f, agrandir.Value);
    }

    private static bool Redimensionnable(Form f) => f.FormBorderStyle is FormBorderStyle.Sizable or FormBorderStyle.SizableToolWindow;

    private static void Restaure(Form f, bool agrandissable)
    {
        string[] v = Outils.IniLit(f.GetType().FullName, "Position", "", Fichier).Split(';');
        if (v.Length < 5) return;
        var r = new Rectangle((int)Outils.Val(v[0]), (int)Outils.Val(v[1]), (int)Outils.Val(v[2]), (int)Outils.Val(v[3]));
        // Un écran débranché depuis : la fenêtre garde sa place par défaut.
        if (r.Width <= 0 || r.Height <= 0 || !Screen.AllScreens.Any(e => e.WorkingArea.IntersectsWith(r))) return;
        f.StartPosition = FormStartPosition.Manual;
        f.Location = r.Location;
        if (Redimensionnable(f)) f.Size = r.Size;
        if (agrandissable && v[4] == "1") f.WindowState = FormWindowState.Maximized;
    }

    private static void Enregistre(Form f, bool agrandissable)
    {
        Rectangle r = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
        string agrandie = agrandissable && f.WindowState == FormWindowState.Maximized ? "1" : "0";
        Outils.IniEcrit(f.GetType().FullName, "Position", $"{r.X};{r.Y};{r.Width};{r.Height};{agrandie}", Fichier);
    }
}
