/*
 * Lists public holidays sorted by JOUR. Creation and editing go to Fiche_Ferie, and deletion goes
 * to SupprimeLigne on FERIE.
 */
namespace ZalriTix.Fenetres
{
    /// <summary>Tableau des jours fériés. Double-clic / Entrée = modif (fiche), Inser = nouveau.</summary>
    public class Fen_FerieTableau : TableauSP
    {
        public Fen_FerieTableau() : base("Jours fériés", 256, 360,
            "SELECT IDFERIE, JOUR FROM FERIE ORDER BY JOUR",
            "IDFERIE",
            ("JOUR", "Jour férié", 0))
        {
        }

        protected override void Nouveau() => OuvreFiche(new Fiche_Ferie("Création"));
        /// <summary>
        /// Nothing opens when IdSelectionne is 0, because there is no row to edit.
        /// </summary>
        protected override void Modifier() { if (IdSelectionne != 0) OuvreFiche(new Fiche_Ferie("Modif", IdSelectionne)); }
        protected override void Supprimer() => SupprimeLigne("FERIE");
    }
}
