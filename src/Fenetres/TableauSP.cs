namespace ZalriTix.Fenetres;

using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Events;
using Syncfusion.WinForms.DataGrid.Enums;

/// <summary>
/// Fenêtre tableau SOFTYGEST/SP : une grille et une barre d'actions à droite.
/// Chaque table en hérite : elle ne fournit que le SQL, les colonnes et les actions.
/// </summary>
public abstract class TableauSP : FenetreTitre
{
    protected readonly SfDataGrid TABLE;
    /// <summary>Vrai après une création, une modification ou une suppression.</summary>
    public bool Modifie { get; protected set; }

    private readonly string _sql;            // requête unique (non paramétrée) des lignes affichées
    private readonly string _colId;          // colonne identifiant, relue pour conserver la ligne sélectionnée
    private int _yBouton;                    // position verticale prochaine du bouton d'action
    protected readonly ContextMenuStrip Menu = new ContextMenuStrip { Font = Theme.Police };
    private readonly ToolTip _bulle = new ToolTip();

    protected abstract void Nouveau();
    protected abstract void Modifier();
    protected abstract void Supprimer();

    /// <summary>
    /// The window is 80 px wider than the grid for the button column and 64 px taller for the title
    /// bar and margins. For example, a 402 × 344 grid gives a 482 × 408 window.
    /// </summary>
    protected TableauSP(string titre, int largeurTable, int hauteurTable, string sql, string colId,
                        params (string champ, string entete, int largeur)[] colonnes)
        : base(titre, largeurTable + 80, hauteurTable + 64, false)
    {
        _sql = sql;
        _colId = colId;
        BoutonsTitre(true, true);
        StartPosition = FormStartPosition.CenterParent;

        TABLE = new SfDataGrid
        {
            Name = "TABLE_SP",
            Location = new System.Drawing.Point(14, 44),
            Size = new System.Drawing.Size(largeurTable, hauteurTable),
            AutoGenerateColumns = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };
        // The columns are added between BeginInit and EndInit so the grid lays itself out once,
        // after all of them are in place.
        TABLE.BeginInit();
        foreach (var c in colonnes)
        {
            var col = new GridTextColumn { MappingName = c.champ, HeaderText = c.entete };
            if (c.largeur > 0) col.Width = c.largeur;                                    // largeur fixe voulue
            else col.AutoSizeColumnsMode = AutoSizeColumnsMode.Fill;                     // sinon se réparti
            TABLE.Columns.Add(col);
        }
        TABLE.EndInit();
        Theme.StyleTable(TABLE, false);
        CadrageCampinGest.Applique(TABLE);
        TABLE.ContextMenuStrip = Menu;
        TABLE.CellDoubleClick += (s, e) =>
        {
            // Header and other non-data rows are ignored, so double-clicking a header never opens
            // the edit form.
            if (e.DataRow.RowType == RowType.DefaultRow) Protege(Modifier);   // double-clic ligne → modifier
        };
        Controls.Add(TABLE);

        // Boutons d'action à droite de la grille.
        Action("Nouveau", "IA_Nouveau_Bleu_16.png", "+", "Nouveau", Nouveau);
        Action("Modifier", "IA_Modifier_Bleu_16.png", "M", "Modifier la ligne sélectionnée", Modifier);
        Action("Supprimer", "IA_Supprimer_Rouge_16.png", "-", "Supprimer la ligne sélectionnée", Supprimer);

        // The separator and Rafraîchir follow the three base actions. Any Action added by a
        // subclass lands after Rafraîchir.
        Menu.Items.Add(new ToolStripSeparator());
        Menu.Items.Add("Rafraîchir", null, (s, e) => Protege(() =>
        {
            // The finally block restores the cursor even if the query throws. The exception then
            // goes to Protege.
            Cursor = Cursors.WaitCursor;
            try { Affiche(); }
            finally { Cursor = Cursors.Default; }
        }));

        // The first fill waits until the window loads. A failing query is then reported instead of
        // stopping the window from being created.
        Load += (s, e) => Protege(Affiche);
    }

    /// <summary>Ajoute une entrée à trois endroits : menu contextuel, bouton et info-bulle.</summary>
    protected void Action(string libelle, string image, string texte, string aide, Action a)
    {
        Menu.Items.Add(libelle, ImagesCampinGest.Charge(image), (s, e) => Protege(a));

        // Bouton : celui de l'image s'il y en a une, sinon un bouton texte (ex : « * », « + », « - »).
        var b = new BoutonCampinGest
        {
            Location = new System.Drawing.Point(TABLE.Right + 8, TABLE.Top + _yBouton),
            Size = new System.Drawing.Size(30, 30),
            Image = ImagesCampinGest.Charge(image),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        // The text is used only when no image could be loaded.
        if (b.Image == null) b.Text = texte;
        _bulle.SetToolTip(b, aide);
        b.Click += (s, e) => Protege(a);
        Controls.Add(b);
        _yBouton += 34;                  // 30 px + 4 px d'interligne
    }

    protected void Affiche()
    {
        // The id must be read before the new table is bound, because its rows are new objects.
        long garder = IdSelectionne;     // appelé aussi par Rafraîchir, pas seulement à l'ouverture
        TABLE.DataSource = Bdd.Requete(_sql);
        // 0 means nothing was selected. If the kept row no longer exists, the loop finds no match
        // and the selection is left to the grid.
        if (garder == 0) return;
        // Le datasource redevient la DataTable neuve : on se repositionne par identifiant.
        foreach (DataRow r in ((DataTable)TABLE.DataSource).Rows)
            if (Convert.ToInt64(r[_colId]) == garder)
            {
                // The grid's items are the DataRowViews of the DefaultView, so the view wrapping
                // the matched DataRow is selected, not the DataRow itself.
                TABLE.SelectedItem = ((DataTable)TABLE.DataSource).DefaultView.Cast<DataRowView>()
                                                                  .FirstOrDefault(v => v.Row == r);
                break;
            }
    }

    /// <summary>Identifiant de la ligne de la grille sélectionnée, 0 si aucune sélection.</summary>
    protected long IdSelectionne
        => TABLE.SelectedItem is DataRowView v ? Convert.ToInt64(v[_colId]) : 0;

    /// <summary>Ligne de la grille sélectionnée, null si aucune.</summary>
    protected DataRowView LigneSelectionnee
        => TABLE.SelectedItem as DataRowView;

    /// <summary>Affiche une fiche de saisie ; en cas de validation, marque la fenêtre modifiée et rafraîchit.</summary>
    protected bool OuvreFiche(Form f)
    {
        // The form is disposed whether or not it was validated.
        using (f)
        {
            if (f.ShowDialog(this) != DialogResult.OK) return false;
        }
        // A cancelled form leaves Modifie unchanged and skips the refresh.
        Modifie = true;
        Affiche();
        return true;
    }

    /// <summary>Supprime la ligne sélectionnée de <paramref name="table"/> après confirmation ; si la suppression échoue, affiche le message donné.</summary>
    protected void SupprimeLigne(string table, string messageUtilise = null)
    {
        long id = IdSelectionne;
        // With no selection, the user is not even asked to confirm.
        if (id == 0) return;
        if (!Outils.OuiNon("Voulez-vous supprimer l'enregistrement?")) return;
        // Only the id is a parameter; the table name goes into the SQL text. On failure, Modifie
        // is left unchanged and there is no refresh.
        try { Bdd.Execute($"DELETE FROM {table} WHERE {_colId} = @I", ("@I", id)); }
        catch (Exception ex) { Outils.Erreur(messageUtilise ?? ex.Message); return; }
        Modifie = true;
        Affiche();
    }

    /// <summary>Exécute une action en interceptant les erreurs avec le journal Campin Gest.</summary>
    protected void Protege(Action a)
    {
        // Exceptions are shown and swallowed here, never rethrown to the caller.
        try { a(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    /// <summary>Convertit une couleur Delphi (entier BGR).</summary>
    internal static System.Drawing.Color Couleur(int c)
        => System.Drawing.Color.FromArgb(c & 0xFF, (c >> 8) & 0xFF, (c >> 16) & 0xFF);
}
