/*
 * Form for one CRV row, a report linked to a task, a client or both. The date and creator are
 * shown but cannot be edited. Creation sets them to today and the current user, Lit reloads them
 * along with the comment and both links, and Valide writes everything back, inserting or updating
 * according to ModeOuverture.
 */
namespace ZalriTix.Fenetres;

using ZalriTix.Commun;


/// <summary>
/// Compte-rendu rattaché à une tâche et/ou à un client.
/// </summary>
public class Fiche_CRV : FicheSimple
{
    private readonly DateTimePicker SAI_Date;
    private readonly ChampCombo COMBO_PECLEUNIK;
    private readonly ChampSaisie SAI_SUIVI;
    private long _idTache;
    private long _numClient;

    public Fiche_CRV(string mode, long idCrv, long idTache = 0, long numClient = 0)
        : base("Compte-rendu", 798, 556, mode, idCrv, 702, 40)
    {
        // The caller supplies these links only for a new report. Lit overwrites them from the row,
        // so opening an existing report without them, as TablesSP.ModifieCrv does, keeps its task
        // and client.
        _idTache = idTache;
        _numClient = numClient;

        Ajoute(new Label { Text = "Date", Location = new Point(15, 46), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });
        SAI_Date = Ajoute(new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(55, 42), Enabled = false });
        OutilsAnalyse.Habille(SAI_Date, largeur: 112);

        COMBO_PECLEUNIK = Ajoute(new ChampCombo { Libelle = "Créé par", LargeurLibelle = 60, Location = new Point(176, 42), Size = new Size(266, 26) });
        COMBO_PECLEUNIK.Remplit(Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY NOMPRENOM"), "NOMPRENOM", "PECLEUNIK");
        COMBO_PECLEUNIK.LectureSeule = true;

        SAI_SUIVI = Ajoute(new ChampSaisie { Libelle = "Commentaire", LibelleEnHaut = true, Multiligne = true, Location = new Point(14, 89), Size = new Size(774, 453) });
        OutilsAnalyse.MenuAlinea(SAI_SUIVI, null);
    }

    protected override void Creation()
    {
        SAI_Date.Value = DateTime.Today;
        COMBO_PECLEUNIK.Valeur = Globales.gnUtilisateur;
        ChampInitial = SAI_SUIVI;
    }

    protected override bool Lit()
    {
        var d = Bdd.LitRecherchePremier("CRV", "IDCRV", Id);
        if (d == null) return false;
        SAI_Date.Value = d["DATE_"] is DBNull ? DateTime.Today : Convert.ToDateTime(d["DATE_"]);
        COMBO_PECLEUNIK.Valeur = d["PECLEUNIK"] is DBNull ? 0L : Convert.ToInt64(d["PECLEUNIK"]);
        SAI_SUIVI.Valeur = Txt(d["COMMENTAIRE"]);
        _idTache = d["IDTACHE"] is DBNull ? 0L : Convert.ToInt64(d["IDTACHE"]);
        _numClient = d["NUMCLIENT"] is DBNull ? 0L : Convert.ToInt64(d["NUMCLIENT"]);
        return true;
    }

    protected override bool Valide()
    {
        // Only the date part of DATE_ is stored. Zero links and an empty creator are written as
        // DBNull rather than 0.
        var v = new Dictionary<string, object?>
        {
            ["DATE_"] = SAI_Date.Value.Date,
            ["PECLEUNIK"] = COMBO_PECLEUNIK.ValeurId == 0 ? DBNull.Value : COMBO_PECLEUNIK.ValeurId,
            ["COMMENTAIRE"] = SAI_SUIVI.Valeur,
            ["IDTACHE"] = _idTache == 0 ? DBNull.Value : _idTache,
            ["NUMCLIENT"] = _numClient == 0 ? DBNull.Value : _numClient,
        };
        // AjouteId returns the new IDCRV, which is kept in Id.
        if (ModeOuverture == "Création") Id = Bdd.AjouteId("CRV", v, "IDCRV");
        else Bdd.Modifie("CRV", v, "IDCRV", Id);
        return true;
    }
}
