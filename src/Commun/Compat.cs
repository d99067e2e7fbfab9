/*
 * Adds static members to Environment, Convert, SHA256 and Math, and instance members to Stream,
 * string, Dictionary and FolderBrowserDialog, through C# extension blocks. Each is a small
 * standalone rewrite with no shared state. A second namespace declares NativeLibrary over
 * kernel32's LoadLibrary and GetProcAddress.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ZalriTix
{
    /// <summary>Les API de .NET 5 et plus que le programme emploie, écrites pour net48 en membres
    /// d'extension : les appels restent tels quels.</summary>
    internal static class Compat
    {
        extension(Environment)
        {
            /// <summary>Chemin du programme lancé (ZalriTix.exe, y compris sous Mono).</summary>
            public static string ProcessPath => Assembly.GetEntryAssembly()?.Location ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalriTix.exe");
        }

        extension(Convert)
        {
            // BitConverter gives "0A-FF" for bytes 0x0A and 0xFF; removing the dashes yields
            // uppercase "0AFF".
            public static string ToHexString(byte[] octets) => BitConverter.ToString(octets).Replace("-", "");

            public static byte[] FromHexString(string texte)
            {
                // Each byte needs two hex characters; a non-hex pair also makes byte.Parse throw a
                // FormatException.
                if (texte.Length % 2 != 0) throw new FormatException("Longueur hexadécimale impaire.");
                var octets = new byte[texte.Length / 2];
                for (int i = 0; i < octets.Length; i++)
                    octets[i] = byte.Parse(texte.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
                return octets;
            }
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] donnees) { using var sha = SHA256.Create(); return sha.ComputeHash(donnees); }
            public static byte[] HashData(Stream flux) { using var sha = SHA256.Create(); return sha.ComputeHash(flux); }
        }

        extension(Math)
        {
            public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
            public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        }

        extension(Stream flux)
        {
            public void ReadExactly(byte[] tampon)
            {
                // Read may return fewer bytes than asked for, so the loop keeps reading into the
                // rest of the buffer. A return of zero before the buffer is full means end of
                // stream.
                for (int lu = 0, n; lu < tampon.Length; lu += n)
                    if ((n = flux.Read(tampon, lu, tampon.Length - lu)) <= 0) throw new EndOfStreamException();
            }

            // Copies the span into a new array, because the older Stream.Write takes only an
            // array.
            public void Write(ReadOnlySpan<byte> octets) => flux.Write(octets.ToArray(), 0, octets.Length);
        }

        extension(string s)
        {
            public string[] Split(char separateur, StringSplitOptions options) => s.Split(new[] { separateur }, options);
            // An empty string never starts or ends with a character.
            public bool StartsWith(char c) => s.Length > 0 && s[0] == c;
            public bool EndsWith(char c) => s.Length > 0 && s[s.Length - 1] == c;
            public bool Contains(string valeur, StringComparison comparaison) => s.IndexOf(valeur, comparaison) >= 0;
        }

        extension<TCle, TValeur>(Dictionary<TCle, TValeur> d)
        {
            // An existing key is left untouched and the call reports false, matching the newer
            // Dictionary.TryAdd.
            public bool TryAdd(TCle cle, TValeur valeur)
            {
                if (d.ContainsKey(cle)) return false;
                d.Add(cle, valeur);
                return true;
            }
        }

        /// <summary>
        /// Lets foreach loops and assignments deconstruct a pair into key and value.
        /// </summary>
        public static void Deconstruct<TCle, TValeur>(this KeyValuePair<TCle, TValeur> p, out TCle cle, out TValeur valeur)
        {
            cle = p.Key;
            valeur = p.Value;
        }

        extension(FolderBrowserDialog d)
        {
            /// <summary>Sans effet sur net48 : la description s'affiche dans la boîte.</summary>
            public bool UseDescriptionForTitle { get => false; set { } }

            /// <summary>Sur net48, le dossier proposé à l'ouverture est SelectedPath.</summary>
            public string InitialDirectory { get => d.SelectedPath; set => d.SelectedPath = value; }
        }
    }
}

namespace System.Runtime.InteropServices
{
    /// <summary>NativeLibrary de .NET Core, par LoadLibrary et GetProcAddress de Windows.</summary>
    internal static class NativeLibrary
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fichier);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string nom);

        public static IntPtr Load(string chemin)
        {
            // A missing file is reported as DllNotFoundException with its path, and so is a failed
            // LoadLibrary call.
            if (!File.Exists(chemin)) throw new DllNotFoundException(chemin);
            IntPtr h = LoadLibrary(chemin);
            return h != IntPtr.Zero ? h : throw new DllNotFoundException(chemin);
        }

        public static bool TryGetExport(IntPtr module, string nom, out IntPtr adresse)
        {
            // A zero address means the export was not found.
            adresse = GetProcAddress(module, nom);
            return adresse != IntPtr.Zero;
        }
    }
}
