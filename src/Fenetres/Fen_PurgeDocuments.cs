/*
 * A dialog that finds stored attachment documents and then deletes them from the database,
 * optionally writing each one to disk first. Recherche builds the query from an optional date
 * cutoff and an optional set of client numbers, then keeps the result in _resultat. Purge works
 * only on that last search result, so a search must come first. After deleting, Purge signals
 * SurveillanceDocuments and runs the search again. The visible client list and _numClients are
 * parallel lists that adding and removing keep index-aligned.
 */
using System.Data;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Purge des documents joints : export éventuel puis suppression des documents de la base.</summary>
public class Fen_PurgeDocuments : FenetreTitre
{
    private readonly CheckBox _avecDate;
    private readonly DateTimePicker _date;
    private readonly ListBox _clients;
    /// <summary>
    /// Holds one client number per entry of _clients, in the same order. Entry i of one list
    /// describes entry i of the other.
    /// </summary>
    private readonly List<long> _numClients = [];
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _table;
    private readonly Label _resume;
    private readonly CheckBox _exporter;
    private readonly ChampSaisie _dossier;
    /// <summary>
    /// Stays null until the first search. Purge refuses to run while it is null or empty.
    /// </summary>
    private DataTable? _resultat;

    public Fen_PurgeDocuments() : base("Purge des documents joints", 900, 600)
    {
        BoutonsTitre(agrandir: true);

        _avecDate = new CheckBox { Text = "Documents ajoutés avant le", Location = new Point(16, 44), AutoSize = true, ForeColor = Theme.Texte, Checked = true };
        Controls.Add(_avecDate);
        _date = OutilsAnalyse.Date(this, "", 210, 42, 0);
        // By default, only documents added more than two years before today are selected.
        _date.Value = DateTime.Today.AddYears(-2);
        _avecDate.CheckedChanged += (_, _) => _date.Enabled = _avecDate.Checked;

        Controls.Add(new Label { Text = "Fiches (" + TermeAffaire.Min + ") concernées (liste vide : toutes)", Location = new Point(16, 80), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });
        _clients = new ListBox { Location = new Point(16, 100), Size = new Size(420, 84), Font = Theme.Police, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        Controls.Add(_clients);
        var ajouter = new BoutonCampinGest { Text = "Ajouter...", Location = new Point(442, 100), Size = new Size(90, 26) };
        var retirer = new BoutonCampinGest { Text = "Retirer", Location = new Point(442, 130), Size = new Size(90, 26) };
        Controls.Add(ajouter); Controls.Add(retirer);
        ajouter.Click += (_, _) => OutilsAnalyse.Protege(AjouteClient);
        retirer.Click += (_, _) =>
        {
            // Removing the same index from both lists keeps them aligned. With no selection,
            // nothing is removed.
            int i = _clients.SelectedIndex;
            if (i < 0) return;
            _clients.Items.RemoveAt(i);
            _numClients.RemoveAt(i);
        };

        var chercher = new BoutonCampinGest { Text = "Rechercher les documents", Location = new Point(560, 42), Size = new Size(190, 26), Principal = true };
        Controls.Add(chercher);
        chercher.Click += (_, _) => OutilsAnalyse.Protege(Recherche);

        // TAILLETXT is not returned by the query. Recherche adds it to the table afterwards as the
        // display form of TAILLE.
        _table = TablesSP.Table(this, 16, 194, 868, 300, AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            ("NOMCLIENT", TermeAffaire.Nom, 220, null), ("NOMFICHIER", "Document", 0, null),
            ("TAILLETXT", "Taille", 80, null), ("DATEAJOUT", "Ajouté le", 115, "dd/MM/yyyy HH:mm"),
            ("AJOUTPARNOM", "Ajouté par", 140, null));
        _resume = new Label { Location = new Point(16, 500), Size = new Size(868, 20), ForeColor = Theme.Texte, Font = Theme.PoliceTitre, UseMnemonic = false, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
        Controls.Add(_resume);

        _exporter = new CheckBox { Text = "Exporter les documents avant de les supprimer, dans le dossier :", Location = new Point(16, 528), AutoSize = true, ForeColor = Theme.Texte, Checked = true, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
        Controls.Add(_exporter);
        _dossier = new ChampSaisie
        {
            Libelle = "", LargeurLibelle = 0, Location = new Point(16, 554), Size = new Size(520, 28), Anchor = AnchorStyles.Left | AnchorStyles.Bottom,
            Valeur = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents purgés SoftyGest Planning")
        };
        Controls.Add(_dossier);
        var choisir = new BoutonCampinGest { Text = "...", Location = new Point(540, 556), Size = new Size(30, 24), Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
        Controls.Add(choisir);
        choisir.Click += (_, _) =>
        {
            using var dossier = new FolderBrowserDialog { Description = "Dossier où exporter les documents", UseDescriptionForTitle = true };
            if (dossier.ShowDialog(this) == DialogResult.OK) _dossier.Valeur = dossier.SelectedPath;
        };
        _exporter.CheckedChanged += (_, _) => _dossier.Enabled = choisir.Enabled = _exporter.Checked;

        var purge = new BoutonCampinGest { Text = "Purger", Location = new Point(684, 554), Size = new Size(100, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        var fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(790, 554), Size = new Size(94, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        Controls.Add(purge); Controls.Add(fermer);
        CancelButton = fermer;
        fermer.Click += (_, _) => Close();
        purge.Click += (_, _) => OutilsAnalyse.Protege(Purge);
    }

    private void AjouteClient()
    {
        using var f = new Fen_SelectClient();
        // Cancel, client number 0, and a client already in the list are all ignored, so each
        // client appears at most once.
        if (f.ShowDialog(this) != DialogResult.OK || f.NumClient == 0 || _numClients.Contains(f.NumClient)) return;
        var nom = OutilsAnalyse.Txt(Bdd.Valeur("SELECT NOM FROM CLIENT WHERE NUMCLIENT = @C", ("@C", f.NumClient)));
        _numClients.Add(f.NumClient);
        // A client with an empty name is still added by number and is shown as "(sans nom)".
        _clients.Items.Add(nom == "" ? "(sans nom)" : nom);
    }

    private void Recherche()
    {
        var filtre = new List<string>();
        var param = new List<(string, object?)>();
        if (_avecDate.Checked)
        {
            // The comparison is strict and uses the picker's date at midnight. Picking the 10th
            // therefore keeps only documents added before the 10th at 00:00, not those added
            // during that day.
            filtre.Add("D.DATEAJOUT < @D");
            param.Add(("@D", _date.Value.Date));
        }
        if (_numClients.Count > 0)
            filtre.Add("D.NUMCLIENT IN (" + string.Join(", ", _numClients) + ")");

        // The inner join on CLIENT drops documents with no matching client row. The left join on
        // PERSONNE keeps documents whose adder is unknown, with a null name. Rows are ordered by
        // client name, then by date added.
        _resultat = Bdd.Requete(
            "SELECT D.IDDOCUMENT, D.NUMCLIENT, D.NOMFICHIER, D.TAILLE, D.DATEAJOUT, C.NOM AS NOMCLIENT, A.NOMPRENOM AS AJOUTPARNOM " +
            "FROM DOCUMENT D JOIN CLIENT C ON C.NUMCLIENT = D.NUMCLIENT LEFT JOIN PERSONNE A ON A.PECLEUNIK = D.AJOUTPAR " +
            (filtre.Count > 0 ? "WHERE " + string.Join(" AND ", filtre) + " " : "") + "ORDER BY C.NOM, D.DATEAJOUT", param.ToArray());

        _resultat.Columns.Add("TAILLETXT", typeof(string));
        long total = 0;
        foreach (DataRow r in _resultat.Rows)
        {
            // A null TAILLE counts as 0 bytes, both in the displayed size and in the running
            // total.
            long t = r["TAILLE"] is DBNull ? 0 : Convert.ToInt64(r["TAILLE"]);
            total += t;
            r["TAILLETXT"] = DocumentsSP.TailleTexte(t);
        }
        _resultat.AcceptChanges();
        _table.DataSource = _resultat;
        // Shows the row count with the right singular or plural, plus the summed size formatted by
        // DocumentsSP.TailleTexte.
        _resume.Text = _resultat.Rows.Count == 0 ? "Aucun document ne correspond."
            : _resultat.Rows.Count + (_resultat.Rows.Count == 1 ? " document, " : " documents, ") + DocumentsSP.TailleTexte(total) + " au total.";
    }

    private static string NomPropre(string? nom, string defaut)
    {
        // Splitting on every invalid file-name character and concatenating the pieces removes
        // those characters. Trailing dots are then trimmed. For example, " Devis: mars. " becomes
        // "Devis mars". A name that ends up empty, or a null name, falls back to defaut.
        string propre = string.Concat((nom ?? "").Trim().Split(Path.GetInvalidFileNameChars())).Trim().TrimEnd('.');
        return propre == "" ? defaut : propre;
    }

    private static string CheminLibre(string dossier, string nom)
    {
        string chemin = Path.Combine(dossier, nom);
        // Each attempt is built from the original name, so if "facture.pdf" and "facture (2).pdf"
        // both exist, the result is "facture (3).pdf".
        for (int i = 2; File.Exists(chemin); i++)
            chemin = Path.Combine(dossier, Path.GetFileNameWithoutExtension(nom) + " (" + i + ")" + Path.GetExtension(nom));
        return chemin;
    }

    private void Purge()
    {
        if (AccesDistant.Actif) { Outils.Info("La purge des documents se fait au bureau, pas à distance par Internet."); return; }
        if (_resultat == null || _resultat.Rows.Count == 0) { Outils.Info("Recherchez d'abord les documents à purger."); return; }
        // Both rights are required. The method returns without a message of its own if either
        // check fails.
        if (!Droits.Autorise("P_TRAITEMENT") || !Droits.Autorise("S_DOC")) return;

        bool exporter = _exporter.Checked;
        string dossier = _dossier.Valeur.Trim();
        if (exporter && dossier == "") { Outils.Info("Indiquez le dossier où exporter les documents."); return; }

        int n = _resultat.Rows.Count;
        if (!Outils.OuiNon("Supprimer définitivement " + n + (n == 1 ? " document" : " documents") + " de la base ?" + Environment.NewLine + Environment.NewLine +
            (exporter ? "Ils seront d'abord exportés dans :" + Environment.NewLine + dossier
                      : "ATTENTION : ils ne seront pas exportés, ils seront perdus.")))
            return;

        int traites = 0;
        using (var jauge = Fen_Jauge.OuvreFille(this))
        foreach (DataRow r in _resultat.Rows)
        {
            long id = Convert.ToInt64(r["IDDOCUMENT"]);
            jauge.Progression(traites, n, "Purge des documents (" + (traites + 1) + " sur " + n + ")");
            if (exporter)
            {
                // When CONTENU is not a byte array, the document is neither exported nor deleted,
                // because continue also skips the DELETE. Such rows are not counted in traites.
                if (Bdd.Valeur("SELECT CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)) is not byte[] contenu)
                    continue;
                // Each client gets its own subfolder, named from the cleaned client name and
                // created if it does not yet exist.
                string rep = Path.Combine(dossier, NomPropre(Convert.ToString(r["NOMCLIENT"]), "Sans nom"));
                Directory.CreateDirectory(rep);
                string chemin = CheminLibre(rep, NomPropre(Convert.ToString(r["NOMFICHIER"]), "document"));
                File.WriteAllBytes(chemin, contenu);
                // Taille du fichier exporté vérifiée avant suppression
                if (new FileInfo(chemin).Length != contenu.Length)
                    throw new IOException("Écriture incomplète de " + chemin + " : purge arrêtée.");
            }
            // The delete is reached only after the file was written and its length matched. An
            // exception leaves Purge at that row: documents already handled stay deleted, the rest
            // stay in the database, and the final message, notification and refresh are skipped.
            Bdd.Execute("DELETE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
            traites++;
        }
        // traites can be lower than n when some documents had no readable content.
        Outils.Info(traites + (traites == 1 ? " document supprimé" : " documents supprimés") + " de la base." +
            (exporter ? Environment.NewLine + "Exportés dans : " + dossier : "") + Environment.NewLine + Environment.NewLine +
            "La place libérée dans la base sera réutilisée par les prochains documents.");
        SurveillanceDocuments.Modifies?.Invoke();
        // Re-running the search refreshes the grid and _resultat, so a second Purge click only
        // sees documents that are still in the database.
        Recherche();
    }
}
