// Remplacement maison de Syncfusion.WinForms.DataGrid (SfDataGrid) sur DataGridView : seuls les membres appelés par le programme.
using System.Collections;
using System.ComponentModel;
using System.Data;
using Syncfusion.Data;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using Syncfusion.WinForms.DataGrid.Renderers;
using Syncfusion.WinForms.DataGrid.Styles;
using Syncfusion.WinForms.GridCommon.ScrollAxis;
using Syncfusion.WinForms.Input.Enums;

namespace Syncfusion.WinForms.DataGrid
{
    // Grille en lecture seule : un DataGridView ancré, les colonnes déclarées dans l'ordre.
    public class SfDataGrid : Control, ISupportInitialize
    {
        private readonly DataGridView _grille;
        private object _source;
        // Vrai de l'affectation des données jusqu'au premier geste : aucune ligne choisie d'office.
        private bool _sansSelection;
        private object _signalee;

        public SfDataGrid()
        {
            _grille = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.None
            };
            Columns = new GridColumnCollection(_grille);
            TableControl = new TableControl(_grille);
            _grille.CellMouseClick += (s, e) => CellClick?.Invoke(this, Clic(e));
            _grille.CellMouseDoubleClick += (s, e) => CellDoubleClick?.Invoke(this, Clic(e));
            _grille.CellMouseDown += (s, e) => _sansSelection = false;
            _grille.KeyDown += (s, e) => _sansSelection = false;
            _grille.SelectionChanged += (s, e) => Selection();
            _grille.CellFormatting += Formate;
            _grille.CellPainting += Peint;
            _grille.CellContextMenuStripNeeded += (s, e) =>
            {
                if (e.RowIndex >= 0 && RecordContextMenu != null) e.ContextMenuStrip = RecordContextMenu;
            };
            Controls.Add(_grille);
        }

        public GridColumnCollection Columns { get; }
        public TableControl TableControl { get; }
        public ContextMenuStrip RecordContextMenu { get; set; }
        // Rendus par genre de colonne ("TextBox", "Numeric", "DateTime", "CheckBox") : le programme peut
        // remplacer la case à cocher ou en poser d'autres ; sans rendu, le DataGridView peint.
        public Dictionary<string, GridCellRendererBase> CellRenderers { get; } = new() { ["CheckBox"] = new GridCheckBoxCellRenderer() };

        public event EventHandler<CellClickEventArgs> CellClick;
        public event EventHandler<CellClickEventArgs> CellDoubleClick;
        /// <summary>
        /// This is a plain EventHandler with empty arguments in this stub, while Syncfusion's
        /// SfDataGrid passes a SelectionChangedEventArgs listing the added and removed items.
        /// </summary>
        public event EventHandler SelectionChanged;
        public event EventHandler<QueryRowStyleEventArgs> QueryRowStyle;

        public bool AutoGenerateColumns
        {
            get => _grille.AutoGenerateColumns;
            set => _grille.AutoGenerateColumns = value;
        }

        public int HeaderRowHeight
        {
            get => _grille.ColumnHeadersHeight;
            set => _grille.ColumnHeadersHeight = value;
        }

        public int RowHeight
        {
            get => _grille.RowTemplate.Height;
            set => _grille.RowTemplate.Height = value;
        }

        public object DataSource
        {
            get => _source;
            set
            {
                _source = value;
                _sansSelection = true;
                _grille.DataSource = value;
                Selection();
            }
        }

        // La ligne choisie (DataRowView de la vue par défaut), null sans choix.
        public object SelectedItem
        {
            get => _grille.SelectedRows.Count > 0 ? _grille.SelectedRows[0].DataBoundItem : null;
            set
            {
                _sansSelection = false;
                // Les lignes du DataGridView suivent la liste liée, indice pour indice.
                var liste = Liste;
                int i = 0;
                while (liste != null && i < liste.Count && !Meme(liste[i], value)) i++;
                var colonne = _grille.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Visible);
                if (liste == null || i == liste.Count || i >= _grille.RowCount || colonne == null) { _grille.ClearSelection(); return; }
                _grille.CurrentCell = _grille.Rows[i].Cells[colonne.Index];
                _grille.Rows[i].Selected = true;
            }
        }

        // Les enregistrements dans l'ordre affiché ; null sans données.
        public RecordView View => Liste == null ? null : new RecordView(this);

        internal IList Liste => _source is IListSource s ? s.GetList() : _source as IList;

        public void BeginInit() => ((ISupportInitialize)_grille).BeginInit();
        public void EndInit() => ((ISupportInitialize)_grille).EndInit();

        // Le menu de la grille vaut aussi pour le DataGridView intérieur, qui reçoit le clic droit.
        protected override void OnContextMenuStripChanged(EventArgs e)
        {
            _grille.ContextMenuStrip = ContextMenuStrip;
            base.OnContextMenuStripChanged(e);
        }

        internal GridColumn Colonne(string nom) => Columns.FirstOrDefault(c => c.MappingName == nom);

        private static bool Meme(object a, object b)
            => a is DataRowView x && b is DataRowView y ? x.Row == y.Row : Equals(a, b);

        private void Selection()
        {
            if (_sansSelection && _grille.SelectedRows.Count > 0) _grille.ClearSelection();
            var choix = SelectedItem;
            if (Meme(choix, _signalee)) return;
            _signalee = choix;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private CellClickEventArgs Clic(DataGridViewCellMouseEventArgs e)
        {
            var ligne = e.RowIndex < 0
                ? new DataRowBase(RowType.HeaderRow, null)
                : new DataRowBase(RowType.DefaultRow, _grille.Rows[e.RowIndex].DataBoundItem);
            var colonne = e.ColumnIndex < 0 ? null : new DataColumnBase(_grille.Columns[e.ColumnIndex].Tag as GridColumn);
            return new CellClickEventArgs(ligne, colonne, e);
        }

        private void Formate(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // This stub raises QueryRowStyle from CellFormatting, so a handler runs once for each
            // cell of a row, and again on every repaint, with its colours landing on that cell;
            // Syncfusion raises it once per row.
            if (e.RowIndex < 0 || QueryRowStyle == null) return;
            QueryRowStyle(this, new QueryRowStyleEventArgs(RowType.DefaultRow,
                _grille.Rows[e.RowIndex].DataBoundItem, new CellStyleInfo(e.CellStyle)));
        }

        // Une case d'une colonne dont le genre a un rendu posé est dessinée par ce rendu ;
        // une case à cocher reçoit "True" ou "False".
        private void Peint(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (_grille.Columns[e.ColumnIndex].Tag is not GridColumn colonne
                || !CellRenderers.TryGetValue(colonne.Genre, out var rendu)) return;
            var style = e.CellStyle;
            if ((e.State & DataGridViewElementStates.Selected) != 0)
                style = new DataGridViewCellStyle(style) { BackColor = style.SelectionBackColor, ForeColor = style.SelectionForeColor };
            string texte = colonne is GridCheckBoxColumn coche ? coche.Cochee(e.Value).ToString() : Convert.ToString(e.FormattedValue);
            rendu.Rend(e.Graphics, e.CellBounds, texte, new CellStyleInfo(style),
                new DataColumnBase(colonne), new RowColumnIndex(DataGridIndexResolver.ResolveToRowIndex(TableControl, e.RowIndex), e.ColumnIndex));
            e.Paint(e.ClipBounds, DataGridViewPaintParts.Border);
            e.Handled = true;
        }
    }

    public sealed class GridColumnCollection : IEnumerable<GridColumn>
    {
        private readonly List<GridColumn> _colonnes = new();
        private readonly DataGridView _grille;
        internal GridColumnCollection(DataGridView grille) { _grille = grille; }

        public void Add(GridColumn colonne)
        {
            _colonnes.Add(colonne);
            _grille.Columns.Add(colonne.Colonne);
        }

        public IEnumerator<GridColumn> GetEnumerator() => _colonnes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Colonne déclarée : ses réglages passent à la colonne du DataGridView.
    public abstract class GridColumn
    {
        internal readonly DataGridViewColumn Colonne;
        private string _entete;
        private bool _largeurNulle;

        private protected GridColumn(DataGridViewColumn colonne)
        {
            Colonne = colonne;
            colonne.Tag = this;
            CellStyle = new CellStyleInfo(colonne.DefaultCellStyle);
        }

        // Clé du rendu dans SfDataGrid.CellRenderers.
        internal abstract string Genre { get; }

        public string MappingName
        {
            get => Colonne.DataPropertyName;
            set
            {
                Colonne.DataPropertyName = Colonne.Name = value;
                if (_entete == null) Colonne.HeaderText = value;
            }
        }

        public string HeaderText
        {
            get => _entete;
            set => Colonne.HeaderText = _entete = value;
        }

        // Une largeur nulle est gardée telle quelle (le DataGridView refuse moins de 2 px).
        public double Width
        {
            get => _largeurNulle ? 0 : Colonne.Width;
            set
            {
                // A width of zero or less only sets the flag and leaves the inner column at its
                // old width, so the column stays on screen, unlike Syncfusion, where a zero-width
                // column takes no room.
                _largeurNulle = value <= 0;
                if (!_largeurNulle) Colonne.Width = (int)value;
            }
        }

        public bool Visible
        {
            get => Colonne.Visible;
            set => Colonne.Visible = value;
        }

        public AutoSizeColumnsMode AutoSizeColumnsMode
        {
            get => Colonne.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill ? AutoSizeColumnsMode.Fill : AutoSizeColumnsMode.None;
            set => Colonne.AutoSizeMode = value == AutoSizeColumnsMode.Fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.NotSet;
        }

        public CellStyleInfo CellStyle { get; }
    }

    public class GridTextColumn : GridColumn
    {
        public GridTextColumn() : base(new DataGridViewTextBoxColumn()) { }
        internal override string Genre => "TextBox";
    }

    // Le format ne sert qu'avec le motif Custom ; sinon, la date courte.
    public class GridDateTimeColumn : GridColumn
    {
        private DateTimePattern _motif;
        private string _format;
        public GridDateTimeColumn() : base(new DataGridViewTextBoxColumn()) { Applique(); }
        internal override string Genre => "DateTime";

        public DateTimePattern Pattern
        {
            get => _motif;
            set { _motif = value; Applique(); }
        }

        public string Format
        {
            get => _format;
            set { _format = value; Applique(); }
        }

        private void Applique() => Colonne.DefaultCellStyle.Format = _motif != DateTimePattern.Custom || string.IsNullOrEmpty(_format) ? "d" : _format;
    }

    public class GridNumericColumn : GridColumn
    {
        public GridNumericColumn() : base(new DataGridViewTextBoxColumn()) { }
        internal override string Genre => "Numeric";

        public string Format
        {
            get => Colonne.DefaultCellStyle.Format;
            set => Colonne.DefaultCellStyle.Format = value;
        }
    }

    // Cochée quand la valeur vaut TrueValue (true par défaut), comparées en texte invariant sans casse.
    // La case est dessinée par le rendu "CheckBox" (Mono ne coche que les valeurs booléennes).
    public class GridCheckBoxColumn : GridColumn
    {
        public GridCheckBoxColumn() : base(new DataGridViewTextBoxColumn()) { }
        internal override string Genre => "CheckBox";
        public object TrueValue { get; set; }

        internal bool Cochee(object valeur)
            => valeur != null && valeur is not DBNull && string.Equals(
                Convert.ToString(valeur, System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToString(TrueValue ?? true, System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.OrdinalIgnoreCase);
    }

    // Vue des données dans l'ordre de la grille (la vue par défaut, triée par la grille).
    public sealed class RecordView
    {
        private readonly SfDataGrid _table;
        internal RecordView(SfDataGrid table) { _table = table; }

        public RecordList Records => new(_table.Liste);
        public PropertyAccessProvider GetPropertyAccessProvider() => new(_table);
    }

    public sealed class RecordList : IEnumerable<RecordEntry>
    {
        private readonly IList _liste;
        internal RecordList(IList liste) { _liste = liste; }

        public int Count => _liste.Count;
        public RecordEntry this[int index] => new(_liste[index]);
        public IEnumerator<RecordEntry> GetEnumerator() => _liste.Cast<object>().Select(d => new RecordEntry(d)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class PropertyAccessProvider
    {
        private readonly SfDataGrid _table;
        internal PropertyAccessProvider(SfDataGrid table) { _table = table; }

        // Valeur de la rubrique mise au format de sa colonne (le texte affiché), sinon la valeur brute.
        public object GetFormattedValue(object record, string mappingName)
        {
            object valeur = record is DataRowView ligne
                ? (ligne.Row.Table.Columns.Contains(mappingName) ? ligne[mappingName] : null)
                : record?.GetType().GetProperty(mappingName)?.GetValue(record);
            string format = _table.Colonne(mappingName)?.Colonne.DefaultCellStyle.Format;
            return valeur is IFormattable f && !string.IsNullOrEmpty(format) ? f.ToString(format, null) : valeur;
        }
    }

    public sealed class TableControl
    {
        internal TableControl(DataGridView grille) { ScrollRows = new RowScroller(grille); }
        public RowScroller ScrollRows { get; }
    }

    public sealed class RowScroller
    {
        private readonly DataGridView _grille;
        internal RowScroller(DataGridView grille) { _grille = grille; }

        // Fait défiler pour montrer la ligne (indice de grille, en-tête compté).
        public void ScrollInView(int rowIndex)
        {
            int i = DataGridIndexResolver.ResolveToRecordIndex(null, rowIndex);
            if (i < 0 || i >= _grille.RowCount) return;
            int premiere = _grille.FirstDisplayedScrollingRowIndex, n = Math.Max(1, _grille.DisplayedRowCount(false));
            if (i < premiere) _grille.FirstDisplayedScrollingRowIndex = i;
            else if (i >= premiere + n) _grille.FirstDisplayedScrollingRowIndex = i - n + 1;
        }
    }

    // Indices de grille : la ligne 0 est l'en-tête, l'enregistrement i est la ligne i + 1.
    public static class DataGridIndexResolver
    {
        /// <summary>
        /// The tableControl argument is ignored and exactly one header row is assumed, while
        /// Syncfusion's resolver also counts rows such as stacked headers, the filter row or the
        /// add-new row when the grid has them.
        /// </summary>
        public static int ResolveToRowIndex(TableControl tableControl, int recordIndex) => recordIndex + 1;
        public static int ResolveToRecordIndex(TableControl tableControl, int rowIndex) => rowIndex - 1;
    }

    public sealed class DataRowBase
    {
        internal DataRowBase(RowType rowType, object rowData) { RowType = rowType; RowData = rowData; }
        public RowType RowType { get; }
        public object RowData { get; }
    }

    public sealed class DataColumnBase
    {
        internal DataColumnBase(GridColumn gridColumn) { GridColumn = gridColumn; }
        public GridColumn GridColumn { get; }
    }
}

namespace Syncfusion.WinForms.DataGrid.Enums
{
    public enum RowType { DefaultRow, HeaderRow }
    public enum AutoSizeColumnsMode { None, Fill }
}

namespace Syncfusion.WinForms.DataGrid.Events
{
    public sealed class CellClickEventArgs : EventArgs
    {
        internal CellClickEventArgs(DataRowBase dataRow, DataColumnBase dataColumn, MouseEventArgs mouseEventArgs)
        {
            DataRow = dataRow;
            DataColumn = dataColumn;
            MouseEventArgs = mouseEventArgs;
        }

        public DataRowBase DataRow { get; }
        public DataColumnBase DataColumn { get; }
        public MouseEventArgs MouseEventArgs { get; }
    }

    // Les couleurs posées dans Style colorent la ligne.
    public sealed class QueryRowStyleEventArgs : EventArgs
    {
        internal QueryRowStyleEventArgs(RowType rowType, object rowData, CellStyleInfo style)
        {
            RowType = rowType;
            RowData = rowData;
            Style = style;
        }

        public RowType RowType { get; }
        public object RowData { get; }
        public CellStyleInfo Style { get; }
    }
}

namespace Syncfusion.Data
{
    public sealed class RecordEntry
    {
        internal RecordEntry(object data) { Data = data; }
        public object Data { get; }
    }
}

namespace Syncfusion.WinForms.Input.Enums
{
    /// <summary>
    /// Only two patterns exist here, and Applique treats every non-Custom one as the short date;
    /// Syncfusion's DateTimePattern has more, such as LongDate.
    /// </summary>
    public enum DateTimePattern { ShortDate, Custom }
}
