namespace ZalriTix.Commun;

/// <summary>Ce que propose cette édition du logiciel.</summary>
public static class Edition
{
    /// <summary>Clavier tactile à l'écran dans les saisies de code ; un poste peut le refuser
    /// (NePasUtiliserClavierVirtuel de connexion.ini).</summary>
    public static bool ClavierVirtuel => true;

    /// <summary>Fond des en-têtes de colonnes des tableaux du planning (le bleu clair des titres).</summary>
    public static Color CouleurEnteteTable => Look.FondTitre;
}
