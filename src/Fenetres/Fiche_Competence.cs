/*
 * Edits one COMPETENCE row. Lit loads the name for Id, returning false when no row matches. Valide
 * requires a name and stores the trimmed text: it inserts and keeps the generated Id in creation
 * mode, and updates the existing Id otherwise.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Fiche d'une compétence : table COMPETENCE (IDCOMPETENCE, COMPETENCE).</summary>
    public class Fiche_Competence : FicheSimple
    {
        private readonly ChampSaisie SAI_COMPETENCE;

        public Fiche_Competence(string mode = "Création", long id = 0)
            : base("Fiche Compétence", 440, 119, mode, id, 347, 39)
        {
            SAI_COMPETENCE = Saisie("Compétence", 12, 45, 324, 29, 80, 50);
        }

        protected override bool Lit()
        {
            var r = Bdd.LitRecherchePremier("COMPETENCE", "IDCOMPETENCE", Id);
            // A null result means there is no row for this Id, which is reported to the base class
            // as false.
            if (r == null) return false;
            SAI_COMPETENCE.Valeur = Txt(r["COMPETENCE"]);
            return true;
        }

        protected override bool Valide()
        {
            if (Obligatoire.Refuse(SAI_COMPETENCE, "Veuillez indiquer la compétence.")) return false;
            var champs = new System.Collections.Generic.Dictionary<string, object> { ["COMPETENCE"] = SAI_COMPETENCE.Valeur.Trim() };
            // Only the exact mode string "Création" inserts a row; any other mode updates the row
            // with the current Id.
            if (ModeOuverture == "Création") Id = Bdd.AjouteId("COMPETENCE", champs, "IDCOMPETENCE");
            else Bdd.Modifie("COMPETENCE", champs, "IDCOMPETENCE", Id);
            return true;
        }
    }
}
