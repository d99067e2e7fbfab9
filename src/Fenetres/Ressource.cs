/*
 * Provides three database-backed windows: one edits a resource (a person or a material resource),
 * one lists groupware access profiles and one edits a profile's permission flags. Fiche_Personne
 * builds three tabs in its constructor and fills its group and groupware combos from the database.
 * Its Creation, Lit and Valide overrides prepare a new record, load a PERSONNE row, and check and
 * save the form. Competence links, unlike the other fields, are written to RESSOURCECOMPETENCE as
 * soon as they are picked or deleted. Fen_GroupwareTableau lists GROUPWARE rows and opens
 * Fiche_GROUPWARE to create or modify one. Fiche_GROUPWARE's static Cases table drives its
 * checkbox layout, loading and saving.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System;
using ZalriTix.Commun;
using System.Data;
using ZalriTix.Fenetres;
namespace ZalriTix.Fenetres
{
    // ==========================================================================================
    // * Fenêtre  Fiche_Personne
    // ==========================================================================================
    public class Fiche_Personne : FicheSimple
    {
        /// <summary>
        /// The position in this array is tied to the stored CIVILITE value: Valide stores
        /// SelectedIndex + 1 and Lit subtracts 1. For example, "Monsieur" at index 2 is stored as
        /// 3. Reordering the array would change the meaning of existing rows.
        /// </summary>
        private static readonly string[] Civilites = { "Madame", "Mademoiselle", "Monsieur", "<aucune - ressource matérielle>" };

        private readonly System.Windows.Forms.ComboBox Combo_Civilite;
        private readonly ChampSaisie SAI_NOMPRENOM, EMail, Adresse, CodePostal, Ville, Pays;
        private readonly ChampSaisie Telephone1, Telephone2, Mobile, Telecopie, Commentaire;
        private readonly ChampCombo Combo_GROUPE, Combo_Groupware, COMBO_COMPETENCE;
        private readonly System.Windows.Forms.CheckBox Materielle1;
        private readonly OngletTelralor ONG_Onglet1;
        private readonly System.Windows.Forms.TabPage _voletCompetence;
        private readonly System.Windows.Forms.DataGridView TABLE_REQ_Competence;

        /// <summary>
        /// Controls are positioned with window coordinates, which the local helper P converts to
        /// tab coordinates. The local helpers Pousse and Saisie add each control to a tab and
        /// return it with its own type, so it can be kept in a readonly field.
        /// </summary>
        public Fiche_Personne(string mode = "Création", long id = 0)
            : base("Gestion des Ressources", 614, 577, mode, id, 520, 38)
        {
            // ---------- zone 1 (permanente) ----------
            Ajoute(new Label { Text = "ATTENTION : pensez à laisser au moins une personne en mode \"Superviseur\"", Location = new System.Drawing.Point(15, 44), Size = new System.Drawing.Size(496, 20), ForeColor = System.Drawing.Color.Red, Font = Theme.Police });

            // ---------- onglets ----------
            ONG_Onglet1 = Ajoute(new OngletTelralor { Location = new System.Drawing.Point(15, 86), Size = new System.Drawing.Size(586, 477) });
            var vCoord = new System.Windows.Forms.TabPage("Coordonnées") { BackColor = System.Drawing.Color.White };
            var vComm = new System.Windows.Forms.TabPage("Commentaire") { BackColor = System.Drawing.Color.White };
            _voletCompetence = new System.Windows.Forms.TabPage("Compétence") { BackColor = System.Drawing.Color.White };
            ONG_Onglet1.TabPages.AddRange(new[] { vCoord, vComm, _voletCompetence });

            // ===== volet Coordonnées =====
            Pousse(vCoord, new Label { Text = "Civilité", Location = P(21, 128), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });
            // P subtracts 15 and 112, so the window point (91, 123) becomes (76, 11) inside the
            // tab.
            Combo_Civilite = Pousse(vCoord, new ComboTelralor { Location = P(91, 123), Width = 195 });
            Combo_Civilite.Items.AddRange(Civilites);

            Materielle1 = Pousse(vCoord, new System.Windows.Forms.CheckBox { Text = "Ressource matérielle (non listée au démarrage)", Location = P(297, 119), Size = new System.Drawing.Size(296, 34), ForeColor = Theme.Gris });

            SAI_NOMPRENOM = Saisie("Ressource", 21, 153, 572, 32, 50);
            Bulle.SetToolTip(SAI_NOMPRENOM, "Nom + prénom ou libellé ressource matérielle");

            Combo_GROUPE = Pousse(vCoord, new ChampCombo { Libelle = "Groupe", LargeurLibelle = 70, Location = P(21, 187), Size = new System.Drawing.Size(265, 24) });
            // This must run after Combo_GROUPE exists, since it fills that combo from the GROUPE
            // table.
            RemplitGroupes();
            // bouton + d'ajout rapide d'un groupe
            var btnGrp = Pousse(vCoord, new BoutonCampinGest { Location = P(290, 187), Size = new System.Drawing.Size(26, 24), Image = ImagesCampinGest.Charge("IA_Nouveau_Bleu_16.png") });
            // When no image came back for the icon, a text glyph keeps the button readable.
            if (btnGrp.Image == null) btnGrp.Text = "+";
            Bulle.SetToolTip(btnGrp, "Créer un nouveau groupe de ressources");
            btnGrp.Click += (s, e) => Protege(() =>
            {
                // The handler returns without any message when the user lacks the P_GROUPE right.
                if (!Droits.Autorise("P_GROUPE")) return;
                // After a group is created, the list is reloaded and the new group is selected
                // through f.IdGroupe. The reload comes first because the new id is not in the
                // combo until then.
                using (var f = new Fiche_Groupe("Création")) { if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) { RemplitGroupes(); Combo_GROUPE.Valeur = f.IdGroupe; } }
            });

            EMail = Saisie("E-Mail", 21, 214, 572, 32, 250);
            Adresse = Saisie("Adresse", 21, 244, 572, 90, 250);
            Adresse.Multiligne = true;
            CodePostal = Saisie("CP", 21, 334, 163, 32, 10);
            Ville = Pousse(vCoord, new ChampSaisie { Libelle = "Ville", LargeurLibelle = 40, Location = P(184, 334), Size = new System.Drawing.Size(409, 32), MaxLength = 100 });
            Pays = Saisie("Pays", 21, 364, 572, 32, 100);
            Telephone1 = Saisie("Tél. (1)", 21, 394, 279, 32, 20);
            Telephone2 = Pousse(vCoord, new ChampSaisie { Libelle = "Tél. (2)", LargeurLibelle = 70, Location = P(301, 394), Size = new System.Drawing.Size(292, 32), MaxLength = 20 });
            Mobile = Saisie("Mobile", 21, 424, 279, 32, 20);
            Telecopie = Pousse(vCoord, new ChampSaisie { Libelle = "Télécopie", LargeurLibelle = 70, Location = P(301, 424), Size = new System.Drawing.Size(292, 32), MaxLength = 20 });

            Pousse(vCoord, new Label { Text = "Droits utilisateur - Sélectionnez un profil de groupware" + Environment.NewLine + "Par défaut, toutes les ressources créées ont un profil \"Superviseur\", " +
                                          "c'est à dire avec accès à tout le logiciel.", Location = P(20, 470), Size = new System.Drawing.Size(573, 36), Font = Theme.Police, ForeColor = Theme.Texte });
            Combo_Groupware = Pousse(vCoord, new ChampCombo { Libelle = "Groupware", LargeurLibelle = 80, Location = P(21, 509), Size = new System.Drawing.Size(265, 24) });
            RemplitGroupwares();
            var btnGw = Pousse(vCoord, new BoutonCampinGest { Location = P(290, 509), Size = new System.Drawing.Size(26, 24), Image = ImagesCampinGest.Charge("IA_Modifier_Bleu_16.png") });
            if (btnGw.Image == null) btnGw.Text = "...";
            Bulle.SetToolTip(btnGw, "Gérer les Groupwares");
            btnGw.Click += (s, e) => Protege(() =>
            {
                if (!Droits.Autorise("P_GROUPWARE")) return;
                // RemplitGroupwares refills the combo, so the current choice is saved here and set
                // back once the groupware table window closes.
                var courant = Combo_Groupware.Valeur;
                using (var f = new Fen_GroupwareTableau()) f.ShowDialog(this);
                RemplitGroupwares();
                Combo_Groupware.Valeur = courant;
            });

            // ===== volet Commentaire =====
            Commentaire = Pousse(vComm, new ChampSaisie { Libelle = "Commentaire", LibelleEnHaut = true, Multiligne = true, Location = P(21, 122), Size = new System.Drawing.Size(540, 420), MaxLength = 500 });

            // ===== volet Compétence =====
            COMBO_COMPETENCE = Pousse(_voletCompetence, new ChampCombo { Libelle = "Sélectionnez les compétences de la ressource", LargeurLibelle = 250, Location = P(21, 120), Size = new System.Drawing.Size(540, 24) });
            // Choosing a competence writes the link to the database immediately under the current
            // Id. This is why Creation hides the tab while the person has no key yet.
            COMBO_COMPETENCE.SelectionLigne += (s, e) => Protege(AjouteCompetence);
            TABLE_REQ_Competence = Pousse(_voletCompetence, new System.Windows.Forms.DataGridView { Location = P(21, 151), Size = new System.Drawing.Size(540, 290) });
            Theme.StyleTable(TABLE_REQ_Competence);
            // This hidden first column holds IDRESSOURCECOMPETENCE, which SupprimeCompetence reads
            // as Cells[0]. It must stay the first column.
            TABLE_REQ_Competence.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "COL_ID", Visible = false });
            TABLE_REQ_Competence.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "COL_COMPETENCE", HeaderText = "Compétence", AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill });
            var menu = new System.Windows.Forms.ContextMenuStrip { Font = Theme.Police };
            menu.Items.Add("Supprimer la compétence", ImagesCampinGest.Charge("IA_Supprimer_Rouge_16.png"), (s, e) => Protege(SupprimeCompetence));
            TABLE_REQ_Competence.ContextMenuStrip = menu;

            // positions exprimées par rapport à la fenêtre, ramenées à l'intérieur des volets
            static System.Drawing.Point P(int x, int y) => new System.Drawing.Point(x - 15, y - 112);
            // Adds c to tab v and returns it typed as T, so calls can both place a control and
            // assign it to a field.
            static T Pousse<T>(System.Windows.Forms.TabPage v, T c) where T : System.Windows.Forms.Control { v.Controls.Add(c); return c; }
            // Builds a labelled input on the Coordonnées tab with a 70-pixel label. Its arguments
            // are the label, the window position, the width, the height and the maximum length.
            ChampSaisie Saisie(string lib, int x, int y, int l, int h, int max) => Pousse(vCoord, new ChampSaisie { Libelle = lib, LargeurLibelle = 70, Location = P(x, y), Size = new System.Drawing.Size(l, h), MaxLength = max });
        }

        /// <summary>
        /// The combo shows GROUPE_RESSOURCE and uses GRCLEUNIK as its value. Valide later requires
        /// a non-zero ValeurId from it.
        /// </summary>
        private void RemplitGroupes() => Combo_GROUPE.Remplit(Bdd.Requete("SELECT GRCLEUNIK, GROUPE_RESSOURCE FROM GROUPE ORDER BY GROUPE_RESSOURCE"), "GROUPE_RESSOURCE", "GRCLEUNIK");
        /// <summary>
        /// Same as RemplitGroupes, but for GROUPWARE rows, with one extra argument passed to
        /// Remplit.
        /// </summary>
        private void RemplitGroupwares() => Combo_Groupware.Remplit(Bdd.Requete("SELECT IDGROUPWARE, NOMGROUPWARE FROM GROUPWARE ORDER BY NOMGROUPWARE"), "NOMGROUPWARE", "IDGROUPWARE", "");

        /// <summary>
        /// The competence tab is removed because competence links need the person's key, which only
        /// exists after Valide inserts the row. Clearing the civility leaves it at -1, which Valide
        /// stores as 0.
        /// </summary>
        protected override void Creation()
        {
            ONG_Onglet1.TabPages.Remove(_voletCompetence);     // pas de compétences pendant la création
            Combo_Civilite.SelectedIndex = -1;
            ChampInitial = SAI_NOMPRENOM;
        }

        /// <summary>
        /// Returns false when no PERSONNE row has this Id. NULL columns become 0 for the combos,
        /// unchecked for the box and, through Txt, text values for the inputs.
        /// </summary>
        protected override bool Lit()
        {
            DataRow l = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Id);
            if (l == null) return false;
            int civ = l["CIVILITE"] is DBNull ? 0 : Convert.ToInt32(l["CIVILITE"]);
            // Only 1 to 4 map to a choice: CIVILITE 3 gives index 2, while 0, NULL or 5 leave the
            // combo empty.
            Combo_Civilite.SelectedIndex = civ >= 1 && civ <= Civilites.Length ? civ - 1 : -1;
            SAI_NOMPRENOM.Valeur = Txt(l["NOMPRENOM"]);
            Combo_GROUPE.Valeur = l["GRCLEUNIK"] is DBNull ? 0L : Convert.ToInt64(l["GRCLEUNIK"]);
            Combo_Groupware.Valeur = l["IDGROUPWARE"] is DBNull ? 0L : Convert.ToInt64(l["IDGROUPWARE"]);
            // The box is checked only for a stored 1. NULL or any other number leaves it
            // unchecked.
            Materielle1.Checked = !(l["MATERIELLE"] is DBNull) && Convert.ToInt32(l["MATERIELLE"]) == 1;
            EMail.Valeur = Txt(l["EMAIL"]);
            Adresse.Valeur = Txt(l["ADRESSE"]);
            CodePostal.Valeur = Txt(l["CODEPOSTAL"]);
            Ville.Valeur = Txt(l["VILLE"]);
            Pays.Valeur = Txt(l["PAYS"]);
            Telephone1.Valeur = Txt(l["TELEPHONE1"]);
            Telephone2.Valeur = Txt(l["TELEPHONE2"]);
            Mobile.Valeur = Txt(l["MOBILE"]);
            Telecopie.Valeur = Txt(l["TELECOPIE"]);
            Commentaire.Valeur = Txt(l["COMMENTAIRE"]);
            Text = "Gestion de : " + SAI_NOMPRENOM.Valeur.Trim();
            // Competences are loaded only here, after the row is found, so a record that cannot be
            // read shows none.
            RemplitCompetences();
            return true;
        }

        /// <summary>
        /// Refreshes both the competence picker and the grid of this person's links, sorted by
        /// name. The grid rows carry the link key IDRESSOURCECOMPETENCE, not the competence key, so
        /// a deletion removes only the link.
        /// </summary>
        private void RemplitCompetences()
        {
            COMBO_COMPETENCE.Remplit(Bdd.Requete("SELECT IDCOMPETENCE, COMPETENCE FROM COMPETENCE ORDER BY COMPETENCE"), "COMPETENCE", "IDCOMPETENCE", "");
            TABLE_REQ_Competence.Rows.Clear();
            foreach (DataRow r in Bdd.Requete("SELECT RC.IDRESSOURCECOMPETENCE, C.COMPETENCE FROM RESSOURCECOMPETENCE RC JOIN COMPETENCE C ON C.IDCOMPETENCE = RC.IDCOMPETENCE WHERE RC.PECLEUNIK = @P ORDER BY C.COMPETENCE", ("@P", Id)).Rows)
                TABLE_REQ_Competence.Rows.Add(Convert.ToInt64(r["IDRESSOURCECOMPETENCE"]), Txt(r["COMPETENCE"]));
        }

        private void AjouteCompetence()
        {
            // A ValeurId of 0 means no competence is chosen, so nothing is written.
            long sel = COMBO_COMPETENCE.ValeurId;
            if (sel == 0) return;
            // COUNT(*) prevents a second link to the same competence for this person. A duplicate
            // only shows a message, and the list is reloaded either way.
            if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM RESSOURCECOMPETENCE WHERE PECLEUNIK = @P AND IDCOMPETENCE = @C", ("@P", Id), ("@C", sel))) > 0)
                Outils.Info("Cette compétence a déjà été sélectionnée pour la ressource en cours d'affichage.");
            else
                Bdd.Ajoute("RESSOURCECOMPETENCE", new Dictionary<string, object> { ["IDCOMPETENCE"] = sel, ["PECLEUNIK"] = Id });
            RemplitCompetences();
        }

        private void SupprimeCompetence()
        {
            // With no current row there is no link key to delete. This also covers an empty grid.
            if (TABLE_REQ_Competence.CurrentRow == null) return;
            if (!Outils.OuiNon("Etes vous certain de vouloir supprimer la compétence sélectionnée ?")) return;
            // Cells[0] is the hidden COL_ID, so the DELETE targets one link row by its own key.
            Bdd.Execute("DELETE FROM RESSOURCECOMPETENCE WHERE IDRESSOURCECOMPETENCE = @I", ("@I", Convert.ToInt64(TABLE_REQ_Competence.CurrentRow.Cells[0].Value)));
            RemplitCompetences();
        }

        /// <summary>
        /// The checks run in this order: a name free of semicolons, a non-empty name, then a chosen
        /// group. The first failure stops the save before any database write.
        /// </summary>
        protected override bool Valide()
        {
            if (NomSansPointVirgule.Refuse(SAI_NOMPRENOM, "une ressource")) return false;
            if (Obligatoire.Refuse(SAI_NOMPRENOM, "Veuillez indiquer le nom/prénom du collaborateur ou de la ressource matérielle.")) return false;
            if (Combo_GROUPE.ValeurId == 0) { Outils.Info("Vous devez obligatoirement sélectionner un groupe pour cette ressource."); Combo_GROUPE.Combo.Focus(); return false; }
            // A groupware of 0 is stored as NULL. The window's own label says a resource without a
            // groupware gets the "Superviseur" profile with full access.
            long gw = Combo_Groupware.ValeurId;
            var v = new Dictionary<string, object>
            {
                ["NOMPRENOM"] = SAI_NOMPRENOM.Valeur.Trim(),
                ["CIVILITE"] = Combo_Civilite.SelectedIndex + 1,
                ["GRCLEUNIK"] = Combo_GROUPE.ValeurId,
                ["IDGROUPWARE"] = gw == 0 ? DBNull.Value : gw,
                ["MATERIELLE"] = Materielle1.Checked ? 1 : 0,
                ["EMAIL"] = EMail.Valeur, ["ADRESSE"] = Adresse.Valeur, ["CODEPOSTAL"] = CodePostal.Valeur,
                ["VILLE"] = Ville.Valeur, ["PAYS"] = Pays.Valeur, ["TELEPHONE1"] = Telephone1.Valeur,
                ["TELEPHONE2"] = Telephone2.Valeur, ["MOBILE"] = Mobile.Valeur, ["TELECOPIE"] = Telecopie.Valeur,
                ["COMMENTAIRE"] = Commentaire.Valeur
            };
            // In creation mode, the new PECLEUNIK is put back into Id, so later code sees a saved
            // record. Any other mode updates the row with the current Id.
            if (ModeOuverture == "Création") Id = Bdd.AjouteId("PERSONNE", v, "PECLEUNIK");
            else Bdd.Modifie("PERSONNE", v, "PECLEUNIK", Id);
            return true;
        }
    }

    // ==========================================================================================
    // * Fenêtre  Fen_GroupwareTableau
    // ==========================================================================================
    public class Fen_GroupwareTableau : TableauSP
    {
        /// <summary>
        /// The base receives the list query, the key column, and one displayed column with its
        /// header text.
        /// </summary>
        public Fen_GroupwareTableau()
            : base("Gestion des Groupwares", 401, 288,
                   "SELECT IDGROUPWARE, NOMGROUPWARE FROM GROUPWARE ORDER BY NOMGROUPWARE",
                   "IDGROUPWARE", ("NOMGROUPWARE", "Groupware (droits d'accès)", 0))
        { }
        /// <summary>
        /// Opens an empty groupware form. Refreshing the list after it closes is left to the base's
        /// OuvreFiche.
        /// </summary>
        protected override void Nouveau() => OuvreFiche(new Fiche_GROUPWARE("Création", 0));
        /// <summary>
        /// IdSelectionne is 0 when no row is selected, and the action then does nothing.
        /// </summary>
        protected override void Modifier() { if (IdSelectionne != 0) OuvreFiche(new Fiche_GROUPWARE("Modif", IdSelectionne)); }
        protected override void Supprimer()
        {
            // The id is read once, before the confirmation dialog, so the same row is checked and
            // deleted.
            long id = IdSelectionne;
            if (id == 0 || !Outils.OuiNon("Voulez-vous supprimer l'enregistrement?")) return;
            // People left without groupware get the "Superviseur" profile, with access to
            // everything, so a profile still given to people is not deleted.
            if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE WHERE IDGROUPWARE = @I", ("@I", id))) != 0)
            {
                Outils.Info("Ce groupware est donné à des ressources : choisissez-leur un autre groupware avant de le supprimer.");
                return;
            }
            Bdd.Execute("DELETE FROM GROUPWARE WHERE IDGROUPWARE = @I", ("@I", id));
            // Modifie is set to true before the list is redrawn with Affiche.
            Modifie = true; Affiche();
        }
    }

    // ==========================================================================================
    // * Fenêtre  Fiche_GROUPWARE
    // * C'est ICI que se décident les droits fins adossés à chaque case à cocher.
    // ==========================================================================================
    public class Fiche_GROUPWARE : FicheSimple
    {
        /// <summary>
        /// The profile name is required, but no uniqueness check is made.
        /// </summary>
        private readonly ChampSaisie NOMGROUPWARE;
        // (nom de la colonne BDD, volet 0..5, libellé affiché)
        private static readonly (string Col, int Volet, string Libelle)[] Cases =
        {
            // Volet 1 : paramétrage
            ("P_GROUPE",       0, "Accède au paramétrage des groupes de ressources"),
            ("P_TYPETACHE",    0, "Accède au paramétrage des types de tâches"),
            ("P_COMPETENCE",   0, "Accède au paramétrage des compétences"),
            ("P_FERIE",        0, "Accède au paramétrage des jours fériés"),
            ("P_LICENCE",      0, "Peut enregistrer/désenregistrer la licence de [L]"),
            // Volet 2 : ajout
            ("A_CLIENT",       1, "Peut créer une fiche ([T])"),
            ("A_CRV",          1, "Peut créer des comptes-rendus de visite"),
            ("A_TACHE",        1, "Peut créer des rendez-vous sur le planning"),
            ("A_DOC",          1, "Peut ajouter des documents (fiche [T], rendez-vous)"),
            // Volet 3 : modification
            ("M_CLIENT",       2, "Peut modifier une fiche ([T])"),
            ("M_CRV",          2, "Peut modifier des comptes-rendus de visite"),
            ("M_TACHE",        2, "Peut modifier des rendez-vous sur le planning"),
            ("M_DOC",          2, "Peut remplacer les documents qu'il a ajoutés"),
            ("M_DOCAUTRE",     2, "Peut remplacer les documents ajoutés par les autres"),
            // Volet 4 : suppression
            ("S_CLIENT",       3, "Peut supprimer une fiche ([T])"),
            ("S_CRV",          3, "Peut supprimer des comptes-rendus de visite"),
            ("S_TACHE",        3, "Peut supprimer les rendez-vous qu'il a créés lui-même"),
            ("S_TACHEAUTRE",   3, "Peut aussi supprimer les rendez-vous créés par les autres (avec la case ci-dessus)"),
            ("S_DOC",          3, "Peut supprimer des documents"),
            // Volet 5 : impression
            ("I_PLANNINGG",    4, "Peut imprimer l'état Planning (format graphique)"),
            ("I_PLANNINGT",    4, "Peut imprimer l'état Planning Texte"),
            ("I_TEMPSPASSE",   4, "Peut imprimer les états de Temps passés"),
            // Volet 6 : diverses
            ("P_FAAEXPORT",    5, "Accède à l'export des données des tables"),
            ("P_ANALYSE",      5, "Accède aux analyses de temps passés"),
            ("P_DISPONIBILITE",5, "Accède à la recherche de ressources disponibles"),
            ("P_TRAITEMENT",   5, "Accède à la fenêtre des traitements en masse des tâches"),
            ("P_SAUVEGARDE",   5, "Peut réaliser des sauvegardes de la base de données"),
            ("P_RESTAURE",     5, "Peut restaurer une sauvegarde en mode monoposte"),
        };
        /// <summary>
        /// Each key is a GROUPWARE column name taken from Cases. Lit and Valide iterate this
        /// dictionary, so every column named in Cases is read and written, and every one must exist
        /// in the table.
        /// </summary>
        private readonly Dictionary<string, System.Windows.Forms.CheckBox> _cases = new Dictionary<string, System.Windows.Forms.CheckBox>();

        /// <summary>
        /// Builds six tabs in the order of the Volet numbers 0 to 5 used in Cases. The tab index
        /// and the Volet number must stay in step.
        /// </summary>
        public Fiche_GROUPWARE(string mode = "Création", long id = 0)
            : base("Gestion du Groupware", 922, 427, mode, id, 829, 52)
        {
            Ajoute(new Label { Text = "Note : inutile de créer un groupware ayant tous les droits. Il suffit de ne pas sélectionner de groupware dans la fiche du collaborateur pour être \"Superviseur\"", Location = new System.Drawing.Point(10, 35), Size = new System.Drawing.Size(906, 20), ForeColor = Theme.Texte, Font = Theme.PoliceTitre, UseMnemonic = false });
            NOMGROUPWARE = Saisie("Nom du Groupware", 17, 64, 636, 32, 110, 50);

            var onglet = Ajoute(new OngletTelralor { Location = new System.Drawing.Point(6, 115), Size = new System.Drawing.Size(908, 300) });
            string[] noms = { "Règles de paramétrage", "Règles d'Ajout", "Règles de Modification", "Règles de Suppression", "Règles d'impression", "Règles Diverses" };
            foreach (var n in noms) onglet.TabPages.Add(new System.Windows.Forms.TabPage(n) { BackColor = System.Drawing.Color.White });

            // cases à cocher + boutons "Tous"/"Aucun" par volet
            var y = new int[6];
            // y counts the boxes already placed on each tab, so boxes stack 34 pixels apart. For
            // example, P_COMPETENCE, the third entry on tab 0, gets y = 8 + 2 × 34 = 76.
            foreach (var (col, vol, lib) in Cases)
            {
                // The placeholders [L] and [T] in the labels are replaced by a product name and by
                // TermeAffaire.Min.
                var cb = new System.Windows.Forms.CheckBox { Text = lib.Replace("[L]", "SelviVia Planning").Replace("[T]", TermeAffaire.Min), Location = new System.Drawing.Point(11, 8 + y[vol] * 34), AutoSize = true, ForeColor = Theme.Texte, Font = Theme.Police, UseMnemonic = false };
                onglet.TabPages[vol].Controls.Add(cb);
                // Indexing by column name means a column listed twice in Cases would keep only its
                // last box, while both would still be placed on the form.
                _cases[col] = cb;
                y[vol]++;
            }
            for (int i = 0; i < 6; i++)
            {
                // Copying i gives each lambda its own tab number. Without the copy, the handlers
                // would capture the shared loop variable and act on the value 6.
                int volet = i;
                var bAucun = new BoutonCampinGest { Text = "Aucun", Location = new System.Drawing.Point(798, 12), Size = new System.Drawing.Size(44, 24) };
                var bTous = new BoutonCampinGest { Text = "Tous", Location = new System.Drawing.Point(844, 12), Size = new System.Drawing.Size(44, 24) };
                bAucun.Click += (s, e) => Coche(volet, false);
                bTous.Click += (s, e) => Coche(volet, true);
                onglet.TabPages[i].Controls.Add(bAucun);
                onglet.TabPages[i].Controls.Add(bTous);
            }
        }

        /// <summary>
        /// Sets every box whose Volet matches. The "Aucun" and "Tous" buttons call it with false
        /// and true.
        /// </summary>
        private void Coche(int volet, bool valeur)
        {
            foreach (var (col, vol, _) in Cases) if (vol == volet) _cases[col].Checked = valeur;
        }

        protected override bool Lit()
        {
            DataRow l = Bdd.LitRecherchePremier("GROUPWARE", "IDGROUPWARE", Id);
            if (l == null) return false;
            NOMGROUPWARE.Valeur = Txt(l["NOMGROUPWARE"]);
            // A column counts as granted only when it holds 1. NULL or any other value leaves the
            // box unchecked.
            foreach (var kv in _cases) kv.Value.Checked = !(l[kv.Key] is DBNull) && Convert.ToInt32(l[kv.Key]) == 1;
            return true;
        }

        protected override bool Valide()
        {
            if (Obligatoire.Refuse(NOMGROUPWARE, "Veuillez donner un nom à votre groupware.")) return false;
            var v = new Dictionary<string, object> { ["NOMGROUPWARE"] = NOMGROUPWARE.Valeur.Trim() };
            // Each right is saved as 1 or 0, so a row saved from this form never holds NULL in
            // these columns.
            foreach (var kv in _cases) v[kv.Key] = kv.Value.Checked ? 1 : 0;
            // In creation mode the new IDGROUPWARE is stored in Id. Otherwise the existing row is
            // updated.
            if (ModeOuverture == "Création") Id = Bdd.AjouteId("GROUPWARE", v, "IDGROUPWARE");
            else Bdd.Modifie("GROUPWARE", v, "IDGROUPWARE", Id);
            return true;
        }
    }
}
