/*
 * Dialog that creates one PERSONNE row from a civility, an upper-cased name and a required group,
 * setting SaisieOK only when the insert succeeds. Groups are loaded from the GROUPE table and can
 * be created on the spot through Fiche_Groupe, after which the list is reloaded with the new group
 * selected. Clicks run through Protege, so errors are shown without closing the window.
 */
namespace ZalriTix.Fenetres
{
    /// <summary>Saisie du premier collaborateur.</summary>
    public class Fen_PersonneLogin : ZalriTix.Commun.FenetreTitre
    {
        private readonly ZalriTix.Commun.ChampCombo Combo_Civilité, Combo_GROUPE;
        private readonly ZalriTix.Commun.ChampSaisie SAI_NOMPRENOM;

        /// <summary>Vrai lorsqu'une personne a été créée.</summary>
        public bool SaisieOK { get; private set; }

        public Fen_PersonneLogin() : base("Création du premier Collaborateur", 436, 290, false)
        {
            this.BoutonsTitre(false, false);
            Combo_Civilité = new ZalriTix.Commun.ChampCombo { Name = "Combo_Civilité", Libelle = "Civilité", LargeurLibelle = 120,
                Location = new System.Drawing.Point(20, 50), Size = new System.Drawing.Size(396, 29) };
            // Ranks 1 to 4 become the combo's ids. Rank 4 marks a material resource and sets
            // MATERIELLE to 1 when saving.
            System.Data.DataTable civilités = new();
            civilités.Columns.Add("RANG", typeof(int));
            civilités.Columns.Add("LIBELLE", typeof(string));
            civilités.Rows.Add(1, "Madame");
            civilités.Rows.Add(2, "Mademoiselle");
            civilités.Rows.Add(3, "Monsieur");
            civilités.Rows.Add(4, "<aucune - ressource matérielle>");
            Combo_Civilité.Remplit(civilités, "LIBELLE", "RANG");
            // Madame, rank 1, is preselected.
            Combo_Civilité.Valeur = 1;
            this.Controls.Add(Combo_Civilité);

            SAI_NOMPRENOM = new ZalriTix.Commun.ChampSaisie { Name = "SAI_NOMPRENOM", Libelle = "Nom + prénom", LargeurLibelle = 120,
                MaxLength = 50, Indication = "<ou libellé de la ressource matérielle>", Location = new System.Drawing.Point(20, 85), Size = new System.Drawing.Size(396, 29) };
            // Typed text is forced to upper case.
            SAI_NOMPRENOM.Saisie.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.Controls.Add(SAI_NOMPRENOM);

            Combo_GROUPE = new ZalriTix.Commun.ChampCombo { Name = "Combo_GROUPE", Libelle = "Groupe de la ressource", LargeurLibelle = 120,
                Location = new System.Drawing.Point(20, 120), Size = new System.Drawing.Size(360, 29) };
            this.Controls.Add(Combo_GROUPE);
            System.Windows.Forms.Button btGroupe = new() { Name = "BT_NewGroupe", Location = new System.Drawing.Point(388, 122), Size = new System.Drawing.Size(26, 26) };
            ZalriTix.Commun.Theme.StyleBoutonImage(btGroupe, "IA_nouveau_gris_24.png");
            new System.Windows.Forms.ToolTip().SetToolTip(btGroupe, "Créer un groupe de ressources");
            this.Controls.Add(btGroupe);
            // Initial load with no group selected.
            this.ChargeGroupes(null);

            System.Windows.Forms.Button btOk = this.BoutonAction("OK", "IA_ok_gris_24.png", 196, 220, 105, 45),
                btAnnuler = this.BoutonAction("Annuler", "IA_annuler_gris_24.png", 311, 220, 105, 45);
            btOk.Click += (_, _) => this.Protege(this.VALIDE_Clic);
            btAnnuler.Click += (_, _) => { this.SaisieOK = false; this.Close(); };
            btGroupe.Click += (_, _) => this.Protege(this.BT_NewGroupe_Clic);
            this.Load += (_, _) => this.Combo_Civilité.Combo.Focus();
            // Entering the group combo while it holds no groups opens group creation straight
            // away, since saving needs a group.
            this.Combo_GROUPE.Combo.Enter += (_, _) => { if (this.Combo_GROUPE.Combo.Items.Count == 0) this.Protege(this.BT_NewGroupe_Clic); };
        }

        private void Protege(System.Action traitement) { try { traitement(); } catch (System.Exception ex) { ZalriTix.Commun.JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); } }

        /// <summary>
        /// Refills the group combo sorted by name and selects the given id. Null or 0 leaves the
        /// combo's own default choice.
        /// </summary>
        private void ChargeGroupes(long? selection)
        {
            Combo_GROUPE.Remplit(ZalriTix.Commun.Bdd.Requete("SELECT GRCLEUNIK, GROUPE_RESSOURCE FROM GROUPE ORDER BY GROUPE_RESSOURCE"), "GROUPE_RESSOURCE", "GRCLEUNIK");
            if (selection.HasValue && selection.Value != 0) Combo_GROUPE.Valeur = selection.Value;
        }

        private void BT_NewGroupe_Clic()
        {
            using Fiche_Groupe fen = new("Création", 0);
            // On OK the new group is selected. On cancel, the previous choice is selected again
            // after the reload.
            bool cree = fen.ShowDialog(this) == System.Windows.Forms.DialogResult.OK;
            this.ChargeGroupes(cree ? fen.IdGroupe : Combo_GROUPE.ValeurId);
        }

        private void VALIDE_Clic()
        {
            // Checks run in order and stop at the first failure, leaving the window open.
            if (SAI_NOMPRENOM.Valeur.Trim() == "") { ZalriTix.Commun.Outils.Erreur("Veuillez indiquer le nom/prénom du collaborateur ou de la ressource matérielle."); return; }
            // A semicolon is refused anywhere in the name, and focus returns to the name field.
            if (SAI_NOMPRENOM.Valeur.Contains(';')) { ZalriTix.Commun.Outils.Info("Vous ne pouvez pas utiliser le caractère ; dans le nom d'une ressource."); SAI_NOMPRENOM.Saisie.Focus(); return; }
            // A ValeurId of 0 is treated as no group chosen.
            if (Combo_GROUPE.ValeurId == 0) { ZalriTix.Commun.Outils.Info("Vous devez obligatoirement sélectionner un groupe pour cette ressource."); Combo_GROUPE.Combo.Focus(); return; }
            // An insert error is shown as its message and SaisieOK stays false, so the user can
            // correct the entry and retry.
            try { ZalriTix.Commun.Bdd.Ajoute("PERSONNE", new System.Collections.Generic.Dictionary<string, object>
            {
                ["NOMPRENOM"] = SAI_NOMPRENOM.Valeur.Trim(),
                ["CIVILITE"] = Combo_Civilité.ValeurId,
                ["MATERIELLE"] = Combo_Civilité.ValeurId == 4 ? 1 : 0,
                ["GRCLEUNIK"] = Combo_GROUPE.ValeurId
            }); }
            catch (System.Exception ex) { ZalriTix.Commun.Outils.Erreur(ex.Message); return; }
            // Only a successful insert sets SaisieOK before closing.
            this.SaisieOK = true;
            this.Close();
        }
    }
}
