/*
 * Tests TachesSP rules. They cover the demo limit of fifty tasks, who may delete a task, the
 * tooltip text built from a task and its client, and copying a change to tasks that share a link
 * number. Tache inserts one two-hour task with an optional author, link and person, and returns
 * its id.
 */
namespace ZalriTix.Tests;

public class TachesSPTests : BaseDeTest
{
    private long Tache(string libelle, string auteur = "", string liaison = "", long personne = 0)
    {
        var v = new Dictionary<string, object>
        {
            ["LIBTACHE"] = libelle, ["AUTEUR"] = auteur, ["NUMTACHELIAISON"] = liaison,
            ["DATEDEBUT"] = new DateTime(2026, 5, 4, 8, 0, 0), ["DATEFIN"] = new DateTime(2026, 5, 4, 10, 0, 0),
        };
        // PECLEUNIK is only set when a person is given, so 0 leaves the task unassigned.
        if (personne != 0) v["PECLEUNIK"] = personne;
        return Bdd.AjouteId("TACHE", v, "IDTACHE");
    }

    [Fact]
    public void En_demo_la_cinquantieme_tache_est_la_derniere()
    {
        // Forty-nine tasks stay under the limit.
        for (int i = 0; i < 49; i++) Tache("T" + i);
        Assert.False(TachesSP.DemoAtteinte());
        // The fiftieth reaches the limit; DemoAtteinte then shows its message, answered with OK.
        Tache("T49");
        using (var pilote = new Pilote().Bouton("OK"))
        {
            Assert.True(TachesSP.DemoAtteinte());
            Assert.Contains("plus de 50 tâches", pilote.Tout);
        }
        // Once the copy is activated, there is no limit.
        Globales.gbActivé = true;
        Assert.False(TachesSP.DemoAtteinte());
    }

    [Fact]
    public void Seul_l_auteur_ou_le_droit_S_TACHEAUTRE_permet_de_supprimer()
    {
        // The current user is a PERSONNE row, and its name is also set in gsGPWPersonne for
        // comparison against AUTEUR.
        Globales.gnUtilisateur = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Durand" }, "PECLEUNIK");
        Globales.gsGPWPersonne = "Durand";
        long gw = Bdd.AjouteId("GROUPWARE", new Dictionary<string, object> { ["NOMGROUPWARE"] = "Sans", ["S_TACHEAUTRE"] = 0 }, "IDGROUPWARE");
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = @G WHERE PECLEUNIK = @P", ("@G", gw), ("@P", Globales.gnUtilisateur));
        DataRow Ligne(long id) => Bdd.LitRecherchePremier("TACHE", "IDTACHE", id)!;

        // An author equal to the user's name in another case still counts as the user's own task.
        Assert.True(TachesSP.SuppressionPermise(Ligne(Tache("a", "durand"))));
        // A task with no author may be deleted by anyone.
        Assert.True(TachesSP.SuppressionPermise(Ligne(Tache("b", ""))));
        // Another author's task is refused while S_TACHEAUTRE is 0, then allowed once it is set to
        // 1.
        Assert.False(TachesSP.SuppressionPermise(Ligne(Tache("c", "Dupont"))));
        Bdd.Execute("UPDATE GROUPWARE SET S_TACHEAUTRE = 1");
        Assert.True(TachesSP.SuppressionPermise(Ligne(Tache("d", "Dupont"))));
    }

    [Fact]
    public void La_bulle_recapitule_la_tache_et_son_client()
    {
        long client = Bdd.AjouteId("CLIENT", new Dictionary<string, object> { ["NOM"] = "Leroy", ["CODEPOSTAL"] = "75001", ["VILLE"] = "Paris" }, "NUMCLIENT");
        long type = Bdd.AjouteId("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Visite" }, "IDTYPETACHE");
        // LibelleType turns the type id into its label for the tooltip.
        string b = TachesSP.Bulle(new DateTime(2026, 1, 2, 8, 5, 0), new DateTime(2026, 1, 2, 9, 0, 0), "Anne", "Contrôle", TachesSP.LibelleType(type), "Chaudière", client);
        // Every line ends with CRLF, including the last one; the client line joins name, postcode
        // and city.
        Assert.Equal("Tâche du 02/01/2026 à 08:05 au 02/01/2026 à 09:00\r\nCréée par : Anne\r\nLibellé Tâche : Contrôle\r\n"
            + "Type de tâche : Visite\r\nDescriptif : Chaudière\r\nAffaire : Leroy - 75001 Paris\r\n", b);
    }

    [Fact]
    public void Une_modification_se_propage_aux_dupliquees_et_pas_aux_autres()
    {
        long source = Tache("Origine", liaison: "L1");
        long jumelle = Tache("Copie", auteur: "Paul", liaison: "L1");
        long autre = Tache("Autre", liaison: "L2");
        // Modifie changes only the source task; propagation is a separate call that is given the
        // link number.
        TachesSP.Modifie(source, new Dictionary<string, object> { ["LIBTACHE"] = "Nouveau", ["DATEDEBUT"] = new DateTime(2026, 5, 5, 8, 0, 0) });
        TachesSP.ModificationdesTachesDupliquees(source, "L1");

        DataRow j = Bdd.LitRecherchePremier("TACHE", "IDTACHE", jumelle)!;
        Assert.Equal("Nouveau", j["LIBTACHE"]);
        Assert.Equal(new DateTime(2026, 5, 5, 8, 0, 0), j["DATEDEBUT"]);
        // The twin's BULLE is rebuilt with the new values but keeps its own author.
        Assert.Contains("Créée par : Paul", (string)j["BULLE"]);
        // A task with another link number is left untouched.
        Assert.Equal("Autre", Bdd.LitRecherchePremier("TACHE", "IDTACHE", autre)!["LIBTACHE"]);
    }
}
