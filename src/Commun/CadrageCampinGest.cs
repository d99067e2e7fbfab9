using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Commun;

/// <summary>Cadrage des tables : hauteur de l'en-tête et des lignes, à l'échelle de l'écran.</summary>
public static class CadrageCampinGest
{
    public static void Applique(SfDataGrid t)
    {
        t.HeaderRowHeight = EchelleEcran.Px(28);
        t.RowHeight = EchelleEcran.Px(24);
    }
}
