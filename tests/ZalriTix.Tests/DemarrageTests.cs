/*
 * Checks the helpers run after login: ApresLogin creates the default task type only once, stored
 * passwords are salted yet verifiable and the older hash is still accepted, and SecretsDll returns
 * empty values when its native library is absent.
 */
namespace ZalriTix.Tests;

public class DemarrageTests : BaseDeTest
{
    [Fact]
    public void ApresLogin_cree_le_type_par_defaut_une_seule_fois()
    {
        Assert.True(Demarrage.ApresLogin());
        // Called twice so that a second run adding a duplicate type would fail Assert.Single.
        Assert.True(Demarrage.ApresLogin());
        var types = Bdd.Requete("SELECT LIBTACHE, DUREEPARDEFAUT FROM TYPETACHE");
        Assert.Single(types.Rows);
        Assert.Equal("RDV CLIENT", types.Rows[0]["LIBTACHE"]);
    }

    [Fact]
    public void Mot_de_passe_enregistre_sale_verifie_et_ancienne_empreinte_lue()
    {
        string a = Demarrage.LoginEnregistre("secret"), b = Demarrage.LoginEnregistre("secret");
        // The same password stored twice gives two different values because of the salt. Both
        // verify, and each fits in 50 characters.
        Assert.NotEqual(a, b);
        Assert.True(a.Length <= 50 && Demarrage.MotDePasseValable("secret", a) && Demarrage.MotDePasseValable("secret", b));
        Assert.False(Demarrage.MotDePasseValable("Secret", a));
        // A value made by EmpreinteMotDePasse, the older form, still validates.
        Assert.True(Demarrage.MotDePasseValable("secret", Demarrage.EmpreinteMotDePasse("secret")));
    }

    [Fact]
    public void SecretsDll_sans_sa_bibliotheque_native_ne_rend_rien()
    {
        Assert.Equal("", SecretsDll.Lit("CleSyncfusion"));
        Assert.Null(SecretsDll.Licence(1, new byte[] { 1 }));
    }
}
