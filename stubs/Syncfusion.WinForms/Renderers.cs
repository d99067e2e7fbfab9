// Remplacement maison des rendus de cases de Syncfusion.WinForms.DataGrid (renderers, styles, indices) : seuls les membres appelés par le programme.
using Syncfusion.WinForms.DataGrid.Styles;
using Syncfusion.WinForms.GridCommon.ScrollAxis;

namespace Syncfusion.WinForms.DataGrid.Renderers
{
    // Un rendu posé dans SfDataGrid.CellRenderers dessine les cases de son genre de colonne.
    // Par défaut : le fond puis le texte, à l'alignement et dans la couleur du style.
    public class GridCellRendererBase
    {
        protected virtual void OnRender(Graphics paint, Rectangle cellRect, string cellValue, CellStyleInfo style, DataColumnBase column, RowColumnIndex rowColumnIndex)
        {
            using (var fond = new SolidBrush(style.BackColor))
                paint.FillRectangle(fond, cellRect);
            var alignement = style.HorizontalAlignment switch
            {
                HorizontalAlignment.Center => TextFormatFlags.HorizontalCenter,
                HorizontalAlignment.Right => TextFormatFlags.Right,
                _ => TextFormatFlags.Left
            };
            TextRenderer.DrawText(paint, cellValue, style.Style.Font, cellRect, style.TextColor,
                alignement | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        internal void Rend(Graphics paint, Rectangle cellRect, string cellValue, CellStyleInfo style, DataColumnBase column, RowColumnIndex rowColumnIndex)
            => OnRender(paint, cellRect, cellValue, style, column, rowColumnIndex);
    }

    public class GridComboBoxCellRenderer : GridCellRendererBase { }
    public class GridDateTimeCellRenderer : GridCellRendererBase { }
    public class GridTableSummaryCellRenderer : GridCellRendererBase { }

    // Case à cocher centrée, cochée quand cellValue vaut "True".
    public class GridCheckBoxCellRenderer : GridCellRendererBase
    {
        protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue, CellStyleInfo style, DataColumnBase column, RowColumnIndex rowColumnIndex)
        {
            using (var fond = new SolidBrush(style.BackColor))
                paint.FillRectangle(fond, cellRect);
            var carre = new Rectangle(cellRect.X + (cellRect.Width - 13) / 2, cellRect.Y + (cellRect.Height - 13) / 2, 13, 13);
            ControlPaint.DrawCheckBox(paint, carre, ButtonState.Flat | (cellValue == bool.TrueString ? ButtonState.Checked : ButtonState.Normal));
        }
    }
}

namespace Syncfusion.WinForms.DataGrid.Styles
{
    // Style d'une case, sur le style DataGridView qu'il modifie directement.
    public sealed class CellStyleInfo
    {
        internal readonly DataGridViewCellStyle Style;
        internal CellStyleInfo(DataGridViewCellStyle style) { Style = style; }

        public Color BackColor
        {
            get => Style.BackColor;
            set => Style.BackColor = value;
        }

        public Color TextColor
        {
            get => Style.ForeColor;
            set => Style.ForeColor = value;
        }

        public HorizontalAlignment HorizontalAlignment
        {
            get => Style.Alignment switch
            {
                DataGridViewContentAlignment.MiddleCenter => HorizontalAlignment.Center,
                DataGridViewContentAlignment.MiddleRight => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Left
            };
            set => Style.Alignment = value switch
            {
                HorizontalAlignment.Center => DataGridViewContentAlignment.MiddleCenter,
                HorizontalAlignment.Right => DataGridViewContentAlignment.MiddleRight,
                _ => DataGridViewContentAlignment.MiddleLeft
            };
        }
    }
}

namespace Syncfusion.WinForms.GridCommon.ScrollAxis
{
    // Indices de grille : la ligne 0 est l'en-tête.
    public readonly struct RowColumnIndex
    {
        public RowColumnIndex(int rowIndex, int columnIndex) { RowIndex = rowIndex; ColumnIndex = columnIndex; }
        public int RowIndex { get; }
        public int ColumnIndex { get; }
    }
}
