/*
 * Manages the documents attached to a record or to a single task. It lists them with display
 * columns, adds files after type, size and rights checks, opens a stored document through a
 * temporary copy kept per document, replaces its content and deletes it. Storage takes one of two
 * paths: when AccesDistant.Actif is set, transfers go through DocumentsDistants on a worker task
 * behind a progress gauge (AvecJauge); otherwise the content, size and SHA-256 hex fingerprint are
 * written straight into the DOCUMENT table. Ouvre compares the fingerprint of an existing
 * temporary copy with the stored one to detect local edits, and Remplace opens its picker in that
 * same folder so an edited copy can be sent back through Enregistre.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

internal static class DocumentsSP
{
    /// <summary>Taille maximale d'un document (50 Mo) : au-delà, pas d'ajout.</summary>
    public const long TailleMaxi = DocumentsDistants.TailleMaxi;

    /// <summary>Le dossier de travail temporaire d'un document — un par document.</summary>
    internal static string DossierTemporaire(long id) =>
        Path.Combine(Path.GetTempPath(), "SoftyGestPlanning", "Documents", id.ToString());

    /// <summary>La liste des documents : la fiche, ou bien ceux d'une tâche précise.</summary>
    public static DataTable Liste(long numClient, long idTache)
    {
        var donnees = Bdd.Requete(
            "SELECT D.IDDOCUMENT, D.NUMCLIENT, D.IDTACHE, D.NOMFICHIER, D.TAILLE, D.AJOUTPAR, D.DATEAJOUT, D.DATEMODIF, "
            + "A.NOMPRENOM AS AJOUTPARNOM, M.NOMPRENOM AS MODIFPARNOM, T.DATEDEBUT AS RDVDATE, T.LIBTACHE AS RDVLIB "
            + "FROM DOCUMENT D LEFT JOIN PERSONNE A ON A.PECLEUNIK = D.AJOUTPAR LEFT JOIN PERSONNE M ON M.PECLEUNIK = D.MODIFPAR "
            + "LEFT JOIN TACHE T ON T.IDTACHE = D.IDTACHE "
            + (idTache != 0 ? "WHERE D.IDTACHE = @I " : "WHERE D.NUMCLIENT = @I ")
            + "ORDER BY D.DATEAJOUT DESC, D.IDDOCUMENT DESC",
            ("@I", idTache != 0 ? idTache : numClient));
        // These three display columns are computed below from the fetched data and are not columns
        // of DOCUMENT.
        donnees.Columns.Add("TYPE", typeof(string));
        donnees.Columns.Add("TAILLETXT", typeof(string));
        donnees.Columns.Add("RDV", typeof(string));
        foreach (DataRow r in donnees.Rows)
        {
            // Takes the extension without its dot and upper-cases it, so "devis.pdf" gives "PDF"
            // and a name with no extension gives an empty string.
            r["TYPE"] = Path.GetExtension(Convert.ToString(r["NOMFICHIER"])).TrimStart('.').ToUpperInvariant();
            r["TAILLETXT"] = r["TAILLE"] is DBNull ? "" : TailleTexte(Convert.ToInt64(r["TAILLE"]));
            // Holds the task start as dd/MM/yyyy HH:mm, then " - " and the trimmed task label. It
            // is empty when the document has no task or the task row no longer exists.
            r["RDV"] = r["RDVDATE"] is DBNull
                ? ""
                : Convert.ToDateTime(r["RDVDATE"]).ToString("dd/MM/yyyy HH:mm") + " - " + Convert.ToString(r["RDVLIB"]).Trim();
        }
        // Marks the computed values as unchanged so the returned table carries no pending
        // modifications.
        donnees.AcceptChanges();
        return donnees;
    }

    /// <summary>La taille en octets, Ko ou Mo.</summary>
    public static string TailleTexte(long octets)
    {
        // Worked values: 1023 gives "1023 o", 1434 gives "1 Ko" (1.40 rounded by the "0" format)
        // and 1048575 gives "1024 Ko" (1023.999 rounded). Megabytes keep one decimal, and the
        // decimal separator follows the current culture.
        if (octets < 1024)
            return octets + " o";
        if (octets < 1024 * 1024)
            return (octets / 1024.0).ToString("0") + " Ko";
        return (octets / 1048576.0).ToString("0.0") + " Mo";
    }

    /// <summary>Lit un fichier de manière à ne rien verrouiller : ouvert aussi leste que possible,
    /// avec tous les partages, Word ou Excel peuvent garder leur fichier ouvert.
    /// « Null » si le document est trop gros, ou s'il se lit mal.</summary>
    internal static byte[] LitFichier(string chemin)
    {
        try
        {
            var fichier = new FileInfo(chemin);
            // The size comes from FileInfo before the file is opened, so an oversized file is
            // never loaded into memory. A file of exactly TailleMaxi bytes is still accepted.
            if (fichier.Length > TailleMaxi)
            {
                Outils.Erreur("Le fichier « " + fichier.Name + " » est trop gros (" + TailleTexte(fichier.Length) + ")."
                              + Environment.NewLine + "Taille maximale d'un document : " + TailleTexte(TailleMaxi) + ".");
                return null;
            }
            // Opens read-only and shares ReadWrite and Delete, so a file another program holds
            // open for writing can still be read without blocking that program.
            using var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var donnees = new byte[flux.Length];
            // The buffer is sized from the length at open time. If the file shrinks before the
            // read, ReadExactly throws EndOfStreamException, which is an IOException, so the catch
            // below reports it and returns null.
            flux.ReadExactly(donnees);
            return donnees;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only I/O and access errors become a message and a null result; any other exception
            // type propagates to the caller.
            Outils.Erreur("Impossible de lire le fichier « " + Path.GetFileName(chemin) + " »."
                          + Environment.NewLine + Environment.NewLine + ex.Message);
            return null;
        }
    }

    /// <summary>« Null » si le fichier est illisible.</summary>
    internal static string EmpreinteFichier(string chemin)
    {
        try
        {
            using var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Produces upper-case hex, the same format Ajoute and Enregistre store in EMPREINTE,
            // so Ouvre can compare the two. A copy that cannot be read gives null, and Ouvre
            // treats that as unmodified.
            return Convert.ToHexString(SHA256.HashData(flux));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static string Nom(string chemin)
    {
        var nom = Path.GetFileName(chemin);
        // Keeps names to 250 characters by cutting the stem and keeping the extension, so a
        // 300-character name ending in ".docx" becomes its first 245 characters plus ".docx".
        if (nom.Length <= 250)
            return nom;
        var extension = Path.GetExtension(nom);
        return nom.Substring(0, 250 - extension.Length) + extension;
    }

    /// <summary>
    /// Supplies the current user for AJOUTPAR and MODIFPAR, stored as NULL when gnUtilisateur is 0.
    /// </summary>
    private static object Utilisateur => Globales.gnUtilisateur != 0 ? Globales.gnUtilisateur : DBNull.Value;

    /// <summary>Ajoute les fichiers indiqués (droit A_DOC).</summary>
    public static int Ajoute(long numClient, long idTache, IEnumerable<string> fichiers)
    {
        // Checks that a record is associated, then checks the A_DOC right, before any file is
        // touched. The return value counts only files actually added.
        if (numClient == 0)
        {
            Outils.Info("Associez d'abord une fiche (" + TermeAffaire.Min + ").");
            return 0;
        }
        if (!Droits.Autorise("A_DOC"))
            return 0;
        var ajoutes = 0;
        foreach (var chemin in fichiers)
        {
            // Each file is handled on its own: folders, forbidden types and unreadable or
            // oversized files are reported and skipped, and the remaining files still go in.
            if (Directory.Exists(chemin))
            {
                Outils.Info("« " + Path.GetFileName(chemin) + " » est un dossier : seuls les fichiers peuvent être ajoutés.");
                continue;
            }
            if (DocumentsDistants.TypeInterdit(chemin))
            {
                Outils.Info("« " + Path.GetFileName(chemin) + " » n'est pas ajouté." + Environment.NewLine + Environment.NewLine
                            + "Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
                continue;
            }
            var donnees = LitFichier(chemin);
            if (donnees == null)
                continue;
            // The name truncated by Nom is used both for the remote send and for the local INSERT.
            var nom = Nom(chemin);
            // The remote send passes the record, the task and a zero document id, whereas
            // Enregistre passes zeros and the document id. Locally, IDTACHE is stored as NULL when
            // no task is given, and the fingerprint is computed from the same bytes that are
            // stored.
            if (AccesDistant.Actif)
                AvecJauge("Envoi de « " + nom + " »",
                    p => DocumentsDistants.Envoie(AccesDistant.FluxDocuments, numClient, idTache, 0, Globales.gnUtilisateur, nom, donnees, p));
            else
                Bdd.Execute("INSERT INTO DOCUMENT (NUMCLIENT, IDTACHE, NOMFICHIER, TAILLE, EMPREINTE, CONTENU, AJOUTPAR, DATEAJOUT) "
                            + "VALUES (@C, @T, @N, @L, @E, @D, @P, @H)",
                    ("@C", numClient), ("@T", idTache != 0 ? (object)idTache : DBNull.Value), ("@N", nom), ("@L", (long)donnees.Length),
                    ("@E", Convert.ToHexString(SHA256.HashData(donnees))), ("@D", donnees), ("@P", Utilisateur), ("@H", DateTime.Now));
            // A file is counted once its send or insert has returned. An exception from either
            // leaves the method, and files already added stay in place.
            ajoutes++;
        }
        return ajoutes;
    }

    /// <summary>Le « parcourir les fichiers à ajouter » (bouton Ajouter).</summary>
    public static int AjouteParChoix(IWin32Window parent, long numClient, long idTache)
    {
        if (numClient == 0)
        {
            Outils.Info("Associez d'abord une fiche (" + TermeAffaire.Min + ").");
            return 0;
        }
        if (!Droits.Autorise("A_DOC"))
            return 0;
        using var choix = new OpenFileDialog { Title = "Ajouter des documents", Multiselect = true, Filter = "Tous les fichiers (*.*)|*.*" };
        // Cancelling the dialog returns 0 without calling Ajoute, which repeats the record and
        // rights checks itself.
        return choix.ShowDialog(parent) == DialogResult.OK ? Ajoute(numClient, idTache, choix.FileNames) : 0;
    }

    /// <summary>Ouvre le document : le fichier est reconstitué dans un dossier temporaire, le temps de le consulter.
    /// Si la copie locale a été MODIFIÉE (mais pas encore réenregistrée), on le propose : ouvrir cette copie
    /// modifiée (pour la renvoyer ensuite par « Remplacer ») ou bien la version du serveur.</summary>
    public static void Ouvre(long id)
    {
        if (id == 0)
            return;
        // Only the name and fingerprint are fetched here; the content is loaded later, and only if
        // the server version is needed.
        var intact = Bdd.Requete("SELECT NOMFICHIER, EMPREINTE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
        if (intact.Rows.Count == 0)
        {
            Outils.Info("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
            return;
        }
        var ligne = intact.Rows[0];
        var dossier = DossierTemporaire(id);
        Directory.CreateDirectory(dossier);
        // Strips characters that are invalid in file names, so "a/b.pdf" becomes "ab.pdf", and
        // falls back to "document" if nothing remains. The forbidden-type check then runs on this
        // stored name, so such a file is never written or launched.
        var nom = string.Concat(Convert.ToString(ligne["NOMFICHIER"]).Split(Path.GetInvalidFileNameChars()));
        if (nom == "")
            nom = "document";
        if (DocumentsDistants.TypeInterdit(nom))
        {
            Outils.Info("Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
            return;
        }
        // The path depends only on the document id and its name, so a copy left by an earlier
        // opening is found again here.
        var copie = Path.Combine(dossier, nom);

        var reprendreLaCopie = false;
        var copieModifiee = false;
        if (File.Exists(copie))
        {
            var empreinte = EmpreinteFichier(copie);
            // Counts as modified only when the copy's hash could be computed and differs from the
            // stored EMPREINTE. Answering Yes keeps the copy as it is; answering No rewrites it
            // from the stored content.
            copieModifiee = empreinte != null && !string.Equals(empreinte, Convert.ToString(ligne["EMPREINTE"]), StringComparison.OrdinalIgnoreCase);
            if (copieModifiee)
                reprendreLaCopie = Outils.OuiNon(
                    "Ce document a été modifié sur ce PC, mais la modification n'est pas encore enregistrée dans le logiciel."
                    + Environment.NewLine + Environment.NewLine
                    + "Oui : ouvrir la copie modifiée (pour l'enregistrer ensuite avec « Remplacer »)."
                    + Environment.NewLine + "Non : ouvrir le document tel qu'il est dans le logiciel (la modification sera perdue).");
        }
        if (!reprendreLaCopie)
        {
            // Remote content is the second item of DocumentsDistants.Lit's result. Local content
            // comes from CONTENU, and a NULL value becomes an empty array, so an empty file is
            // written.
            var donnees = AccesDistant.Actif
                ? AvecJauge<byte[]>("Lecture de « " + nom + " »",
                    p => DocumentsDistants.Lit(AccesDistant.FluxDocuments, id, p).Item2)
                : Bdd.Valeur("SELECT CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)) as byte[] ?? [];
            try
            {
                // An IOException here usually means another program has the copy open. An
                // unmodified copy is then opened as it stands; a modified copy the user declined
                // is not shown, and the method stops instead.
                File.WriteAllBytes(copie, donnees);
            }
            catch (IOException)
            {
                // La copie est déjà ouverte : on l'ouvre telle quelle, sauf si c'est la copie
                // modifiée, que l'utilisateur n'a pas voulue.
                if (copieModifiee)
                {
                    Outils.Info("La copie modifiée de ce document est ouverte dans un autre programme : fermez-la, puis ouvrez de nouveau le document.");
                    return;
                }
            }
        }
        // Une fois ouvert, le document est surveillé.
        SurveillanceDocuments.Surveille(id);
        try
        {
            // UseShellExecute hands the copy to whatever program is associated with its extension.
            // Any failure is reported as there being no program for that type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(copie) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Outils.Erreur("Aucun programme de ce PC ne sait ouvrir ce type de document (" + Path.GetExtension(nom) + ")."
                          + Environment.NewLine + Environment.NewLine + ex.Message);
        }
    }

    /// <summary>Remplace le contenu par celui d'un autre fichier (même document) — le bouton « Remplacer ».</summary>
    public static bool Remplace(IWin32Window parent, long id)
    {
        if (id == 0)
            return false;
        var existant = Bdd.Requete("SELECT NOMFICHIER, AJOUTPAR FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
        if (existant.Rows.Count == 0)
        {
            Outils.Info("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
            return false;
        }
        // Uses the M_DOC right when the current user added the document, and M_DOCAUTRE otherwise,
        // including when AJOUTPAR is NULL.
        if (!Droits.Autorise(!(existant.Rows[0]["AJOUTPAR"] is DBNull) && Convert.ToInt64(existant.Rows[0]["AJOUTPAR"]) == Globales.gnUtilisateur ? "M_DOC" : "M_DOCAUTRE"))
            return false;
        var ancienNom = Convert.ToString(existant.Rows[0]["NOMFICHIER"]);

        // Le sélecteur s'ouvre dans le dossier temporaire du document, s'il existe.
        var dossier = DossierTemporaire(id);
        using var choix = new OpenFileDialog { Title = "Remplacer « " + ancienNom + " » par...", Filter = "Tous les fichiers (*.*)|*.*" };
        // Starting in the temporary folder makes the copy edited after Ouvre easy to pick.
        if (Directory.Exists(dossier))
            choix.InitialDirectory = dossier;
        if (choix.ShowDialog(parent) != DialogResult.OK)
            return false;
        // The steps run in this order: type check, read with the size limit, confirmation, then
        // Enregistre. The document takes the chosen file's name (through Nom) as well as its
        // content.
        if (DocumentsDistants.TypeInterdit(choix.FileName))
        {
            Outils.Info("Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
            return false;
        }
        var donnees = LitFichier(choix.FileName);
        if (donnees == null)
            return false;
        if (!Outils.OuiNon("Remplacer le document « " + ancienNom + " » par « " + Path.GetFileName(choix.FileName) + " » ?" + Environment.NewLine + Environment.NewLine
                           + "L'ancien contenu sera perdu."))
            return false;
        Enregistre(id, Nom(choix.FileName), donnees);
        return true;
    }

    /// <summary>Met le contenu et le nom d'un document à jour.</summary>
    internal static void Enregistre(long id, string nom, byte[] donnees)
    {
        // The remote path sends zeros for record and task along with the document id. Modifies is
        // raised after either path so listeners can refresh, but it is not raised if the transfer
        // throws.
        if (AccesDistant.Actif)
        {
            AvecJauge("Envoi de « " + nom + " »",
                p => DocumentsDistants.Envoie(AccesDistant.FluxDocuments, 0, 0, id, Globales.gnUtilisateur, nom, donnees, p));
            SurveillanceDocuments.Modifies?.Invoke();
            return;
        }
        // Updates MODIFPAR and DATEMODIF, and leaves AJOUTPAR and DATEAJOUT unchanged.
        Bdd.Execute("UPDATE DOCUMENT SET NOMFICHIER = @N, TAILLE = @L, EMPREINTE = @E, CONTENU = @D, MODIFPAR = @P, DATEMODIF = @H WHERE IDDOCUMENT = @I",
            ("@N", nom), ("@L", (long)donnees.Length), ("@E", Convert.ToHexString(SHA256.HashData(donnees))),
            ("@D", donnees), ("@P", Utilisateur), ("@H", DateTime.Now), ("@I", id));
        SurveillanceDocuments.Modifies?.Invoke();
    }

    /// <summary>Exécute un envoi ou une lecture avec une jauge de progression.
    /// Le travail s'exécute sur un fil à part : le réseau ne bloque pas l'interface. La tâche ne
    /// fait que remonter l'avancement, qui s'inscrit dans la jauge.</summary>
    private static T AvecJauge<T>(string titre, Func<Action<long, long>, T> transfert)
    {
        // Disables the active form so nothing else can be started during the transfer, while the
        // DoEvents loop below keeps the window painted.
        var parent = Form.ActiveForm;
        if (parent != null)
            parent.Enabled = false;
        var jauge = Fen_Jauge.OuvreFille(parent);
        try
        {
            // This field is shared by the progress callbacks running on the worker thread. The
            // gauge is updated only when the whole percentage changes, for example 512 of 2048
            // gives 25, and a total of zero or less gives 100.
            long dernier = -1;
            var travail = Task.Run(() => transfert((fait, total) =>
            {
                var pourcent = total <= 0 ? 100 : fait * 100 / total;
                if (pourcent == dernier || jauge.IsDisposed)
                    return;
                dernier = pourcent;
                try
                {
                    // BeginInvoke queues the update on the UI thread without waiting. If the gauge
                    // has already lost its handle, the InvalidOperationException is ignored.
                    jauge.BeginInvoke(() => jauge.Progression((int)pourcent, 100, titre + " : " + pourcent + " %"));
                }
                catch (InvalidOperationException)
                {
                    // La jauge vient de se fermer : le travail s'achève quand même.
                }
            }));
            // Pumps messages every 20 ms on the UI thread so the queued gauge updates can run,
            // while the method stays synchronous for its caller.
            while (!travail.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // GetResult rethrows the transfer's own exception rather than an AggregateException,
            // and the finally block still closes the gauge and re-enables the parent.
            return travail.GetAwaiter().GetResult();
        }
        finally
        {
            jauge.Close();
            jauge.Dispose();
            // The parent is re-enabled and reactivated only if it still exists.
            if (parent != null && !parent.IsDisposed)
            {
                parent.Enabled = true;
                parent.Activate();
            }
        }
    }

    /// <summary>Supprime le document. Vrai si supprimé.</summary>
    public static bool Supprime(long id, string nom)
    {
        // Rights are checked before the confirmation, and nom serves only the message. The method
        // returns true after the DELETE whether or not a row matched.
        if (id == 0 || !Droits.Autorise("S_DOC"))
            return false;
        if (!Outils.OuiNon("Voulez-vous vraiment supprimer le document « " + nom + " » ?"))
            return false;
        Bdd.Execute("DELETE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
        return true;
    }

    /// <summary>
    /// Counts every document of the record, including those attached to one of its tasks.
    /// </summary>
    public static int Nombre(long numClient) =>
        Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM DOCUMENT WHERE NUMCLIENT = @C", ("@C", numClient)));
}
