namespace ZalriTix.Tests;

public class DemarrageTests : BaseDeTest
{
    [Fact]
    public void ApresLogin_cree_le_type_par_defaut_une_seule_fois()
    {
        Assert.True(Demarrage.ApresLogin());
        Assert.True(Demarrage.ApresLogin());
        var types = Bdd.Requete("SELECT LIBTACHE, DUREEPARDEFAUT FROM TYPETACHE");
        Assert.Single(types.Rows);
        Assert.Equal("RDV CLIENT", types.Rows[0]["LIBTACHE"]);
    }

    [Fact]
    public void EmpreinteMotDePasse_est_stable_et_distingue_les_mots_de_passe()
    {
        Assert.Equal(Demarrage.EmpreinteMotDePasse("secret"), Demarrage.EmpreinteMotDePasse("secret"));
        Assert.NotEqual(Demarrage.EmpreinteMotDePasse("secret"), Demarrage.EmpreinteMotDePasse("Secret"));
    }

    [Fact]
    public void SecretsDll_sans_sa_bibliotheque_native_ne_rend_rien()
    {
        Assert.Equal("", SecretsDll.Lit("CleSyncfusion"));
        Assert.Null(SecretsDll.Licence(1, new byte[] { 1 }));
    }
}
