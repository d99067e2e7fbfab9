using System.Runtime.CompilerServices;

namespace ZalriTix.Commun;

/// <summary>Mise à l'échelle de l'écran : les fenêtres sont dessinées pour 96 ppp et agrandies
/// une fois, à leur chargement, selon la résolution du moniteur.</summary>
public static class EchelleEcran
{
    private static readonly ConditionalWeakTable<Form, object> _faites = new();

    /// <summary>Rapport de la résolution de l'écran à 96 ppp (1 à 100 %).</summary>
    public static float Facteur { get; } = LitFacteur();

    /// <summary>Vrai pendant qu'une fenêtre est mise à l'échelle.</summary>
    public static bool EnCours { get; private set; }

    public static int Px(int n) => (int)Math.Round(n * Facteur);

    public static bool EstFaite(Form? f) => f != null && _faites.TryGetValue(f, out _);

    /// <summary>Agrandit la fenêtre et ses contrôles selon Facteur ; une seule fois par fenêtre.</summary>
    public static void Applique(Form f)
    {
        if (EstFaite(f)) return;
        _faites.Add(f, new object());
        if (Facteur == 1f) return;
        EnCours = true;
        try { f.Scale(new SizeF(Facteur, Facteur)); }
        finally { EnCours = false; }
    }

    private static float LitFacteur()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX > 0 ? g.DpiX / 96f : 1f;
        }
        catch (Exception) { return 1f; }
    }
}
