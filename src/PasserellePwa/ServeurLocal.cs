using System.Net.Sockets;
using System.Text;

namespace PasserellePwa
{
    /// <summary>Le service de licence de ce PC (TCP 3085) : clés des appareils, mot de passe et base
    /// du dossier, postes connectés. Une ligne par demande.</summary>
    public static class ServeurLocal
    {
        public static string Adresse = "127.0.0.1:3085";

        /// <summary>(clé de l'appareil, accès à distance coché pour son dossier) ; clé nulle pour un
        /// appareil inconnu.</summary>
        public static (byte[] cle, bool distance) CleAppareil(string idTel)
        {
            try
            {
                string[] r = Demande("TELRALOR-TEL-CLE " + idTel).Split(' ');
                if (r.Length == 2 && r[0].Length == 64)
                    return (Convert.FromHexString(r[0]), r[1] == "1");
            }
            catch (Exception erreur)
            {
                Journal.Ecrit("Service de licence injoignable : " + erreur.Message);
            }
            return (null, false);
        }

        /// <summary>Retire l'appareil de la liste des téléphones de son dossier.</summary>
        public static bool RetireAppareil(string idTel)
        {
            try
            {
                return Demande("TELRALOR-TEL-RETIRE " + idTel) == "OK";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Le PC serveur est relié au relais : l'accès à distance est ouvert.</summary>
        public static bool CleAccesValable()
        {
            try
            {
                return Demande("TELRALOR-RELAIS") == "ACTIVE";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>La réponse d'une ligne ; une exception si le service ne répond pas.</summary>
        public static string Demande(string ligne) => Lignes(ligne, null).FirstOrDefault() ?? "";

        /// <summary>Les lignes de la réponse jusqu'à la ligne fin (exclue) ; null si le service ne répond pas.</summary>
        public static List<string> DemandeLignes(string ligne, string fin)
        {
            try
            {
                return Lignes(ligne, fin);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static List<string> Lignes(string ligne, string fin)
        {
            int i = Adresse.LastIndexOf(':');
            using var tcp = new TcpClient();
            if (!tcp.ConnectAsync(Adresse.Substring(0, i), int.Parse(Adresse.Substring(i + 1))).Wait(5000))
                throw new IOException("Le service de licence de ce PC ne répond pas.");
            tcp.ReceiveTimeout = 15000;
            using var f = tcp.GetStream();
            byte[] q = Encoding.UTF8.GetBytes(ligne + "\n");
            f.Write(q, 0, q.Length);
            using var lecteur = new StreamReader(f, new UTF8Encoding(false));
            var lignes = new List<string>();
            for (string l; (l = lecteur.ReadLine()) != null && l != fin;)
            {
                lignes.Add(l.Trim());
                if (fin == null)
                    break;
            }
            return lignes;
        }
    }
}
