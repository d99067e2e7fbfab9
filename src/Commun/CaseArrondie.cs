/*
 * Draws an SfDataGrid check box cell from the row's bound data rather than from the cell text.
 * OnRender maps the grid row to a record, reads the mapped field with Valeur and compares it to
 * the column's true value. It then paints a rounded square built by Arrondi: filled with a white
 * tick when checked, white with a grey outline when not. The grid passed to the constructor is
 * kept so the view and table control can be reached at paint time.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Renderers;
using Syncfusion.WinForms.DataGrid.Styles;

namespace ZalriTix.Commun
{
    // Checkbox "case arrondie" pour SfDataGrid.
    // Cochée = carré bordeaux plein + coche blanche (trait 1.6, arrondi) ;
    // décochée = carré arrondi bord #A6A6A6 sur fond blanc. Anti-crénelé, rayon
    // max(2, taille/5). Taille = arrondi(13 * DpiX / 96).
    internal class CaseArrondie : GridCheckBoxCellRenderer
    {
        private readonly SfDataGrid _grille;
        public CaseArrondie(SfDataGrid grille) { _grille = grille; }

        protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue, CellStyleInfo style, DataColumnBase column, Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rowColumnIndex)
        {
            // The background is filled before any early return, so rows that map to no record
            // still show a cleared cell.
            using (var fond = new SolidBrush(style.BackColor))
                paint.FillRectangle(fond, cellRect);

            if (column?.GridColumn == null || _grille.View == null)
                return;

            // The grid row index is turned into an index into View.Records; negative or
            // out-of-range results mean no record backs this row, so nothing more is drawn.
            int index = DataGridIndexResolver.ResolveToRecordIndex(_grille.TableControl, rowColumnIndex.RowIndex);
            if (index < 0 || index >= _grille.View.Records.Count)
                return;

            object valeur = Valeur(_grille.View.Records[index].Data, column.GridColumn.MappingName);
            // Without a TrueValue, or on a non-check-box column, the target is true. Both sides
            // are compared as invariant strings ignoring case, so a bool true matches "True" and
            // an int 1 matches a long 1.
            object coche = (column.GridColumn as GridCheckBoxColumn)?.TrueValue ?? true;
            bool cochee = valeur != null && !(valeur is DBNull) &&
                string.Equals(Convert.ToString(valeur, System.Globalization.CultureInfo.InvariantCulture),
                              Convert.ToString(coche, System.Globalization.CultureInfo.InvariantCulture),
                              StringComparison.OrdinalIgnoreCase);

            // Scales 13 px at 96 DPI: at 144 DPI, 13 * 1.5 = 19.5 rounds to 20, giving a corner
            // radius of max(2, 20 / 5) = 4.
            int taille = (int)Math.Round(13f * paint.DpiX / 96f);
            // Centred in the cell; width and height are taille - 1, so the square spans X to X +
            // taille - 1.
            var carre = new Rectangle(cellRect.X + (cellRect.Width - taille) / 2,
                                      cellRect.Y + (cellRect.Height - taille) / 2,
                                      taille - 1, taille - 1);
            // The Graphics object is shared with other cells, so its smoothing mode is saved here
            // and restored after drawing.
            var previousSmoothing = paint.SmoothingMode;
            paint.SmoothingMode = SmoothingMode.AntiAlias;
            using (var chemin = Arrondi(carre, Math.Max(2, taille / 5)))
            {
                if (cochee)
                {
                    using (var pinceau = new SolidBrush(Theme.Bordeaux))
                        paint.FillPath(pinceau, chemin);

                    // Tick points lie on a 12-unit grid scaled by e; at taille 13, e is about 1.08
                    // and the pen about 1.73 px wide.
                    float e = taille / 12f;
                    using var stylo = new Pen(Color.White, 1.6f * e) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                    paint.DrawLines(stylo, new[]
                    {
                        new PointF(carre.X + 2.8f * e, carre.Y + 6f * e),
                        new PointF(carre.X + 4.9f * e, carre.Y + 8.1f * e),
                        new PointF(carre.X + 8.6f * e, carre.Y + 3.6f * e)
                    });
                }
                else
                {
                    using (var pinceau = new SolidBrush(Color.White))
                        paint.FillPath(pinceau, chemin);
                    using (var bord = new Pen(Color.FromArgb(0xA6, 0xA6, 0xA6)))
                        paint.DrawPath(bord, chemin);
                }
            }
            paint.SmoothingMode = previousSmoothing;
        }

        // Lecture directe de la rubrique dans les données de la ligne.
        private static object Valeur(object donnees, string rubrique)
        {
            // For a DataRowView, a missing column gives null; for other objects, a missing public
            // property gives null. Either way the box draws unchecked.
            if (donnees is System.Data.DataRowView ligne)
                return ligne.Row.Table.Columns.Contains(rubrique) ? ligne.Row[rubrique] : null;
            var propriete = donnees.GetType().GetProperty(rubrique);
            return propriete?.GetValue(donnees);
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter arcs, clockwise from the top-left
        /// corner at 180°, each in a d-by-d box tucked into its corner.
        /// </summary>
        private static GraphicsPath Arrondi(Rectangle r, int rayon)
        {
            var chemin = new GraphicsPath();
            int d = rayon * 2;
            chemin.AddArc(r.X, r.Y, d, d, 180f, 90f);
            chemin.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            chemin.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            chemin.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            chemin.CloseFigure();
            return chemin;
        }
    }
}
