using System.Globalization;
using Syncfusion.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>Textes des contrôles Syncfusion en français. Les tables de remplacement (stubs/) n'en
/// affichent aucun : chaque nom garde son texte d'origine (null).</summary>
public sealed class TraductionSyncfusion : ILocalizationProvider
{
    public string? GetLocalizedString(CultureInfo culture, string name, object ctrl) => null;
}
