/*
 * Tests the manual backup, a failed backup, the restore window, and the automatic backup with its
 * opening check. Each test works against a throwaway folder directory and a throwaway destination
 * directory. The constructor points the global folder path at the first, names the base, and
 * writes the destination into the folder's SAUVEGARDE.INI, so every backup window starts with a
 * destination already set. Each window is shown modally while a Pilote chain answers its dialogs.
 * The assertions then read the destination directory, the INI and the PARAMDOSSIER row. Dispose
 * clears the global path and deletes both directories.
 */
using System.IO.Compression;
using FirebirdSql.Data.FirebirdClient;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

public class SauvegardeTests : BaseDeTest
{
    /// <summary>
    /// A new Guid in each name keeps repeated or parallel runs from sharing a directory.
    /// </summary>
    private readonly string _rep = Path.Combine(Path.GetTempPath(), "zalritix-dossier-" + Guid.NewGuid().ToString("N"));
    private readonly string _dest = Path.Combine(Path.GetTempPath(), "zalritix-sauve-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Computed on every read, so it always follows _rep; every INI read and write in these tests
    /// goes through this one file.
    /// </summary>
    private string Ini => Path.Combine(_rep, "SAUVEGARDE.INI");

    public SauvegardeTests()
    {
        Directory.CreateDirectory(_rep);
        Directory.CreateDirectory(_dest);
        Globales.gsNomBase = "ESSAI";
        Globales.RepDossier = _rep;
        // Only REPERTOIRE is written, so the DATE key starts absent and reads back as the empty
        // default until a backup succeeds.
        Outils.IniEcrit("SAUVEGARDE", "REPERTOIRE", _dest, Ini);
    }

    public override void Dispose()
    {
        // Cleared before the directory is deleted, so nothing later in the process is left
        // pointing at a deleted folder.
        Globales.RepDossier = "";
        Directory.Delete(_rep, true);
        Directory.Delete(_dest, true);
        base.Dispose();
    }

    /// <summary>Remplit les champs nommés puis appuie sur OK, hors de la minuterie (sous Mono,
    /// elle ne bat plus pendant son propre Tick).</summary>
    internal static Func<Form, bool> Remplit(params (string Nom, string Valeur)[] champs) => f =>
    {
        // First throws if no ChampSaisie on the form has that name, so a renamed field makes the
        // test fail instead of silently skipping the value.
        foreach (var (nom, valeur) in champs) Pilote.Controles(f).OfType<ChampSaisie>().First(c => c.Name == nom).Valeur = valeur;
        // Queued with BeginInvoke so the OK click runs after this callback has returned.
        f.BeginInvoke(new Action(() => Pilote.Clique(f, "OK")));
        return true;
    };

    private static void Sauvegarde()
    {
        // With no fields given, Remplit only presses OK on the window; the extra OK answers the
        // message that follows the backup.
        using var p = new Pilote().Fait(Remplit()).Bouton("OK");
        using var f = new FEN_Sauvegarde();
        // ShowDialog blocks until the window closes, so the zip is already written when this
        // helper returns.
        f.ShowDialog();
    }

    [Fact]
    public void Sauvegarde_range_la_base_et_les_INI_dans_le_zip_du_jour_et_note_la_date()
    {
        // Dossier client/serveur dont ce poste fait la sauvegarde automatique dans ce même répertoire.
        Globales.ModeFonctionnement = "CS";
        // Gives PARAMDOSSIER the row whose SAUVEDATE the last assertion reads, with this post
        // recorded as the one that runs the automatic backup.
        Bdd.Execute("INSERT INTO PARAMDOSSIER (SAUVEREP, SAUVEPOSTE) VALUES (@R, @P)", ("@R", _dest), ("@P", SauvegardeAuto.Poste));
        Sauvegarde();

        // Single also fails if the backup leaves any extra file beside the zip.
        string zip = Directory.GetFiles(_dest).Single();
        // The file name must carry the base name set in the constructor and end with today's date
        // in yyyyMMdd form.
        Assert.Matches(@"^SoftyGest Planning-ESSAI-.*-" + DateTime.Today.ToString("yyyyMMdd") + @"\.zip$", Path.GetFileName(zip));
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "SAUVEGARDE.INI", "SoftyGest Planning-ESSAI.fbk" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), Outils.IniLit("SAUVEGARDE", "DATE", "", Ini));
        Assert.Equal(DateTime.Today, ((DateTime)Bdd.Valeur("SELECT SAUVEDATE FROM PARAMDOSSIER")).Date);
    }

    [Fact]
    public void Une_sauvegarde_qui_echoue_ne_laisse_pas_de_zip()
    {
        // Pointing the server base path at an absent file makes the backup fail; the real path is
        // kept so it can be put back.
        string chemin = Globales.gsCheminBaseServeur;
        Globales.gsCheminBaseServeur = chemin + ".absente";
        using (var p = new Pilote().Fait(Remplit()).Bouton("OK"))
        {
            using (var f = new FEN_Sauvegarde()) f.ShowDialog();
            // p.Tout holds the text of the messages shown during the run, here the failure notice.
            Assert.Contains("La sauvegarde des bases de données n'a pas pu se faire.", p.Tout);
        }
        Globales.gsCheminBaseServeur = chemin;
        // A failed backup must leave neither a partial zip nor a DATE key.
        Assert.Empty(Directory.GetFiles(_dest));
        Assert.Equal("", Outils.IniLit("SAUVEGARDE", "DATE", "", Ini));
    }

    [Fact]
    public void Restauration_ramene_une_ligne_effacee_apres_la_sauvegarde()
    {
        // The row that the restore must bring back; its id is checked once the restore is done.
        long id = Bdd.AjouteId("CLIENT", new Dictionary<string, object> { ["NOM"] = "Dupont" }, "NUMCLIENT");
        Sauvegarde();
        Bdd.Execute("DELETE FROM CLIENT");

        // Une archive sans .fbk est refusée.
        string sansBase = Path.Combine(_rep, "autre.zip");
        // An archive holding only the INI entry and no .fbk.
        using (var zip = ZipFile.Open(sansBase, ZipArchiveMode.Create)) zip.CreateEntry("SAUVEGARDE.INI");
        // The chain selects that file, acknowledges the refusal with OK, then cancels the window.
        using (var p = new Pilote().Fait(Remplit(("SAI_FICHIER", sansBase))).Bouton("OK").Bouton("Annuler"))
        {
            using (var f = new FEN_Restaure()) f.ShowDialog();
            Assert.Contains("Ce fichier ne contient pas de sauvegarde des bases de données.", p.Tout);
        }

        // Un autre poste connecté : Firebird refuse de remplacer la base, laissée telle quelle.
        string sauvegarde = Directory.GetFiles(_dest).Single();
        // Keeping a second connection open holds the base in use while the restore runs.
        using (var autre = new FbConnection(Bdd.ChaineConnexion()))
        using (var p = new Pilote().Fait(Remplit(("SAI_FICHIER", sauvegarde))).Bouton("Oui").Bouton("OK").Bouton("Annuler"))
        {
            autre.Open();
            using (var f = new FEN_Restaure()) f.ShowDialog();
            Assert.Contains("La restauration de la sauvegarde n'a pas pu se faire.", p.Tout);
        }
        // CLIENT is still empty after the refused restore, which shows the base was left as it
        // was.
        Assert.Null(Bdd.Valeur("SELECT NOM FROM CLIENT"));

        // With the other connection disposed, the same archive is confirmed with Oui and the
        // restore goes through.
        using (var p = new Pilote().Fait(Remplit(("SAI_FICHIER", sauvegarde))).Bouton("Oui").Bouton("OK"))
        using (var f = new FEN_Restaure()) f.ShowDialog();
        // The row returns under its original NUMCLIENT.
        Assert.Equal("Dupont", Bdd.Valeur("SELECT NOM FROM CLIENT WHERE NUMCLIENT = @I", ("@I", id)));
    }

    [Fact]
    public void Sauvegarde_automatique_reglee_puis_faite_a_la_fermeture_quand_elle_est_due()
    {
        Globales.ModeFonctionnement = "CS";
        // Sets the destination directory and an interval of two days between automatic backups.
        using (new Pilote().Fait(Remplit(("SAI_REP", _dest), ("SAI_JOURS", "2"))))
        using (var f = new FEN_SauvegardeAuto(false)) f.ShowDialog();
        // A fresh window that shows the saved directory proves the setting was stored, not merely
        // kept in the closed window.
        using (var f = new FEN_SauvegardeAuto(false))
            Assert.Equal(_dest, Pilote.Controles(f).OfType<ChampSaisie>().First(c => c.Name == "SAI_REP").Valeur);
        Assert.True(SauvegardeAuto.Concerne);

        using var principale = new Form();
        // The first closing after the settings are made runs the backup, because it is due.
        SauvegardeAuto.Fermeture(principale);
        string zip = Directory.GetFiles(_dest).Single();
        using (var archive = ZipFile.OpenRead(zip)) Assert.Contains(archive.Entries, e => e.FullName == "SoftyGest Planning-ESSAI.fbk");
        Assert.Equal(DateTime.Today, ((DateTime)Bdd.Valeur("SELECT SAUVEDATE FROM PARAMDOSSIER")).Date);
        // The in-progress mark is cleared once the backup ends.
        Assert.Equal(DBNull.Value, Bdd.Valeur("SELECT SAUVEENCOURS FROM PARAMDOSSIER"));

        // Dernière sauvegarde d'hier, une tous les 2 jours : pas encore due.
        File.Delete(zip);
        // Only one day has passed out of two, so this closing must write nothing.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEDATE = @D", ("@D", DateTime.Today.AddDays(-1)));
        SauvegardeAuto.Fermeture(principale);
        Assert.Empty(Directory.GetFiles(_dest));
    }

    [Fact]
    public void ControleOuverture_refuse_pendant_la_sauvegarde_d_un_autre_poste()
    {
        Globales.ModeFonctionnement = "CS";
        // Another post is marked as backing up five minutes ago; the directory suffix makes it
        // absent for the third part of the test.
        Bdd.Execute("INSERT INTO PARAMDOSSIER (SAUVEPOSTE, SAUVEREP, SAUVEENCOURS) VALUES ('SERVEUR', @R, @D)", ("@R", _dest + "-absent"), ("@D", DateTime.Now.AddMinutes(-5)));
        using (var p = new Pilote().Bouton("OK"))
        {
            // Opening is refused while a recent in-progress mark belongs to another post.
            Assert.False(SauvegardeAuto.ControleOuverture());
            Assert.Contains("en cours sur le poste SERVEUR", p.Tout);
        }
        // Marque ancienne : sauvegarde tenue pour interrompue, l'ouverture se fait.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEENCOURS = @D", ("@D", DateTime.Now.AddHours(-3)));
        // A mark three hours old is treated as an interrupted backup, so opening proceeds.
        Assert.True(SauvegardeAuto.ControleOuverture());

        // Sur le poste réglé : la marque d'une sauvegarde interrompue est levée et signalée, et le
        // répertoire introuvable est à régler à nouveau.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEPOSTE = @P", ("@P", SauvegardeAuto.Poste));
        // OK answers the interrupted-backup notice and Annuler declines choosing a new directory.
        using (var p = new Pilote().Bouton("OK").Bouton("Annuler"))
        {
            Assert.True(SauvegardeAuto.ControleOuverture());
            Assert.Contains("ne s'est pas terminée", p.Tout);
            Assert.Contains("introuvable sur ce poste", p.Tout);
        }
        // The mark is cleared even though the directory still has to be set again.
        Assert.Equal(DBNull.Value, Bdd.Valeur("SELECT SAUVEENCOURS FROM PARAMDOSSIER"));
    }
}
