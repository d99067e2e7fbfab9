/*
 * Exercises the generic record form and its combo field through a small resource form built on
 * FicheSimple. Lit loads a PERSONNE row into a name field and a group combo. Valide rejects a
 * blank name or writes both fields back. The first test drives the modal dialog through Pilote
 * callbacks that record what the form shows, change the fields and post an OK click. The second
 * test checks combo filling and lookup by identifier.
 */
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

public class FichesTests : BaseDeTest
{
    /// <summary>Une fiche comme Fiche_Groupe : un nom obligatoire et le groupe de la ressource.</summary>
    private sealed class FicheRessource : FicheSimple
    {
        private readonly ChampSaisie NOM;
        private readonly ChampCombo GROUPE;

        public FicheRessource(long id) : base("Fiche ressource", 420, 120, "Modif", id, 330, 39)
        {
            NOM = Saisie("Nom", 12, 40, 300, 28, 70, 50);
            GROUPE = Ajoute(new ChampCombo { Libelle = "Groupe", LargeurLibelle = 70, Location = new Point(12, 75), Size = new Size(300, 28) });
            GROUPE.Remplit(Bdd.Requete("SELECT GRCLEUNIK, GROUPE_RESSOURCE FROM GROUPE ORDER BY GROUPE_RESSOURCE"), "GROUPE_RESSOURCE", "GRCLEUNIK", "");
        }

        protected override bool Lit()
        {
            DataRow r = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Id);
            if (r == null) return false;
            NOM.Valeur = Txt(r["NOMPRENOM"]);
            GROUPE.Valeur = r["GRCLEUNIK"];
            return true;
        }

        protected override bool Valide()
        {
            // Returning Refuse's result leaves the dialog open; the test proves this by filling it
            // a second time.
            if (NOM.Valeur.Trim() == "") return Refuse(NOM, "Vous devez donner un nom à la ressource.");
            // A combo with no selection has ValeurId 0, which is stored as NULL rather than as a
            // group key of 0.
            Bdd.Modifie("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = NOM.Valeur, ["GRCLEUNIK"] = GROUPE.ValeurId == 0 ? DBNull.Value : GROUPE.ValeurId }, "PECLEUNIK", Id);
            return true;
        }
    }

    private static long Groupe(string nom) => Bdd.AjouteId("GROUPE", new Dictionary<string, object> { ["GROUPE_RESSOURCE"] = nom }, "GRCLEUNIK");

    [Fact]
    public void La_fiche_montre_l_enregistrement_refuse_un_nom_vide_et_enregistre_a_OK()
    {
        long atelier = Groupe("Atelier"), bureau = Groupe("Bureau");
        long id = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Martin", ["GRCLEUNIK"] = atelier }, "PECLEUNIK");
        string lu = "";
        // Each run logs the displayed values into lu, sets new ones, and posts the OK click with
        // BeginInvoke. The click therefore happens after the callback returns, inside the dialog's
        // message loop.
        Func<Form, bool> Saisit(string nom, long groupe) => f =>
        {
            var saisie = Pilote.Controles(f).OfType<ChampSaisie>().First();
            var combo = Pilote.Controles(f).OfType<ChampCombo>().First();
            lu += saisie.Valeur + "/" + combo.Combo.Text + ";";
            saisie.Valeur = nom;
            combo.Valeur = groupe;
            f.BeginInvoke(new Action(() => Pilote.Clique(f, "OK")));
            return true;
        };
        // The steps run in order: a name of one space (so trimming is tested), OK for the refusal
        // message, then a valid name.
        using var p = new Pilote().Fait(Saisit(" ", bureau)).Bouton("OK").Fait(Saisit("Durand", bureau));
        using var fiche = new FicheRessource(id);
        Assert.Equal(DialogResult.OK, fiche.ShowDialog());
        // Martin and Atelier are what Lit loaded before any edit.
        Assert.StartsWith("Martin/Atelier;", lu);
        Assert.Contains("Vous devez donner un nom à la ressource.", p.Tout);
        var r = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", id);
        Assert.Equal("Durand", r["NOMPRENOM"]);
        Assert.Equal(bureau, r["GRCLEUNIK"]);
    }

    [Fact]
    public void La_liste_commence_par_tous_d_identifiant_0_et_se_place_sur_un_identifiant_egal()
    {
        Groupe("Atelier");
        long bureau = Groupe("Bureau");
        var c = new ChampCombo();
        c.Remplit(Bdd.Requete("SELECT GRCLEUNIK, GROUPE_RESSOURCE FROM GROUPE ORDER BY GROUPE_RESSOURCE"), "GROUPE_RESSOURCE", "GRCLEUNIK", "<tous>");
        Assert.Equal("<tous>", c.Combo.Text);
        Assert.Equal(0, c.ValeurId);
        c.Valeur = bureau.ToString();
        Assert.Equal("Bureau", c.Combo.Text);
        Assert.Equal(bureau, c.ValeurId);
        // An identifier 100 past Bureau matches no entry, so Valeur becomes null and ValeurId
        // falls back to 0.
        c.Valeur = (int)bureau + 100;
        Assert.Null(c.Valeur);
        Assert.Equal(0, c.ValeurId);
    }
}
