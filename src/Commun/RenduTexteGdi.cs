using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Styles;
using Syncfusion.WinForms.GridCommon.ScrollAxis;

namespace ZalriTix.Commun;

/// <summary>Texte d'une case de table dessiné en GDI (TextRenderer), net à toute échelle.</summary>
public static class RenduTexteGdi
{
    /// <summary>Vrai si la case est en cours de saisie. Les tables du programme sont en lecture
    /// seule : aucune case ne l'est.</summary>
    public static bool EnSaisie(SfDataGrid grille, RowColumnIndex index) => false;

    /// <summary>Fond du style, puis le texte sur une ligne, aligné comme la colonne (ou le style
    /// sans colonne), coupé de points de suspension.</summary>
    public static void Dessine(Graphics g, Rectangle r, string texte, CellStyleInfo style, DataColumnBase? colonne)
    {
        using (var fond = new SolidBrush(style.BackColor)) g.FillRectangle(fond, r);
        var alignement = (colonne?.GridColumn?.CellStyle ?? style).HorizontalAlignment switch
        {
            HorizontalAlignment.Center => TextFormatFlags.HorizontalCenter,
            HorizontalAlignment.Right => TextFormatFlags.Right,
            _ => TextFormatFlags.Left
        };
        var zone = Rectangle.Inflate(r, -4, 0);
        TextRenderer.DrawText(g, texte, Theme.Police, zone, style.TextColor,
            alignement | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
