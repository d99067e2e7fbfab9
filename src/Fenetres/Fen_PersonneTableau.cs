namespace ZalriTix.Fenetres;

using System;
using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

/// <summary>Tableau des collaborateurs et ressources matérielles SOFTYGEST/SP.</summary>
public class Fen_PersonneTableau : TableauSP
{
    /// <summary>
    /// The LEFT JOIN keeps resources that have no group, with an empty group cell. MATERIELLE and
    /// LOGIN are selected but not shown, because MotDePasse reads them.
    /// </summary>
    public Fen_PersonneTableau() : base(
        "Gestion des ressources humaines ou matérielles", 614, 422,
        "SELECT P.PECLEUNIK, P.NOMPRENOM, P.MATERIELLE, P.LOGIN, G.GROUPE_RESSOURCE "
            + "FROM PERSONNE P LEFT JOIN GROUPE G ON G.GRCLEUNIK = P.GRCLEUNIK ORDER BY P.NOMPRENOM", "PECLEUNIK",
        ("NOMPRENOM", "Nom/prénom ou ressource matérielle", 0), ("GROUPE_RESSOURCE", "Groupe", 220))
    {
        Action("Saisir/modifier le mot de passe", "IA_ChangerMotDePasse_Bleu_16.png", "*", "Saisir ou modifier le mot de passe de la ressource sélectionnée", MotDePasse);
        // La commande du mot de passe, ajoutée en dernier, est replacée après Supprimer, entre deux séparateurs, avant l'actualisation.
        ToolStripItem commandeMotDePasse = Menu.Items[Menu.Items.Count - 1];
        // Before: 0 Nouveau, 1 Modifier, 2 Supprimer, 3 separator, 4 Rafraîchir, 5 password.
        // After: 3 separator, 4 password, 5 separator, 6 Rafraîchir.
        Menu.Items.Remove(commandeMotDePasse);
        Menu.Items.Insert(3, new ToolStripSeparator());
        Menu.Items.Insert(4, commandeMotDePasse);
    }

    protected override void Nouveau()
    {
        // More than 4 rows means 5 already exist, so the demo limit is 5. An activated copy skips
        // the count.
        if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE")) > 4)
        {
            Outils.Info("En version DEMO, vous ne pouvez pas créer plus de 5 ressources.");
            return;
        }
        OuvreFiche(new Fiche_Personne("Création"));
    }

    protected override void Modifier()
    {
        long id = IdSelectionne;
        if (id == 0) return;
        // La ressource peut avoir été renommée : le nom de l'utilisateur courant est mis à jour tout de suite.
        if (!OuvreFiche(new Fiche_Personne("Modif", id))) return;
        // The name is reread only when the edited resource is the current user.
        if (id == Globales.gnUtilisateur)
            Globales.gsGPWPersonne = Convert.ToString(Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id)) ?? "").Trim();
    }

    protected override void Supprimer()
    {
        long id = IdSelectionne;
        if (id == 0) return;
        if (!Outils.OuiNon("Voulez-vous supprimer l'enregistrement?")) return;
        // Une ressource encore planifiée est supprimée en cascade : on prévient avant de tout effacer.
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM TACHE WHERE PECLEUNIK = @P", ("@P", id))) > 0
            && !Outils.OuiNon("La ressource sélectionnée est associée à des tâches dans le planning." + Environment.NewLine + Environment.NewLine
                + "Si vous supprimez cette ressource, les tâches seront également supprimées." + Environment.NewLine + Environment.NewLine
                + "Etes-vous certain de vouloir continuer ?")) return;
        // This refusal comes after both confirmations; it blocks the delete whatever the user
        // answered.
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM CRV WHERE PECLEUNIK = @P", ("@P", id))) > 0)
        {
            Outils.Erreur("Des comptes-rendus ont été saisis par cette ressource : vous ne pouvez pas la supprimer.");
            return;
        }
        Bdd.Execute("DELETE FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id));
        Modifie = true;
        Affiche();
    }

    /// <summary>Ouvre la fenêtre de saisie du mot de passe de la ressource sélectionnée.</summary>
    private void MotDePasse()
    {
        DataRowView ligne = LigneSelectionnee;
        if (ligne == null) return;

        // The rights check comes before any message about the selected row.
        if (!Droits.Autorise("P_PASSWORD")) return;
        // A NULL MATERIELLE is treated as a person.
        if (!(ligne["MATERIELLE"] is System.DBNull) && Convert.ToInt32(ligne["MATERIELLE"]) == 1)
        {
            Outils.Info("Une ressource matérielle n'a pas besoin de mot de passe.");
            return;
        }
        // A NULL LOGIN converts to "" and counts as no password. This is only a warning, and the
        // window still opens.
        if (Convert.ToString(ligne["LOGIN"]).Trim() == "")
            Outils.Info("ATTENTION :" + Environment.NewLine + Environment.NewLine
                  + "Le collaborateur sélectionné n'a pas encore saisi son mot de passe."
                  + Environment.NewLine + Environment.NewLine
                  + "Dans la fenêtre qui va s'ouvrir, ne renseignez donc pas l'ancien mot de passe et saisissez 2 fois le mot de passe que vous souhaitez créer.");
        // The result is ignored: the grid does not show the password, so there is no refresh and
        // Modifie is not set.
        using (var f = new FEN_ModifPasse(Convert.ToInt64(ligne["PECLEUNIK"])))
            f.ShowDialog(this);
    }
}
