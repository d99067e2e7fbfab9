/*
 * Edits the automatic backup settings kept in the first PARAMDOSSIER row: a directory on this
 * workstation, a frequency in days, and the workstation that owns the backup. The constructor
 * reads that row once and fills the fields. Its note says either that the directory was not found,
 * that another workstation does the backup now, or that an empty directory stops it. OK checks the
 * values, writes all three through SauvegardeAuto.Ecrit and closes with DialogResult.OK.
 */
using ZalriTix.Commun;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using static ZalriTix.Commun.Outils;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Réglage de la sauvegarde automatique d'un dossier client/serveur : le répertoire de ce
    /// poste où une sauvegarde est rangée à la fermeture du logiciel, et sa fréquence.
    /// </summary>
    public class FEN_SauvegardeAuto : FenetreTitre
    {
        private readonly ChampSaisie SAI_REP;
        private readonly ChampSaisie SAI_JOURS;

        /// <param name="introuvable">Ouverte au démarrage parce que le répertoire réglé est introuvable.</param>
        public FEN_SauvegardeAuto(bool introuvable) : base("Sauvegarde automatique des bases de données", 695, 330, false)
        {
            var reglage = Bdd.Requete("SELECT FIRST 1 SAUVEREP, SAUVEJOURS, SAUVEPOSTE FROM PARAMDOSSIER ORDER BY IDPARAMDOSSIER");
            // Gives an empty string when PARAMDOSSIER has no row, and a NULL column also becomes
            // an empty string before Trim.
            string Lu(string c) => reglage.Rows.Count == 0 ? "" : Convert.ToString(reglage.Rows[0][c]).Trim();

            Libelle("À la fermeture du logiciel sur ce poste, une sauvegarde est rangée dans ce répertoire :", 23, 50, 650, 20,
                ContentAlignment.TopLeft, Theme.PoliceTitre);
            SAI_REP = new ChampSaisie
            {
                Name = "SAI_REP", Location = new Point(23, 78), Size = new Size(609, 31),
                Libelle = "Répertoire :", LargeurLibelle = 103, LectureSeule = true, Valeur = Lu("SAUVEREP"),
            };
            Controls.Add(SAI_REP);
            var btDossier = new Button { Name = "BTN_SEL", Location = new Point(641, 74), Size = new Size(40, 40) };
            Theme.StyleBoutonImage(btDossier, "IA_recherche_fichier_disque_gris_24.png");
            Controls.Add(btDossier);

            SAI_JOURS = new ChampSaisie
            {
                Name = "SAI_JOURS", Location = new Point(23, 120), Size = new Size(200, 31),
                Libelle = "Tous les (jours) :", LargeurLibelle = 130, MaxLength = 3,
                Valeur = Lu("SAUVEJOURS") == "" ? "1" : Lu("SAUVEJOURS"),
            };
            Controls.Add(SAI_JOURS);

            string poste = Lu("SAUVEPOSTE");
            string note = introuvable
                ? "Le répertoire de sauvegarde automatique est introuvable sur ce poste : choisissez-en un autre, ou videz-le pour ne plus sauvegarder."
                : poste != "" && !poste.Equals(SauvegardeAuto.Poste, StringComparison.OrdinalIgnoreCase)
                    ? "La sauvegarde automatique est faite aujourd'hui par le poste " + poste + " : elle le sera par ce poste après OK."
                    : "Un répertoire vide arrête la sauvegarde automatique.";
            Libelle(note, 23, 165, 650, 45, ContentAlignment.TopLeft, null, introuvable ? Theme.Bordeaux : (Color?)null).Name = "LIB_Note";

            var btOk = BoutonAction("OK", "IA_ok_gris_24.png", 238, 263, 106, 45);
            btOk.Name = "BTN_OK";
            var btAnnuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 350, 263, 106, 45);
            btAnnuler.Name = "BTN_Annuler";

            btDossier.Click += (s, e) => BTN_SEL_Clic();
            btOk.Click += (s, e) => BTN_OK_Clic();
            btAnnuler.Click += (s, e) => Close();
            CancelButton = btAnnuler;
        }

        private void BTN_SEL_Clic()
        {
            using var fb = new FolderBrowserDialog
            {
                Description = "Sélectionnez le répertoire de la sauvegarde automatique",
                UseDescriptionForTitle = true,
                InitialDirectory = SAI_REP.Valeur,
            };
            // Cancelling or an empty selection keeps the directory already shown.
            if (fb.ShowDialog(this) == DialogResult.OK && fb.SelectedPath != "") { SAI_REP.Valeur = fb.SelectedPath; }
        }

        private void BTN_OK_Clic()
        {
            string rep = SAI_REP.Valeur.Trim();
            int jours = (int)Val(SAI_JOURS.Valeur);
            // A frequency is required only when a directory is given; with an empty directory, any
            // value is accepted because the backup is being turned off.
            if (rep != "" && jours < 1)
            {
                Info("Indiquez tous les combien de jours la sauvegarde doit se faire.");
                return;
            }
            // Le répertoire est un chemin de ce poste : c'est ce poste qui fera la sauvegarde.
            SauvegardeAuto.Ecrit(new Dictionary<string, object>
            {
                ["SAUVEREP"] = rep == "" ? DBNull.Value : (object)rep,
                ["SAUVEJOURS"] = Math.Max(jours, 1),
                ["SAUVEPOSTE"] = rep == "" ? DBNull.Value : (object)SauvegardeAuto.Poste,
            });
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
