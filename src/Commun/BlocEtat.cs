using System.Collections.Concurrent;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>Cadrage horizontal d'un texte dans sa colonne.</summary>
public enum CadrageH { Gauche, Centre, Droite }

/// <summary>Cadrage vertical d'une ligne dans sa rubrique : en haut ou au milieu.</summary>
public enum CadrageV { Haut, Centre }

/// <summary>Mesures d'une police, en multiples de sa taille.</summary>
public static class PolicesEtat
{
    static readonly ConcurrentDictionary<string, (float Ascendant, float Hauteur, float Interligne)> _mesures = new();

    /// <summary>Ascendant, hauteur (ascendant + descendant) et interligne de la police.</summary>
    public static (float Ascendant, float Hauteur, float Interligne) De(string police)
        => _mesures.GetOrAdd(police ?? "Arial", nom =>
        {
            FontFamily famille;
            try { famille = new FontFamily(nom); }
            catch (ArgumentException) { famille = FontFamily.GenericSansSerif; }
            using (famille)
            {
                float em = famille.GetEmHeight(FontStyle.Regular);
                float asc = famille.GetCellAscent(FontStyle.Regular), desc = famille.GetCellDescent(FontStyle.Regular);
                return (asc / em, (asc + desc) / em, famille.GetLineSpacing(FontStyle.Regular) / em);
            }
        });
}

/// <summary>Dimensions des blocs d'un état (en millimètres) et barres des codes barres.</summary>
public static class BlocEtat
{
    /// <summary>Hauteur d'une ligne de texte, en millimètres.</summary>
    public static float HauteurLigne(float taille, string police = "Arial")
        => PolicesEtat.De(police).Interligne * taille * 25.4f / 72f;

    /// <summary>Hauteur réservée au texte en clair sous les barres : le quart du code barres.</summary>
    public static float HauteurTexteCodeBarres(float h) => h / 4;

    /// <summary>Taille (points) du texte en clair : un corps qui remplit sa hauteur.</summary>
    public static float TailleTexte(float h) => HauteurTexteCodeBarres(h) * 72f / 25.4f;

    // Code 128 : largeurs barre/espace/barre... des valeurs 0 à 105, puis l'arrêt (106).
    static readonly string[] Motifs = (
        "212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 122231 113222 " +
        "123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 212123 212321 " +
        "232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 112133 112331 132131 113123 113321 133121 " +
        "313121 211331 231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 314111 221411 431111 111224 " +
        "111422 121124 121421 141122 141221 112214 112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 " +
        "111242 121142 121241 114212 124112 124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 " +
        "114311 411113 411311 113141 114131 311141 411131 211412 211214 211232 2331112").Split(' ');

    /// <summary>
    /// Barres Code 128 (jeux B et C) du texte, dans une largeur l (mm) : retrait à gauche et largeur
    /// d'une barre fine en mm (un nombre entier de points à la résolution dpi), et la suite des
    /// largeurs barre/espace en barres fines. Null si le texte est vide ou hors ASCII imprimable.
    /// </summary>
    public static (float Recule, float LargeurBarre, string Modules)? Barres(string texte, float l, float dpi)
    {
        if (string.IsNullOrEmpty(texte) || texte.Any(c => c < ' ' || c > '\u007f')) return null;
        var valeurs = new List<int>();
        char jeu = ' ';
        void Jeu(char j)
        {
            if (jeu != j) valeurs.Add(jeu == ' ' ? (j == 'C' ? 105 : 104) : (j == 'C' ? 99 : 100));
            jeu = j;
        }
        for (int i = 0; i < texte.Length;)
        {
            int r = 0;
            while (i + r < texte.Length && texte[i + r] >= '0' && texte[i + r] <= '9') r++;
            // Le jeu C (deux chiffres par symbole) pour 4 chiffres au début ou à la fin, 6 ailleurs.
            if (r >= (i == 0 || i + r == texte.Length ? 4 : 6))
            {
                if (r % 2 == 1) { Jeu('B'); valeurs.Add(texte[i++] - ' '); r--; }
                Jeu('C');
                for (; r > 0; r -= 2, i += 2) valeurs.Add((texte[i] - '0') * 10 + texte[i + 1] - '0');
            }
            else { Jeu('B'); valeurs.Add(texte[i++] - ' '); }
        }
        int controle = valeurs[0];
        for (int k = 1; k < valeurs.Count; k++) controle += k * valeurs[k];
        valeurs.Add(controle % 103);
        valeurs.Add(106);

        var modules = new StringBuilder();
        foreach (int v in valeurs) modules.Append(Motifs[v]);
        // 11 barres fines par symbole, 13 pour l'arrêt, et une marge de 10 de chaque côté.
        int total = valeurs.Count * 11 + 2 + 20;
        float points = l * dpi / 25.4f;
        float barre = System.Math.Max(1, (float)System.Math.Floor(points / total)) * 25.4f / dpi;
        return ((l - (total - 20) * barre) / 2, barre, modules.ToString());
    }
}
