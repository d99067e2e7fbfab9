/*
 * Edits the word used for client records in this folder. The combo offers common words but accepts
 * any text up to 40 characters. OK rejects a blank and stores a changed word in PARAMDOSSIER, and
 * only then returns OK.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Le nom des fiches du dossier (Affaire, Chantier, Client...) : PARAMDOSSIER.TERMEAFFAIRE,
/// que TermeAffaire donne partout. OK quand il a changé.</summary>
public class Fen_TermeAffaire : FenetreTitre
{
    public Fen_TermeAffaire() : base("Nom des fiches", 400, 170, false)
    {
        BoutonsTitre(false, false);
        Libelle("Le mot qui désigne les fiches clients dans ce dossier :", 14, 44, 372, 20);
        var terme = new ChampCombo { Name = "TERME", Libelle = "Nom des fiches", LargeurLibelle = 110, Location = new Point(14, 72), Size = new Size(372, 28) };
        terme.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        terme.Combo.MaxLength = 40;
        terme.Combo.Items.AddRange(new object[] { "Affaire", "Chantier", "Client", "Dossier", "Projet" });
        terme.Combo.Text = TermeAffaire.Nom;
        Controls.Add(terme);
        var ok = new BoutonCampinGest { Text = "OK", Location = new Point(200, 130), Size = new Size(90, 28), Principal = true };
        var annuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(296, 130), Size = new Size(90, 28) };
        Controls.Add(ok);
        Controls.Add(annuler);
        AcceptButton = ok;
        CancelButton = annuler;
        annuler.Click += (_, _) => Close();
        ok.Click += (_, _) =>
        {
            string nouveau = terme.Combo.Text.Trim();
            if (nouveau == "") { Outils.Info("Indiquez le nom des fiches."); return; }
            // The comparison is case-sensitive, so "client" replacing "Client" counts as a change.
            if (nouveau != TermeAffaire.Nom)
            {
                // Counting the rows picks between adding the first PARAMDOSSIER row and updating
                // every existing one.
                if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PARAMDOSSIER")) == 0)
                    Bdd.Ajoute("PARAMDOSSIER", new Dictionary<string, object> { ["TERMEAFFAIRE"] = nouveau });
                else
                    Bdd.Execute("UPDATE PARAMDOSSIER SET TERMEAFFAIRE = @T", ("@T", nouveau));
                // An unchanged word closes without setting OK, just like Annuler.
                DialogResult = DialogResult.OK;
            }
            Close();
        };
    }
}
