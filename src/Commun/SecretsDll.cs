/*
 * Wraps two exported functions of a native library found in the embedded database's plugins
 * folder. Lit fetches a named value as UTF-8 text, and Licence runs a numbered operation over a
 * byte buffer. Each export is resolved once through its own Lazy, which loads the library by path
 * and yields null if loading or lookup fails. Callers then return null or an empty string instead
 * of throwing.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ZalriTix.Commun;

// Passerelle vers la bibliothèque native TelralorCrypt.dll, chargée depuis le dossier
// plugins du Firebird embarqué.
public static class SecretsDll
{
    /// <summary>
    /// Both delegates use cdecl and return a byte count; Licence treats negative counts as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FonctionLicence(int operation, byte[] entree, int longueur, byte[] sortie, int taille);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FonctionSecret([MarshalAs(UnmanagedType.LPStr)] string nom, byte[] sortie, int taille);

    /// <summary>
    /// Lazy caches the null result too, so a failed load is never retried during the process.
    /// </summary>
    private static readonly Lazy<FonctionSecret> _secret = new Lazy<FonctionSecret>(() =>
    {
        try
        {
            var dll = NativeLibrary.Load(Path.Combine(Bdd.DossierFirebirdEmbarque, "plugins", "TelralorCrypt.dll"));
            return NativeLibrary.TryGetExport(dll, "TelralorSecret", out var ptr)
                ? Marshal.GetDelegateForFunctionPointer<FonctionSecret>(ptr)
                : null;
        }
        catch (Exception) { return null; }
    });

    private static readonly Lazy<FonctionLicence> _licence = new Lazy<FonctionLicence>(() =>
    {
        try
        {
            var dll = NativeLibrary.Load(Path.Combine(Bdd.DossierFirebirdEmbarque, "plugins", "TelralorCrypt.dll"));
            return NativeLibrary.TryGetExport(dll, "TelralorLicence", out var ptr)
                ? Marshal.GetDelegateForFunctionPointer<FonctionLicence>(ptr)
                : null;
        }
        catch (Exception) { return null; }
    });

    public static byte[] Licence(int operation, byte[] entree)
    {
        try
        {
            var f = _licence.Value;
            if (f is null) return null;
            entree ??= Array.Empty<byte>();
            // The output buffer is the input length plus 64 bytes, trimmed to the returned count:
            // a 100-byte input gets 164 bytes, and n = 120 yields 120. A count beyond the buffer
            // throws and returns null.
            var sortie = new byte[entree.Length + 64];
            var n = f(operation, entree, entree.Length, sortie, sortie.Length);
            return n < 0 ? null : sortie.AsSpan(0, n).ToArray();
        }
        catch (Exception) { return null; }
    }

    public static string Lit(string nom)
    {
        try
        {
            var f = _secret.Value;
            if (f is null) return "";
            // Only the first n of these 4096 bytes are decoded; n of zero or below gives "".
            var t = new byte[4096];
            var n = f(nom, t, t.Length);
            return n > 0 ? System.Text.Encoding.UTF8.GetString(t, 0, n) : "";
        }
        catch (Exception) { return ""; }
    }
}
