/*
 * Runs the login dialog and, once a person is identified, sets the current user's name and key in
 * Globales and closes with DialogResult.OK. On Shown, Initialisation first tries the name
 * remembered in LOGINAUTO.ini. If that fails, it either lists the persons or, when the PERSONNE
 * table is empty, opens person creation. Valider checks the typed password against the person's
 * stored LOGIN value. A person with no LOGIN is switched to a confirmation step that writes a
 * value built by Demarrage.LoginEnregistre. Either path can remember the name and an HMAC token,
 * so a later start connects without a password.
 */
namespace ZalriTix.Fenetres;

using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZalriTix.Commun;

/// <summary>Identification des utilisateurs. A chaque utilisateur est associe une personne, sans laquelle il ne peut pas se connecter. Pour des raisons de securite, un code d'acces est obligatoire.</summary>
public class Fen_Login : FenetreTitre
{
    private readonly Label Lib_baseExemple;
    private readonly ChampCombo USER;
    private readonly ChampSaisie CodedePasse;
    private readonly ChampSaisie ConfirmeCodedePasse;
    private readonly CheckBox INT_MEMO;
    private readonly BoutonCampinGest BT_Nouveau;
    private readonly BoutonCampinGest BT_Annuler;
    private readonly BoutonCampinGest BT_Valider;
    private readonly BoutonCampinGest Bt_Confirmer;

    /// <summary>
    /// The auto-login file sits in Globales.RepDossier, so the remembered user is tied to that
    /// directory on this PC.
    /// </summary>
    private string FichierLoginAuto => Path.Combine(Globales.RepDossier, "LOGINAUTO.ini");
    /// <summary>
    /// Name read from, or last written to, the auto-login file; empty or "0" means there is no
    /// automatic login to try.
    /// </summary>
    private string _nomAutoStocké = "";

    public Fen_Login() : base("Connexion à SoftyGest Planning®", 461, 263, false)
    {
        this.StartPosition = FormStartPosition.CenterScreen;
        this.ShowInTaskbar = true;
        ToolTip tt = new ToolTip();

        // Hidden by default; Initialisation shows it only when the open base is named EXEMPLE, in
        // any letter case.
        Lib_baseExemple = new Label { Text = "En mode Bases Exemple : le mot de passe est la lettre D en majuscule", Location = new Point(1, 46), Size = new Size(459, 29), BackColor = Theme.Bordeaux, ForeColor = Color.White, Font = Theme.PoliceTitre, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), UseMnemonic = false, Visible = false };
        Controls.Add(Lib_baseExemple);

        //  <controles>
        USER = new ChampCombo { Name = "USER", Libelle = "Nom d'utilisateur", LargeurLibelle = 125, Location = new Point(65, 95), Size = new Size(330, 26) };
        Controls.Add(USER);

        CodedePasse = new ChampSaisie { Name = "CodedePasse", Libelle = "Mot de passe :", LargeurLibelle = 125, Location = new Point(65, 127), Size = new Size(330, 30) };
        ConfirmeCodedePasse = new ChampSaisie { Name = "ConfirmeCodedePasse", Libelle = "Confirmation :", LargeurLibelle = 125, Location = new Point(65, 161), Size = new Size(330, 30), Visible = false };
        foreach (ChampSaisie MotDePasse in new[] { CodedePasse, ConfirmeCodedePasse })
        {
            MotDePasse.Saisie.UseSystemPasswordChar = true;
            Controls.Add(MotDePasse);
        }

        INT_MEMO = new CheckBox { Name = "INT_MEMO", Text = "Se souvenir de moi sur ce PC", Location = new Point(190, 166), Size = new Size(205, 22), ForeColor = Theme.Gris };
        tt.SetToolTip(INT_MEMO, "Si cette option est cochée, SoftyGest Planning se souviendra de vous lors de votre prochaine connexion." + Environment.NewLine +
            "Vous n'aurez pas à vous identifier sur cet appareil." + Environment.NewLine + Environment.NewLine +
            "Ce paramétrage sera annulable dans le logiciel par le menu ? puis <Annuler automatisme de connexion sur ce PC>");
        Controls.Add(INT_MEMO);

        // Valider and Confirmer share the same spot and are never visible together; the Enter
        // handler picks whichever one is showing.
        BT_Nouveau = Bouton("BT_Nouveau", "Nouveau", 11, false);
        BT_Annuler = Bouton("BT_Annuler", "Annuler", 141, false);
        BT_Valider = Bouton("BT_Valider", "Valider", 237, true);
        Bt_Confirmer = Bouton("Bt_Confirmer", "Confirmer", 237, true);
        Bt_Confirmer.Visible = false;
        //  </controles>

        //  <evenements>
        BT_Valider.Click += (s, e) => Protege(BT_Valider_Clic);
        Bt_Confirmer.Click += (s, e) => Protege(Bt_Confirmer_Clic);
        BT_Nouveau.Click += (s, e) => Protege(BT_Nouveau_Clic);
        BT_Annuler.Click += (s, e) =>
        {
            // Quitting needs a yes answer; the form then closes with Cancel, the same result used
            // when no first user gets created.
            if (Outils.OuiNon("Etes-vous sûr de vouloir quitter SoftyGest Planning ?"))
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };

        // Picking a name in the list moves focus straight to the password field.
        USER.Combo.SelectionChangeCommitted += (s, e) => CodedePasse.Saisie.Focus();

        // Entree equivaut a cliquer sur le bouton par defaut (Valider, ou Confirmer si la confirmation de mot de passe
        // est affichee). Saute si la liste deroulante est ouverte : Entree doit alors uniquement valider le choix dans la liste.
        KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Enter || USER.Combo.DroppedDown) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            if (Bt_Confirmer.Visible) Protege(Bt_Confirmer_Clic);
            else Protege(BT_Valider_Clic);
        };

        // Initialisation runs on Shown rather than in the constructor, so the dialogs it opens
        // have this form, already on screen, as their owner.
        Shown += (s, e) => Protege(Initialisation);
        //  </evenements>
    }

    private BoutonCampinGest Bouton(string nom, string texte, int x, bool principal)
    {
        BoutonCampinGest b = new BoutonCampinGest { Name = nom, Text = texte, Location = new Point(x, 213), Size = new Size(80, 24), Principal = principal };
        Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Runs the action and passes any exception to JournalErreurs.Affiche; the form stays open
    /// afterwards.
    /// </summary>
    private void Protege(Action traitement)
    {
        try { traitement(); }
        catch (Exception exc)
        {
            JournalErreurs.Affiche(exc, "Une erreur est survenue dans la fenêtre");
        }
    }

    /// <summary>
    /// Counts every PERSONNE row, including the material ones that AffichePersonnes leaves out of
    /// the list.
    /// </summary>
    private static int NbPersonnes()
    {
        return Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE"));
    }

    /// <summary>Nom d'utilisateur saisi ou sélectionné.</summary>
    private string Selection => USER.ValeurTexte.Trim();

    private void Initialisation()
    {
        _nomAutoStocké = Outils.IniLit("LOGINAUTO", "LOGINAUTO", "", FichierLoginAuto).Trim();
        // An empty value, or the "0" written after a failed attempt, skips the automatic login.
        if (_nomAutoStocké != "" && _nomAutoStocké != "0")
        {
            // essaie d'abord avec ce login
            BTN_AUTOIDENT_Clic();

            // DialogResult is OK only when Identifie ran; otherwise the normal login continues
            // below.
            if (DialogResult == DialogResult.OK)
                return;
        }

        if (Globales.gsNomBase.Equals("EXEMPLE", StringComparison.OrdinalIgnoreCase))
            Lib_baseExemple.Visible = true;

        if (NbPersonnes() != 0)
        {
            // il existe des personnes
            AffichePersonnes();
            BT_Nouveau.Visible = false;
            CodedePasse.Saisie.Focus();
            return;
        }

        // il n'existe aucune personne
        BT_Nouveau_Clic();
    }

    private void AffichePersonnes()
    {
        // COALESCE treats a NULL MATERIELLE as 0, so persons with no value are listed too. The
        // first name in alphabetical order is preselected.
        DataTable dt = Bdd.Requete("SELECT NOMPRENOM FROM PERSONNE WHERE COALESCE(MATERIELLE, 0) = 0 ORDER BY NOMPRENOM");
        USER.Remplit(dt, "NOMPRENOM", "NOMPRENOM");
        if (dt.Rows.Count > 0)
            USER.Valeur = dt.Rows[0]["NOMPRENOM"];
    }

    /// <summary>Identifie l'utilisateur et ferme la fenêtre</summary>
    private void Identifie(DataRow p)
    {
        Globales.gsGPWPersonne = Convert.ToString(p["NOMPRENOM"]).Trim();
        Globales.gnUtilisateur = Convert.ToInt64(p["PECLEUNIK"]);
        // Informations sur la gamme au démarrage, jusqu'à « ne plus afficher » (TIPS.ini)
        if (Outils.IniLit("TIPS", "TIPS", "", Path.Combine(Globales.RepDossier, "TIPS.ini")) != "NON")
            using (FEN_TIPSDEMARRAGE tips = new FEN_TIPSDEMARRAGE()) tips.ShowDialog(this);
        // A TIPS value other than "NON" shows the tips dialog modally before OK is set, so the
        // login form closes only after the tips are dismissed.
        this.DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Option cochée : mémorise le login dans le fichier d'automatisme de connexion</summary>
    private void MemoriseLogin()
    {
        // With the box unticked nothing is written, and any earlier name and token in the file
        // stay as they were.
        if (!INT_MEMO.Checked)
            return;
        Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", Selection, FichierLoginAuto);
        // Le jeton lie le nom au mot de passe enregistré : un autre nom écrit dans le fichier ne connecte personne.
        Outils.IniEcrit("LOGINAUTO", "JETON", Jeton(Bdd.LitRecherchePremier("PERSONNE", "NOMPRENOM", Selection)), FichierLoginAuto);
        // Keeps the field in step with the file for the rest of this session.
        _nomAutoStocké = Selection;
    }

    /// <summary>Jeton de la connexion automatique : HMAC du nom par la valeur de LOGIN, que le fichier ne contient pas ; null sans mot de passe.</summary>
    private static string Jeton(DataRow p)
    {
        // The stored LOGIN value is the HMAC key. Changing a person's password therefore changes
        // the expected token, and a name remembered before the change no longer connects.
        string login = Convert.ToString(p["LOGIN"]).Trim();
        if (login == "")
            return null;
        return Convert.ToBase64String(ProtocoleTelephone.Hmac(System.Text.Encoding.UTF8.GetBytes(login), Convert.ToString(p["NOMPRENOM"]).Trim()));
    }

    private void BT_Nouveau_Clic()
    {
        // Person creation is modal and its result is judged only by counting again. If a person
        // now exists, the list is filled and dropped open so the new name can be picked. If the
        // table is still empty, nobody can log in and the form closes with Cancel.
        using (Fen_PersonneLogin f = new Fen_PersonneLogin())
            f.ShowDialog(this);

        if (NbPersonnes() != 0)
        {
            BT_Nouveau.Visible = false;
            AffichePersonnes();
            USER.Combo.Focus();
            USER.Combo.DroppedDown = true;
            return;
        }

        Outils.Info("Vous n'avez pas créé le premier utilisateur. Le programme va maintenant être fermé.");
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void BT_Valider_Clic()
    {
        if (Selection == "")
        {
            Outils.Info("Vous n'avez pas sélectionné un collaborateur.");
            USER.Combo.Focus();
            return;
        }

        if (CodedePasse.Valeur.Trim() == "")
        {
            Outils.Info("Le mot de passe est obligatoire.");
            CodedePasse.Saisie.Focus();
            return;
        }

        // Takes the first person whose NOMPRENOM equals the selection; a typed name with no match
        // returns without any message.
        DataRow row = Bdd.LitRecherchePremier("PERSONNE", "NOMPRENOM", Selection);
        if (row == null)
            return;
        // A NULL or blank LOGIN means the person has no password yet. The form then switches to
        // confirmation mode, and the typed password becomes the new one once Confirmer finds it
        // matched.
        string login = row["LOGIN"] is DBNull ? "" : Convert.ToString(row["LOGIN"]).Trim();
        if (login == "")
        {
            INT_MEMO.Visible = false;
            ConfirmeCodedePasse.Visible = true;
            Bt_Confirmer.Visible = true;
            BT_Valider.Visible = false;
            ConfirmeCodedePasse.Saisie.Focus();
            return;
        }

        // The typed text is passed untrimmed; Trim is used only for the empty check above.
        if (Demarrage.MotDePasseValable(CodedePasse.Valeur, login))
        {
            // Une empreinte enregistrée sans sel est remplacée par l'empreinte salée.
            if (!login.StartsWith("$"))
                Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P", ("@L", Demarrage.LoginEnregistre(CodedePasse.Valeur)), ("@P", row["PECLEUNIK"]));
            // This runs after the update because MemoriseLogin reads the row again, so the token
            // is built from the LOGIN value just written.
            MemoriseLogin();
            Identifie(row);
        }
        else
        {
            Outils.Info("Le mot de passe que vous avez saisi n'est pas correct." + Environment.NewLine + Environment.NewLine + "Veuillez resaisir votre mot de passe.");
            // Only the password field is cleared; the chosen name stays selected.
            CodedePasse.Valeur = "";
            CodedePasse.Saisie.Focus();
        }
    }

    private void Bt_Confirmer_Clic()
    {
        // Another person, who has a password, may have been chosen since the confirmation
        // showed: that password is checked, never replaced.
        DataRow row = Bdd.LitRecherchePremier("PERSONNE", "NOMPRENOM", Selection);
        // Convert.ToString turns a DBNull into an empty string, so a NULL LOGIN still counts as no
        // password here. Otherwise the form returns to Valider mode and checks the password
        // normally.
        if (row == null || Convert.ToString(row["LOGIN"]).Trim() != "")
        {
            ConfirmeCodedePasse.Visible = Bt_Confirmer.Visible = false;
            INT_MEMO.Visible = BT_Valider.Visible = true;
            BT_Valider_Clic();
            return;
        }
        if (CodedePasse.Valeur.Trim() == "")
        {
            Outils.Info("Le mot de passe est obligatoire.");
            CodedePasse.Saisie.Focus();
            return;
        }
        // The two entries are compared exactly, spaces included; a mismatch clears only the
        // confirmation field.
        if (CodedePasse.Valeur != ConfirmeCodedePasse.Valeur)
        {
            Outils.Info("Le mot de passe que vous avez saisi n'est pas identique au premier." + Environment.NewLine + Environment.NewLine + "Veuillez saisir à nouveau votre code.");
            ConfirmeCodedePasse.Valeur = "";
            ConfirmeCodedePasse.Saisie.Focus();
            return;
        }

        // Only the value from Demarrage.LoginEnregistre is stored, never the typed text.
        string motDePasse = Demarrage.LoginEnregistre(CodedePasse.Valeur);
        // Enregistre le mot de passe dans la table PERSONNE
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE NOMPRENOM = @ID", ("@L", motDePasse), ("@ID", Selection));
        // Called after the update, so the token is built from the new LOGIN value.
        MemoriseLogin();
        // The row is read again so that Identifie receives the person as now stored.
        Identifie(Bdd.LitRecherchePremier("PERSONNE", "NOMPRENOM", Selection));
    }

    private void BTN_AUTOIDENT_Clic()
    {
        // Succeeds only when the remembered name still matches a person and the file's token
        // equals the one recomputed from that person's current LOGIN, as compared by
        // ProtocoleTelephone.Egal.
        DataRow row = Bdd.LitRecherchePremier("PERSONNE", "NOMPRENOM", _nomAutoStocké);
        if (row != null && ProtocoleTelephone.Egal(Jeton(row), Outils.IniLit("LOGINAUTO", "JETON", "", FichierLoginAuto).Trim()))
            Identifie(row);
        else
            Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", "0", FichierLoginAuto);       // supprime la connexion auto
    }
}
