/*
 * Tests the import of a folder of CSV files, one per table, through Fen_ImportWinDev answered by
 * Pilote. The constructor writes a fresh folder whose files use the encodings the reader must
 * detect, plus header-only files for tables that need no rows. Dispose deletes the folder before
 * the base class drops the database. The first test checks a full import. The second checks three
 * refusals that must leave the database untouched and write no report.
 */
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

public class ImportTests : BaseDeTest
{
    /// <summary>
    /// The GUID gives each test instance its own folder.
    /// </summary>
    private readonly string _dossier = Path.Combine(Path.GetTempPath(), "zalritix-import-" + Guid.NewGuid().ToString("N"));

    public ImportTests()
    {
        Directory.CreateDirectory(_dossier);
        // Un fichier par encodage que le lecteur reconnaît : UTF-8 avec BOM, 1252 sans BOM, UTF-16.
        Ecrit("GROUPE", "GRCLEUNIK;GROUPE_RESSOURCE\r\n5;\"Équipe \"\"A\"\"; nord\"\r\n", new UTF8Encoding(true));
        // Bob points at group 99, which is not in GROUPE.CSV, so his link must be cleared and
        // logged rather than the row refused.
        Ecrit("PERSONNE", "PECLEUNIK;NOMPRENOM;GRCLEUNIK;LOGIN\r\n7;Hélène;5;hl\r\n8;Bob;99;b\r\n", Encoding.GetEncoding(1252));
        Ecrit("CLIENT", "NUMCLIENT;SOCIETE;PECLEUNIK\r\n12;Société X;7\r\n", Encoding.Unicode);
        // DATEDEBUT is given as packed year-to-second digits.
        Ecrit("TACHE", "IDTACHE;LIBTACHE;DATEDEBUT;PECLEUNIK;NUMCLIENT\r\n40;Visite;20240305093000;7;12\r\n", Encoding.UTF8);
        foreach (var (table, cle) in new[] { ("GROUPWARE", "IDGROUPWARE"), ("COMPETENCE", "IDCOMPETENCE"), ("TYPETACHE", "IDTYPETACHE"),
                     ("CRV", "IDCRV"), ("FERIE", "IDFERIE"), ("PAR_CLIENT", "IDPAR_CLIENT"), ("PAR_RESSOURCE", "IDPAR_RESSOURCE"),
                     ("PAR_TYPE", "IDPAR_TYPE"), ("RESSOURCECOMPETENCE", "IDRESSOURCECOMPETENCE") })
            Ecrit(table, cle + "\r\n", Encoding.UTF8);
    }

    private void Ecrit(string table, string texte, Encoding encodage) => File.WriteAllText(Path.Combine(_dossier, table + ".csv"), texte, encodage);

    public override void Dispose()
    {
        Directory.Delete(_dossier, true);
        base.Dispose();
    }

    private static string Importe(Pilote p)
    {
        // The dialog is shown modally. Pilote is disposed first, and then everything it collected
        // is returned.
        using (p)
        using (var f = new Fen_ImportWinDev()) f.ShowDialog();
        return p.Tout;
    }

    [Fact]
    public void Import_remplit_les_tables_repare_les_liens_et_recale_les_compteurs()
    {
        // This row must be gone after the import, since only the imported group remains.
        Bdd.Execute("INSERT INTO GROUPE (GROUPE_RESSOURCE) VALUES ('effacé')");
        // The answers are given in order: fill the folder field, then Oui, Non and OK for the
        // successive windows.
        string vus = Importe(new Pilote().Fait(SauvegardeTests.Remplit(("SAI_Dossier", _dossier))).Bouton("Oui").Bouton("Non").Bouton("OK"));

        // The five rows are 1 group, 2 people, 1 client and 1 task. Bob's row counts as imported
        // with its link emptied.
        Assert.Contains("L'import est terminé : 5 lignes importées, 0 refusées.", vus);
        Assert.Equal("Équipe \"A\"; nord", Bdd.Valeur("SELECT GROUPE_RESSOURCE FROM GROUPE"));
        var personnes = Bdd.Requete("SELECT NOMPRENOM, GRCLEUNIK, LOGIN FROM PERSONNE ORDER BY PECLEUNIK");
        // LOGIN reads back as an empty string whatever the file held.
        Assert.Equal(new object[] { "Hélène", 5L, "" }, personnes.Rows[0].ItemArray);
        Assert.Equal(new object[] { "Bob", DBNull.Value, "" }, personnes.Rows[1].ItemArray);
        // The file's SOCIETE column lands in CLIENT.NOM, and the client keeps its person link.
        Assert.Equal("Société X", Bdd.Valeur("SELECT NOM FROM CLIENT WHERE NUMCLIENT = 12 AND PECLEUNIK = 7"));
        Assert.Equal(new DateTime(2024, 3, 5, 9, 30, 0), Bdd.Valeur("SELECT DATEDEBUT FROM TACHE WHERE IDTACHE = 40"));
        // Compteur recalé après le plus grand identifiant repris (8) : Firebird 3 donne 10 après RESTART WITH 9.
        Assert.InRange(Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Nouveau" }, "PECLEUNIK"), 9L, 10L);
        Assert.Contains("ligne 3 : GRCLEUNIK = « 99 » absent de GROUPE, lien vidé",
            File.ReadAllText(Path.Combine(_dossier, ImportWinDev.NomCompteRendu)));
    }

    [Fact]
    public void Import_refuse_une_base_avec_des_taches_un_fichier_manquant_et_d_autres_postes()
    {
        Func<Form, bool> ok = SauvegardeTests.Remplit(("SAI_Dossier", _dossier));
        Bdd.Execute("INSERT INTO GROUPE (GROUPE_RESSOURCE) VALUES ('gardé')");
        Bdd.Execute("INSERT INTO TACHE (LIBTACHE) VALUES ('RDV')");
        // Each refusal is acknowledged with OK, then Annuler closes the window.
        Assert.Contains(ImportWinDev.MessageBaseNonVide, Importe(new Pilote().Fait(ok).Bouton("OK").Bouton("Annuler")));
        Bdd.Execute("DELETE FROM TACHE");

        // Un téléphone connecté à la base est un autre poste.
        var cs = new FbConnectionStringBuilder(Bdd.ChaineConnexion()) { ApplicationName = Licence.Programme + "-ANDROID-0123456789ABCDEF0123456789ABCDEF" };
        // The connection stays open only while the import attempt runs.
        using (var telephone = new FbConnection(cs.ToString()))
        {
            telephone.Open();
            Assert.Contains("D'autres postes sont connectés à ce dossier :", Importe(new Pilote().Fait(ok).Bouton("OK").Bouton("Annuler")));
        }

        File.Delete(Path.Combine(_dossier, "FERIE.csv"));
        Assert.Contains("Fichiers absents : FERIE.csv", Importe(new Pilote().Fait(ok).Bouton("OK").Bouton("Annuler")));
        // After all three refusals, the existing group is intact and no report file was written.
        Assert.Equal("gardé", Bdd.Valeur("SELECT GROUPE_RESSOURCE FROM GROUPE"));
        Assert.False(File.Exists(Path.Combine(_dossier, ImportWinDev.NomCompteRendu)));
    }
}
