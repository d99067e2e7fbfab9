/*
 * Sends and fetches documents over a request stream with a small framing: each text is an 8-byte
 * big-endian length followed by UTF-8 bytes, and each number is 8 bytes big-endian. Each request
 * opens its own stream through the caller's factory and disposes it at the end. A send writes
 * ENVOI, the ids, name, length, SHA-256 hex digest and raw bytes, then expects OK and the new id.
 * A read writes LIRE and the id, then expects OK, name, length, bytes and digest. An ERREUR reply
 * carries a message that becomes the IOException text.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalriTix.Commun
{
    // Documents de gestion échangés avec le PC serveur par un flux : envoi et lecture avec contrôle d'intégrité SHA-256.
    public static class DocumentsDistants
    {
        public const long TailleMaxi = 52428800; // 50 Mo : bien au-dessus d'un devis ou d'un compte-rendu
        public const string MessageTypeInterdit = "Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).";

        // Programmes, scripts, raccourcis et bibliothèques de code refusés comme documents
        private static readonly HashSet<string> ExtensionsInterdites = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe",".com",".bat",".cmd",".msi",".msp",".mst",".scr",".pif",".cpl",".dll",".sys",".drv",".ocx",
            ".vbs",".vbe",".js",".jse",".wsf",".wsh",".ws",".ps1",".psm1",".psd1",".ps1xml",".hta",".jar",
            ".lnk",".url",".scf",".reg",".inf",".msc",".chm",".application",".appref-ms",".gadget",".vb",".settingcontent-ms"
        };

        /// <summary>
        /// Trailing dots and spaces are removed first, so "devis.exe. " is checked as ".exe". The
        /// comparison ignores case, and a null name has no extension and passes.
        /// </summary>
        public static bool TypeInterdit(string nom) => ExtensionsInterdites.Contains(System.IO.Path.GetExtension((nom ?? "").Trim().TrimEnd('.', ' ')));

        internal const string Envoi = "ENVOI", Lire = "LIRE", Ok = "OK", Erreur = "ERREUR";

        private const int Morceau = 65536;

        // Pousse un document vers le serveur ; rend l'identifiant renvoyé par celui-ci
        public static long Envoie(Func<Stream> ouvre, long numClient, long idTache, long idDocument, long auteur,
            string nom, byte[] donnees, Action<long, long>? progression = null)
        {
            using Stream s = ouvre();
            EcritTexte(s, Envoi); EcritLong(s, numClient); EcritLong(s, idTache); EcritLong(s, idDocument); EcritLong(s, auteur);
            EcritTexte(s, nom); EcritLong(s, donnees.Length);
            EcritTexte(s, Convert.ToHexString(SHA256.HashData(donnees)));
            // The 64 KiB chunks drive progress: 150 000 bytes report 65 536, 131 072 and 150 000.
            // Empty data sends nothing and reports nothing.
            for (int p = 0; p < donnees.Length; p += Morceau)
            {
                s.Write(donnees, p, Math.Min(Morceau, donnees.Length - p));
                progression?.Invoke(Math.Min(p + Morceau, donnees.Length), donnees.Length);
            }
            s.Flush();
            string r = LitTexte(s);
            if (r != Ok) throw new IOException(r == Erreur ? LitTexte(s) : "Réponse non reconnue du PC serveur.");
            return LitLong(s);
        }

        // Récupère un document : nom à donner au fichier téléchargé, contenu — l'intégrité est vérifiée
        public static (string nom, byte[] donnees) Lit(Func<Stream> ouvre, long idDocument, Action<long, long>? progression = null)
        {
            using Stream s = ouvre();
            EcritTexte(s, Lire); EcritLong(s, idDocument); s.Flush();
            string r = LitTexte(s);
            if (r != Ok) throw new IOException(r == Erreur ? LitTexte(s) : "Réponse non reconnue du PC serveur.");
            string nom = LitTexte(s);
            long taille = LitLong(s);
            // The size is bounded before the buffer is allocated, so a corrupted length cannot
            // request a huge array.
            if (taille < 0 || taille > 104857600) throw new IOException("Taille de document non valable.");
            var donnees = new byte[taille];
            int lus = 0;
            while (lus < taille)
            {
                int n = s.Read(donnees, lus, (int)Math.Min(Morceau, taille - lus));
                if (n <= 0) throw new IOException("La connexion a été coupée pendant la lecture du document.");
                lus += n;
                progression?.Invoke(lus, taille);
            }
            // The digest arrives after the bytes; hex letter case is ignored when comparing it
            // with the one computed here.
            if (!string.Equals(LitTexte(s), Convert.ToHexString(SHA256.HashData(donnees)), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Le document reçu est abîmé : réessayez.");
            return (nom, donnees);
        }

        // Textes (longueur puis UTF-8) et entiers sur 8 octets big-endian
        internal static void EcritTexte(Stream s, string t) { byte[] b = Encoding.UTF8.GetBytes(t ?? ""); EcritLong(s, b.Length); s.Write(b, 0, b.Length); }
        /// <summary>
        /// Lengths outside 0 to 8192 bytes are refused before allocation, which also catches a
        /// stream that is out of step.
        /// </summary>
        internal static string LitTexte(Stream s) { long n = LitLong(s); if (n < 0 || n > 8192) throw new IOException("Échange non reconnu."); var b = new byte[n]; LitTout(s, b, (int)n); return Encoding.UTF8.GetString(b); }
        internal static void EcritLong(Stream s, long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, v); s.Write(b); }
        internal static long LitLong(Stream s) { var b = new byte[8]; LitTout(s, b, 8); return BinaryPrimitives.ReadInt64BigEndian(b); }
        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so it loops; a zero return means the
        /// stream ended early.
        /// </summary>
        internal static void LitTout(Stream s, byte[] tampon, int longueur)
        {
            int lus = 0;
            while (lus < longueur)
            {
                int n = s.Read(tampon, lus, longueur - lus);
                if (n <= 0) throw new IOException("La connexion a été coupée.");
                lus += n;
            }
        }
    }
}
