/*
 * Tests the shared grid components. A TableauSP subclass must show its rows, colour a row from the
 * query and open the edit on a double click. A FenetreTitre table must format its columns, copy a
 * cell from its right-click Copier menu and export to Excel. Both grids wrap a WinForms
 * DataGridView, which Interieure digs out. The tests drive that inner grid by invoking Control's
 * protected mouse handlers through reflection.
 */
using System.Reflection;
using ClosedXML.Excel;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

public class TablesTests : BaseDeTest
{
    /// <summary>Un tableau comme Fen_TypeTacheTableau : la couleur de fond de la ligne vient de la requête.</summary>
    private sealed class Types : TableauSP
    {
        /// <summary>
        /// Records every id that Modifier receives, so the double-click test can check which row
        /// was opened.
        /// </summary>
        public readonly List<long> Modifies = new();

        /// <summary>
        /// Only LIBTACHE is shown; COULEURFOND is read solely by the row style handler. Rows where
        /// that column is NULL fail the int pattern and keep the default background.
        /// </summary>
        public Types() : base("Types", 400, 200, "SELECT IDTYPETACHE, LIBTACHE, COULEURFOND FROM TYPETACHE ORDER BY LIBTACHE", "IDTYPETACHE", ("LIBTACHE", "Type de Tâche", 0))
            => TABLE.QueryRowStyle += (s, e) => { if (e.RowData is DataRowView v && v["COULEURFOND"] is int c) e.Style.BackColor = ColorTranslator.FromWin32(c); };

        protected override void Nouveau() { }
        /// <summary>
        /// IdSelectionne is read at call time, so it is the row selected by the preceding mouse
        /// down.
        /// </summary>
        protected override void Modifier() => Modifies.Add(IdSelectionne);
        protected override void Supprimer() { }
    }

    /// <summary>Une fenêtre dont la table est faite par FenetreTitre.Table, comme TableauTarif.</summary>
    private sealed class Taches : FenetreTitre
    {
        public readonly SfDataGrid Grille;

        public Taches() : base("Tâches", 500, 300)
        {
            // Each tuple gives name, header, width, format and alignment; width 0 hides IDTACHE,
            // and the export test shows that hidden columns are left out.
            Grille = Table("TABLE", 10, 40, 480, 250, ("IDTACHE", "Id", 0, "0", HorizontalAlignment.Right),
                ("DATEDEBUT", "Début", 90, "date", HorizontalAlignment.Left), ("LIBTACHE", "Libellé", 200, "", HorizontalAlignment.Left),
                ("IMPORTANCE", "Poids", 80, "0.00", HorizontalAlignment.Right));
            // The query's column order differs from the display order on purpose, because the
            // export must follow the screen.
            Grille.DataSource = Bdd.Requete("SELECT IDTACHE, LIBTACHE, DATEDEBUT, IMPORTANCE FROM TACHE ORDER BY DATEDEBUT");
        }
    }

    private static DataGridView Interieure(Control t) => Pilote.Controles(t).OfType<DataGridView>().First();

    /// <summary>
    /// GetMethod finds Control's non-public handler by exact name; a misspelt name returns null,
    /// and the ! dereference then throws.
    /// </summary>
    private static void Souris(Control c, string evenement, MouseButtons bouton, Point p, int clics = 1)
        => typeof(Control).GetMethod(evenement, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, new object[] { new MouseEventArgs(bouton, clics, p.X, p.Y, 0) });

    private static void AjouteTache(string libelle, DateTime debut, int importance)
        => Bdd.Ajoute("TACHE", new Dictionary<string, object> { ["LIBTACHE"] = libelle, ["DATEDEBUT"] = debut, ["IMPORTANCE"] = importance });

    [Fact]
    public void Le_tableau_montre_ses_lignes_colore_une_ligne_et_modifie_au_double_clic()
    {
        Bdd.Ajoute("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Livraison", ["COULEURFOND"] = 0x0000FF });
        long id = Bdd.AjouteId("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Atelier" }, "IDTYPETACHE");
        using var f = new Types();
        f.Show();
        // DoEvents lets the grid build and lay out its rows before they are read.
        Application.DoEvents();
        var g = Interieure(f);
        Assert.Equal(new[] { "Atelier", "Livraison" }, g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["LIBTACHE"].FormattedValue));
        Assert.Equal("Type de Tâche", g.Columns["LIBTACHE"].HeaderText);

        using var image = new Bitmap(g.Width, g.Height);
        // The row colour only exists when painted, so the grid is rendered to a bitmap and a pixel
        // is sampled.
        g.DrawToBitmap(image, new Rectangle(Point.Empty, g.Size));
        // The point is offset a few pixels inside the cell to avoid the gridline; row 1 is the
        // second row in LIBTACHE order.
        Point livraison = g.GetCellDisplayRectangle(0, 1, false).Location + new Size(3, 3);
        // FromWin32 reads 0x0000FF in blue-green-red byte order, which gives pure red.
        Assert.Equal(Color.Red.ToArgb(), image.GetPixel(livraison.X, livraison.Y).ToArgb());

        Point atelier = g.GetCellDisplayRectangle(0, 0, false).Location + new Size(5, 5);
        // Mouse down and up first select the row, so the double click acts on that row's id.
        Souris(g, "OnMouseDown", MouseButtons.Left, atelier);
        Souris(g, "OnMouseUp", MouseButtons.Left, atelier);
        Souris(g, "OnMouseDoubleClick", MouseButtons.Left, atelier, 2);
        Assert.Equal(new[] { id }, f.Modifies);
    }

    [Fact]
    public void Copier_met_la_valeur_affichee_de_la_case_dans_le_presse_papiers()
    {
        AjouteTache("Pose", new DateTime(2024, 3, 5, 14, 30, 0), 3);
        using var f = new Taches();
        f.Show();
        Application.DoEvents();
        var g = Interieure(f.Grille);
        var m = Message.Create(g.Handle, 0x0204, IntPtr.Zero, IntPtr.Zero);
        // CopieTables returns false for the right-click message, so the message is not swallowed
        // and the grid still receives it.
        Assert.False(new CopieTables().PreFilterMessage(ref m));
        Point debut = g.GetCellDisplayRectangle(g.Columns["DATEDEBUT"].Index, 0, false).Location + new Size(5, 5);
        // The right-button press picks the cell that Copier will copy.
        Souris(g, "OnMouseDown", MouseButtons.Right, debut);
        g.ContextMenuStrip.Show(g, debut);
        var copier = g.ContextMenuStrip.Items.Cast<ToolStripItem>().First();
        Assert.Equal("Copier", copier.Text);
        copier.PerformClick();
        g.ContextMenuStrip.Close();
        // The copied text is the displayed "date" format, so the 14:30 time part is dropped.
        Assert.Equal("05/03/2024", Clipboard.GetText());
    }

    [Fact]
    public void L_export_Excel_ecrit_les_colonnes_visibles_dans_l_ordre_de_l_ecran()
    {
        AjouteTache("Pose", new DateTime(2024, 3, 5), 3);
        AjouteTache("Dépose", new DateTime(2024, 3, 6, 9, 15, 0), 1);
        string fichier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        // The export reads the grid straight from the constructed window, with no Show.
        using (var f = new Taches()) ExportExcel.TableVersExcel(f.Grille, fichier);
        using var classeur = new XLWorkbook(fichier);
        var feuille = classeur.Worksheet(1);
        // The hidden Id column is skipped, so only three headers are written and the fourth cell
        // stays empty.
        Assert.Equal(new[] { "Début", "Libellé", "Poids", "" }, Enumerable.Range(1, 4).Select(c => feuille.Cell(1, c).GetString()));
        // Row 3 holds the later task because the query orders by DATEDEBUT.
        Assert.Equal(new DateTime(2024, 3, 6, 9, 15, 0), feuille.Cell(3, 1).GetDateTime());
        Assert.Equal("dd/mm/yyyy hh:mm", feuille.Cell(3, 1).Style.DateFormat.Format);
        Assert.Equal("Dépose", feuille.Cell(3, 2).GetString());
        // Poids is written as a number, not as the "0.00" display text.
        Assert.Equal(1.0, feuille.Cell(3, 3).GetDouble());
        File.Delete(fichier);
    }
}
