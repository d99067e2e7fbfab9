using System.IO.Compression;
using FirebirdSql.Data.Services;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

public class SauvegardeTests : BaseDeTest
{
    [Fact]
    public void Sauvegarde_en_flux_dans_un_zip_puis_restauration_ramene_une_ligne_effacee()
    {
        long id = Bdd.AjouteId("CLIENT", new Dictionary<string, object> { ["NOM"] = "Dupont" }, "NUMCLIENT");
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var f = zip.CreateEntry("a.fbk").Open())
            ServiceFirebird.Sauvegarde(Bdd.ChaineConnexion(), f);
        Bdd.Execute("DELETE FROM CLIENT");
        Bdd.FermeLecture();
        ms.Position = 0;
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
        using (var f = zip.Entries[0].Open())
            ServiceFirebird.Restaure(Bdd.ChaineConnexion(), f, (int)FbRestoreFlags.Replace);
        Assert.Equal("Dupont", Bdd.Valeur("SELECT NOM FROM CLIENT WHERE NUMCLIENT = @I", ("@I", id)));
    }

    [Fact]
    public void ControleOuverture_refuse_pendant_la_sauvegarde_d_un_autre_poste()
    {
        Bdd.Execute("INSERT INTO PARAMDOSSIER (SAUVEPOSTE, SAUVEENCOURS) VALUES ('SERVEUR', @D)", ("@D", DateTime.Now.AddMinutes(-5)));
        using (var p = new Pilote().Bouton("OK"))
        {
            Assert.False(SauvegardeAuto.ControleOuverture());
            Assert.Contains("en cours sur le poste SERVEUR", p.Tout);
        }
        // Marque ancienne : sauvegarde tenue pour interrompue, l'ouverture se fait.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEENCOURS = @D", ("@D", DateTime.Now.AddHours(-3)));
        Assert.True(SauvegardeAuto.ControleOuverture());

        // Sur le poste réglé, la marque d'une sauvegarde interrompue est levée et signalée.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEPOSTE = @P", ("@P", SauvegardeAuto.Poste));
        using (var p = new Pilote().Bouton("OK"))
        {
            Assert.True(SauvegardeAuto.ControleOuverture());
            Assert.Contains("ne s'est pas terminée", p.Tout);
        }
        Assert.Equal(DBNull.Value, Bdd.Valeur("SELECT SAUVEENCOURS FROM PARAMDOSSIER"));
        Assert.True(SauvegardeAuto.ControleOuverture());
    }
}
