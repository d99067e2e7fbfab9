// Remplacement maison de la licence, de la traduction et des espaces de noms seulement importés de Syncfusion Windows Forms : seuls les membres appelés par le programme.
using System.Globalization;

namespace Syncfusion.Licensing
{
    // Sans licence à vérifier : l'enregistrement ne fait rien.
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey) { }
    }
}

namespace Syncfusion.Windows.Forms
{
    // Traduction des textes des contrôles, fournie par le programme.
    public interface ILocalizationProvider
    {
        string GetLocalizedString(CultureInfo culture, string name, object ctrl);
    }

    public static class LocalizationProvider
    {
        public static ILocalizationProvider Provider { get; set; }
    }
}

// Espaces de noms importés (using) sans qu'aucun de leurs types ne serve : un type interne les fait exister.
namespace Syncfusion.WinForms.Controls { internal static class EspaceImporte { } }
namespace Syncfusion.WinForms.Input { internal static class EspaceImporte { } }
namespace Syncfusion.WinForms.ListView.Enums { internal static class EspaceImporte { } }
namespace Syncfusion.WinForms.ListView.Events { internal static class EspaceImporte { } }
namespace Syncfusion.Windows.Forms.Tools { internal static class EspaceImporte { } }
