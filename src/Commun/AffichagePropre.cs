using System.Reflection;

namespace ZalriTix.Commun;

/// <summary>Dessin sans scintillement : la fenêtre est peinte en double tampon.</summary>
public static class AffichagePropre
{
    public static void Active(Form f)
        => typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(f, true);
}
