using System.Diagnostics;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace ZalriTix.Commun;

/// <summary>Aperçu avant impression des états : le PDF est écrit dans le dossier temporaire puis
/// ouvert par la visionneuse du poste, d'où on l'imprime.</summary>
public static class Impression
{
    public static void Apercu(IWin32Window owner, IDocument document, string titre)
    {
        string dossier = Path.Combine(Path.GetTempPath(), "ZalriTix");
        Directory.CreateDirectory(dossier);
        // Un nom par aperçu : le PDF précédent peut être encore ouvert dans la visionneuse.
        string fichier = Path.Combine(dossier, titre + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".pdf");
        Cursor.Current = Cursors.WaitCursor;
        document.GeneratePdf(fichier);
        Cursor.Current = Cursors.Default;
        try { Process.Start(new ProcessStartInfo(fichier) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception)
        {
            Outils.Info("Aucune visionneuse de PDF n'a pu être ouverte. L'état est enregistré dans :" + Environment.NewLine + fichier);
        }
    }
}
