/*
 * These tests drive the client forms through Pilote and check the results in the base: the client
 * card, postal code and town lookup, the client search, and creating, editing and deleting
 * reports. Personne makes the current user, and Client inserts rows directly.
 * Globales.gnUtilisateur is shared state, and the tests change it to act as another author.
 */
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

public class ClientsTests : BaseDeTest
{
    /// <summary>
    /// Finds the field by its displayed Libelle; First throws if no field has that label.
    /// </summary>
    internal static ChampSaisie Champ(Control f, string libelle) => Pilote.Controles(f).OfType<ChampSaisie>().First(c => c.Libelle == libelle);

    /// <summary>
    /// The new PERSONNE becomes the current user in both gnUtilisateur and gsGPWPersonne;
    /// gnUtilisateur is the id the forms record as author.
    /// </summary>
    internal static long Personne(string nom)
    {
        Globales.gnUtilisateur = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = nom }, "PECLEUNIK");
        Globales.gsGPWPersonne = nom;
        return Globales.gnUtilisateur;
    }

    internal static long Client(string nom, string code = "", string tel = "") =>
        Bdd.AjouteId("CLIENT", new Dictionary<string, object> { ["NOM"] = nom, ["CODE"] = code, ["TELEPHONE"] = tel }, "NUMCLIENT");

    [Fact]
    public void La_fiche_client_se_cree_avec_un_code_automatique_et_se_modifie()
    {
        long moi = Personne("Durand");
        long id;
        // Mode "Création" with id 0 opens an empty card; NumClient holds the new id after OK.
        using (var f = new Fiche_CLIENT("Création", 0))
        {
            f.Show();
            Champ(f, "Nom").Valeur = "Martin";
            Champ(f, "Notes").Saisie.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Nouvel alinéa").PerformClick();
            Champ(f, "Notes").Valeur += "appeler lundi";
            Pilote.Clique(f, "OK");
            id = f.NumClient;
        }
        var d = Bdd.LitRecherchePremier("CLIENT", "NUMCLIENT", id)!;
        // The automatic code is "PC", then the creator's PECLEUNIK, then 16 digits; for a user id
        // of 7 it looks like PC7 followed by 16 digits.
        Assert.Matches("^PC" + moi + @"\d{16}$", Convert.ToString(d["CODE"]));
        Assert.Equal("FRANCE", d["PAYS"]);
        Assert.Equal(moi, Convert.ToInt64(d["PECLEUNIK"]));
        // The paragraph starts with "• ", then the author, the date and " - ". That is 2 + 7 + 10
        // + 3 = 22 characters for "Durand", so Substring(0, 22) covers exactly this prefix.
        Assert.Equal("• Durand " + DateTime.Today.ToString("dd/MM/yyyy") + " - ", Convert.ToString(d["OBSERVATIONS"]).Substring(0, 22));
        Assert.EndsWith(" : appeler lundi", Convert.ToString(d["OBSERVATIONS"]));

        using (var f = new Fiche_CLIENT("Modif", id))
        {
            f.Show();
            // The name is uppercased before comparing, so the case the card shows does not matter.
            Assert.Equal("MARTIN", Champ(f, "Nom").Valeur.ToUpperInvariant());
            Champ(f, "Téléphone").Valeur = "0601020304";
            Pilote.Clique(f, "OK");
        }
        Assert.Equal("0601020304", Bdd.Valeur("SELECT TELEPHONE FROM CLIENT WHERE NUMCLIENT = @C", ("@C", id)));
    }

    [Fact]
    public void Les_boutons_du_code_postal_et_de_la_ville_remplissent_l_autre_champ()
    {
        using var f = new Fiche_CLIENT("Création", 0);
        f.Show();
        ChampSaisie cp = Champ(f, "CP"), ville = Champ(f, "Ville");
        // Les deux boutons fléchés, à droite du code postal puis de la ville.
        var boutons = Pilote.Controles(f).OfType<BoutonCampinGest>().Where(b => b.Left == 377).OrderBy(b => b.Top).ToList();

        cp.Valeur = "44000";
        boutons[0].PerformClick();
        Assert.Equal("NANTES", ville.Valeur);

        ville.Valeur = "Ailleville";
        boutons[1].PerformClick();
        Assert.Equal("10200", cp.Valeur);

        // 01000 : deux villes, la liste propose de choisir.
        cp.Valeur = "01000";
        // With two towns, a chooser grid opens. The handler selects the wanted row in its
        // DataTable view and clicks Renvoyer.
        using (var p = new Pilote().Fait(x =>
        {
            var t = Pilote.Controles(x).OfType<SfDataGrid>().First();
            t.SelectedItem = ((DataTable)t.DataSource).DefaultView.Cast<DataRowView>().First(r => Convert.ToString(r["VILLE"]) == "SAINT-DENIS-LES-BOURG");
            return Pilote.Clique(x, "Renvoyer");
        }))
            boutons[0].PerformClick();
        Assert.Equal("SAINT-DENIS-LES-BOURG", ville.Valeur);

        cp.Valeur = "00000";
        using (var p = new Pilote().Bouton("OK"))
        {
            boutons[0].PerformClick();
            Assert.Contains("Aucune ville ne correspond au code postal « 00000 »", p.Tout);
        }
    }

    [Fact]
    public void La_recherche_de_client_trouve_par_nom_code_ou_telephone_et_rend_le_numero()
    {
        long dupont = Client("DUPONT", "C1", "0102030405");
        long durand = Client("DURAND", "ABC", "0611223344");
        Client("LEROY", "C3", "");
        using var f = new Fen_SelectClient();
        f.Show();
        var t = Pilote.Controles(f).OfType<SfDataGrid>().First();
        // Sets the search text, clicks Rechercher and returns the grid's row count.
        int Cherche(string texte)
        {
            Champ(f, "Recherche sur le nom ou le code ou le téléphone").Valeur = texte;
            Pilote.Clique(f, "Rechercher");
            return ((DataTable)t.DataSource).Rows.Count;
        }
        Assert.Equal(3, Cherche(""));
        // "abc" finds the code ABC, so the code search ignores case.
        Assert.Equal(1, Cherche("abc"));
        Assert.Equal(1, Cherche("0611"));
        // "du" matches both DUPONT and DURAND.
        Assert.Equal(2, Cherche("du"));
        TablesSP.Selectionne(t, "NUMCLIENT", dupont);
        Pilote.Clique(f, "Choisir la fiche sélectionnée");
        Assert.Equal(DialogResult.OK, f.DialogResult);
        Assert.Equal(dupont, f.NumClient);
    }

    [Fact]
    public void Un_compte_rendu_se_cree_se_modifie_et_se_supprime_par_son_auteur_seul()
    {
        long moi = Personne("Durand");
        long client = Client("MARTIN");
        // The report dialog is answered with a comment and OK. The row must record the current
        // user, the client and today's date.
        using (var p = new Pilote().Fait(x => { Champ(x, "Commentaire").Valeur = "Visite faite"; return Pilote.Clique(x, "OK"); }))
            Assert.True(TablesSP.NouveauCrv(null, 0, client));
        var crv = Bdd.Requete("SELECT IDCRV, PECLEUNIK, NUMCLIENT, DATE_, COMMENTAIRE FROM CRV").Rows[0];
        long id = Convert.ToInt64(crv["IDCRV"]);
        Assert.Equal((moi, client, DateTime.Today), (Convert.ToInt64(crv["PECLEUNIK"]), Convert.ToInt64(crv["NUMCLIENT"]), Convert.ToDateTime(crv["DATE_"])));

        using (var p = new Pilote().Fait(x => { Champ(x, "Commentaire").Valeur += ", devis à faire"; return Pilote.Clique(x, "OK"); }))
            Assert.True(TablesSP.ModifieCrv(null, id));
        Assert.Equal("Visite faite, devis à faire", Bdd.Valeur("SELECT COMMENTAIRE FROM CRV WHERE IDCRV = @I", ("@I", id)));

        // Un autre auteur : ni modification ni suppression.
        Personne("Dupont");
        // One OK for each refusal message, from editing and then from deleting.
        using (var p = new Pilote().Bouton("OK").Bouton("OK"))
        {
            Assert.False(TablesSP.ModifieCrv(null, id));
            Assert.False(TablesSP.SupprimeCrv(id));
            Assert.Contains("pas le créateur de ce compte-rendu. Vous ne pouvez donc pas le modifier", p.Tout);
            Assert.Contains("Vous ne pouvez donc pas le supprimer", p.Tout);
        }
        // The author is restored, so the deletion is allowed once confirmed with Oui.
        Globales.gnUtilisateur = moi;
        using (var p = new Pilote().Bouton("Oui"))
            Assert.True(TablesSP.SupprimeCrv(id));
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM CRV")));

        // En démo, pas plus de 20 comptes-rendus.
        for (int i = 0; i < 20; i++) Bdd.Execute("INSERT INTO CRV (NUMCLIENT) VALUES (@C)", ("@C", client));
        using (var p = new Pilote().Bouton("OK"))
        {
            // With 20 rows already present, a new report is refused and NouveauCrv returns false.
            Assert.False(TablesSP.NouveauCrv(null, 0, client));
            Assert.Contains("pas créer plus de 20 comptes-rendus", p.Tout);
        }
    }

    [Fact]
    public void Les_comptes_rendus_d_une_tache_et_les_rendez_vous_d_un_client_listent_la_base()
    {
        long moi = Personne("Durand");
        long client = Client("MARTIN");
        long type = Bdd.AjouteId("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Visite" }, "IDTYPETACHE");
        long tache = Bdd.AjouteId("TACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Chaudière", ["NUMCLIENT"] = client, ["IDTYPETACHE"] = type, ["PECLEUNIK"] = moi,
            ["DATEDEBUT"] = new DateTime(2026, 3, 2, 9, 0, 0), ["DATEFIN"] = new DateTime(2026, 3, 2, 10, 0, 0) }, "IDTACHE");
        // Only this report is linked to the task; the one below has no IDTACHE.
        Bdd.AjouteId("CRV", new Dictionary<string, object> { ["IDTACHE"] = tache, ["NUMCLIENT"] = client, ["PECLEUNIK"] = moi, ["COMMENTAIRE"] = "Brûleur changé", ["DATE_"] = DateTime.Today }, "IDCRV");
        Bdd.AjouteId("CRV", new Dictionary<string, object> { ["NUMCLIENT"] = client, ["PECLEUNIK"] = moi, ["COMMENTAIRE"] = "Appel" }, "IDCRV");

        using (var f = new Fen_compte_rendu(tache, 0, "Tâche"))
        {
            f.Show();
            var lignes = ((DataTable)Pilote.Controles(f).OfType<SfDataGrid>().First().DataSource).Rows;
            // The task's report list holds only the linked report, with the client name and the
            // author name joined in.
            Assert.Equal("Brûleur changé|MARTIN|Durand", lignes.Cast<DataRow>().Single()["COMMENTAIRE"] + "|" + lignes[0]["NOMCLIENT"] + "|" + lignes[0]["NOMPRENOM"]);
        }
        using (var f = new Fen_RDVClient(client))
        {
            f.Show();
            Assert.Equal("Liste des rendez-vous : MARTIN", f.Text);
            // The grids are ordered by their parent's Top.
            var grilles = Pilote.Controles(f).OfType<SfDataGrid>().OrderBy(g => g.Parent.Top).ToList();   // rendez-vous en haut
            var rdv = (DataTable)grilles[0].DataSource;
            Assert.Equal("Chaudière|Visite|Durand", rdv.Rows.Cast<DataRow>().Single()["LIBTACHE"] + "|" + rdv.Rows[0]["LIBTACHE_TY"] + "|" + rdv.Rows[0]["NOMPRENOM"]);
            // Selecting the appointment fills the lower grid with that task's reports, so only the
            // linked one appears.
            TablesSP.Selectionne(grilles[0], "IDTACHE", tache);
            Assert.Equal("Brûleur changé", ((DataTable)grilles[1].DataSource).Rows.Cast<DataRow>().Single()["COMMENTAIRE"]);
        }
    }
}
