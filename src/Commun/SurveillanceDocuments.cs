using ZalriTix.Fenetres;

namespace ZalriTix.Commun;

/// <summary>Surveille la copie temporaire d'un document ouvert : modifiée sur ce PC, elle est
/// proposée à l'enregistrement dans le logiciel (DocumentsSP.Enregistre).</summary>
public static class SurveillanceDocuments
{
    /// <summary>Les documents ont changé : les listes ouvertes se rechargent.</summary>
    public static Action Modifies;

    private static readonly Dictionary<long, FileSystemWatcher> Veilles = new();
    private static bool _question;

    /// <summary>À appeler sur le fil de l'interface, la copie venant d'être écrite.</summary>
    public static void Surveille(long idDocument)
    {
        var nom = string.Concat(Convert.ToString(Bdd.Valeur("SELECT NOMFICHIER FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", idDocument))).Split(Path.GetInvalidFileNameChars()));
        if (nom == "")
            nom = "document";
        // Une veille précédente est remplacée : le nom a pu changer par « Remplacer », le dossier
        // temporaire a pu être vidé.
        if (Veilles.TryGetValue(idDocument, out var ancienne))
            ancienne.Dispose();
        var contexte = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        // Un éditeur écrit souvent en plusieurs fois : la question attend une seconde de calme.
        var calme = new System.Windows.Forms.Timer { Interval = 1000 };
        var veille = new FileSystemWatcher(DocumentsSP.DossierTemporaire(idDocument), nom)
            { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName };
        calme.Tick += (s, e) =>
        {
            calme.Stop();
            TablesSP.Protege(() => Propose(idDocument, Path.Combine(veille.Path, nom)));
        };
        FileSystemEventHandler change = (s, e) => contexte.Post(_ => { calme.Stop(); calme.Start(); }, null);
        veille.Changed += change;
        veille.Created += change;
        veille.Renamed += (s, e) => change(s, e);
        veille.Disposed += (s, e) => calme.Dispose();
        veille.EnableRaisingEvents = true;
        Veilles[idDocument] = veille;
    }

    private static void Propose(long id, string copie)
    {
        var d = Bdd.Requete("SELECT NOMFICHIER, EMPREINTE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
        var empreinte = DocumentsSP.EmpreinteFichier(copie);
        // Document supprimé entre-temps, copie illisible ou identique au logiciel : rien à proposer.
        if (_question || d.Rows.Count == 0 || empreinte == null
            || string.Equals(empreinte, Convert.ToString(d.Rows[0]["EMPREINTE"]), StringComparison.OrdinalIgnoreCase))
            return;
        var nom = Convert.ToString(d.Rows[0]["NOMFICHIER"]);
        _question = true;
        try
        {
            if (!Outils.OuiNon("Le document « " + nom + " » a été modifié sur ce PC." + Environment.NewLine + Environment.NewLine
                               + "Enregistrer la modification dans le logiciel ?"))
                return;
        }
        finally { _question = false; }
        var donnees = DocumentsSP.LitFichier(copie);
        if (donnees != null)
            DocumentsSP.Enregistre(id, nom, donnees);
    }
}
