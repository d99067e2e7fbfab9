/*
 * Edits one TYPETACHE row: a label, a default duration picked from a fixed list, and background
 * and text colours held as integers. Two buttons open a colour dialog that updates COULTYPE or
 * COULLIB and repaints the label box as a preview. Lit loads all four columns by Id. Valide
 * requires a valid name, a background colour, a duration and a label not used by another row
 * before inserting or updating.
 */
using System.Data;

namespace ZalriTix.Fenetres
{
    /// <summary>Fiche d'un type de tâche (libellé + durée par défaut + couleurs fond/texte).</summary>
    public class Fiche_TypeTache : FicheSimple
    {
        private readonly ZalriTix.Commun.ChampSaisie LIBTYPE;
        private readonly ZalriTix.Commun.ChampCombo Combo_Duree;
        /// <summary>
        /// Colours are packed as R + G*256 + B*65536. For COULTYPE, 0 also stands for no colour
        /// chosen.
        /// </summary>
        private int COULTYPE, COULLIB;

        /// <summary>Libellés des durées (l'ID est la position +1).</summary>
        internal static readonly string[] Durees =
        {
            "1/4 d'heure", "1/2 heure", "3/4 d'heure", "1 heure", "1 heure et demi", "2 heures",
            "2 heures et demi", "3 heures", "4 heures", "5 heures", "6 heures", "7 heures", "8 heures",
            "Toute la journée"
        };

        public Fiche_TypeTache(string mode = "Création", long id = 0)
            : base("Fiche d'un type de Tâche", 462, 210, mode, id, 367, 40)
        {
            LIBTYPE = Saisie("Libellé", 16, 45, 334, 28, 120, 50);
            // Durée par défaut : la valeur est l'ID du libellé (position + 1)
            Combo_Duree = Ajoute(new ZalriTix.Commun.ChampCombo
            { Libelle = "Durée par défaut", LargeurLibelle = 120, Location = new System.Drawing.Point(16, 80), Size = new System.Drawing.Size(334, 26) });
            var dureesTable = new System.Data.DataTable();
            dureesTable.Columns.Add("VAL", typeof(int));
            dureesTable.Columns.Add("LIB", typeof(string));
            // Row i gets the value i+1, so "1/4 d'heure" is 1 and "Toute la journée" is 14. This
            // number, not a time, is what DUREEPARDEFAUT stores.
            for (int i = 0; i < Durees.Length; i++) dureesTable.Rows.Add(i + 1, Durees[i]);
            Combo_Duree.Remplit(dureesTable, "LIB", "VAL", null);

            // The field changes only when the dialog returns OK, and the preview is redrawn only
            // in that case.
            Ajoute(new ZalriTix.Commun.BoutonCampinGest
            {
                Text = "Couleur de Fond", Location = new System.Drawing.Point(16, 140), Size = new System.Drawing.Size(136, 42),
                Image = ZalriTix.Commun.ImagesCampinGest.Charge("IA_Couleurs2_Bleu_16.png")
            }).Click += (s, e) => Protege(() => { if (ChoisitCouleur(ref COULTYPE)) AfficheCouleurs(); });
            Ajoute(new ZalriTix.Commun.BoutonCampinGest
            {
                Text = "Couleur de Texte", Location = new System.Drawing.Point(158, 140), Size = new System.Drawing.Size(139, 42),
                Image = ZalriTix.Commun.ImagesCampinGest.Charge("IA_Couleurs2_Bleu_16.png")
            }).Click += (s, e) => Protege(() => { if (ChoisitCouleur(ref COULLIB)) AfficheCouleurs(); });
        }

        /// <summary>
        /// Opens the dialog preset to the current value and, on OK, writes the packed colour back
        /// through ref. For example, pure blue (0, 0, 255) gives 255*65536 = 16711680. On cancel it
        /// returns false and leaves the value untouched.
        /// </summary>
        private bool ChoisitCouleur(ref int couleur)
        {
            using (var dlg = new System.Windows.Forms.ColorDialog { Color = TableauSP.Couleur(couleur), FullOpen = true, AnyColor = true })
            {
                if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return false;
                var c = dlg.Color;
                couleur = c.R + (c.G * 256) + (c.B * 65536);
                return true;
            }
        }

        private void AfficheCouleurs()
        {
            // A background of 0 shows the system window colour instead of being converted. A text
            // colour of 0 is converted like any other value.
            LIBTYPE.Saisie.BackColor = COULTYPE == 0 ? System.Drawing.SystemColors.Window : TableauSP.Couleur(COULTYPE);
            LIBTYPE.Saisie.ForeColor = TableauSP.Couleur(COULLIB);
        }

        protected override bool Lit()
        {
            var r = ZalriTix.Commun.Bdd.LitRecherchePremier("TYPETACHE", "IDTYPETACHE", Id);
            if (r == null) return false;
            LIBTYPE.Valeur = Txt(r["LIBTACHE"]);
            // A NULL duration becomes 0, which Valide rejects, so such a row must be given a
            // duration before it can be saved again.
            Combo_Duree.Valeur = r["DUREEPARDEFAUT"] is System.DBNull ? 0 : Convert.ToInt32(r["DUREEPARDEFAUT"]);
            COULTYPE = r["COULEURFOND"] is System.DBNull ? 0 : Convert.ToInt32(r["COULEURFOND"]);
            COULLIB = r["COULEURTEXTE"] is System.DBNull ? 0 : Convert.ToInt32(r["COULEURTEXTE"]);
            AfficheCouleurs();
            return true;
        }

        protected override void Creation()
        {
            Combo_Duree.Valeur = 1;  // par défaut : "1/4 d'heure"
            ChampInitial = LIBTYPE;
        }

        protected override bool Valide()
        {
            // The name checks come first, so neither the colour nor the duration is checked until
            // the label passes.
            if (NomSansPointVirgule.Refuse(LIBTYPE, "un type de tâche")) return false;
            if (Obligatoire.Refuse(LIBTYPE, "Donnez un nom à ce type de tâche !")) return false;
            // A background still at 0 counts as unchosen. The error is shown and the dialog opens
            // at once, but saving still stops even if a colour is picked, so the user must
            // validate again.
            if (COULTYPE == 0)
            {
                ZalriTix.Commun.Outils.Erreur("Choisissez la couleur associée à ce type de tâche !");
                if (ChoisitCouleur(ref COULTYPE)) AfficheCouleurs();
                return false;
            }

            // An empty combo or a value of 0 gives idDuree 0, which the next line refuses.
            int idDuree = Combo_Duree.EstVide ? 0 : Convert.ToInt32(Combo_Duree.Valeur);
            if (idDuree <= 0) { ZalriTix.Commun.Outils.Info("Vous devez indiquer une durée par défaut pour ce type de tâche."); Combo_Duree.Focus(); return false; }
            // The trimmed label is compared against other rows with IDTYPETACHE <> Id, so an
            // unchanged label in edit mode does not clash with its own row.
            string lib = LIBTYPE.Valeur.Trim();

            // Y a-t-il déjà ce type de tâche ?
            if (Convert.ToInt32(ZalriTix.Commun.Bdd.Valeur("SELECT COUNT(*) FROM TYPETACHE WHERE LIBTACHE = @L AND IDTYPETACHE <> @I", ("@L", lib), ("@I", Id))) > 0)
            { ZalriTix.Commun.Outils.Erreur("Ce type de tâche a déjà été utilisé."); return false; }

            var champs = new System.Collections.Generic.Dictionary<string, object>
            {
                ["LIBTACHE"] = lib,
                ["DUREEPARDEFAUT"] = idDuree,
                ["COULEURFOND"] = COULTYPE,
                ["COULEURTEXTE"] = COULLIB
            };
            // Only the exact mode "Création" inserts and stores the new Id; any other mode updates
            // the row with the current Id.
            if (ModeOuverture == "Création") Id = ZalriTix.Commun.Bdd.AjouteId("TYPETACHE", champs, "IDTYPETACHE");
            else ZalriTix.Commun.Bdd.Modifie("TYPETACHE", champs, "IDTYPETACHE", Id);
            return true;
        }
    }
}
