/*
 * Lists competences in a grid from a query sorted by name. It sends the base window's create and
 * edit actions to Fiche_Competence and its delete action to a row deletion on COMPETENCE.
 */
namespace ZalriTix.Fenetres
{
    /// <summary>Gestion des Compétences (tableau). Double-clic / Entrée = modif (fiche), Inser = nouveau.</summary>
    public class Fen_CompetenceTableau : TableauSP
    {
        public Fen_CompetenceTableau() : base("Gestion des Compétences", 438, 432,
            "SELECT IDCOMPETENCE, COMPETENCE FROM COMPETENCE ORDER BY COMPETENCE",
            "IDCOMPETENCE",
            ("COMPETENCE", "Compétence", 0))
        {
        }

        protected override void Nouveau() => OuvreFiche(new Fiche_Competence("Création"));
        /// <summary>
        /// An IdSelectionne of 0 means no row is selected, so no form opens.
        /// </summary>
        protected override void Modifier() { if (IdSelectionne != 0) OuvreFiche(new Fiche_Competence("Modif", IdSelectionne)); }
        protected override void Supprimer() => SupprimeLigne("COMPETENCE");
    }
}
