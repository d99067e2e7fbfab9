using System.Reflection;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>Les fenêtres des tâches ouvertes comme leurs menus les ouvrent ; Pilote les remplit.</summary>
public class TachesTests : BaseDeTest
{
    private static readonly DateTime Lundi = new DateTime(2026, 5, 4);

    internal static long Personne(string nom) => Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = nom }, "PECLEUNIK");

    private static long Tache(DateTime debut, long personne, string auteur, object verrou = null)
        => Bdd.AjouteId("TACHE", new Dictionary<string, object>
        {
            ["LIBTACHE"] = "Pose", ["DATEDEBUT"] = debut, ["DATEFIN"] = debut.AddHours(2), ["PECLEUNIK"] = personne,
            ["AUTEUR"] = auteur, ["IDTYPETACHE"] = Bdd.Valeur("SELECT MIN(IDTYPETACHE) FROM TYPETACHE"), ["VERROUILLEPAR"] = verrou,
        }, "IDTACHE");

    private static void Selectionne(DataGridView g)
    {
        foreach (DataGridViewRow r in g.Rows) r.Selected = true;
    }

    private static Func<Form, bool> Appuie(string bouton, Action<Form> avant = null) => f =>
    {
        avant?.Invoke(f);
        f.BeginInvoke(new Action(() => Pilote.Clique(f, bouton)));
        return true;
    };

    [Fact]
    public void Le_traitement_par_lots_verrouille_deverrouille_ses_verrous_et_supprime_les_siennes()
    {
        long anne = Personne("Anne"), paul = Personne("Paul");
        Globales.gnUtilisateur = anne;
        Globales.gsGPWPersonne = "Anne";
        long gw = Bdd.AjouteId("GROUPWARE", new Dictionary<string, object> { ["NOMGROUPWARE"] = "Agents", ["M_TACHE"] = 1, ["S_TACHE"] = 1 }, "IDGROUPWARE");
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = @G", ("@G", gw));
        Bdd.Ajoute("TYPETACHE", new Dictionary<string, object> { ["LIBTACHE"] = "Visite" });
        long a = Tache(Lundi.AddHours(9), anne, "Anne"), b = Tache(Lundi.AddDays(1), anne, "Paul"), c = Tache(Lundi.AddDays(2), anne, "Paul", paul);
        long juin = Tache(Lundi.AddMonths(1), anne, "Anne");
        DataGridView g = null;
        string verrous = "", titres = "";
        using var p = new Pilote().Fait(Appuie("Verrouiller les rendez-vous sélectionnés", f =>
        {
            var dates = Pilote.Controles(f).OfType<DateTimePicker>().ToList();
            dates[0].Value = Lundi;
            dates[1].Value = Lundi.AddDays(6);
            Pilote.Clique(f, "Lancer le Traitement");
            g = Pilote.Controles(f).OfType<DataGridView>().First();
            Selectionne(g);
        })).Bouton("Oui").Bouton("OK").Fait(Appuie("Déverrouiller les rendez-vous sélectionnés", f =>
        {
            verrous = string.Join(",", g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[8].Value));
            titres = string.Join(",", g.Columns.Cast<DataGridViewColumn>().Where(col => col.Visible).Select(col => col.HeaderText));
            Selectionne(g);
        })).Bouton("Oui").Bouton("OK").Fait(Appuie("Supprimer les rendez-vous sélectionnés", _ => Selectionne(g))).Bouton("Oui").Bouton("OK")
            .Fait(f => { f.Close(); return true; });
        using (Fen_Suppression f = new()) f.ShowDialog();

        Assert.Equal("Paul,Anne,Anne", verrous);
        Assert.Equal("Ressource,Du,au,Libellé,Type de Tâche,Descriptif,Importante,Verrouillée par", titres);
        Assert.Contains("2 rendez-vous créé(s) par d'autres", p.Tout);
        Assert.Equal(new[] { b, c, juin }, Bdd.Requete("SELECT IDTACHE FROM TACHE ORDER BY IDTACHE").Rows.Cast<DataRow>().Select(r => (long)r[0]));
        Assert.Equal(paul, Bdd.Valeur("SELECT VERROUILLEPAR FROM TACHE WHERE IDTACHE = @I", ("@I", c)));
        Assert.Equal(DBNull.Value, Bdd.Valeur("SELECT VERROUILLEPAR FROM TACHE WHERE IDTACHE = @I", ("@I", b)));
    }

    [Fact]
    public void Les_periodes_predefinies_vont_du_premier_au_dernier_jour()
    {
        var periodes = typeof(PeriodePredefinie).GetMethod("Periodes", BindingFlags.Static | BindingFlags.NonPublic)!;
        string Texte(bool avenir) => string.Join("|", ((List<(string, DateTime, DateTime)>)periodes.Invoke(null, new object[] { new DateTime(2024, 3, 3), avenir }))
            .Select(x => x.Item1 + " " + x.Item2.ToString("dd/MM/yy") + "-" + x.Item3.ToString("dd/MM/yy")));
        Assert.Equal("Aujourd'hui 03/03/24-03/03/24|Hier 02/03/24-02/03/24|Cette semaine 26/02/24-03/03/24|La semaine dernière 19/02/24-25/02/24|"
            + "Ce mois-ci 01/03/24-31/03/24|Le mois dernier 01/02/24-29/02/24|Cette année 01/01/24-31/12/24|L'année dernière 01/01/23-31/12/23", Texte(false));
        Assert.Equal("Aujourd'hui 03/03/24-03/03/24|Demain 04/03/24-04/03/24|Cette semaine 26/02/24-03/03/24|La semaine prochaine 04/03/24-10/03/24|"
            + "Ce mois-ci 01/03/24-31/03/24|Le mois prochain 01/04/24-30/04/24|Cette année 01/01/24-31/12/24|L'année prochaine 01/01/25-31/12/25", Texte(true));
    }
}
