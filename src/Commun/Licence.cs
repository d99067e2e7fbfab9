using System.Data;
using System.Net.Sockets;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>La licence et les licences flottantes. Une licence se vérifie et s'enregistre par la
/// bibliothèque native TelralorCrypt.dll et le serveur de licences du fabricant, absents ici :
/// rien ne la vérifie ni ne l'enregistre, le logiciel tourne en version DEMO (Globales.gbActivé
/// reste faux) avec ses limites.</summary>
public static class Licence
{
    /// <summary>Le nom sous lequel le programme se connecte aux bases (MON$ATTACHMENTS).</summary>
    public const string Programme = "SOFTYGESTPLANNING2";

    /// <summary>Au démarrage : version enregistrée ou DEMO, et nombre de licences flottantes.</summary>
    public static bool ControleDemarrage()
    {
        Globales.gbActivé = false;
        Globales.QL = 1;
        return true;
    }

    /// <summary>Client/serveur : une licence flottante doit rester libre pour ce poste.</summary>
    public static bool ControleAcces()
    {
        if (Postes().Count - 1 < Globales.QL)
            return true;
        Outils.Erreur("Le nombre de licences flottantes disponibles est épuisé." + Environment.NewLine + Environment.NewLine
            + "Vous ne pouvez pas vous connecter pour le moment au serveur." + Environment.NewLine + Environment.NewLine + "Veuillez essayer à nouveau plus tard.");
        return false;
    }

    /// <summary>Monoposte : un seul poste à la fois sur le dossier.</summary>
    public static bool ControleAccesMonoposte()
    {
        List<string> autres = AutresPostesDuDossier();
        if (autres.Count == 0)
            return true;
        Outils.Erreur("La licence monoposte ne permet qu'un poste à la fois. Déjà connecté :" + Environment.NewLine + Environment.NewLine
            + string.Join(Environment.NewLine, autres.Take(10)));
        return false;
    }

    /// <summary>Client/serveur : ce PC est-il le serveur du dossier ?</summary>
    public static void ControlePCouServeur() => Globales.PCServeur = Dossiers.ServeurSurCePC(Globales.gsNomBase);

    /// <summary>Note le collaborateur connecté sur ce poste (POSTECONNECTE), en silence.</summary>
    public static void NotePoste()
    {
        try
        {
            string cle = PostesConnectes.CleCourante(Attachements(), Programme);
            if (cle != null)
                Bdd.Execute("UPDATE OR INSERT INTO POSTECONNECTE (POSTE, PECLEUNIK, DATECONNEXION) VALUES (@P, @U, @D) MATCHING (POSTE)",
                    ("@P", cle), ("@U", Globales.gnUtilisateur), ("@D", DateTime.Now));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Vérifie si la licence vient d'être enregistrée : 1 activée, -1 arrêter, 0 pas
    /// encore. Sans serveur de licences, rien ne peut l'être : on arrête.</summary>
    public static int PollingActivation() => -1;

    /// <summary>Les postes connectés : ceux du dossier, et ceux des autres dossiers du PC serveur
    /// que donne son service de licence quand il répond.</summary>
    public static List<PostesConnectes.Poste> Postes()
    {
        List<PostesConnectes.Poste> dossier = PostesDuDossier();
        List<string> lignes = DemandeService("TELRALOR-POSTES");
        return lignes == null ? dossier : PostesConnectes.Fusion(dossier, lignes.Select(PostesConnectes.Lit).Where(p => p != null));
    }

    /// <summary>Les autres postes connectés au dossier ouvert.</summary>
    public static List<string> AutresPostesDuDossier() => PostesDuDossier().Where(p => !p.CetAppareil).Select(p => p.Libelle).ToList();

    private static List<PostesConnectes.Poste> PostesDuDossier()
    {
        var enreg = Bdd.Requete("SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL SELECT 'P', C.POSTE, P.NOMPRENOM FROM POSTECONNECTE C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK")
            .Rows.Cast<DataRow>().Select(r => (Texte(r[0]), Texte(r[1]), Texte(r[2]))).ToList();
        return PostesConnectes.Liste(Attachements(), enreg, Programme);
    }

    private static List<(string, string, bool, DateTime?)> Attachements() =>
        Bdd.Requete("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS")
            .Rows.Cast<DataRow>().Select(r => (Texte(r[0]), Texte(r[1]), Convert.ToInt32(r[2]) == 1, r[3] is DateTime d ? d : (DateTime?)null)).ToList();

    private static string Texte(object v) => v is DBNull ? "" : Convert.ToString(v).Trim();

    /// <summary>Les lignes que le service de licence du PC serveur répond, jusqu'à FIN ; null
    /// quand il ne répond pas.</summary>
    private static List<string> DemandeService(string ligne)
    {
        try
        {
            using var tcp = new TcpClient();
            var (hote, port) = AccesDistant.Cible(Globales.ModeFonctionnement == "CS" && Globales.gsAdresseServeur.Trim() != "" ? Globales.gsAdresseServeur.Trim() : "localhost", 3085);
            if (!tcp.ConnectAsync(hote, port).Wait(1500))
                return null;
            tcp.ReceiveTimeout = 5000;
            using var flux = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
            byte[] q = Encoding.UTF8.GetBytes(ligne + "\n");
            tcp.GetStream().Write(q, 0, q.Length);
            var lignes = new List<string>();
            for (string l = flux.ReadLine(); l?.Trim() != "FIN"; l = flux.ReadLine())
            {
                if (l == null)
                    return null;
                lignes.Add(l);
            }
            return lignes;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
