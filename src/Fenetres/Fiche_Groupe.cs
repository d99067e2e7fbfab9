/*
 * Edit form for one GROUPE row. Lit loads the group's name into the single field. Valide checks
 * that name, then inserts or updates the row depending on the open mode.
 */
namespace ZalriTix.Fenetres;

using System.Collections.Generic;
using System.Data;
using ZalriTix.Commun;

/// <summary>Fiche de création / modification d'un groupe SOFTYGEST/SP.</summary>
public class Fiche_Groupe : FicheSimple
{
    private readonly ChampSaisie SAI_GROUPE_RESSOURCE;

    /// <summary>Identifiant du groupe, connu après la création.</summary>
    public long IdGroupe => Id;

    public Fiche_Groupe(string mode = "Création", long id = 0) : base("Fiche Groupe des ressources", 366, 119, mode, id, 273, 39)
    {
        SAI_GROUPE_RESSOURCE = Saisie("Groupe", 12, 45, 250, 29, 60, 50);
    }

    protected override bool Lit()
    {
        DataRow r = Bdd.LitRecherchePremier("GROUPE", "GRCLEUNIK", Id);
        if (r == null) return false;
        SAI_GROUPE_RESSOURCE.Valeur = Txt(r["GROUPE_RESSOURCE"]);
        return true;
    }

    protected override bool Valide()
    {
        // The semicolon check runs first, so a name like "a;b" gets that message before the
        // required-field check.
        if (NomSansPointVirgule.Refuse(SAI_GROUPE_RESSOURCE, "un groupe")) return false;
        if (Obligatoire.Refuse(SAI_GROUPE_RESSOURCE, "Vous devez impérativement donner un nom à votre groupe de ressources.")) return false;

        var valeurs = new Dictionary<string, object>
        {
            ["GROUPE_RESSOURCE"] = SAI_GROUPE_RESSOURCE.Valeur.Trim()
        };
        // In creation mode the new key from AjouteId replaces Id, which IdGroupe then exposes to
        // the caller.
        if (ModeOuverture == "Création") Id = Bdd.AjouteId("GROUPE", valeurs, "GRCLEUNIK");
        else Bdd.Modifie("GROUPE", valeurs, "GRCLEUNIK", Id);
        return true;
    }
}
