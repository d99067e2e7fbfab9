/*
 * Gives every test its own Firebird database. The static constructor writes connexion.ini once
 * from environment variables and loads the settings. Each instance points the globals at a new
 * file in the temp folder and builds it with Bdd.MetAJourBase, and Dispose drops it.
 */
using FirebirdSql.Data.FirebirdClient;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriTix.Tests;

/// <summary>Chaque test part d'une base Firebird neuve, créée par Bdd.MetAJourBase sur le serveur
/// de ce PC ; le mot de passe SYSDBA vient de la variable ISC_PASSWORD (.ci/run).</summary>
public abstract class BaseDeTest : IDisposable
{
    static BaseDeTest()
    {
        string mdp = Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "";
        string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connexion.ini");
        File.Delete(ini);
        Outils.IniEcrit("FIREBIRD", "MotDePasse", mdp, ini);
        Outils.IniEcrit("FIREBIRD", "Serveur", "localhost", ini);
        Outils.IniEcrit("FIREBIRD", "Port", Environment.GetEnvironmentVariable("ZALRITIX_PORT_FIREBIRD") ?? "3050", ini);
        Parametres.Charger();
    }

    protected BaseDeTest()
    {
        Globales.ModeFonctionnement = "MN";
        Globales.gsAdresseServeur = "localhost";
        Globales.gnPort = Parametres.Port;
        Globales.gsCheminBaseServeur = Path.Combine(Path.GetTempPath(), "zalritix-" + Guid.NewGuid().ToString("N") + ".fdb");
        Globales.gbActivé = false;
        // No current user and no rights group, which Droits treats as permitting everything.
        Globales.gnUtilisateur = 0;
        Globales.gsGPWPersonne = "";
        Bdd.MetAJourBase();
    }

    public virtual void Dispose()
    {
        try
        {
            // Pooled connections are released first so that none keeps the database open. A failed
            // drop is ignored.
            FbConnection.ClearAllPools();
            FbConnection.DropDatabase(Bdd.ChaineConnexion());
        }
        catch (FbException) { }
    }
}
