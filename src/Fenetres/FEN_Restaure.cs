/*
 * Lets the user pick a .zip backup and restores the database it holds over the database of the
 * open folder. The file picker starts in the directory read from SAUVEGARDE.INI. OK checks the
 * file, finds the backup entry through SauvegardeFirebird, and adds a warning when the version in
 * the file name differs from the running program. After confirmation it closes the read connection
 * and restores with Replace behind a waiting window. Index statistics are recalculated and the
 * window closed only after the restore succeeds.
 */
using FirebirdSql.Data.Services;
using ZalriTix.Commun;
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using static ZalriTix.Commun.Outils;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Restauration d'une sauvegarde : le .fbk d'une archive faite par FEN_Sauvegarde remplace la
    /// base du dossier ouvert.
    /// </summary>
    public class FEN_Restaure : FenetreTitre
    {
        private readonly ChampSaisie SAI_FICHIER;

        /// <summary>
        /// The path is rebuilt on each read, so it follows the current Globales.RepDossier and
        /// always points into the open folder.
        /// </summary>
        private static string FichierIni => Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");

        public FEN_Restaure() : base("Restauration d'une sauvegarde", 695, 300, false)
        {
            Libelle("Quelle sauvegarde souhaitez-vous restaurer ?", 23, 66, 499, 20, ContentAlignment.TopLeft, Theme.PoliceTitre);

            SAI_FICHIER = new ChampSaisie
            {
                Name = "SAI_FICHIER", Location = new Point(23, 94), Size = new Size(609, 31),
                Libelle = "Fichier :", LargeurLibelle = 103, LectureSeule = true,
            };
            Controls.Add(SAI_FICHIER);

            var btFichier = new Button { Name = "BTN_SEL", Location = new Point(641, 90), Size = new Size(40, 40) };
            Theme.StyleBoutonImage(btFichier, "IA_recherche_fichier_disque_gris_24.png");
            Controls.Add(btFichier);

            Libelle("ATTENTION : toutes les données actuelles du dossier seront remplacées par celles de la sauvegarde.",
                23, 146, 640, 45, ContentAlignment.TopLeft, Theme.PoliceTitre).Name = "LIB_Attention";

            var btOk = BoutonAction("OK", "IA_ok_gris_24.png", 238, 233, 106, 45);
            btOk.Name = "BTN_OK";
            var btAnnuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 350, 233, 106, 45);
            btAnnuler.Name = "BTN_Annuler";

            btFichier.Click += (s, e) => BTN_SEL_Clic();
            btOk.Click += (s, e) => BTN_OK_Clic();
            btAnnuler.Click += (s, e) => Close();
            CancelButton = btAnnuler;
        }

        private void BTN_SEL_Clic()
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Sélectionnez la sauvegarde à restaurer",
                Filter = "Sauvegardes (*.zip)|*.zip",
                InitialDirectory = IniLit("SAUVEGARDE", "REPERTOIRE", "", FichierIni),
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) { SAI_FICHIER.Valeur = dlg.FileName; }
        }

        private void BTN_OK_Clic()
        {
            string fichier = SAI_FICHIER.Valeur.Trim();
            // The field is read-only and filled only by the picker, so an empty path and a file
            // deleted since it was chosen get the same message.
            if (fichier == "" || !File.Exists(fichier))
            {
                Info("Vous n'avez pas sélectionné de fichier de sauvegarde.");
                return;
            }
            try
            {
                using var zip = ZipFile.OpenRead(fichier);
                ZipArchiveEntry? entree = SauvegardeFirebird.EntreeSauvegarde(zip);
                if (entree == null)
                {
                    Erreur("Ce fichier ne contient pas de sauvegarde des bases de données.");
                    return;
                }
                // Une sauvegarde d'une autre version du programme est signalée avant la confirmation.
                string version = SauvegardeFirebird.VersionDansNom(fichier);
                // The warning appears only when a version can be read from the file name and
                // differs from the running program; an empty version never warns.
                string autre = version != "" && version != SauvegardeFirebird.VersionProgramme()
                    ? "Cette sauvegarde a été faite par la version " + version + " du logiciel." + RC + RC : "";
                if (!OuiNon(autre + "Toutes les données actuelles du dossier vont être remplacées par celles de la sauvegarde." + RC + RC
                            + "Etes-vous certain de vouloir restaurer cette sauvegarde ?"))
                    return;
                Cursor = Cursors.WaitCursor;
                var attente = FEN_AttenteSauvegarde.OuvreFille(this);
                try
                {
                    // La base est remplacée : aucune connexion du programme ne doit rester ouverte.
                    Bdd.FermeLecture();
                    // The restore runs inside the inner try, so the waiting window is closed and
                    // the cursor reset whether it succeeds or throws; any exception then reaches
                    // the outer catch.
                    SauvegardeFirebird.Restaure(entree, Bdd.ChaineConnexion(), FbRestoreFlags.Replace);
                }
                finally
                {
                    attente.Close(); attente.Dispose();
                    Cursor = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                // Any failure, from opening the zip to the restore itself, lands here and leaves
                // the window open so another file can be chosen.
                Erreur("La restauration de la sauvegarde n'a pas pu se faire." + RC + RC + ex.Message);
                return;
            }
            // This runs outside the try, so an error while updating statistics is not reported as
            // a failed restore.
            RecalculeStatistiquesIndex();
            InfoDelai("La restauration des données s'est bien déroulée.", 300);
            Close();
        }

        /// <summary>Recalcule la sélectivité de tous les index de la base.</summary>
        public static void RecalculeStatistiquesIndex()
        {
            // Only user indexes are taken, meaning those whose system flag is null or 0. TRIM
            // strips the padding of the fixed-width name before it goes into SET STATISTICS INDEX,
            // with one statement per index.
            foreach (System.Data.DataRow r in Bdd.Requete("SELECT TRIM(RDB$INDEX_NAME) FROM RDB$INDICES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0").Rows)
                Bdd.Execute("SET STATISTICS INDEX " + r[0]);
        }

        private static readonly string RC = Environment.NewLine;
    }
}
