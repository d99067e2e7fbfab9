/*
 * Tests phone pairing through the network service. A code from Telephones pairs exactly one phone,
 * while wrong or expired codes are refused. The phones window issues codes, removes phones and
 * toggles remote access, and this PC can pair itself. Appaire plays the phone side of the
 * exchange: it derives a key from the typed code and a server nonce, sends the pairing line with a
 * proof, and decrypts the reply with that same key.
 */
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Fenetres;
using static ZalriTix.Commun.ProtocoleTelephone;

namespace ZalriTix.Tests;

public class ServiceLicenceTests : BaseReseau
{
    /// <summary>Ce qu'un téléphone envoie avec le code saisi : la réponse décryptée, ou REFUS.</summary>
    private static string Appaire(string code, string alea)
    {
        // Each call draws its own server nonce, so every attempt derives a different key.
        string aleaSrv = NouvelAlea();
        // The key depends on both the typed code and the nonce, so a wrong code yields a proof the
        // service rejects.
        byte[] cle = CleAppairage(code, aleaSrv);
        string rep = Lignes("TELRALOR-TEL-APPAIRE " + alea + " " + aleaSrv + " " + NomVersReseau("Tél Paul") + " " + Preuve(cle, alea, "Tél Paul"))[0];
        // REFUS comes back in clear text; any other reply is ciphertext under the same key.
        return rep == "REFUS" ? rep : Dechiffre(cle, rep);
    }

    [Fact]
    public void Un_code_appaire_un_telephone_une_seule_fois_ni_faux_ni_expire()
    {
        string code = Telephones.CreeCode().Item2, alea = NouvelAlea();
        Assert.Equal("REFUS", Appaire("AAAAA-BBBBB", NouvelAlea()));
        // Lower case and spaces in place of dashes still pair, so the service normalises the typed
        // code before comparing.
        string[] r = Appaire(code.ToLowerInvariant().Replace("-", " "), alea).Split('\n');
        // In the decrypted reply, line one is the key and line two is the folder name.
        Assert.Equal(Dossier, r[1]);
        // The stored key, found through the phone's nonce kept in CODETEL, must equal the key sent
        // back.
        Assert.Equal(r[0], Bdd.Valeur("SELECT CLE FROM TELEPHONE WHERE CODETEL = @T AND NOM = 'Tél Paul'", ("@T", alea)));
        // The same code is refused a second time: a code pairs only once.
        Assert.Equal("REFUS", Appaire(code, NouvelAlea()));

        string expire = Telephones.CreeCode().Item2;
        // Moving DATECODE six minutes back puts the code past its validity.
        Bdd.Execute("UPDATE TELEPHONE SET DATECODE = @D WHERE CODEAPPAIRAGE = @C", ("@D", DateTime.Now.AddMinutes(-6)), ("@C", expire));
        Assert.Equal("REFUS", Appaire(expire, NouvelAlea()));
    }

    [Fact]
    public void Fen_Telephones_donne_un_code_qui_appaire_un_telephone_le_retire_et_coche_l_acces_a_distance()
    {
        Procedures.CreationBases();
        using var f = new Fen_Telephones();
        f.Show();
        var liste = Pilote.Controles(f).OfType<SfDataGrid>().Single();
        Pilote.Clique(f, "Nouveau code");
        string code = (string)Bdd.Valeur("SELECT CODEAPPAIRAGE FROM TELEPHONE");
        Assert.Contains(Pilote.Controles(f).OfType<Label>(), l => l.Text == code);
        Assert.NotEqual("REFUS", Appaire(code, NouvelAlea()));
        Pilote.Clique(f, "Actualiser");
        // The paired phone is found by name in the grid's DataTable to get its IDTELEPHONE.
        long id = Convert.ToInt64(((DataTable)liste.DataSource).Rows.Cast<DataRow>().Single(r => (string)r["NOM"] == "Tél Paul")["IDTELEPHONE"]);

        TablesSP.Selectionne(liste, "IDTELEPHONE", id);
        using (new Pilote().Bouton("Oui"))
            Pilote.Clique(f, "Retirer");
        Assert.Empty(((DataTable)liste.DataSource).Rows);
        // After removal, no TELEPHONE row keeps a CODETEL.
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM TELEPHONE WHERE CODETEL IS NOT NULL")));

        Pilote.Controles(f).OfType<CheckBox>().Single().Checked = true;
        // Ticking the box writes DISTANCE = 1 straight away, with no save step.
        Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT DISTANCE FROM PARAMTEL")));
        // The relay comes up asynchronously, so the test polls until the service answers ACTIVE.
        Attends(() => Lignes("TELRALOR-RELAIS")[0] == "ACTIVE");
        Pilote.Clique(f, "Actualiser");
        Assert.Contains(Pilote.Controles(f).OfType<Label>(), l => l.Text.StartsWith("Relais : active"));
    }

    [Fact]
    public void AppaireCePC_autorise_ce_PC_puis_l_ouverture_au_bureau_donne_le_relais()
    {
        using (var f = new Fen_Telephones())
        using (var p = new Pilote().Bouton("OK"))
        {
            f.Show();
            Pilote.Clique(f, "Autoriser ce PC à distance");
            // The warning says remote access is not yet ticked, yet the PC is still paired, as the
            // next lines check.
            Assert.Contains("pas encore coché", p.Tout);
        }
        var (idTel, cle, idRelais) = AccesDistant.Identite(Dossier).Value;
        // The relay identity stays empty until the service hands one out.
        Assert.Equal("", idRelais);
        Assert.Equal(Hexa(cle), Bdd.Valeur("SELECT CLE FROM TELEPHONE WHERE CODETEL = @T AND NOM = @N", ("@T", idTel), ("@N", "PC " + Environment.MachineName)));

        // Au bureau, le service répond en direct : pas de portes locales, l'identité du relais arrive.
        AccesADistance();
        // Reaching the service directly leaves AccesDistant.Actif false and fills in the relay id,
        // which TunnelTelephone.Hexa accepts at length 32.
        AccesDistant.Choisit(Dossier, "localhost", Parametres.Port);
        Assert.False(AccesDistant.Actif);
        Assert.True(TunnelTelephone.Hexa(AccesDistant.Identite(Dossier).Value.idRelais, 32));
    }
}
