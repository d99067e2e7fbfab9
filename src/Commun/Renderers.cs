/*
 * Three grid renderers paint cell text themselves through RenduTexteGdi. The combo and date
 * renderers ask RenduTexteGdi.EnSaisie about each cell; when it reports editing, they hand the
 * cell to the base renderer so the editor keeps its native drawing. Otherwise the value is drawn
 * as plain text. The table summary renderer skips that check and always paints text, confined to
 * one row height at the bottom of its cell.
 */
using System.Drawing;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Renderers;
using Syncfusion.WinForms.DataGrid.Styles;

namespace ZalriTix.Commun
{
    // Rendu texte GDI hors saisie ; pendant la saisie, le rendu natif de la cellule
    // est conservé.
    internal class ComboGdi : GridComboBoxCellRenderer
    {
        /// <summary>
        /// Kept only so OnRender can pass the grid to EnSaisie for each cell.
        /// </summary>
        private readonly SfDataGrid _grille;
        public ComboGdi(SfDataGrid grille) { _grille = grille; }

        protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue, CellStyleInfo style, DataColumnBase column, Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rowColumnIndex)
        {
            if (RenduTexteGdi.EnSaisie(_grille, rowColumnIndex))
                base.OnRender(paint, cellRect, cellValue, style, column, rowColumnIndex);
            else
                RenduTexteGdi.Dessine(paint, cellRect, cellValue, style, column);
        }
    }

    internal class DateGdi : GridDateTimeCellRenderer
    {
        private readonly SfDataGrid _grille;
        public DateGdi(SfDataGrid grille) { _grille = grille; }

        protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue, CellStyleInfo style, DataColumnBase column, Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rowColumnIndex)
        {
            if (RenduTexteGdi.EnSaisie(_grille, rowColumnIndex))
                base.OnRender(paint, cellRect, cellValue, style, column, rowColumnIndex);
            else
                RenduTexteGdi.Dessine(paint, cellRect, cellValue, style, column);
        }
    }

    internal class TotalGdi : GridTableSummaryCellRenderer
    {
        private readonly SfDataGrid _grille;
        public TotalGdi(SfDataGrid grille) { _grille = grille; }

        protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue, CellStyleInfo style, DataColumnBase column, Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rowColumnIndex)
        {
            // Totaux peints en GDI sur la hauteur d'une ligne, en bas de la cellule.
            using (var fond = new SolidBrush(style.BackColor))
                paint.FillRectangle(fond, cellRect);

            // Max(1, ...) keeps the text band at least one pixel high. For a 60 px cell and
            // RowHeight 24, text goes in the bottom 24 px; a 20 px cell is used whole.
            int hauteur = Math.Max(1, _grille.RowHeight);
            Rectangle bas = cellRect.Height > hauteur
                ? new Rectangle(cellRect.X, cellRect.Bottom - hauteur, cellRect.Width, hauteur)
                : cellRect;
            // Unlike the combo and date renderers, no column is passed here.
            RenduTexteGdi.Dessine(paint, bas, cellValue, style, null);
        }
    }
}
