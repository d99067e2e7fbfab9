/*
 * Modal picker for a client: the user types text, Recherche fills the grid with matching CLIENT
 * rows, and Choisit copies the selected row's NUMCLIENT into NumClient and closes with OK. The
 * caller should read NumClient only after ShowDialog returns OK. Otherwise it stays 0.
 */
namespace ZalriTix.Fenetres;

using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;


/// <summary>
/// Sélection d'un client hors de la fiche : le client sélectionné alimente NumClient.
/// </summary>
public class Fen_SelectClient : FenetreTitre
{
    private readonly ChampSaisie Sai_RechTexte;
    private readonly SfDataGrid TABLE;
    public long NumClient { get; private set; }

    public Fen_SelectClient() : base("Recherche et sélection : " + TermeAffaire.Min, 1026, 540, false)
    {
        BoutonsTitre(false, true);
        StartPosition = FormStartPosition.CenterParent;

        Sai_RechTexte = new ChampSaisie { Libelle = "Recherche sur le nom ou le code ou le téléphone", LargeurLibelle = 290, Location = new Point(10, 36), Size = new Size(712, 30) };
        CroixEffacer.Ajoute(Sai_RechTexte);   // croix d'effacement dans la zone de saisie
        Controls.Add(Sai_RechTexte);
        var bRech = new BoutonCampinGest { Text = "Rechercher", Location = new Point(730, 38), Size = new Size(100, 26), Principal = true };
        var bSel = new BoutonCampinGest { Text = "Choisir la fiche sélectionnée", Location = new Point(836, 38), Size = new Size(180, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        Controls.Add(bRech); Controls.Add(bSel);
        // NUMCLIENT has no column but stays in the bound rows, so TablesSP.Id can still read it.
        // NOM has width 0, so it takes the remaining width.
        TABLE = TablesSP.Table(this, 10, 72, 1006, 456, AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            ("CODE", "Code", 110, null),
            ("NOM", "Nom", 0, null),
            ("ADRESSE", "Adresse", 230, null),
            ("CODEPOSTAL", "Code postal", 90, null),
            ("VILLE", "Ville", 170, null),
            ("TELEPHONE", "Téléphone", 120, null));

        AcceptButton = bRech;     // Entrée dans la saisie ou dans la grille = recherche
        // Protege catches any exception from the query and reports it through JournalErreurs, so
        // it does not escape the click handler.
        bRech.Click += (s, e) => TablesSP.Protege(Recherche);
        bSel.Click += (s, e) => Choisit();
        // Only data rows trigger the choice, so a double-click on the header row is ignored.
        TABLE.CellDoubleClick += (s, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Choisit(); };
        Load += (s, e) => Sai_RechTexte.Saisie.Focus();
    }

    private void Recherche()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // Saisie nettoyée et mise en majuscules, puis passée en paramètre de la requête.
            string t = Sai_RechTexte.Valeur.Trim().ToUpperInvariant();
            // Example: typing " dup " gives the pattern "%DUP%". CODE and NOM are uppercased on
            // the database side, so the match ignores case, while TELEPHONE is compared as stored.
            // An empty entry gives "%%", which lists every client with a non-null code, name or
            // phone.
            TABLE.DataSource = Bdd.Requete(
                "SELECT NUMCLIENT, CODE, NOM, ADRESSE, CODEPOSTAL, VILLE, TELEPHONE FROM CLIENT "
                + "WHERE UPPER(CODE) LIKE @T OR UPPER(NOM) LIKE @T OR TELEPHONE LIKE @T ORDER BY NOM",
                ("@T", "%" + t + "%"));
        }
        finally { Cursor = Cursors.Default; }
    }

    private void Choisit()
    {
        long num = TablesSP.Id(TABLE, "NUMCLIENT");
        // Id returns 0 when nothing is selected or NUMCLIENT is null. The window then stays open
        // and NumClient keeps its previous value.
        if (num == 0) return;
        NumClient = num;
        DialogResult = DialogResult.OK;
        Close();
    }
}
