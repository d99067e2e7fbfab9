using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;

namespace ZalriTix.Commun
{
    /// <summary>Page de dessin : ses unités sont des points.</summary>
    public sealed class Feuille
    {
        public Graphics G { get; }
        public float Dpi { get; }

        public Feuille(Graphics g, float dpi)
        {
            G = g; Dpi = dpi;
            // Every drawing call works in points from here on. P and Police scale by Dpi on top of
            // that, so at 72 dpi P(25.4) gives 72 points.
            g.PageUnit = GraphicsUnit.Point;
        }

        /// <summary>Millimètres vers la résolution du dessin.</summary>
        public float P(float mm) => mm * Dpi / 25.4f;
    }

    /// <summary>
    /// Mise en page d'un état : texte, cadres, images et codes barres.
    /// </summary>
    public static class DessinEtat
    {
        /// <summary>Conversion points PDF vers millimètres.</summary>
        static float Mm(float points) => points * 25.4f / 72f;

        /// <summary>Police aux dimensions de l'état (taille en points PDF).</summary>
        public static Font Police(Feuille f, float taille, bool gras, string police = "Arial")
            => new Font(police ?? "Arial",
                taille * f.Dpi / 72f,
                gras ? FontStyle.Bold : FontStyle.Regular,
                GraphicsUnit.Point);

        /// <summary>
        /// Écart, depuis le haut d'une rubrique, de la ligne de base du texte,
        /// en millimètres, selon la taille, l'interligne et la police.
        /// </summary>
        public static float LigneDeBase(float taille, float interligne,
            string police = "Arial")
        {
            var mesures = PolicesEtat.De(police);
            // The bracketed factor is in multiples of the font size, and Mm turns it into
            // millimetres: at 12 points one unit is 12 × 25.4 / 72 ≈ 4.23 mm.
            return ((interligne - mesures.Hauteur) / 2
                + mesures.Ascendant) * Mm(taille);
        }

        /// <summary>
        /// Une ligne du texte d'une rubrique, centrée verticalement dans la
        /// rubrique (ou remontée en haut) et coupée à la largeur de la rubrique.
        /// </summary>
        public static void TexteLigne(Feuille f, string texte, float taille, bool gras,
            float x, float y, float l, float h, CadrageH cadrage, CadrageV vertical, float dy,
            string police = "Arial")
        {
            // Null or empty text draws nothing and is never measured.
            if (string.IsNullOrEmpty(texte)) return;
            float hl = BlocEtat.HauteurLigne(taille, police);
            // When centred, the line sits in the middle of the box: h = 10 mm with a 4 mm line
            // leaves 3 mm above. Otherwise the line is raised 0.25 mm above the top of the box.
            float haut = vertical == CadrageV.Centre ? (h - hl) / 2 : -0.25f;
            float baseLigne = y + dy + haut + LigneDeBase(taille, PolicesEtat.De(police).Interligne, police);
            // The text starts 1 mm inside the left edge, and its column stops 0.87 mm short of the
            // right edge. It is always cut to that width.
            Ecrit(f, texte, taille, gras, x + 1, l - 1 - 0.87f, baseLigne, cadrage, true, police);
        }

        static StringFormat Format(StringAlignment alignement)
        {
            var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            // Trailing spaces count and wrapping is off, so the measured width is that of one
            // drawn line, spaces included.
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            format.Alignment = alignement;
            return format;
        }

        static float Largeur(Feuille f, string s, Font police)
        {
            using var format = Format(StringAlignment.Near);
            // A layout width of int.MaxValue measures the text on one line with no limit.
            return f.G.MeasureString(s, police, int.MaxValue, format).Width;
        }

        /// <param name="cadrage">Cadrage du texte dans sa colonne : à gauche,
        /// centré ou aligné à droite.</param>
        /// <param name="couper">Tronquer le texte à la largeur de sa colonne.</param>
        public static void Ecrit(Feuille f, string texte, float taille, bool gras,
            float x, float largeur, float baseLigne, CadrageH cadrage, bool couper,
            string nomPolice = "Arial")
        {
            using var police = Police(f, taille, gras, nomPolice);
            // A width of at least 0.1 mm keeps the cut below from working against a zero or
            // negative width.
            float l = f.P(System.Math.Max(0.1f, largeur));

            if (couper && Largeur(f, texte, police) > l)
            {
                // Characters are removed from the end until the prefix fits. The result is the
                // longest fitting prefix, or empty when even the first character is too wide. Each
                // step measures the text again.
                int n = texte.Length;
                while (n > 1 && Largeur(f, texte.Substring(0, n - 1), police) > l) n--;
                texte = texte.Substring(0, n - 1);
            }

            // This is the ascent in points, the font's unit: a cell ascent of 1600 on a 2048 em at
            // 10 points gives 7.81. DrawString places the top of the line, so subtracting the
            // ascent puts the baseline at baseLigne.
            float ascendant = police.FontFamily.GetCellAscent(police.Style)
                                        * police.Size / police.FontFamily.GetEmHeight(police.Style);
            // The anchor must match the alignment below: the middle of the column for Center, its
            // right edge for Far.
            float origine = cadrage switch
            {
                CadrageH.Centre => f.P(x) + l / 2,
                CadrageH.Droite => f.P(x) + l,
                _ => f.P(x)
            };
            using var format = Format(cadrage switch
            {
                CadrageH.Centre => StringAlignment.Center,
                CadrageH.Droite => StringAlignment.Far,
                _ => StringAlignment.Near
            });
            f.G.DrawString(texte, police, Brushes.Black,
                new PointF(origine, f.P(baseLigne) - ascendant), format);
        }

        /// <summary>Découpe un texte aux dimensions voulues, aux sauts de ligne près.</summary>
        public static List<string> Lignes(Feuille f, string texte, float taille, bool gras,
            float largeur, string nomPolice = "Arial")
        {
            var lignes = new List<string>();
            using var police = Police(f, taille, gras, nomPolice);
            float l = f.P(largeur);

            // Null text counts as empty. Removing \r makes CRLF and LF breaks alike. Every
            // paragraph, blank ones included, gives at least one line.
            foreach (string paragraphe in (texte ?? "").Replace("\r", "").Split('\n'))
            {
                string courante = "";
                foreach (string mot in paragraphe.Split(' '))
                {
                    string essai = courante == "" ? mot : courante + " " + mot;
                    // The first word of a line is always kept, so a word wider than the column
                    // stays whole and overflows rather than being split.
                    if (courante != "" && Largeur(f, essai, police) > l)
                    {
                        lignes.Add(courante);
                        courante = mot;
                    }
                    else courante = essai;
                }
                lignes.Add(courante);
            }
            return lignes;
        }

        /// <summary>
        /// Rectangle noir plein, ou en pointillé (tirets de la longueur voulue,
        /// espacés d'autant) si un tiret est donné.
        /// </summary>
        public static void Rectangle(Feuille f, float x, float y, float l, float h, float tiret = 0)
        {
            // Edges are rounded to whole units. A rectangle of zero or negative size is widened to
            // one unit, so a thin rule still prints.
            float x1 = (float)System.Math.Round(f.P(x)),
                  y1 = (float)System.Math.Round(f.P(y)),
                  x2 = (float)System.Math.Round(f.P(x + l)),
                  y2 = (float)System.Math.Round(f.P(y + h));
            if (y2 <= y1) y2 = y1 + 1;
            if (x2 <= x1) x2 = x1 + 1;

            if (tiret <= 0)
            {
                f.G.FillRectangle(Brushes.Black, x1, y1, x2 - x1, y2 - y1);
                return;
            }

            // Dashes run along x only. Each is at least one unit long, gaps equal dashes, and the
            // last dash is clipped at x2. With x1 = 0, x2 = 10 and a dash of 3, the dashes cover
            // 0–3 and 6–9.
            float longueurTiret = System.Math.Max(1, (float)System.Math.Round(f.P(tiret)));
            for (float debut = x1; debut < x2; debut += 2 * longueurTiret)
                f.G.FillRectangle(Brushes.Black, debut, y1, System.Math.Min(longueurTiret, x2 - debut), y2 - y1);
        }

        /// <summary>Image (logo) aux dimensions voulues, en conservant ses proportions.</summary>
        public static void Image(Feuille f, byte[] octets, float x, float y, float l, float h)
        {
            // Any failure, including null or unreadable bytes, just leaves the image out.
            try
            {
                using var flux = new MemoryStream(octets);
                using var image = System.Drawing.Image.FromStream(flux);
                // The smaller ratio fits the whole image in the box, anchored top-left: a 400×100
                // image in a 200×100 box is scaled by 0.5 to 200×50.
                float echelle = System.Math.Min(f.P(l) / image.Width, f.P(h) / image.Height);
                f.G.DrawImage(image, f.P(x), f.P(y), image.Width * echelle, image.Height * echelle);
            }
            catch (System.Exception) { /* image illisible : on n'imprime pas */ }
        }

        /// <summary>
        /// Code barres de l'état, avec le texte en clair sous les barres si demandé.
        /// </summary>
        public static void CodeBarres(Feuille f, string texte, float x, float y, float l, float h,
            bool avecTexte = true)
        {
            var barres = BlocEtat.Barres(texte, l, f.Dpi);
            // Without a bar pattern nothing is drawn, not even the text.
            if (barres == null) return;
            var (recule, largeurBarre, modules) = barres.Value;

            // The narrowest bar is rounded to whole units and never drops below one, so bars of
            // the same digit keep equal widths.
            int n = System.Math.Max(1, (int)System.Math.Round(f.P(largeurBarre)));
            float hauteur = avecTexte ? h - BlocEtat.HauteurTexteCodeBarres(h) : h;
            float g = (float)System.Math.Round(f.P(x + recule));
            float haut = (float)System.Math.Round(f.P(y));
            float bas = (float)System.Math.Round(f.P(y + hauteur));

            bool noir = true;
            foreach (char t in modules)
            {
                // Each digit is a width in narrow bars, with colours alternating from black. With
                // n = 2, "211" draws 4 black, 2 blank, then 2 black.
                int longueur = (t - '0') * n;
                if (noir) f.G.FillRectangle(Brushes.Black, g, haut, longueur, bas - haut);
                g += longueur;
                noir = !noir;
            }

            // The text under the bars is not cut to the bar width.
            if (avecTexte)
                Ecrit(f, texte, BlocEtat.TailleTexte(h), false,
                    x + recule, l, y + hauteur + LigneDeBase(BlocEtat.TailleTexte(h), 1),
                    CadrageH.Gauche, false);
        }
    }
}
