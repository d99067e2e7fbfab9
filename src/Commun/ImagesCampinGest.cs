namespace ZalriTix.Commun;

/// <summary>Images de l'interface, lues dans Parametres.DossierImages ; null quand l'image
/// manque (l'appelant affiche alors du texte). Une image lue est gardée et partagée.</summary>
public static class ImagesCampinGest
{
    private static readonly Dictionary<string, Image?> _lues = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>taille : côté voulu en pixels, 0 pour la taille du fichier.</summary>
    public static Image? Charge(string nom, int taille = 0)
    {
        string cle = nom + "|" + taille;
        if (_lues.TryGetValue(cle, out Image? image)) return image;
        string fichier = Path.Combine(Parametres.DossierImages, nom);
        try
        {
            if (File.Exists(fichier))
            {
                using var lue = Image.FromFile(fichier);
                image = taille > 0 ? new Bitmap(lue, taille, taille) : new Bitmap(lue);
            }
        }
        catch (Exception) { image = null; }
        return _lues[cle] = image;
    }
}
