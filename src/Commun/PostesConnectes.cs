namespace ZalriTix.Commun;

/// <summary>Les postes qui occupent une licence flottante, d'après MON$ATTACHMENTS : un PC
/// (hôte|utilisateur) ou un appareil (téléphone, PC par le relais : programme-ANDROID-id) compte
/// une fois, quel que soit le nombre de ses connexions. Servi aussi par le service de licence et
/// la passerelle des téléphones : pas de Windows Forms ici.</summary>
public static class PostesConnectes
{
    private const string Appareil = "-ANDROID-";

    public sealed class Poste
    {
        public string Cle { get; set; } = "";
        public string Libelle { get; set; } = "";
        /// <summary>Le poste de la connexion qui a fait la liste.</summary>
        public bool CetAppareil { get; set; }
        /// <summary>La ligne que Lit relit (réponse …-POSTES du service de licence).</summary>
        public string Ligne => Cle + "\t" + Libelle;
    }

    /// <summary>Les postes du programme parmi les connexions (hôte|utilisateur, processus, connexion
    /// courante, début), nommés par les téléphones ('T', CODETEL, NOM) et les collaborateurs notés
    /// ('P', POSTE, NOMPRENOM).</summary>
    public static List<Poste> Liste(List<(string, string, bool, DateTime?)> attachments, List<(string, string, string)> enreg, string programme)
    {
        var postes = new List<Poste>();
        foreach (var groupe in attachments.Select(a => (Cle: Cle(a.Item1, a.Item2, programme), Appareil: EstAppareil(a.Item2, programme), Courant: a.Item3, Debut: a.Item4))
                     .Where(a => a.Cle != null).GroupBy(a => a.Cle))
        {
            string cle = groupe.Key;
            string nom = Nom(enreg, "T", cle);
            if (nom == "")
                nom = groupe.First().Appareil ? "Appareil " + cle.Substring(0, Math.Min(8, cle.Length))
                    : "PC " + cle.Split('|')[0] + (cle.Contains('|') ? " (" + cle.Split('|')[1] + ")" : "");
            string collaborateur = Nom(enreg, "P", cle);
            DateTime? debut = groupe.Min(a => a.Debut);
            postes.Add(new Poste
            {
                Cle = cle,
                Libelle = nom + (collaborateur != "" ? " - " + collaborateur : "") + (debut != null ? ", depuis le " + debut.Value.ToString("dd/MM à HH:mm") : ""),
                CetAppareil = groupe.Any(a => a.Courant)
            });
        }
        return postes;
    }

    /// <summary>Les postes du dossier, et ceux des autres dossiers qui n'y sont pas déjà.</summary>
    public static List<Poste> Fusion(List<Poste> dossier, IEnumerable<Poste> autres)
    {
        var tous = new List<Poste>(dossier);
        foreach (Poste p in autres)
            if (!tous.Exists(x => string.Equals(x.Cle, p.Cle, StringComparison.OrdinalIgnoreCase)))
                tous.Add(p);
        return tous;
    }

    /// <summary>Un poste écrit par Ligne ; null pour une ligne abîmée.</summary>
    public static Poste Lit(string ligne)
    {
        string[] m = (ligne ?? "").Split('\t');
        return m.Length == 2 && m[0].Trim() != "" ? new Poste { Cle = m[0].Trim(), Libelle = m[1].Trim() } : null;
    }

    /// <summary>Clé du poste de la connexion courante ; null si elle n'est pas du programme.</summary>
    public static string CleCourante(List<(string, string, bool, DateTime?)> attachments, string programme)
    {
        foreach (var (hote, processus, courant, _) in attachments)
            if (courant)
                return Cle(hote, processus, programme);
        return null;
    }

    /// <summary>L'identifiant de l'appareil, ou hôte|utilisateur pour le programme lui-même ; null
    /// pour une autre connexion (outils Firebird, autres logiciels).</summary>
    private static string Cle(string hote, string processus, string programme)
    {
        processus = (processus ?? "").Trim();
        if (EstAppareil(processus, programme))
            return processus.Substring(programme.Length + Appareil.Length).ToUpperInvariant();
        string nom = processus.Substring(processus.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        if (nom.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            nom = nom.Substring(0, nom.Length - 4);
        return nom.Equals(programme, StringComparison.OrdinalIgnoreCase) && (hote ?? "").Trim() != "" ? hote.Trim() : null;
    }

    private static bool EstAppareil(string processus, string programme) =>
        (processus ?? "").Trim().StartsWith(programme + Appareil, StringComparison.OrdinalIgnoreCase);

    private static string Nom(List<(string, string, string)> enreg, string type, string cle) =>
        enreg.Where(e => e.Item1 == type && string.Equals(e.Item2, cle, StringComparison.OrdinalIgnoreCase))
             .Select(e => e.Item3).FirstOrDefault(n => n != "") ?? "";
}
