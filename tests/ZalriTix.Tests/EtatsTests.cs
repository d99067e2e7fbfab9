using System.Diagnostics;
using System.Drawing.Imaging;

namespace ZalriTix.Tests;

public class DessinEtatTests
{
    // 72 dpi, un point par pixel (libgdiplus ne met pas le texte à l'échelle d'une autre résolution).
    static (Bitmap, Graphics, Feuille) Page()
    {
        var b = new Bitmap(760, 260);
        b.SetResolution(72, 72);
        var g = Graphics.FromImage(b);
        g.Clear(Color.White);
        return (b, g, new Feuille(g, 72));
    }

    static int Px(float mm) => (int)Math.Round(mm * 72 / 25.4);
    static bool Noir(Bitmap b, int x, int y) => b.GetPixel(x, y).GetBrightness() < 0.5f;
    static bool Encre(Bitmap b, int x0, int y0, int x1, int y1)
    {
        for (int x = x0; x < x1; x++) for (int y = y0; y < y1; y++) if (Noir(b, x, y)) return true;
        return false;
    }

    static string Lit(Bitmap b)
    {
        string png = Path.GetTempFileName() + ".png";
        b.Save(png, ImageFormat.Png);
        var p = Process.Start(new ProcessStartInfo("zbarimg", "-q --raw \"" + png + "\"") { RedirectStandardOutput = true, UseShellExecute = false })!;
        string lu = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        File.Delete(png);
        return lu;
    }

    [Fact]
    public void Texte_cadres_image_et_code_barres_se_dessinent_a_leur_place()
    {
        var (b, g, f) = Page();
        using (b) using (g)
        {
            // Texte cadré à droite dans une rubrique de 60 × 10 mm : rien dans sa moitié gauche.
            DessinEtat.TexteLigne(f, "Facture 12", 12, true, 0, 0, 60, 10, CadrageH.Droite, CadrageV.Centre, 0);
            Assert.True(Encre(b, Px(35), Px(2), Px(59), Px(8)));
            Assert.False(Encre(b, 0, 0, Px(25), Px(10)));
            // Un texte trop long est coupé à la largeur de sa colonne.
            DessinEtat.TexteLigne(f, new string('W', 40), 10, false, 0, 12, 30, 6, CadrageH.Gauche, CadrageV.Centre, 0);
            Assert.False(Encre(b, Px(30), Px(12), Px(40), Px(18)));

            // Cadre plein puis trait en tirets de 3 mm.
            DessinEtat.Rectangle(f, 70, 0, 20, 10);
            Assert.True(Noir(b, Px(80), Px(5)) && !Noir(b, Px(91), Px(5)));
            DessinEtat.Rectangle(f, 70, 15, 20, 1, 3);
            Assert.True(Noir(b, Px(71.5f), Px(15.5f)) && !Noir(b, Px(74.5f), Px(15.5f)) && Noir(b, Px(77.5f), Px(15.5f)));

            // Image 40 × 10 dans 20 × 20 mm : 20 × 5 mm, calée en haut à gauche.
            using (var rouge = new Bitmap(40, 10))
            using (var flux = new MemoryStream())
            {
                using (var gr = Graphics.FromImage(rouge)) gr.Clear(Color.Red);
                rouge.Save(flux, ImageFormat.Png);
                DessinEtat.Image(f, flux.ToArray(), 100, 0, 20, 20);
            }
            Assert.Equal(Color.Red.ToArgb(), b.GetPixel(Px(115), Px(4)).ToArgb());
            Assert.Equal(Color.White.ToArgb(), b.GetPixel(Px(110), Px(7)).ToArgb());
            DessinEtat.Image(f, new byte[] { 1, 2, 3 }, 100, 30, 20, 20);

            // Code 128 : les barres relues par un lecteur indépendant redonnent le texte, jeux B et C mêlés.
            DessinEtat.CodeBarres(f, "FA-2026/000123", 0, 30, 180, 25);
            DessinEtat.CodeBarres(f, "Fac été", 190, 30, 60, 25);
            Assert.False(Encre(b, Px(190), Px(30), Px(250), Px(55)));
            Assert.Equal("FA-2026/000123", Lit(b));
        }
    }
}

public class EtatsPdfTests
{
    /// <summary>Sortie d'un outil de poppler-utils sur un PDF.</summary>
    public static string Poppler(string outil, string arguments)
    {
        var p = Process.Start(new ProcessStartInfo(outil, arguments) { RedirectStandardOutput = true, UseShellExecute = false })!;
        string sortie = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return sortie;
    }

    /// <summary>L'aperçu du titre donné : le plus récent PDF écrit par Impression.Apercu.</summary>
    public static string DernierPdf(string titre)
        => new DirectoryInfo(Path.Combine(Path.GetTempPath(), "ZalriTix")).GetFiles(titre + " *.pdf").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;

    [Fact]
    public void Le_planning_graphique_tient_sur_une_page_paysage_avec_son_image()
    {
        byte[] png;
        using (var b = new Bitmap(600, 200))
        using (var flux = new MemoryStream())
        {
            using (var g = Graphics.FromImage(b)) { g.Clear(Color.White); g.FillRectangle(Brushes.SteelBlue, 50, 40, 300, 60); }
            b.Save(flux, ImageFormat.Png);
            png = flux.ToArray();
        }
        using (new Pilote().Bouton("OK"))
            Impression.Apercu(null, new Etats.EtatPlanningGraphique(png, new DateTime(2026, 5, 4), new DateTime(2026, 5, 10)), "Planning graphique");
        string pdf = "\"" + DernierPdf("Planning graphique") + "\"";

        string info = Poppler("pdfinfo", pdf);
        Assert.Matches(@"Pages:\s+1\n", info);
        var taille = System.Text.RegularExpressions.Regex.Match(info, @"Page size:\s+([\d.]+) x ([\d.]+)");
        Assert.True(double.Parse(taille.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > double.Parse(taille.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
        Assert.Matches(@"\n\s*1\s+0\s+image\s+600\s+200\s", Poppler("pdfimages", "-list " + pdf));
        Assert.Contains("période du 04/05/2026 au 10/05/2026", Poppler("pdftotext", pdf + " -"));
    }
}
