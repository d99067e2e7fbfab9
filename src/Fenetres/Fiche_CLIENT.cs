/*
 * Edit form for one CLIENT row, built on FicheSimple. The constructor stacks the fields down the
 * left column, Creation sets defaults for a new client, Lit loads the row whose NUMCLIENT equals
 * Id, and Valide checks the entries and inserts or updates the row. The local SaisieSuivante and
 * the manual y += 34 steps share the running position y, so the order of fields in the constructor
 * is their order on screen.
 */
namespace ZalriTix.Fenetres;

using ZalriTix.Commun;


/// <summary>
/// Fiche client : coordonnées, personne qui assure le suivi et notes.
/// </summary>
public class Fiche_CLIENT : FicheSimple
{
    /// <summary>
    /// Each entry is stored as its position plus one, so IDs run from 1 to 5 and "&lt;non
    /// précisée&gt;" is 1. Lit falls back to 1 outside 1..5, so adding an entry here also means
    /// changing that bound.
    /// </summary>
    private static readonly string[] Civilites = { "<non précisée>", "Madame", "Monsieur", "Madame, Monsieur", "Société" };

    private readonly ChampCombo Combo_IdATC, Combo_Civilite;
    private readonly ChampSaisie Sai_Code, Sai_Nom, Sai_Adresse, SAI_CP, SAI_Ville, Sai_Pays,
        Sai_Email, Telephone, Mobile, Sai_Web, SAI_SUIVI;

    public Fiche_CLIENT(string mode = "Création", long numClient = 0)
        : base("Fiche : " + TermeAffaire.Min, 838, 506, mode, numClient, 747, 58)
    {
        int y = 58;
        Combo_IdATC = Ajoute(new ChampCombo { Libelle = "Suivi par", LargeurLibelle = 80, Location = new Point(14, y), Size = new Size(389, 26) });
        Combo_IdATC.Remplit(Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY NOMPRENOM"), "NOMPRENOM", "PECLEUNIK");
        y += 34;
        // SaisieSuivante is a local function declared further down. It captures y, so each call
        // places its field at the current y and then moves y down for the next field.
        Sai_Code = SaisieSuivante("Code", 389, 50, 26);
        Sai_Code.Saisie.CharacterCasing = CharacterCasing.Upper;

        Combo_Civilite = Ajoute(new ChampCombo { Libelle = "Civilité", LargeurLibelle = 80, Location = new Point(14, y), Size = new Size(389, 26) });
        var civ = new System.Data.DataTable();
        civ.Columns.Add("ID", typeof(int));
        civ.Columns.Add("LIB", typeof(string));
        for (int i = 0; i < Civilites.Length; i++) civ.Rows.Add(i + 1, Civilites[i]);
        Combo_Civilite.Remplit(civ, "LIB", "ID", null);
        y += 34;

        Sai_Nom = SaisieSuivante("Nom", 389, 250, 26);
        Sai_Nom.Saisie.CharacterCasing = CharacterCasing.Upper;
        Sai_Adresse = SaisieSuivante("Adresse", 389, 250, 60);
        Sai_Adresse.Multiligne = true;
        // Rows are captured before SaisieSuivante advances y, so the arrow buttons line up with their fields.
        int yCp = y;
        // CP, Ville and Web are 357 wide instead of 389. This leaves room for a 26-pixel button at
        // x 377, whose right edge at 403 lines up with the full-width fields.
        SAI_CP = SaisieSuivante("CP", 357, 10, 26);
        int yVille = y;
        SAI_Ville = SaisieSuivante("Ville", 357, 100, 26);
        SAI_Ville.Saisie.CharacterCasing = CharacterCasing.Upper;
        Sai_Pays = SaisieSuivante("Pays", 389, 100, 26);
        Sai_Pays.Saisie.CharacterCasing = CharacterCasing.Upper;
        Sai_Email = SaisieSuivante("Email", 389, 250, 26);
        Telephone = SaisieSuivante("Téléphone", 389, 20, 26);
        Mobile = SaisieSuivante("Mobile", 389, 20, 26);
        int yWeb = y;
        Sai_Web = SaisieSuivante("Web", 357, 250, 26);

        // The height is sized from the Web row. Tracing the steps from y 58 gives yWeb = 466, so
        // the Notes box spans from 38 to 492 and ends level with the bottom of the Web field.
        SAI_SUIVI = Ajoute(new ChampSaisie { Libelle = "Notes", LibelleEnHaut = true, Multiligne = true, Location = new Point(416, 38), Size = new Size(320, yWeb + 26 - 38), MaxLength = 500 });
        OutilsAnalyse.MenuAlinea(SAI_SUIVI, null);

        // Boutons fléchés : à côté des zones qu'ils alimentent.
        const int xBtn = 377;
        // Petit gives a button returned by Plus its square 26x26 size and its icon.
        void Petit(BoutonCampinGest b, string image)
        {
            b.Size = new Size(26, 26);
            b.Image = ImagesCampinGest.Charge(image, 0);
        }
        Petit(Plus(xBtn, yCp, "Rechercher la ville d'après le code postal", () => CodesPostauxFrance.Recherche(this, SAI_CP, SAI_Ville, true)), "IA_Rechercher_Bleu_16.png");
        Petit(Plus(xBtn, yVille, "Rechercher le code postal d'après la ville", () => CodesPostauxFrance.Recherche(this, SAI_CP, SAI_Ville, false)), "IA_Rechercher_Bleu_16.png");
        Petit(Plus(xBtn, yWeb, "Ouvrir le site internet", () =>
        {
            string cible = Sai_Web.Valeur.Trim().Replace(" ", "");
            if (cible == "") return;
            if (!cible.StartsWith("http", StringComparison.OrdinalIgnoreCase)) cible = "http://" + cible;
            TablesSP.LanceAppliAssociee(cible);
        }), "IA_Voir_Bleu_16.png");

        ChampSaisie SaisieSuivante(string lib, int l, int max, int h = 26)
        {
            var c = Ajoute(new ChampSaisie { Libelle = lib, LargeurLibelle = 80, Location = new Point(14, y), Size = new Size(l, h), MaxLength = max });
            // The step is h + 8: 34 for a 26-high field and 68 for the 60-high address.
            y += h + 34 - 26;
            return c;
        }
    }

    protected override void Creation()
    {
        Combo_IdATC.Valeur = Globales.gnUtilisateur;
        Combo_Civilite.Valeur = 1;
        Sai_Pays.Valeur = "FRANCE";
        ChampInitial = Sai_Code;
    }

    protected override bool Lit()
    {
        var d = Bdd.LitRecherchePremier("CLIENT", "NUMCLIENT", Id);
        // If no row matches Id, Lit returns false and leaves the fields as they were.
        if (d == null) return false;
        // A null PECLEUNIK maps to 0, meaning no follower. Valide turns 0 back into DBNull.
        Combo_IdATC.Valeur = d["PECLEUNIK"] is DBNull ? 0L : Convert.ToInt64(d["PECLEUNIK"]);
        int civ = d["CIVILITE"] is DBNull ? 1 : Convert.ToInt32(d["CIVILITE"]);
        Combo_Civilite.Valeur = civ is >= 1 and <= 5 ? civ : 1;
        Sai_Code.Valeur = Txt(d["CODE"]);
        Sai_Nom.Valeur = Txt(d["NOM"]);
        Sai_Adresse.Valeur = Txt(d["ADRESSE"]);
        SAI_CP.Valeur = Txt(d["CODEPOSTAL"]);
        SAI_Ville.Valeur = Txt(d["VILLE"]);
        Sai_Pays.Valeur = Txt(d["PAYS"]);
        Sai_Email.Valeur = Txt(d["EMAIL"]);
        Telephone.Valeur = Txt(d["TELEPHONE"]);
        Mobile.Valeur = Txt(d["MOBILE"]);
        Sai_Web.Valeur = Txt(d["WEB"]);
        SAI_SUIVI.Valeur = Txt(d["OBSERVATIONS"]);
        return true;
    }

    protected override bool Valide()
    {
        if (Obligatoire.Refuse(Sai_Nom, "Veuillez indiquer le nom.")) return false;
        string code = Sai_Code.Valeur.Trim();
        // In Création mode an empty code is generated from "PC", the user number, the time as
        // HHmmssff and the day as yyyyMMdd. In any other mode an empty code is refused and focus
        // returns to the code field.
        if (code == "")
        {
            if (ModeOuverture == "Création")
                code = "PC" + Globales.gnUtilisateur.ToString() + DateTime.Now.ToString("HHmmssff") + DateTime.Today.ToString("yyyyMMdd");
            else
            {
                Outils.Info("Le champ CODE a été supprimé. Il est obligatoire.");
                Sai_Code.Saisie.Focus();
                return false;
            }
        }

        long idAtc = Combo_IdATC.ValeurId;
        // Only NOM is trimmed; the other texts are stored as entered. A combo with no choice
        // writes DBNull for PECLEUNIK and 1 for CIVILITE.
        var v = new Dictionary<string, object?>
        {
            ["PECLEUNIK"] = idAtc == 0 ? DBNull.Value : idAtc,
            ["CODE"] = code,
            ["CIVILITE"] = Combo_Civilite.ValeurId > 0 ? (int)Combo_Civilite.ValeurId : 1,
            ["NOM"] = Sai_Nom.Valeur.Trim(),
            ["ADRESSE"] = Sai_Adresse.Valeur,
            ["CODEPOSTAL"] = SAI_CP.Valeur,
            ["VILLE"] = SAI_Ville.Valeur,
            ["PAYS"] = Sai_Pays.Valeur,
            ["EMAIL"] = Sai_Email.Valeur,
            ["TELEPHONE"] = Telephone.Valeur,
            ["MOBILE"] = Mobile.Valeur,
            ["WEB"] = Sai_Web.Valeur,
            ["OBSERVATIONS"] = SAI_SUIVI.Valeur,
            ["DATEMODIF"] = DateTime.Now,
        };

        // AjouteId returns the new key, which is stored in Id so NumClient exposes it to the
        // caller. Any mode other than exactly "Création" updates the existing row.
        if (ModeOuverture == "Création") Id = Bdd.AjouteId("CLIENT", v, "NUMCLIENT");
        else Bdd.Modifie("CLIENT", v, "NUMCLIENT", Id);
        return true;
    }

    /// <summary>Numéro du client saisi, à lire par l'appelant.</summary>
    public long NumClient => Id;
}
