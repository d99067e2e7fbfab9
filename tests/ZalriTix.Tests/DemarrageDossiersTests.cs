/*
 * Tests the startup sequence against real Firebird databases. The constructor writes the temporary
 * directory into the INI file as the bases folder, reloads the settings and removes leftover
 * dossiers; Dispose removes them again. Nettoie drops every dossier's database, EXEMPLE included,
 * deletes the dossier root, then puts the connection globals back on the test's own base.
 * OuvreCommeMain replays the calls Main makes on a chosen dossier, so tests first call
 * Dossiers.Ouvre to point the globals at it. Other tests cover the DEMO licence, how connected
 * posts are listed and merged, and the update prompt.
 */
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Tests;

/// <summary>Le démarrage comme Program.Main le mène avant la fenêtre principale : dossier
/// EXEMPLE, dossiers, version, licence en DEMO et postes connectés. Les bases des dossiers vont
/// dans le répertoire temporaire, que le serveur Firebird peut écrire.</summary>
public partial class DemarrageDossiersTests : BaseDeTest
{
    public DemarrageDossiersTests()
    {
        // Charger runs right after this so the new folder is loaded before Nettoie resolves any
        // dossier base path.
        Outils.IniEcrit("FIREBIRD", "DossierBases", Path.GetTempPath(), Parametres.Fichier);
        Parametres.Charger();
        // Cleaning here as well as in Dispose removes dossiers left by an interrupted run.
        Nettoie();
    }

    public override void Dispose()
    {
        Nettoie();
        base.Dispose();
    }

    /// <summary>Supprime les dossiers et leurs bases, puis revient à la base du test.</summary>
    private void Nettoie()
    {
        // The ??= keeps the base path captured by the first call, from the constructor. The
        // Dispose call then restores that same path even though the loop below overwrites the
        // global.
        string baseDeTest = _baseDeTest ??= Globales.gsCheminBaseServeur;
        // EXEMPLE is always appended. If Liste already holds it, the second pass cannot drop it
        // again and ends in the catch.
        foreach (string nom in Dossiers.Liste().Append(BaseExemple.Nom))
        {
            // Both globals are set before ChaineConnexion is read, so the connection targets this
            // dossier's base.
            Globales.ModeFonctionnement = "MN";
            Globales.gsCheminBaseServeur = Dossiers.BaseSurServeur(nom);
            // Pools are cleared first because a pooled connection keeps the database open and the
            // drop would fail.
            try { FbConnection.ClearAllPools(); FbConnection.DropDatabase(Bdd.ChaineConnexion()); }
            catch (Exception) { try { File.Delete(Globales.gsCheminBaseServeur); } catch (Exception) { } } // base abîmée d'un essai interrompu, ou encore ouverte par le service de licence
        }
        // The guard covers a run where no dossier was ever created. The recursive delete removes
        // every dossier's settings folder.
        if (Directory.Exists(Dossiers.Racine)) Directory.Delete(Dossiers.Racine, true);
        (Globales.ModeFonctionnement, Globales.gsCheminBaseServeur, Globales.gsAdresseServeur, Globales.gnPort) = ("MN", baseDeTest, "localhost", Parametres.Port);
    }

    /// <summary>
    /// Filled by the first Nettoie and never changed afterwards.
    /// </summary>
    private string _baseDeTest;

    /// <summary>Ce que Main fait du dossier choisi.</summary>
    internal static void OuvreCommeMain()
    {
        // Same calls in the same order as Main. Tests run this twice and expect the second run to
        // add nothing, for instance still one PARAMDOSSIER row.
        Bdd.MetAJourBase();
        Procedures.CreationBases();
        Dossiers.EcritVersion();
    }

    [Fact]
    public void Premier_lancement_installe_le_dossier_EXEMPLE_une_seule_fois()
    {
        // Called again at the end of the test: once EXEMPLE exists, it must not reseed it.
        BaseExemple.InstalleSiPremierLancement();
        Assert.Equal(new[] { "EXEMPLE" }, Dossiers.Liste());
        Dossiers.Ouvre("EXEMPLE");
        OuvreCommeMain();
        // Counts the PERSONNE rows whose stored login validates against the password "D"; EXEMPLE
        // holds three.
        Assert.Equal(3, Bdd.Requete("SELECT LOGIN FROM PERSONNE").Rows.Cast<DataRow>().Count(r => Demarrage.MotDePasseValable("D", Convert.ToString(r[0]))));
        Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE WHERE MATERIELLE = 1")));
        // Emptying CLIENT means any reinstall by the next call would show up as a nonzero count.
        Bdd.Execute("DELETE FROM CLIENT");
        BaseExemple.InstalleSiPremierLancement();
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM CLIENT")));
    }

    [Fact]
    public void Un_poste_plus_ancien_que_la_base_est_refuse()
    {
        Dossiers.Cree("ATELIER", "MN");
        Dossiers.Ouvre("ATELIER");
        OuvreCommeMain();
        // The second open must not duplicate the dossier parameters.
        OuvreCommeMain();
        Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PARAMDOSSIER")));
        // Writing a higher version into the database comment makes the next open throw. The
        // message carries the base's version in parentheses.
        Bdd.Execute("COMMENT ON DATABASE IS '99.0'");
        var ex = Assert.Throws<VersionPosteException>(OuvreCommeMain);
        Assert.Contains("(99.0)", ex.Message);
    }

    [Fact]
    public void Dossier_client_serveur_garde_son_serveur_et_sait_s_il_est_sur_ce_PC()
    {
        Dossiers.Cree("BUREAU", "CS");
        // A lower-case lookup of an upper-case dossier shows that Existe ignores case.
        Assert.True(Dossiers.Existe("bureau"));
        (Globales.gsAdresseServeur, Globales.gnPort, Globales.gsCheminBaseServeur) = ("localhost", Parametres.Port, Dossiers.BaseSurServeur("BUREAU"));
        Dossiers.EnregistreConnexionClientServeur("BUREAU");
        // Blanked so that Ouvre has to restore the address from what was just saved.
        Globales.gsAdresseServeur = "";
        Dossiers.Ouvre("BUREAU");
        Assert.Equal(("CS", "localhost", Dossiers.BaseSurServeur("BUREAU")), (Globales.ModeFonctionnement, Globales.gsAdresseServeur, Globales.gsCheminBaseServeur));
        Assert.Equal(Dossiers.Rep("BUREAU"), Globales.RepDossier);
        // localhost counts as this PC; after the server is saved under another host name, it no
        // longer does.
        Assert.True(Dossiers.ServeurSurCePC("BUREAU"));
        Globales.gsAdresseServeur = "serveur-du-bureau";
        Dossiers.EnregistreConnexionClientServeur("BUREAU");
        Assert.False(Dossiers.ServeurSurCePC("BUREAU"));
    }

    [Fact]
    public void Licence_en_demo_laisse_demarrer_et_note_le_poste_en_client_serveur()
    {
        // Forced to true so the test can see ControleDemarrage reset it in DEMO while still
        // allowing startup.
        Globales.gbActivé = true;
        Assert.True(Licence.ControleDemarrage());
        Assert.False(Globales.gbActivé);
        bool activee = false;
        Fenetres.ActivationAuto.ActivationReussie += () => activee = true;
        Fenetres.ActivationAuto.Demarre();
        // Pumps messages for 6 s so the automatic activation can finish. It must neither raise
        // ActivationReussie nor set the activated flag.
        for (var fin = DateTime.Now.AddSeconds(6); DateTime.Now < fin; Thread.Sleep(50))
            Application.DoEvents();
        Assert.False(activee || Globales.gbActivé);
        Globales.ModeFonctionnement = "CS";
        // NotePoste records the current user id, which the POSTECONNECTE check reads back.
        Globales.gnUtilisateur = Bdd.AjouteId("PERSONNE", new() { ["NOMPRENOM"] = "MARTIN PAUL" }, "PECLEUNIK");
        Licence.NotePoste();
        Assert.Equal(Globales.gnUtilisateur, Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM POSTECONNECTE")));
        var poste = Assert.Single(Licence.Postes());
        Assert.True(poste.CetAppareil);
        Assert.Contains("MARTIN PAUL", poste.Libelle);
        Assert.Empty(Licence.AutresPostesDuDossier());
        Assert.True(Licence.ControleAcces());
    }

    [Fact]
    public void Un_poste_compte_une_fois_et_les_autres_connexions_pas_du_tout()
    {
        // A 32-character key. The connection below uses its lower-case form while the names list
        // uses it as is, so matching ignores case.
        string tel = new string('A', 32);
        // The first two connections share one PC key and must count as one post showing the
        // earlier time, 08:30. The third bool marks this device. The third connection is matched
        // through the key at the end of its program name. The fourth is another program and is
        // dropped.
        var connexions = new List<(string, string, bool, DateTime?)>
        {
            ("PC1|paul", @"C:\Program Files\SoftyGest\SOFTYGESTPLANNING2.exe", false, new DateTime(2025, 3, 1, 8, 30, 0)),
            ("PC1|paul", "SOFTYGESTPLANNING2", true, new DateTime(2025, 3, 1, 9, 0, 0)),
            ("SERVEUR", "SOFTYGESTPLANNING2-ANDROID-" + tel.ToLowerInvariant(), false, null),
            ("PC1|paul", "/usr/bin/isql-fb", false, null),
        };
        // Each name row is tagged T or P. A T row supplies the device label and a P row the
        // person, both looked up by key.
        var noms = new List<(string, string, string)> { ("T", tel, "Téléphone de Luc"), ("P", tel, "PETIT LUC"), ("P", "PC1|paul", "MARTIN PAUL") };
        var postes = PostesConnectes.Liste(connexions, noms, "SOFTYGESTPLANNING2");
        // A PC key "name|user" is shown as "PC name (user)"; other keys use their T label. The
        // person follows after " - ".
        Assert.Equal(new[] { "PC PC1 (paul) - MARTIN PAUL, depuis le 01/03 à 08:30", "Téléphone de Luc - PETIT LUC" }, postes.Select(p => p.Libelle));
        Assert.Equal(new[] { true, false }, postes.Select(p => p.CetAppareil));
        Assert.Equal("PC1|paul", PostesConnectes.CleCourante(connexions, "SOFTYGESTPLANNING2"));
        // Lit parses "key<TAB>label" lines and returns null for a line without a tab, which the
        // Where drops. The first line is a round trip of a listed post.
        var service = new[] { postes[1].Ligne, "AUTRE|x\tPC AUTRE", "ligne abîmée" }.Select(PostesConnectes.Lit).Where(p => p != null);
        // Fusion keeps the local posts in order and appends only service keys it does not already
        // have, so the repeated key appears once.
        Assert.Equal(new[] { "PC1|paul", tel, "AUTRE|x" }, PostesConnectes.Fusion(postes, service).Select(p => p.Cle));
    }

    [Fact]
    public void Une_version_plus_recente_publiee_est_proposee_a_l_ouverture_de_la_fenetre()
    {
        string rep = Path.Combine(Path.GetTempPath(), "zalritix-maj");
        Directory.CreateDirectory(rep);
        // A published version higher than the running one, in the file Surveille reads for this
        // product.
        File.WriteAllText(Path.Combine(rep, "planning-pc.txt"), "99.0\n");
        Outils.IniEcrit("POSTE", "MiseAJour", rep, Parametres.Fichier);
        Parametres.Charger();
        try
        {
            using var p = new Pilote().Bouton("Non");
            using var f = new Form();
            // Surveille is hooked up before Show, so the check runs as the window opens.
            MiseAJour.Surveille(f, "planning-pc", "SOFTYGESTPLANNING2.msi");
            f.Show();
            // Waits up to 10 s for the first message, which the Pilote answers with "Non".
            for (var fin = DateTime.Now.AddSeconds(10); p.Vus.Count == 0 && DateTime.Now < fin; Thread.Sleep(20))
                Application.DoEvents();
            Assert.Contains("(99.0)", p.Tout);
        }
        finally
        {
            // Restored even when an assertion fails, so later tests get no update prompt.
            Outils.IniEcrit("POSTE", "MiseAJour", "", Parametres.Fichier);
            Parametres.Charger();
            Directory.Delete(rep, true);
        }
    }
}
