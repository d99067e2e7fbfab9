using System.IO.Compression;

namespace ZalriTix.Commun;

/// <summary>Les fichiers INI du dossier ouvert (Globales.RepDossier).</summary>
public static class IniDossier
{
    /// <summary>Range chaque fichier .ini du dossier dans l'archive, sous son nom.</summary>
    public static void Ajoute(ZipArchive archive)
    {
        if (Globales.RepDossier == "" || !Directory.Exists(Globales.RepDossier)) return;
        foreach (string fichier in Directory.GetFiles(Globales.RepDossier)
                     .Where(f => Path.GetExtension(f).Equals(".ini", StringComparison.OrdinalIgnoreCase)))
            archive.CreateEntryFromFile(fichier, Path.GetFileName(fichier), CompressionLevel.Fastest);
    }
}
