using static ZalriTix.Commun.ProtocoleTelephone;

namespace ZalriTix.Tests;

public class ServiceLicenceTests : BaseReseau
{
    /// <summary>Ce qu'un téléphone envoie avec le code saisi : la réponse décryptée, ou REFUS.</summary>
    private static string Appaire(string code, string alea)
    {
        string aleaSrv = NouvelAlea();
        byte[] cle = CleAppairage(code, aleaSrv);
        string rep = Lignes("TELRALOR-TEL-APPAIRE " + alea + " " + aleaSrv + " " + NomVersReseau("Tél Paul") + " " + Preuve(cle, alea, "Tél Paul"))[0];
        return rep == "REFUS" ? rep : Dechiffre(cle, rep);
    }

    [Fact]
    public void Un_code_appaire_un_telephone_une_seule_fois_ni_faux_ni_expire()
    {
        string code = Telephones.CreeCode().Item2, alea = NouvelAlea();
        Assert.Equal("REFUS", Appaire("AAAAA-BBBBB", NouvelAlea()));
        string[] r = Appaire(code.ToLowerInvariant().Replace("-", " "), alea).Split('\n');
        Assert.Equal(Dossier, r[1]);
        Assert.Equal(r[0], Bdd.Valeur("SELECT CLE FROM TELEPHONE WHERE CODETEL = @T AND NOM = 'Tél Paul'", ("@T", alea)));
        Assert.Equal("REFUS", Appaire(code, NouvelAlea()));

        string expire = Telephones.CreeCode().Item2;
        Bdd.Execute("UPDATE TELEPHONE SET DATECODE = @D WHERE CODEAPPAIRAGE = @C", ("@D", DateTime.Now.AddMinutes(-6)), ("@C", expire));
        Assert.Equal("REFUS", Appaire(expire, NouvelAlea()));
    }

    [Fact]
    public void AppaireCePC_autorise_ce_PC_puis_l_ouverture_au_bureau_donne_le_relais()
    {
        Assert.Contains("pas encore coché", AccesDistant.AppaireCePC());
        var (idTel, cle, idRelais) = AccesDistant.Identite(Dossier).Value;
        Assert.Equal("", idRelais);
        Assert.Equal(Hexa(cle), Bdd.Valeur("SELECT CLE FROM TELEPHONE WHERE CODETEL = @T AND NOM = @N", ("@T", idTel), ("@N", "PC " + Environment.MachineName)));

        // Au bureau, le service répond en direct : pas de portes locales, l'identité du relais arrive.
        AccesADistance();
        AccesDistant.Choisit(Dossier, "localhost", Parametres.Port);
        Assert.False(AccesDistant.Actif);
        Assert.True(TunnelTelephone.Hexa(AccesDistant.Identite(Dossier).Value.idRelais, 32));
    }
}
