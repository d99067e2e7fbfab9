/*
 * Draws report pieces onto a bitmap and checks them by sampling pixels, then checks whole reports
 * rendered to PDF with external tools. DessinEtatTests builds a 72 dpi page with Page, converts
 * millimetres to pixels with Px and looks for ink with Noir and Encre. It reads barcodes back by
 * running zbarimg on a saved PNG. EtatsPdfTests and ImpressionsAnalysesTests preview a report and
 * find the newest PDF for its title in the temp folder. They then query that PDF with
 * poppler-utils, so those command-line tools must be reachable by name.
 */
using System.Diagnostics;
using System.Drawing.Imaging;

namespace ZalriTix.Tests;

public class DessinEtatTests
{
    // 72 dpi, un point par pixel (libgdiplus ne met pas le texte à l'échelle d'une autre résolution).
    static (Bitmap, Graphics, Feuille) Page()
    {
        // 760 × 260 pixels at 72 dpi is about 268 × 92 mm, which is wide enough for the last
        // barcode box, ending at 250 mm.
        var b = new Bitmap(760, 260);
        b.SetResolution(72, 72);
        var g = Graphics.FromImage(b);
        g.Clear(Color.White);
        return (b, g, new Feuille(g, 72));
    }

    /// <summary>
    /// Rounds to the nearest pixel: Px(25.4) is 72, and Px(10) is 28 because 28.35 rounds down.
    /// </summary>
    static int Px(float mm) => (int)Math.Round(mm * 72 / 25.4);
    /// <summary>
    /// The test is on HSB brightness below one half. Pure red has brightness exactly 0.5, so it
    /// never counts as ink.
    /// </summary>
    static bool Noir(Bitmap b, int x, int y) => b.GetPixel(x, y).GetBrightness() < 0.5f;
    /// <summary>
    /// Scans the half-open box [x0,x1) × [y0,y1) and stops at the first ink pixel. An empty range
    /// returns false.
    /// </summary>
    static bool Encre(Bitmap b, int x0, int y0, int x1, int y1)
    {
        for (int x = x0; x < x1; x++) for (int y = y0; y < y1; y++) if (Noir(b, x, y)) return true;
        return false;
    }

    /// <summary>
    /// The output is read to the end before WaitForExit, so a full pipe cannot block the child.
    /// --raw makes zbarimg print only the decoded text.
    /// </summary>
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
            // In pixels this is roughly x 99..167 and y 6..23, inside the right part of the 60 mm
            // box.
            Assert.True(Encre(b, Px(35), Px(2), Px(59), Px(8)));
            Assert.False(Encre(b, 0, 0, Px(25), Px(10)));
            // Un texte trop long est coupé à la largeur de sa colonne.
            DessinEtat.TexteLigne(f, new string('W', 40), 10, false, 0, 12, 30, 6, CadrageH.Gauche, CadrageV.Centre, 0);
            // Forty Ws at 10 pt are far wider than 30 mm. Any ink between 30 and 40 mm on this row
            // would mean the text ran past its column.
            Assert.False(Encre(b, Px(30), Px(12), Px(40), Px(18)));

            // Cadre plein puis trait en tirets de 3 mm.
            DessinEtat.Rectangle(f, 70, 0, 20, 10);
            // Ink at the centre (80, 5) mm shows the frame is filled. White at 91 mm shows it
            // stops at its 90 mm edge.
            Assert.True(Noir(b, Px(80), Px(5)) && !Noir(b, Px(91), Px(5)));
            DessinEtat.Rectangle(f, 70, 15, 20, 1, 3);
            // With 3 mm dashes starting at 70 mm, 71.5 and 77.5 mm fall in the first and third
            // dashes, and 74.5 mm falls in the gap between them.
            Assert.True(Noir(b, Px(71.5f), Px(15.5f)) && !Noir(b, Px(74.5f), Px(15.5f)) && Noir(b, Px(77.5f), Px(15.5f)));

            // Image 40 × 10 dans 20 × 20 mm : 20 × 5 mm, calée en haut à gauche.
            using (var rouge = new Bitmap(40, 10))
            using (var flux = new MemoryStream())
            {
                using (var gr = Graphics.FromImage(rouge)) gr.Clear(Color.Red);
                rouge.Save(flux, ImageFormat.Png);
                // A 40 × 10 source fitted into 20 × 20 mm keeps its 4:1 ratio, giving 20 × 5 mm.
                // So (115, 4) mm is red, and (110, 7) mm, below the image, stays white.
                DessinEtat.Image(f, flux.ToArray(), 100, 0, 20, 20);
            }
            Assert.Equal(Color.Red.ToArgb(), b.GetPixel(Px(115), Px(4)).ToArgb());
            Assert.Equal(Color.White.ToArgb(), b.GetPixel(Px(110), Px(7)).ToArgb());
            // These bytes are not an image; the call only has to return without throwing.
            DessinEtat.Image(f, new byte[] { 1, 2, 3 }, 100, 30, 20, 20);

            // Code 128 : les barres relues par un lecteur indépendant redonnent le texte, jeux B et C mêlés.
            DessinEtat.CodeBarres(f, "FA-2026/000123", 0, 30, 180, 25);
            // "é" lies outside Code 128 sets B and C, so this box must stay blank. That also
            // leaves a single symbol on the page for Lit to decode.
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
        // Only stdout is captured. Path quoting is left to the caller, and the tests wrap the PDF
        // path in double quotes.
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
        // The pixel size of this band image, 600 × 200, is what pdfimages must report after
        // embedding.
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
        // The path is quoted because the title contains a space and the whole argument string is
        // split by the tool.
        string pdf = "\"" + DernierPdf("Planning graphique") + "\"";

        string info = Poppler("pdfinfo", pdf);
        // The newline right after the 1 rejects counts such as 10 or 12.
        Assert.Matches(@"Pages:\s+1\n", info);
        var taille = System.Text.RegularExpressions.Regex.Match(info, @"Page size:\s+([\d.]+) x ([\d.]+)");
        // Landscape means the width is greater than the height. The invariant culture keeps the
        // decimal point parsable whatever the machine locale.
        Assert.True(double.Parse(taille.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > double.Parse(taille.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
        // The first listed row must be page 1, image 0, of type image at 600 × 200, so the bitmap
        // was embedded without resampling.
        Assert.Matches(@"\n\s*1\s+0\s+image\s+600\s+200\s", Poppler("pdfimages", "-list " + pdf));
        Assert.Contains("période du 04/05/2026 au 10/05/2026", Poppler("pdftotext", pdf + " -"));
    }
}

public class ImpressionsAnalysesTests : BaseDeTest
{
    /// <summary>
    /// GRCLEUNIK is set only for a nonzero group, so the default leaves the person ungrouped.
    /// </summary>
    static long Personne(string nom, long groupe = 0)
    {
        var v = new Dictionary<string, object> { ["NOMPRENOM"] = nom };
        if (groupe != 0) v["GRCLEUNIK"] = groupe;
        return Bdd.AjouteId("PERSONNE", v, "PECLEUNIK");
    }
    static long Type(string lib) => Bdd.AjouteId("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = lib }, "IDTYPETACHE");
    static void Tache(long personne, long type, string lib, DateTime du, DateTime au)
        => Bdd.AjouteId("TACHE", new Dictionary<string, object> { ["LIBTACHE"] = lib, ["PECLEUNIK"] = personne, ["IDTYPETACHE"] = type, ["DATEDEBUT"] = du, ["DATEFIN"] = au }, "IDTACHE");
    /// <summary>
    /// Every task falls in the same fixed month; J(5, 8) is day 5 at 08:00.
    /// </summary>
    static DateTime J(int jour, int heure, int minute = 0) => new DateTime(2026, 5, jour, heure, minute, 0);

    static T[] Ctrl<T>(Form f) => Pilote.Controles(f).OfType<T>().ToArray();
    static void Periode(Form f, int du, int au)
    {
        // The pickers are told apart by the left position of their parents. The leftmost is the
        // start, and both are set at midnight.
        var dates = Ctrl<DateTimePicker>(f).OrderBy(d => d.Parent!.Left).ToArray();
        dates[0].Value = J(du, 0); dates[1].Value = J(au, 0);
    }
    /// <summary>
    /// Invokes the protected OnCellClick by reflection to raise CellClick as a user click would. It
    /// targets column 0 of the first row whose column 1 holds the label, and First throws if no row
    /// matches.
    /// </summary>
    static void Clic(DataGridView t, string libelle)
        => typeof(DataGridView).GetMethod("OnCellClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(t, [new DataGridViewCellEventArgs(0, t.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == libelle).Index)]);
    static string Imprime(Form f, string titre)
    {
        using (new Pilote().Bouton("OK")) Assert.True(Pilote.Clique(f, "Aperçu avant impression"));
        // -layout keeps column alignment, which the regexes below rely on. pdftotext separates
        // pages with form feeds.
        return EtatsPdfTests.Poppler("pdftotext", "-layout \"" + EtatsPdfTests.DernierPdf(titre) + "\" -");
    }

    [Fact]
    public void Le_planning_texte_imprime_les_taches_cochees_de_la_periode_une_ressource_par_page()
    {
        long atelier = Bdd.AjouteId("GROUPE", new Dictionary<string, object> { ["GROUPE_RESSOURCE"] = "Atelier" }, "GRCLEUNIK");
        long bureau = Bdd.AjouteId("GROUPE", new Dictionary<string, object> { ["GROUPE_RESSOURCE"] = "Bureau" }, "GRCLEUNIK");
        long a = Personne("Alain", atelier), b = Personne("Bruno", atelier), c = Personne("Claire", bureau);
        long pose = Type("Pose"), visite = Type("Visite");
        Tache(a, pose, "Pose cuisine", J(5, 8), J(5, 12));
        Tache(a, pose, "Pose longue", J(1, 8), J(4, 12));
        Tache(a, pose, "Pose ancienne", J(1, 8), J(1, 12));
        Tache(b, pose, "Pose parquet", J(8, 14), J(8, 18));
        Tache(b, visite, "Visite client", J(6, 8), J(6, 9));
        Tache(c, pose, "Pose bureau", J(6, 8), J(6, 9));

        using var f = new Fenetres.Fen_PlanningTexte();
        f.Show();
        Periode(f, 4, 8);
        var tables = Ctrl<DataGridView>(f).OrderBy(t => t.Left).ToArray();
        // Only the leftmost "Aucun" is pressed, clearing the first list before Atelier is clicked
        // back in. The click on Visite toggles that type off, since Visite client must be absent.
        Ctrl<Button>(f).Where(x => x.Text == "Aucun").OrderBy(x => x.Left).First().PerformClick();
        Clic(tables[0], "Atelier");
        Clic(tables[2], "Visite");
        Ctrl<CheckBox>(f).Single(x => x.Text.StartsWith("Saut de page")).Checked = true;
        string[] pages = Imprime(f, "Planning").Split('\f');

        // The period runs from day 4 to day 8. Pose longue (days 1–4) overlaps it and stays, while
        // Pose ancienne (day 1) does not. Claire's group Bureau is unchecked.
        Assert.Contains("Pose cuisine", pages[0]); Assert.Contains("Pose longue", pages[0]); Assert.DoesNotContain("Pose parquet", pages[0]);
        Assert.Contains("Bruno", pages[1]); Assert.Contains("Pose parquet", pages[1]);
        foreach (string absente in new[] { "Pose ancienne", "Visite client", "Pose bureau", "Claire" })
            Assert.DoesNotContain(absente, string.Join("", pages));
    }

    [Fact]
    public void Les_temps_passes_par_ressource_et_type_sont_ceux_des_taches_de_la_periode()
    {
        long a = Personne("Alain"), b = Personne("Bruno");
        long pose = Type("Pose"), visite = Type("Visite");
        Tache(a, pose, "p1", J(5, 8), J(5, 12));
        Tache(a, pose, "p2", J(6, 13, 30), J(6, 15));
        Tache(a, visite, "v1", J(6, 9), J(6, 9, 45));
        Tache(b, visite, "v2", J(3, 20), J(4, 2));
        Tache(b, pose, "p3", J(9, 8), J(9, 12));

        using var f = new Fenetres.Fen_TempsPasse();
        f.Show();
        Periode(f, 4, 8);
        Pilote.Clique(f, "Calculer");
        // The rightmost grid holds the results, and each row is flattened into pipe-joined cell
        // values.
        var lignes = Ctrl<DataGridView>(f).OrderBy(t => t.Left).Last().Rows.Cast<DataGridViewRow>()
            .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToArray();
        // Alain's Pose is 4 h (p1) plus 1 h 30 (p2), giving 5 h 30. Adding Visite's 0 h 45 gives a
        // total of 6 h 15 over 3 tasks. Bruno's v2 runs from 20:00 on day 3 to 02:00 on day 4, and
        // only the 2 h after midnight on day 4 fall in the period. p3, on day 9, is outside the
        // period.
        Assert.Equal(new[] { "Alain|Pose|2|5 h 30", "Alain|Visite|1|0 h 45", "Alain|Total|3|6 h 15", "Bruno|Visite|1|2 h 00", "Bruno|Total|1|2 h 00" }, lignes);
        string texte = Imprime(f, "Temps passés");
        Assert.Matches(@"Pose\s+2\s+5 h 30", texte);
        Assert.Matches(@"Total\s+3\s+6 h 15", texte);
        Assert.Matches(@"Bruno[\s\S]*Visite\s+1\s+2 h 00", texte);

        // Sans le droit I_TEMPSPASSE, l'impression est refusée.
        long gw = Bdd.AjouteId("GROUPWARE", new Dictionary<string, object> { ["NOMGROUPWARE"] = "Analyse", ["P_ANALYSE"] = 1 }, "IDGROUPWARE");
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = @G WHERE PECLEUNIK = @P", ("@G", gw), ("@P", a));
        Globales.gnUtilisateur = a;
        using var p = new Pilote().Bouton("OK");
        Pilote.Clique(f, "Aperçu avant impression");
        Assert.Contains(Droits.MessageRefus, p.Tout);
    }
}
