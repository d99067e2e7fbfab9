namespace ZalriTix.Commun;

/// <summary>Position d'un séparateur retrouvée d'une ouverture à l'autre (fenetres.ini du poste,
/// section de la fenêtre, clé du nom du séparateur).</summary>
public static class MemoireSeparateurs
{
    private static string Fichier => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalriTix", "fenetres.ini");

    public static void Active(SplitContainer s)
    {
        string Section() => (s.FindForm()?.GetType().FullName ?? "") + ".Separateurs";
        s.HandleCreated += (_, _) =>
        {
            int d = (int)Outils.Val(Outils.IniLit(Section(), s.Name, "", Fichier));
            int taille = s.Orientation == Orientation.Vertical ? s.Width : s.Height;
            if (d >= s.Panel1MinSize && d <= taille - s.Panel2MinSize - s.SplitterWidth) s.SplitterDistance = d;
        };
        s.HandleDestroyed += (_, _) => Outils.IniEcrit(Section(), s.Name, s.SplitterDistance.ToString(), Fichier);
    }
}
