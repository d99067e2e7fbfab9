/*
 * Provides two consultation windows over appointment reports. Fen_compte_rendu lists the reports
 * of a record, or of a single task when opened with casOuverture "Tâche", and allows editing and
 * deleting through a context menu or a double-click, reloading the grid after each successful
 * change. Fen_RDVClient splits its window: the top grid lists a record's appointments, and the
 * bottom grid shows the reports of the selected appointment. Both load their data on Load, and
 * each handler runs through TablesSP.Protege.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Fenetres;

/// <summary>Consultation ouverte depuis une fiche client ou une tâche : liste des comptes-rendus.</summary>
public class Fen_compte_rendu : FenetreTitre
{
    private readonly long _idTache;
    private readonly long _idClient;
    private readonly SfDataGrid TABLE;

    public Fen_compte_rendu(long idTache, long idClient, string casOuverture)
        : base("Consultation des comptes-rendus", 800, 556, false)
    {
        // The task id is kept only when the window is opened from a task; any other casOuverture
        // value gives 0, which is passed to TablesSP.ComptesRendus alongside the record id.
        _idTache = casOuverture == "Tâche" ? idTache : 0;
        _idClient = idClient;
        BoutonsTitre(false, true);
        StartPosition = FormStartPosition.CenterParent;
        TABLE = TablesSP.Table(this, 17, 40, 765, 500, AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
            ("NOMCLIENT", TermeAffaire.Nom, 160, null), ("DATE_", "Créé le", 90, "dd/MM/yyyy"), ("NOMPRENOM", "Créé par", 140, null), ("COMMENTAIRE", "Compte-rendu", 0, null));

        var menu = new ContextMenuStrip { Font = Theme.Police };
        menu.Items.Add("Modifier le compte-rendu", ImagesCampinGest.Charge("IA_Modifier_Bleu_16.png"), (s, e) => TablesSP.Protege(Modifier));
        menu.Items.Add("Supprimer le compte-rendu", ImagesCampinGest.Charge("IA_Supprimer_Rouge_16.png"), (s, e) => TablesSP.Protege(() =>
        {
            // The grid is reloaded only when the delete reports success.
            if (TablesSP.SupprimeCrv(TablesSP.Id(TABLE, "IDCRV")))
                Affiche();
        }));
        TABLE.ContextMenuStrip = menu;
        TABLE.CellDoubleClick += (s, e) =>
        {
            // Only data rows react to a double-click; header and other row types are ignored.
            if (e.DataRow.RowType == Syncfusion.WinForms.DataGrid.Enums.RowType.DefaultRow)
                TablesSP.Protege(Modifier);
        };
        // Data is first loaded at Load rather than in the constructor.
        Load += (s, e) => TablesSP.Protege(Affiche);
    }

    private void Affiche() => TABLE.DataSource = TablesSP.ComptesRendus(_idClient, _idTache);

    private void Modifier()
    {
        if (TablesSP.ModifieCrv(this, TablesSP.Id(TABLE, "IDCRV")))
            Affiche();
    }
}

/// <summary>La liste des rendez-vous pris avec une ressource, tâche par tâche, compte-rendu en dessous.</summary>
public class Fen_RDVClient : FenetreTitre
{
    private readonly SfDataGrid Table_REQ_TacheparClient;
    private readonly SfDataGrid Table_REQ_CRV;

    public Fen_RDVClient(long numClient) : base("Liste des rendez-vous", 1024, 716, false)
    {
        BoutonsTitre(false, true);
        StartPosition = FormStartPosition.CenterParent;

        // The record's name is added to the title only when it is found and non-empty after
        // trimming; otherwise the base title stays.
        var nom = Convert.ToString(Bdd.Valeur("SELECT NOM FROM CLIENT WHERE NUMCLIENT = @C", ("@C", numClient)) ?? "").Trim();
        if (nom != "")
            Text = "Liste des rendez-vous : " + nom;

        var decoupe = new SplitContainer
        {
            Orientation = Orientation.Horizontal, Location = new Point(18, 38), Size = new Size(988, 667), SplitterWidth = 7,
            BackColor = Theme.Separateur, Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom
        };
        decoupe.Panel1.BackColor = Color.White;
        decoupe.Panel2.BackColor = Color.White;
        Controls.Add(decoupe);

        Table_REQ_TacheparClient = TablesSP.Table(decoupe.Panel1, 0, 0, 988, 380, AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
            ("DATEDEBUT", "Du", 120, "dd/MM/yyyy HH:mm"), ("DATEFIN", "au", 120, "dd/MM/yyyy HH:mm"), ("NOMPRENOM", "Ressource", 150, null),
            ("LIBTACHE", "Libellé", 170, null), ("LIBTACHE_TY", "Type de tâche", 130, null), ("DESCRIPTIF", "Descriptif", 0, null));
        Table_REQ_TacheparClient.Dock = DockStyle.Fill;
        Table_REQ_CRV = TablesSP.Table(decoupe.Panel2, 0, 0, 988, 277, AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
            ("DATE_", "Créé le", 90, "dd/MM/yyyy"), ("NOMPRENOM", "Créé par", 150, null), ("COMMENTAIRE", "Compte-rendu", 0, null));
        Table_REQ_CRV.Dock = DockStyle.Fill;
        // Set after both grids are docked; 380 matches the height given to the top grid.
        decoupe.SplitterDistance = 380;

        // Le compte-rendu de la tâche sélectionnée.
        Table_REQ_TacheparClient.SelectionChanged += (s, e) => TablesSP.Protege(() =>
        {
            var idTache = TablesSP.Id(Table_REQ_TacheparClient, "IDTACHE");
            // An id of 0 means no appointment is selected, so the report grid is cleared.
            Table_REQ_CRV.DataSource = idTache == 0 ? null : TablesSP.ComptesRendus(0, idTache);
        });
        // Only the appointment grid loads at startup; the report grid follows the selection.
        Load += (s, e) => TablesSP.Protege(() => Table_REQ_TacheparClient.DataSource = TablesSP.RendezVous(numClient));
    }
}
