/*
 * Lists the GROUPE rows sorted by name in one fill-width column and opens Fiche_Groupe to create
 * or edit a group.
 */
namespace ZalriTix.Fenetres;

using ZalriTix.Commun;

/// <summary>Tableau des groupes de ressources SOFTYGEST/SP.</summary>
public class Fen_GroupeTableau : TableauSP
{
    public Fen_GroupeTableau() : base(
        "Gestion des Groupes de Ressources", 402, 344,
        "SELECT GRCLEUNIK, GROUPE_RESSOURCE FROM GROUPE ORDER BY GROUPE_RESSOURCE", "GRCLEUNIK",
        ("GROUPE_RESSOURCE", "Groupe", 0))
    {
    }

    protected override void Nouveau() => OuvreFiche(new Fiche_Groupe("Création"));

    protected override void Modifier()
    {
        // IdSelectionne is 0 when no row is selected, so Modifier does nothing then.
        if (IdSelectionne != 0) OuvreFiche(new Fiche_Groupe("Modif", IdSelectionne));
    }

    protected override void Supprimer()
        => SupprimeLigne("GROUPE", "Des ressources appartiennent à ce groupe : vous ne pouvez pas le supprimer.");
}
