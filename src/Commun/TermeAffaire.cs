namespace ZalriTix.Commun;

/// <summary>Le mot qui désigne la fiche client dans ce dossier (PARAMDOSSIER.TERMEAFFAIRE),
/// « Affaire » par défaut.</summary>
public static class TermeAffaire
{
    public const string Defaut = "Affaire";

    public static string Nom
    {
        get
        {
            string terme = Convert.ToString(Bdd.Valeur("SELECT FIRST 1 TERMEAFFAIRE FROM PARAMDOSSIER ORDER BY IDPARAMDOSSIER") ?? "")?.Trim() ?? "";
            return terme == "" ? Defaut : char.ToUpper(terme[0]) + terme.Substring(1);
        }
    }

    public static string Min => Nom.ToLower();

    /// <summary>Largeur du libellé d'un champ titré du terme : la largeur prévue pour
    /// « Affaire », à l'échelle du terme quand il est plus long.</summary>
    public static int LargeurLibelle(int defaut)
    {
        int terme = TextRenderer.MeasureText(Nom, Control.DefaultFont).Width;
        int affaire = TextRenderer.MeasureText(Defaut, Control.DefaultFont).Width;
        return Math.Max(defaut, defaut * terme / Math.Max(1, affaire));
    }
}
