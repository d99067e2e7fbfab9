/*
 * Grid panel listing the documents of a client or of one appointment, with a row of buttons above
 * it. A message label replaces both while the panel is blocked. Every action goes through
 * DocumentsSP inside TablesSP.Protege. A successful add or delete raises
 * SurveillanceDocuments.Modifies, which makes every open panel reload its list, this one included.
 */
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using ZalriTix.Fenetres;

namespace ZalriTix.Commun;

/// <summary>Les documents joints d'une fiche client, ou d'un rendez-vous (pourRdv) : liste, ajout
/// (bouton ou dépôt de fichiers), ouverture, remplacement et suppression, par DocumentsSP.</summary>
public class PanneauDocuments : UserControl
{
    private readonly SfDataGrid TABLE;
    private readonly Panel _boutons;
    private readonly Label _message;
    private long _numClient, _idTache;

    public PanneauDocuments(bool pourRdv)
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = Theme.Police;

        // Sur un rendez-vous, tous les documents sont les siens : pas de colonne Rendez-vous.
        var colonnes = new List<(string, string, int, string)> { ("TYPE", "Type", 50, null), ("NOMFICHIER", "Document", 0, null), ("TAILLETXT", "Taille", 70, null) };
        if (!pourRdv) colonnes.Add(("RDV", "Rendez-vous", 170, null));
        colonnes.AddRange([("AJOUTPARNOM", "Ajouté par", 120, null), ("DATEAJOUT", "le", 120, "dd/MM/yyyy HH:mm"),
                           ("MODIFPARNOM", "Modifié par", 120, null), ("DATEMODIF", "le", 120, "dd/MM/yyyy HH:mm")]);
        TABLE = TablesSP.Table(this, 0, 30, Width, Height - 30, AnchorStyles.Top | AnchorStyles.Left, colonnes.ToArray());
        TABLE.Dock = DockStyle.Fill;
        // Only a data row opens its document; header rows and other row types are ignored.
        TABLE.CellDoubleClick += (s, e) => { if (e.DataRow.RowType == RowType.DefaultRow) TablesSP.Protege(() => DocumentsSP.Ouvre(IdChoisi)); };

        _boutons = new Panel { Dock = DockStyle.Top, Height = 30 };
        int x = 0;
        // Buttons are 90 wide and placed 96 apart, so they land at x 0, 96, 192 and 288.
        void Bouton(string texte, Action clic)
        {
            var b = new BoutonCampinGest { Text = texte, Location = new Point(x, 3), Size = new Size(90, 24) };
            b.Click += (s, e) => TablesSP.Protege(clic);
            _boutons.Controls.Add(b);
            x += 96;
        }
        // The change is announced only if at least one document was added.
        Bouton("Ajouter", () => { if (DocumentsSP.AjouteParChoix(FindForm(), _numClient, _idTache) > 0) SurveillanceDocuments.Modifies?.Invoke(); });
        Bouton("Ouvrir", () => DocumentsSP.Ouvre(IdChoisi));
        // Remplace enregistre par DocumentsSP.Enregistre, qui annonce déjà la modification.
        Bouton("Remplacer", () => DocumentsSP.Remplace(FindForm(), IdChoisi));
        Bouton("Supprimer", () =>
        {
            // The selected row supplies the file name that Supprime needs along with the id.
            if (TABLE.SelectedItem is System.Data.DataRowView v && DocumentsSP.Supprime(IdChoisi, Convert.ToString(v["NOMFICHIER"])))
                SurveillanceDocuments.Modifies?.Invoke();
        });
        Controls.Add(_boutons);

        _message = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Gris, Visible = false };
        Controls.Add(_message);

        // Fichiers déposés depuis l'explorateur, sur la liste comme sur les boutons.
        void Depot(Control c)
        {
            c.AllowDrop = true;
            // Drops are refused while the panel is blocked, since there is then no client to
            // attach them to.
            c.DragEnter += (s, e) => e.Effect = !_message.Visible && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            c.DragDrop += (s, e) => TablesSP.Protege(() =>
            {
                if (e.Data.GetData(DataFormats.FileDrop) is string[] fichiers && DocumentsSP.Ajoute(_numClient, _idTache, fichiers) > 0)
                    SurveillanceDocuments.Modifies?.Invoke();
            });
            // The recursion covers the controls present at the time of the call; Depot(this) runs
            // last, so the grid and buttons are included.
            foreach (Control enfant in c.Controls) Depot(enfant);
        }
        Depot(this);

        SurveillanceDocuments.Modifies += Recharge;
        // Unsubscribing on dispose stops the static event from reloading a disposed panel.
        Disposed += (s, e) => SurveillanceDocuments.Modifies -= Recharge;
    }

    private long IdChoisi => TablesSP.Id(TABLE, "IDDOCUMENT");

    /// <summary>Les documents du client, ou du seul rendez-vous idTache s'il n'est pas nul.</summary>
    public void Affiche(long numClient, long idTache)
    {
        _numClient = numClient;
        _idTache = idTache;
        _message.Visible = false;
        // The grid and buttons come back in case an earlier Bloque hid them.
        TABLE.Visible = _boutons.Visible = true;
        TABLE.DataSource = DocumentsSP.Liste(numClient, idTache);
    }

    /// <summary>Pas de documents possibles pour l'instant : le message dit pourquoi.</summary>
    public void Bloque(string message)
    {
        // The ids are cleared so that no action or reload can reach the previous client.
        _numClient = _idTache = 0;
        TABLE.DataSource = null;
        TABLE.Visible = _boutons.Visible = false;
        _message.Text = message;
        _message.Visible = true;
    }

    private void Recharge()
    {
        // A blocked or disposed panel ignores the change notice; otherwise the list reloads with
        // the current ids.
        if (!_message.Visible && !IsDisposed)
            TablesSP.Protege(() => TABLE.DataSource = DocumentsSP.Liste(_numClient, _idTache));
    }
}
