/*
 * Window-level startup tests, in the same partial class so they share the dossier cleanup and
 * OuvreCommeMain. Montre shows a form modally and runs the test's action once the form is on
 * screen. Message boxes and nested windows that appear meanwhile are answered by a Pilote in the
 * order queued with Bouton and Fait, and their texts are kept in Vus and Tout. Champ finds a
 * control by name anywhere in a form. Ressource points RepDossier at a LOGIN folder, so login INI
 * files land there while people are added to the test base.
 */
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>Les fenêtres du démarrage, ouvertes comme Program.Main et le menu « ? » les ouvrent.</summary>
public partial class DemarrageDossiersTests
{
    /// <summary>Montre la fenêtre en modal et, une fois affichée, y fait l'action.</summary>
    private static DialogResult Montre(Form f, Action<Form> action)
    {
        // BeginInvoke posts the action into ShowDialog's message loop, so it runs after Shown
        // returns and the controls are live. ShowDialog then returns whatever DialogResult the
        // action's clicks produced.
        f.Shown += (_, _) => f.BeginInvoke(new Action(() => action(f)));
        return f.ShowDialog();
    }

    /// <summary>
    /// First throws when no control of that type has the name, so a renamed field fails loudly.
    /// </summary>
    private static T Champ<T>(Form f, string nom) where T : Control => Pilote.Controles(f).OfType<T>().First(c => c.Name == nom);

    private static void Nomme(Form f, string nom) => Champ<ChampSaisie>(f, "SAI_NOM").Valeur = nom;

    [Fact]
    public void Choix_du_dossier_cree_un_monoposte_l_ouvre_seul_ensuite_puis_sur_demande()
    {
        BaseExemple.InstalleSiPremierLancement();
        // The queued OK answers the first message box raised while the dialog runs.
        using var p = new Pilote().Bouton("OK");
        string[] vus = null;
        using (var f = new Fen_ChoixSociete())
            Assert.Equal(DialogResult.OK, Montre(f, x =>
            {
                vus = Champ<ListBox>(x, "LISTE").Items.Cast<string>().ToArray();
                // Ticking INT_AUTO makes the new dossier open with no user action later. The
                // second dialog, shown without any action, relies on that.
                Champ<CheckBox>(x, "INT_AUTO").Checked = true;
                Nomme(x, "ATELIER");
                Pilote.Clique(x, "Créer");
            }));
        Assert.Equal(new[] { "EXEMPLE" }, vus);
        Assert.Equal(("ATELIER", "MN", Dossiers.Rep("ATELIER")), (Globales.gsNomBase, Globales.ModeFonctionnement, Globales.RepDossier));
        OuvreCommeMain();
        // A newly created dossier starts with no people, unlike EXEMPLE.
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE")));

        // The name is blanked so the choice has to come from the automatic setting; DossierStocké
        // also ends up on it.
        Globales.gsNomBase = "";
        using (var f = new Fen_ChoixSociete())
            Assert.Equal(DialogResult.OK, f.ShowDialog());
        Assert.Equal(("ATELIER", "ATELIER"), (Globales.gsNomBase, Globales.DossierStocké));

        // With the automatic dossier cleared the list is used, and opening another dossier leaves
        // the setting empty.
        Dossiers.DossierAuto = "";
        using (var f = new Fen_ChoixSociete())
            Assert.Equal(DialogResult.OK, Montre(f, x => { Champ<ListBox>(x, "LISTE").SelectedItem = "EXEMPLE"; Pilote.Clique(x, "Ouvrir"); }));
        Assert.Equal(("EXEMPLE", ""), (Globales.gsNomBase, Dossiers.DossierAuto));
    }

    [Fact]
    public void Choix_du_dossier_refuse_un_nom_pris_et_cree_un_client_serveur()
    {
        Dossiers.Cree("BUREAU", "MN");
        // Handles only the mode window, choosing Client/Serveur. By returning false, every other
        // window falls through to the queued OK.
        using var p = new Pilote().Bouton("OK").Fait(f =>
        {
            if (f is not Fen_ModeFonctionnement) return false;
            Pilote.Controles(f).OfType<RadioButton>().First(r => r.Text.StartsWith("Client/Serveur")).Checked = true;
            return Pilote.Clique(f, "OK");
        });
        using (var f = new Fen_ChoixSociete())
            Assert.Equal(DialogResult.OK, Montre(f, x =>
            {
                // "bureau" matches the existing BUREAU regardless of case and is refused; the OK
                // closes that message. RESEAU is then created in client/server mode on localhost.
                Nomme(x, "bureau");
                Pilote.Clique(x, "Créer");
                Nomme(x, "RESEAU");
                Pilote.Clique(x, "Créer");
            }));
        Assert.Contains("existe déjà", p.Tout);
        Assert.Equal(("RESEAU", "CS", "localhost"), (Globales.gsNomBase, Globales.ModeFonctionnement, Globales.gsAdresseServeur));
        Assert.True(Bdd.BaseLocale);
        OuvreCommeMain();
        // The server is this machine, so the check marks the post as the server PC.
        Licence.ControlePCouServeur();
        Assert.True(Globales.PCServeur);
    }

    /// <summary>Un dossier de réglages pour les fichiers INI du login, sur la base du test.</summary>
    private static long Ressource(string nom, string motDePasse)
    {
        Globales.RepDossier = Dossiers.Rep("LOGIN");
        Directory.CreateDirectory(Globales.RepDossier);
        // A null password leaves LOGIN empty; otherwise the stored value comes from
        // LoginEnregistre.
        return Bdd.AjouteId("PERSONNE", new() { ["NOMPRENOM"] = nom, ["LOGIN"] = motDePasse == null ? null : Demarrage.LoginEnregistre(motDePasse) }, "PECLEUNIK");
    }

    private static void Identifiant(Form f, string nom, string motDePasse)
    {
        Champ<ChampCombo>(f, "USER").Valeur = nom;
        Champ<ChampSaisie>(f, "CodedePasse").Valeur = motDePasse;
    }

    [Fact]
    public void Connexion_par_mot_de_passe_refuse_un_faux_et_montre_les_informations_une_fois()
    {
        long paul = Ressource("MARTIN PAUL", "secret");
        // Ticks the first box of the tips window before closing it. The second login then shows no
        // further window: Vus stays at two.
        using var p = new Pilote().Bouton("OK").Fait(f =>
        {
            if (f is not FEN_TIPSDEMARRAGE) return false;
            Pilote.Controles(f).OfType<CheckBox>().First().Checked = true;
            return Pilote.Clique(f, "Fermer");
        });
        using (var f = new Fen_Login())
            Assert.Equal(DialogResult.OK, Montre(f, x =>
            {
                // A wrong password comes first: its error is Vus[0], and the tips window is
                // Vus[1].
                Identifiant(x, "MARTIN PAUL", "faux");
                Pilote.Clique(x, "Valider");
                Identifiant(x, "MARTIN PAUL", "secret");
                Pilote.Clique(x, "Valider");
            }));
        Assert.Contains("pas correct", p.Vus[0]);
        Assert.StartsWith("Informations sur la gamme", p.Vus[1]);
        Assert.Equal(paul, Globales.gnUtilisateur);
        using (var f = new Fen_Login())
            Assert.Equal(DialogResult.OK, Montre(f, x => { Identifiant(x, "MARTIN PAUL", "secret"); Pilote.Clique(x, "Valider"); }));
        Assert.Equal(2, p.Vus.Count);
    }

    [Fact]
    public void Premier_mot_de_passe_confirme_et_connexion_automatique_annulable()
    {
        // The first person has no password yet, the second has one.
        long sophie = Ressource("DURAND SOPHIE", null), paul = Ressource("MARTIN PAUL", "secret");
        string paulAvant = (string)Bdd.Valeur("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", paul));
        // Tips are turned off so that only the login messages reach the Pilote.
        Outils.IniEcrit("TIPS", "TIPS", "NON", Path.Combine(Globales.RepDossier, "TIPS.ini"));
        // Answers, in order: the two OKs for the two errors checked below, then two Oui.
        using var p = new Pilote().Bouton("OK").Bouton("OK").Bouton("Oui").Bouton("Oui");
        using (var f = new Fen_Login())
            Assert.Equal(DialogResult.OK, Montre(f, x =>
            {
                Identifiant(x, "DURAND SOPHIE", "abc");
                // INT_MEMO stores the automatic login that the plain ShowDialog below relies on.
                Champ<CheckBox>(x, "INT_MEMO").Checked = true;
                Pilote.Clique(x, "Valider");
                // Confirming a password for someone who already has one is refused as incorrect,
                // and their LOGIN stays unchanged.
                Identifiant(x, "MARTIN PAUL", "abc");
                Champ<ChampSaisie>(x, "ConfirmeCodedePasse").Valeur = "abc";
                Pilote.Clique(x, "Confirmer");
                Identifiant(x, "DURAND SOPHIE", "abc");
                Pilote.Clique(x, "Valider");
                // A mismatched confirmation is refused as "pas identique"; the matching one then
                // stores the first password.
                Champ<ChampSaisie>(x, "ConfirmeCodedePasse").Valeur = "abd";
                Pilote.Clique(x, "Confirmer");
                Champ<ChampSaisie>(x, "ConfirmeCodedePasse").Valeur = "abc";
                Pilote.Clique(x, "Confirmer");
            }));
        Assert.Contains("pas correct", p.Vus[0]);
        Assert.Contains("pas identique", p.Vus[1]);
        Assert.Equal(paulAvant, Bdd.Valeur("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", paul)));
        Assert.True(Demarrage.MotDePasseValable("abc", (string)Bdd.Valeur("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", sophie))));
        // Reset so that only the automatic login can set the user again.
        Globales.gnUtilisateur = 0;
        using (var f = new Fen_Login())
            Assert.Equal(DialogResult.OK, f.ShowDialog());
        Assert.Equal(sophie, Globales.gnUtilisateur);
        // Un autre nom écrit dans le fichier ne connecte pas sans mot de passe.
        Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", "MARTIN PAUL", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini"));
        using (var f = new Fen_Login())
            Assert.Equal(DialogResult.Cancel, Montre(f, x => Pilote.Clique(x, "Annuler")));
        // A value of "0" also leaves the login window waiting, so the test must cancel it.
        Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", "0", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini"));
        using (var f = new Fen_Login())
            Assert.Equal(DialogResult.Cancel, Montre(f, x => Pilote.Clique(x, "Annuler")));
    }

    [Fact]
    public void Sans_ressource_la_premiere_est_creee_a_la_connexion()
    {
        // No person exists, so opening the login window first asks for one through
        // Fen_PersonneLogin. The Fait handler fills that window, and the Oui answers the question
        // that follows.
        Globales.RepDossier = Dossiers.Rep("LOGIN");
        long groupe = Bdd.AjouteId("GROUPE", new() { ["GROUPE_RESSOURCE"] = "TECHNICIENS" }, "GRCLEUNIK");
        using var p = new Pilote().Fait(f =>
        {
            if (f is not Fen_PersonneLogin) return false;
            Champ<ChampSaisie>(f, "SAI_NOMPRENOM").Valeur = "MARTIN PAUL";
            Champ<ChampCombo>(f, "Combo_GROUPE").Valeur = groupe;
            return Pilote.Clique(f, "OK");
        }).Bouton("Oui");
        string[] liste = null;
        using (var f = new Fen_Login())
            Assert.Equal(DialogResult.Cancel, Montre(f, x =>
            {
                liste = Champ<ChampCombo>(x, "USER").Combo.Items.Cast<object>().Select(o => o.ToString()).ToArray();
                Pilote.Clique(x, "Annuler");
            }));
        // The user list then holds only the person just created.
        Assert.Equal(new[] { "MARTIN PAUL" }, liste);
    }

    [Fact]
    public void Une_ressource_materielle_est_marquee_et_un_groupe_est_exige()
    {
        long groupe = Bdd.AjouteId("GROUPE", new() { ["GROUPE_RESSOURCE"] = "VEHICULES" }, "GRCLEUNIK");
        // Every window other than the person form is closed with OK, including the message about
        // the missing group.
        using var p = new Pilote().Fait(f => f is not Fen_PersonneLogin && Pilote.Clique(f, "OK"));
        using (var f = new Fen_PersonneLogin())
            Montre(f, x =>
            {
                Champ<ChampCombo>(x, "Combo_Civilité").Valeur = 4;
                Champ<ChampSaisie>(x, "SAI_NOMPRENOM").Valeur = "CAMIONNETTE";
                // The first OK has no group and is refused with the "obligatoirement" message. The
                // second OK, with a group, saves.
                Pilote.Clique(x, "OK");
                Champ<ChampCombo>(x, "Combo_GROUPE").Valeur = groupe;
                Pilote.Clique(x, "OK");
            });
        Assert.Contains("obligatoirement", p.Tout);
        Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT MATERIELLE FROM PERSONNE WHERE NOMPRENOM = 'CAMIONNETTE'")));
    }

    [Fact]
    public void Les_postes_connectes_s_affichent_et_l_enregistrement_est_refuse()
    {
        // Client/server mode and a current user are needed for NotePoste to write this post.
        Globales.ModeFonctionnement = "CS";
        Globales.gnUtilisateur = Bdd.AjouteId("PERSONNE", new() { ["NOMPRENOM"] = "MARTIN PAUL" }, "PECLEUNIK");
        Licence.NotePoste();
        string[] postes = null;
        using (var f = new Fen_PostesConnectes())
            Montre(f, x =>
            {
                postes = Pilote.Controles(x).OfType<ListBox>().First().Items.Cast<string>().ToArray();
                Pilote.Clique(x, "Fermer");
            });
        Assert.Contains("MARTIN PAUL", Assert.Single(postes));
        using var p = new Pilote().Bouton("OK");
        using (var f = new Fen_Enregistrement())
            Montre(f, x =>
            {
                // In DEMO this code is refused with a message containing "impossible", and the
                // activated flag stays false.
                Champ<ChampSaisie>(x, "SAI_CODE").Valeur = "SOFTYGESTPLANNING2_5";
                Pilote.Clique(x, "Enregistrer");
                Pilote.Clique(x, "Fermer");
            });
        Assert.Contains("impossible", p.Tout);
        Assert.False(Globales.gbActivé);
    }

    [Fact]
    public void Le_nom_des_fiches_change_le_terme_partout()
    {
        Procedures.CreationBases();
        using (var f = new Fen_TermeAffaire())
            Assert.Equal(DialogResult.OK, Montre(f, x => { Champ<ChampCombo>(x, "TERME").Combo.Text = "chantier"; Pilote.Clique(x, "OK"); }));
        Assert.Equal(("Chantier", "chantier"), (TermeAffaire.Nom, TermeAffaire.Min));
        // An OK with nothing changed closes the window with Cancel.
        using (var f = new Fen_TermeAffaire())
            Assert.Equal(DialogResult.Cancel, Montre(f, x => Pilote.Clique(x, "OK")));
    }

    [Fact]
    public void A_propos_et_acces_distant_s_ouvrent_et_le_texte_se_copie()
    {
        string apropos = null;
        using (var f = new FEN_APropos())
            Montre(f, x => { apropos = string.Join(" ", Pilote.Controles(x).OfType<Label>().Select(l => l.Text)); Pilote.Clique(x, "Fermer"); });
        Assert.Contains("Version DEMO", apropos);
        using var p = new Pilote().Bouton("OK");
        using (var f = new FEN_TIPSACCESDISTANT())
            Montre(f, x => { Pilote.Clique(x, "Copier le texte"); Pilote.Clique(x, "Fermer"); });
        Assert.Contains("Le texte est copié", p.Tout);
        // Copying puts the text on the clipboard and confirms with a message that the OK answers.
        Assert.StartsWith("ACCÈS DISTANT SÉCURISÉ PAR RELAIS", Clipboard.GetText());
    }
}
