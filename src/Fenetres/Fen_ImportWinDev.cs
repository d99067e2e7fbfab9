/*
 * Lets the user pick a folder of exported CSV files, erases all current data and replaces it with
 * the folder's contents, then closes the program. The constructor lays out the controls and wires
 * their clicks. The browse button only fills the folder field. The OK handler checks, in order,
 * that the folder exists, that the database holds no task, that no expected file is missing and
 * that no other workstation is connected, then asks for confirmation. It runs the import with
 * callbacks that update the status label and the gauge, reports the outcome, offers to open the
 * report and exits.
 */
using System.Diagnostics;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres {
    public class Fen_ImportWinDev : FenetreTitre {

        /// <summary>
        /// Line break used to split label text and every message into paragraphs.
        /// </summary>
        private static readonly string RC = Environment.NewLine;

        private readonly ChampSaisie SAI_Dossier;
        private readonly Button BTN_SEL;
        private readonly Button BTN_OK;
        private readonly Button BTN_Annuler;
        private readonly JaugeImport JAUGE;
        private readonly Label LIB_Etat;

        public Fen_ImportWinDev() : base("Reprise des données d'une ancienne version", 693, 330, false) {
            Libelle("Où se trouvent les fichiers CSV exportés de l'ancienne version ?", 23, 58, 600, 20, ContentAlignment.MiddleLeft, Theme.PoliceTitre);

            // Read-only, so the path is normally set by the browse button; OK still trims it and
            // checks that it exists.
            SAI_Dossier = new ChampSaisie { Name = "SAI_Dossier", Location = new Point(23, 85), Size = new Size(607, 31), Libelle = "Dossier :", LargeurLibelle = 68, LectureSeule = true };
            Controls.Add(SAI_Dossier);

            BTN_SEL = new Button { Name = "BTN_SEL", Location = new Point(631, 81), Size = new Size(40, 40) };
            Theme.StyleBoutonImage(BTN_SEL, "IA_recherche_fichier_disque_gris_24.png");
            Controls.Add(BTN_SEL);

            Libelle("ATTENTION : toutes les données actuelles du logiciel seront effacées et remplacées par celles du dossier." + RC + "Le programme sera fermé à l'issue de l'import.", 23, 130, 640, 45, ContentAlignment.MiddleLeft, Theme.PoliceTitre).Name = "LIB_Attention";
            LIB_Etat = Libelle("", 23, 190, 645, 20, ContentAlignment.MiddleLeft);
            LIB_Etat.Name = "LIB_Etat";
            // Only the lower bound is set here; the progress callback sets the upper bound during
            // the import.
            JAUGE = new JaugeImport { Name = "JAUGE", Bounds = new Rectangle(23, 215, 645, 10), BorneMin = 0 };
            Controls.Add(JAUGE);

            BTN_OK = BoutonAction("OK", "IA_ok_gris_24.png", 237, 265, 106, 45);
            BTN_OK.Name = "BTN_OK";
            BTN_Annuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 349, 265, 106, 45);
            BTN_Annuler.Name = "BTN_Annuler";

            BTN_SEL.Click += (_, _) => BTN_SEL_Clic();
            BTN_OK.Click += (_, _) => BTN_OK_Clic();
            BTN_Annuler.Click += (_, _) => Close();
            // Lets Escape close the window just like the Cancel button.
            CancelButton = BTN_Annuler;
        }

        private void BTN_SEL_Clic() {
            using FolderBrowserDialog dlg = new();
            dlg.Description = "Sélectionnez le répertoire des fichiers CSV";
            dlg.UseDescriptionForTitle = true;
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // A cancelled dialog or an empty path leaves the previous value in place.
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.SelectedPath != "")
                SAI_Dossier.Valeur = dlg.SelectedPath;
        }

        private void BTN_OK_Clic() {
            string dossier = SAI_Dossier.Valeur.Trim();
            if (dossier == "" || !Directory.Exists(dossier)) {
                Outils.Info("Vous n'avez pas sélectionné le répertoire des fichiers à importer.");
                return;
            }
            // The import erases everything first, so it is refused as soon as the database holds a
            // task.
            if (!ImportWinDev.BaseSansTache(Bdd.ChaineConnexion())) {
                Outils.Info("La reprise des données n'est possible que sur une base sans aucune tâche : elle efface toutes les données du dossier avant l'import.");
                return;
            }
            List<string> manquants = ImportWinDev.FichiersManquants(dossier);
            if (manquants.Count > 0) {
                Outils.Info("Ce répertoire ne contient pas tous les fichiers exportés de l'ancienne version." + RC + RC +
                            "Fichiers absents : " + string.Join(", ", manquants.Take(15)) + (manquants.Count > 15 ? "..." : ""));
                return;
            }

            // Multi-postes : l'import écrit directement en base, pendant qu'un autre poste du dossier travaille.
            List<string> autresPostes = Licence.AutresPostesDuDossier();
            if (autresPostes.Count > 0) {
                // Only the first 10 connected workstations are listed.
                Outils.Info("D'autres postes sont connectés à ce dossier :" + RC + RC + string.Join(RC, autresPostes.Take(10)) + RC + RC + "Fermez SoftyGest Planning sur ces postes (et sur les téléphones), puis relancez l'import.");
                return;
            }

            if (!Outils.OuiNon("Toutes les données actuelles du logiciel vont être effacées et remplacées par celles du répertoire." + RC + RC +
                               "Etes vous certain de vouloir procéder à l'import ?"))
                return;

            // The import runs on the UI thread. Disabling the buttons and the window's close box
            // keeps the user from closing the window or starting the import again while messages
            // are pumped.
            BTN_OK.Enabled = BTN_Annuler.Enabled = BTN_SEL.Enabled = false;
            ControlBox = false;
            JAUGE.Visible = true;
            Cursor = Cursors.WaitCursor;

            // Runs synchronously. The status callback repaints the label and calls DoEvents so the
            // window stays drawn between steps. The progress callback sets the maximum on every
            // call: with fait = 40 and total = 200, the gauge shows 40 out of 200.
            ImportWinDev.Resultat res = ImportWinDev.Importe(Bdd.ChaineConnexion(), dossier,
                texte => { LIB_Etat.Text = texte; LIB_Etat.Update(); Application.DoEvents(); },
                (fait, total) => { JAUGE.BorneMax = total; JAUGE.Valeur = fait; });

            // The buttons stay disabled because the program exits afterwards.
            Cursor = Cursors.Default;

            // After a failure, the task check runs again: if any tasks are already in, a retry on
            // this database is ruled out.
            string message = res.Reussi
                ? $"L'import est terminé : {res.TotalImportees} lignes importées, {res.TotalRejetees} refusées."
                : "L'import a été interrompu :" + RC + RC + res.Erreur + RC + RC +
                  (ImportWinDev.BaseSansTache(Bdd.ChaineConnexion()) ? "Vous pouvez relancer l'import (les données sont à nouveau effacées avant)." : "Des tâches ont déjà été importées : l'import ne peut plus être relancé sur cette base. Recommencez dans un nouveau dossier.");

            if (Outils.OuiNon(message + RC + RC + "Le compte rendu est enregistré dans :" + RC + res.FichierCompteRendu + RC + RC + "Voulez-vous l'afficher ?")) {
                // The path is quoted so that spaces survive. If Notepad cannot start, the path is
                // shown instead.
                try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + res.FichierCompteRendu + "\"") { UseShellExecute = true }); }
                catch (Exception) { Outils.Info("Le compte rendu n'a pas pu être ouvert. Il se trouve ici :" + RC + res.FichierCompteRendu); }
            }
            Outils.Info("Le programme va maintenant être fermé.");
            // Reached after success and failure alike, once the report has been offered.
            Application.Exit();
        }
    }
}
