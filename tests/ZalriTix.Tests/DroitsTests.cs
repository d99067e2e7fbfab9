/*
 * Checks permission gating. A user with no rights group may do anything. Once attached to a group,
 * the user may do only what that group sets, and a refusal shows Droits.MessageRefus.
 */
namespace ZalriTix.Tests;

public class DroitsTests : BaseDeTest
{
    [Fact]
    public void Sans_groupware_tout_est_permis_avec_un_groupware_seuls_ses_droits()
    {
        Globales.gnUtilisateur = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Martin" }, "PECLEUNIK");
        Assert.True(Droits.Autorise("S_TACHE"));

        long gw = Bdd.AjouteId("GROUPWARE", new Dictionary<string, object> { ["NOMGROUPWARE"] = "Lecture", ["M_TACHE"] = 1 }, "IDGROUPWARE");
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = @G WHERE PECLEUNIK = @P", ("@G", gw), ("@P", Globales.gnUtilisateur));
        Assert.True(Droits.VerifGroupware("M_TACHE"));
        // The refusal opens a message, so the OK answer is queued before the call that is expected
        // to fail.
        using var pilote = new Pilote().Bouton("OK");
        Assert.False(Droits.Autorise("S_TACHE"));
        Assert.Contains(Droits.MessageRefus, pilote.Tout);
    }
}
