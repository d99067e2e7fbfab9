/*
 * Lists task types and colours each grid row from the background and text colour integers stored
 * on it. Creation and editing open Fiche_TypeTache, and deletion is refused while any TACHE row
 * still references the type.
 */
namespace ZalriTix.Fenetres
{
    /// <summary>Tableau des types de tâche. Double-clic / Entrée = modif (fiche), Inser = nouveau.
    /// Colonnes masquées : l'ID, Couleur de fond, Couleur de texte (gérées par la fiche).</summary>
    public class Fen_TypeTacheTableau : TableauSP
    {
        public Fen_TypeTacheTableau() : base("Tableau des types de tâches", 450, 348,
            "SELECT IDTYPETACHE, LIBTACHE, COULEURFOND, COULEURTEXTE FROM TYPETACHE ORDER BY LIBTACHE",
            "IDTYPETACHE",
            ("LIBTACHE", "Type de Tâche", 0))
        {
            // QueryRowStyle is raised per row as the grid draws. Rows other than default data
            // rows, and row data that is not a DataRowView, keep their normal style.
            TABLE.QueryRowStyle += (s, e) =>
            {
                if (e.RowType != Syncfusion.WinForms.DataGrid.Enums.RowType.DefaultRow) return;
                if (e.RowData is not System.Data.DataRowView rv) return;
                // A NULL or 0 background keeps the grid's own background, matching the form, where
                // 0 means no background chosen. The text colour is applied whenever it is not
                // NULL, even when it is 0.
                if (!(rv["COULEURFOND"] is System.DBNull) && Convert.ToInt32(rv["COULEURFOND"]) != 0)
                    e.Style.BackColor = Couleur(Convert.ToInt32(rv["COULEURFOND"]));
                if (!(rv["COULEURTEXTE"] is System.DBNull))
                    e.Style.TextColor = Couleur(Convert.ToInt32(rv["COULEURTEXTE"]));
            };
        }

        protected override void Nouveau() => OuvreFiche(new Fiche_TypeTache("Création"));
        protected override void Modifier() { if (IdSelectionne != 0) OuvreFiche(new Fiche_TypeTache("Modif", IdSelectionne)); }

        protected override void Supprimer()
        {
            long id = IdSelectionne;
            if (id == 0 || !ZalriTix.Commun.Outils.OuiNon("Voulez-vous supprimer l'enregistrement?")) return;
            // The usage count runs only after the user has confirmed. Any count above zero stops
            // the delete, so a type still used by tasks is never removed.
            if (Convert.ToInt32(ZalriTix.Commun.Bdd.Valeur("SELECT COUNT(*) FROM TACHE WHERE IDTYPETACHE = @I", ("@I", id))) > 0)
            {
                ZalriTix.Commun.Outils.Erreur("Des tâches de ce type ont déjà été saisies !"
                    + System.Environment.NewLine + System.Environment.NewLine + "Vous ne pouvez pas le supprimer.");
                return;
            }
            ZalriTix.Commun.Bdd.Execute("DELETE FROM TYPETACHE WHERE IDTYPETACHE = @I", ("@I", id));
            // Modifie and Affiche are reached only after the DELETE has run, never on cancel, on
            // an empty selection or on refusal.
            Modifie = true; Affiche();
        }
    }
}
