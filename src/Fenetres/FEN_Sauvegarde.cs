/*
 * Backs up the Firebird database as a .fbk written straight into a .zip named with the database,
 * the program version and today's date. The window keeps the chosen folder in SAUVEGARDE.INI and
 * previews the archive name. On OK it creates the file and opens the wait window. It then writes
 * the database entry followed by the folder's ini entries. On success it records the date and
 * refreshes index statistics. On failure it deletes the partial archive.
 */
using FirebirdSql.Data.Services;
using ZalriTix.Commun;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using static ZalriTix.Commun.Outils;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Sauvegarde et restauration des bases Firebird SoftyGest Planning :
    /// un fichier .fbk rangé dans une archive .zip.
    /// </summary>
    internal static class SauvegardeFirebird
    {
        /// <summary>Nom du .fbk dans l'archive.</summary>
        public static string NomEntree => "SoftyGest Planning-" + Globales.gsNomBase + ".fbk";

        /// <summary>
        /// Version du nom du .fbk : l'avant-dernier bloc (le dernier est la date
        /// AAAAMMJJ). Ancien nom sans version → "".
        /// </summary>
        public static string VersionDansNom(string? nomFichier)
        {
            // A null name becomes "", so it yields "" without throwing.
            string bloc = Path.GetFileNameWithoutExtension(nomFichier ?? "");
            int dernier = bloc.LastIndexOf('-');
            // With no dash, or a dash only in first position, there is no block before the last
            // one to read.
            if (dernier <= 0) { return ""; }
            // Searches backwards from just before the last dash, so only the last two dashes
            // matter even when the base name itself contains dashes.
            int avant = bloc.LastIndexOf('-', dernier - 1);
            // For "A-B-C-D.zip" the block between the last two dashes is returned: "C". For "A-B"
            // the second search finds nothing and "" is returned.
            return avant >= 0 ? bloc.Substring(avant + 1, dernier - avant - 1) : "";
        }

        /// <summary>Version du programme (assemblage), chaîne vide si absente.</summary>
        public static string VersionProgramme()
        {
            try
            {
                // Any failure reading the executable's version info gives "", so the archive name
                // still builds, just with an empty version block.
                return FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion ?? "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Nom normalisé de l'archive : SoftyGest Planning-NomBase-Version-AAAAMMJJ.zip.</summary>
        public static string NomArchive()
            => "SoftyGest Planning-" + Globales.gsNomBase + "-" + VersionProgramme()
                + "-" + DateTime.Today.ToString("yyyyMMdd") + ".zip";

        /// <summary>Prend un .fbk du moteur et le range dans l'archive.</summary>
        public static void Sauvegarde(ZipArchive archive)
        {
            using Stream flux = archive.CreateEntry(NomEntree, CompressionLevel.Fastest).Open();
            // The entry stream is disposed as this method ends. That matters because a zip in
            // create mode accepts only one open entry at a time, and the caller adds further
            // entries afterwards.
            ServiceFirebird.Sauvegarde(Bdd.ChaineConnexion(), flux);
        }

        /// <summary>Premier .fbk trouvé dans une archive.</summary>
        public static ZipArchiveEntry? EntreeSauvegarde(ZipArchive archive)
            => archive.Entries.FirstOrDefault(
                e => e.FullName.EndsWith(".fbk", StringComparison.OrdinalIgnoreCase));

        /// <summary>Restaure le .fbk d'une entrée : crée la base ou l'écrase (<see cref="FbRestoreFlags.Create"/>/"Replace").</summary>
        public static void Restaure(ZipArchiveEntry entree, string chaineConnexion, FbRestoreFlags mode)
        {
            using Stream flux = entree.Open();
            // The restore flags are passed to the engine wrapper as their integer value.
            ServiceFirebird.Restaure(chaineConnexion, flux, (int)mode);
        }
    }

    /// <summary>
    /// Sauvegarde des bases : le .fbk de la base est rangé dans un .zip nommé
    /// avec la version du programme et la date du jour.
    /// </summary>
    public class FEN_Sauvegarde : FenetreTitre
    {
        private readonly ChampSaisie SAI_REP;
        private readonly Label LIB_NomSauvegarde;

        /// <summary>
        /// The chosen backup folder and the last successful backup date are both kept in this ini
        /// file.
        /// </summary>
        private static string FichierIni => Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");

        public FEN_Sauvegarde() : base("Sauvegarde des bases de données", 695, 343, false)
        {
            Libelle("Où souhaitez-vous sauvegarder les bases de données ?", 23, 66, 499, 20,
                ContentAlignment.TopLeft, Theme.PoliceTitre);

            SAI_REP = new ChampSaisie
            {
                Name = "SAI_REP", Location = new Point(23, 94), Size = new Size(609, 31),
                Libelle = "Répertoire :", LargeurLibelle = 103, LectureSeule = true,
            };
            Controls.Add(SAI_REP);

            var btDossier = new Button
            {
                Name = "BTN_SEL", Location = new Point(641, 90), Size = new Size(40, 40),
            };
            Theme.StyleBoutonImage(btDossier, "IA_recherche_fichier_disque_gris_24.png");
            Controls.Add(btDossier);

            LIB_NomSauvegarde = Libelle("Nom de la sauvegarde si chemin choisi",
                23, 136, 633, 65, ContentAlignment.TopLeft, Theme.PoliceTitre);
            LIB_NomSauvegarde.Name = "LIB_NomSauvegarde";
            LIB_NomSauvegarde.Visible = false;

            var btOk = BoutonAction("OK", "IA_ok_gris_24.png", 238, 276, 106, 45);
            btOk.Name = "BTN_OK";
            var btAnnuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 350, 276, 106, 45);
            btAnnuler.Name = "BTN_Annuler";

            btDossier.Click += (s, e) => BTN_SEL_Clic();
            btOk.Click += (s, e) => BTN_OK_Clic();
            btAnnuler.Click += (s, e) => Close();
            CancelButton = btAnnuler;

            // Restores the last folder used, so the name preview can appear straight away.
            SAI_REP.Valeur = IniLit("SAUVEGARDE", "REPERTOIRE", "", FichierIni);
            // A value made only of spaces counts as no folder, the same test OK uses.
            if (SAI_REP.Valeur.Replace(" ", "") != "") { AfficheNom(); }
        }

        /// <summary>Dossier + .zip normalisé (version du programme + date du jour).</summary>
        private string NomFichierSauvegarde() => Path.Combine(SAI_REP.Valeur, SauvegardeFirebird.NomArchive());

        private void AfficheNom()
        {
            LIB_NomSauvegarde.Text = "Le fichier de sauvegarde sera :" + RC + NomFichierSauvegarde();
            LIB_NomSauvegarde.Visible = true;
        }

        private void BTN_SEL_Clic()
        {
            using var fb = new FolderBrowserDialog
            {
                Description = "Sélectionnez un répertoire",
                UseDescriptionForTitle = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            // Cancelling, or getting an empty path, keeps the previous folder and ini value
            // unchanged.
            if (fb.ShowDialog(this) != DialogResult.OK || fb.SelectedPath == "") { return; }
            SAI_REP.Valeur = fb.SelectedPath;
            // Saved immediately, before any backup runs, so the choice persists even if the user
            // then cancels.
            IniEcrit("SAUVEGARDE", "REPERTOIRE", SAI_REP.Valeur, FichierIni);
            AfficheNom();
        }

        private void BTN_OK_Clic()
        {
            if (SAI_REP.Valeur.Replace(" ", "") == "")
            {
                Info("Vous n'avez pas sélectionné de répertoire pour la sauvegarde.");
                return;
            }
            // The cursor is reset on every exit path below.
            Cursor = Cursors.WaitCursor;
            string fichier = NomFichierSauvegarde();
            FileStream flux;
            // FileMode.Create overwrites an earlier archive with the same name. The name only
            // carries the day, so a second backup the same day replaces the first.
            try { flux = new FileStream(fichier, FileMode.Create, FileAccess.ReadWrite); }
            catch (Exception)
            {
                // The file is tried before the wait window opens, so this early exit has no wait
                // window to close.
                InfoDelai("Impossible de créer le fichier d'archive.", 300);
                Cursor = Cursors.Default;
                Close();
                return;
            }
            var attente = FEN_AttenteSauvegarde.OuvreFille(this);
            try
            {
                // The zip is disposed first, which writes its directory, and then the file stream.
                // The archive is only complete once both blocks have ended.
                using (flux)
                using (var zip = new ZipArchive(flux, ZipArchiveMode.Create))
                {
                    // The database entry must be fully written and closed before the ini entries
                    // are added.
                    SauvegardeFirebird.Sauvegarde(zip);
                    IniDossier.Ajoute(zip);
                }
            }
            catch (Exception ex)
            {
                // The wait window is closed before the error box so it does not stay above the
                // message.
                attente.Close(); attente.Dispose();
                // Archive vide ou incomplète : pas de sauvegarde datée d'aujourd'hui.
                try { File.Delete(fichier); } catch (Exception) { }
                Cursor = Cursors.Default;
                Erreur("La sauvegarde des bases de données n'a pas pu se faire." + RC + RC + ex.Message);
                Close();
                return;
            }
            // The date is written only after the archive has been completely produced.
            IniEcrit("SAUVEGARDE", "DATE", DateTime.Today.ToString("yyyyMMdd"), FichierIni);
            // Failures in this follow-up are swallowed, so they never turn a finished backup into
            // a reported error.
            try { if (SauvegardeAuto.EstDossierRegle(SAI_REP.Valeur)) { SauvegardeAuto.NoteSauvegarde(); } }
            catch (Exception) { }
            FEN_Restaure.RecalculeStatistiquesIndex();
            attente.Close(); attente.Dispose();
            InfoDelai("La sauvegarde des données s'est bien déroulée." + RC + RC
                      + "Pensez-bien à mettre votre sauvegarde sur un support externe ! (disque dur, clé usb, cloud) car une sauvegarde laissée sur votre disque dur ne sert à rien en cas de panne ou de vol du PC", 500);
            Cursor = Cursors.Default;
            Close();
        }

        /// <summary>Retour à la ligne.</summary>
        private static readonly string RC = Environment.NewLine;
    }
}
