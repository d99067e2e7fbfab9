/*
 * These tests cover Bdd against a real Firebird base: the schema build by MetAJourBase and a
 * second run that changes nothing. They also cover unique indexes that cannot be built,
 * parameterised writes and reads, and creating a missing base file.
 */
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Tests;

public class BddTests : BaseDeTest
{
    [Fact]
    public void MetAJourBase_cree_tout_le_schema_puis_ne_change_plus_rien()
    {
        // Only user tables are listed, because system relations have RDB$SYSTEM_FLAG 1; NULL
        // counts as 0 through COALESCE.
        var tables = Bdd.Requete("SELECT TRIM(RDB$RELATION_NAME) AS NOM FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0")
            .Rows.Cast<DataRow>().Select(r => (string)r["NOM"]).ToList();
        Assert.Equal(ScriptBase.Tables.Select(t => t.Nom).OrderBy(n => n), tables.OrderBy(n => n));
        Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM RDB$INDICES WHERE RDB$INDEX_NAME = 'IX_TACHE_DATEMODIF'")));

        // The fingerprint joins the index names in name order. An unchanged string after the
        // second MetAJourBase means no index was added or dropped.
        string empreinte() => string.Join(";", Bdd.Requete("SELECT RDB$INDEX_NAME, RDB$RELATION_NAME FROM RDB$INDICES ORDER BY 1").Rows.Cast<DataRow>().Select(r => r[0]));
        string avant = empreinte();
        Bdd.MetAJourBase();
        Assert.Equal(avant, empreinte());
        Assert.Empty(Bdd.IndexNonCrees);
    }

    [Fact]
    public void Une_cle_unique_en_doublon_est_listee_dans_IndexNonCrees()
    {
        Bdd.Execute("DROP INDEX UQ_TYPETACHE_LIBTACHE");
        // Two identical LIBTACHE values stop UQ_TYPETACHE_LIBTACHE from being recreated.
        Bdd.Execute("INSERT INTO TYPETACHE (LIBTACHE) VALUES ('RDV')");
        Bdd.Execute("INSERT INTO TYPETACHE (LIBTACHE) VALUES ('RDV')");
        Bdd.FermeLecture();
        Bdd.MetAJourBase();
        // A failed index is reported as "TABLE (COLUMNS)" rather than by its index name.
        Assert.Equal(new[] { "TYPETACHE (LIBTACHE)" }, Bdd.IndexNonCrees);
    }

    [Fact]
    public void Ecrit_et_relit_une_ligne_avec_des_parametres()
    {
        var debut = new DateTime(2026, 3, 4, 9, 30, 0);
        long id = Bdd.AjouteId("TACHE", new Dictionary<string, object>
        {
            ["LIBTACHE"] = "Visite", ["DATEDEBUT"] = debut, ["NUMCLIENT"] = null, ["DESCRIPTIF"] = DBNull.Value,
        }, "IDTACHE");
        Assert.True(id > 0);
        long idClient = Bdd.AjouteId("CLIENT", new Dictionary<string, object> { ["NOM"] = "Dupont" }, "NUMCLIENT");
        Bdd.Ajoute("DOCUMENT", new Dictionary<string, object> { ["NUMCLIENT"] = idClient, ["CONTENU"] = new byte[] { 1, 2, 0, 255 } });

        // The lowercase key still updates LIBTACHE, and the dictionary given here compares keys
        // without regard to case.
        Bdd.Modifie("TACHE", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["libtache"] = "Réunion" }, "IDTACHE", id);

        DataRow t = Bdd.LitRecherchePremier("TACHE", "IDTACHE", id)!;
        Assert.Equal("Réunion", t["LIBTACHE"]);
        Assert.Equal(debut, t["DATEDEBUT"]);
        Assert.Equal(DBNull.Value, t["NUMCLIENT"]);
        Assert.Equal(new byte[] { 1, 2, 0, 255 }, Bdd.Valeur("SELECT CONTENU FROM DOCUMENT WHERE NUMCLIENT = @C", ("@C", idClient)));
        // With no matching row, both LitRecherchePremier and Valeur give null.
        Assert.Null(Bdd.LitRecherchePremier("TACHE", "IDTACHE", id + 1));
        Assert.Null(Bdd.Valeur("SELECT IDTACHE FROM TACHE WHERE IDTACHE = @I", ("@I", id + 1)));
    }

    [Fact]
    public void Une_base_absente_est_creee_avec_son_schema()
    {
        // After Dispose the base file no longer exists, as the next assert checks.
        Dispose();
        Assert.False(File.Exists(Globales.gsCheminBaseServeur));
        Bdd.MetAJourBase();
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM TACHE")));
    }
}
