/*
 * Lets a user set or change the stored password of one PERSONNE row, identified by the id given at
 * construction. The constructor shows the person's name and builds three masked fields. It wires
 * OK to Valide through Protege, so any exception becomes an error-log dialog instead of escaping
 * the click handler. Valide checks the old password, then the new one, then writes it and closes
 * with OK.
 */
namespace ZalriTix.Fenetres;

using System.Data;
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

/// <summary>Fenêtre de saisie/modification du mot de passe d'une ressource.</summary>
public class FEN_ModifPasse : FenetreTitre
{
    /// <summary>
    /// _id is the PECLEUNIK key used both for the name lookup here and for the read and the update
    /// in Valide.
    /// </summary>
    private readonly long _id;
    private readonly ChampSaisie AncienCodedePasse, CodedePasse, ConfirmeCodedePasse;

    public FEN_ModifPasse(long idPersonne) : base("Modification ou saisie d'un mot de passe", 426, 270, false)
    {
        _id = idPersonne;
        StartPosition = FormStartPosition.CenterParent;
        string nom = Convert.ToString(Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", _id)) ?? "").Trim();
        Controls.Add(new Label { Text = $"Modifier ou saisir le mot de passe du collaborateur :{Environment.NewLine}{nom}",
            UseMnemonic = false, Location = new Point(16, 38), Size = new Size(393, 50), TextAlign = ContentAlignment.TopRight,
            ForeColor = Theme.Texte, Font = Theme.PoliceTitre });
        // Each call adds one masked, labelled field at the given height; the three calls step down
        // by 37 pixels (104, 141, 178).
        ChampSaisie Mdp(string lib, int y)
        {
            var c = new ChampSaisie { Libelle = lib, LargeurLibelle = 150, Location = new Point(39, y), Size = new Size(358, 30) };
            c.Saisie.UseSystemPasswordChar = true;     // mot de passe masqué
            Controls.Add(c);
            return c;
        }
        AncienCodedePasse = Mdp("Ancien Mot de passe :", 104);
        CodedePasse = Mdp("Nouveau Mot de passe :", 141);
        ConfirmeCodedePasse = Mdp("Confirmation Nouveau :", 178);

        var ok = new BoutonCampinGest { Text = "OK", Location = new Point(119, 231), Size = new Size(90, 24), Principal = true };
        var ann = new BoutonCampinGest { Text = "Annuler", Location = new Point(215, 231), Size = new Size(90, 24) };
        ok.Click += (s, e) => Protege(Valide);
        ann.Click += (s, e) => Close();
        Controls.Add(ok);
        Controls.Add(ann);
        // Enter triggers OK and Escape triggers Annuler, so the keyboard follows the same Valide
        // and Close paths as the buttons.
        AcceptButton = ok;
        CancelButton = ann;
    }

    private void Valide()
    {
        DataRow r = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", _id);
        // If the row no longer exists, the dialog closes without setting DialogResult.OK.
        if (r == null) { Close(); return; }
        // L'empreinte de l'ancien mot de passe doit correspondre à celle enregistrée.
        string enregistre = r["LOGIN"] is System.DBNull ? "" : Convert.ToString(r["LOGIN"]).Trim();
        // When no hash is stored, the old password must be left empty. Otherwise it must match
        // the stored salted hash.
        bool ancienOk = enregistre == ""
            ? AncienCodedePasse.Valeur == ""
            : Demarrage.MotDePasseValable(AncienCodedePasse.Valeur, enregistre);
        // On failure only the old-password field is cleared; the new and confirmation entries are
        // kept for the next try.
        if (!ancienOk)
        {
            Outils.Info("L'ancien Mot de passe saisi n'est pas correct." + Environment.NewLine + Environment.NewLine
                  + "Veuillez renouveler l'opération.");
            AncienCodedePasse.Valeur = "";
            AncienCodedePasse.Saisie.Focus();
            return;
        }
        // The blank check uses Trim, so "   " is refused, but the value saved later is the
        // untrimmed entry, so " ab" keeps its leading space.
        if (CodedePasse.Valeur.Trim() == "")
        {
            Outils.Info("Le mot de passe est obligatoire.");
            CodedePasse.Saisie.Focus();
            return;
        }
        // The comparison is exact and case-sensitive; on a mismatch both new fields are cleared so
        // they are typed again together.
        if (CodedePasse.Valeur != ConfirmeCodedePasse.Valeur)
        {
            Outils.Info("Les codes saisis ne sont pas les mêmes. Veuillez renouveler l'opération.");
            CodedePasse.Valeur = "";
            ConfirmeCodedePasse.Valeur = "";
            CodedePasse.Saisie.Focus();
            return;
        }
        // Le mot de passe est stocké haché et salé, jamais en clair.
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P",
                    ("@L", Demarrage.LoginEnregistre(CodedePasse.Valeur)), ("@P", _id));
        // OK is set before Close so that ShowDialog returns DialogResult.OK to the opener.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Exécute une action en interceptant les erreurs avec le journal Campin Gest.</summary>
    private void Protege(Action a)
    {
        try { a(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }
}
