/*
 * Edits one FERIE row, whose JOUR holds a holiday as a digit string: MMJJ for a date repeated
 * every year, or AAAAMMJJ for a single dated day. Lit loads JOUR by Id, and a help label explains
 * both formats. Valide checks both the format and the calendar date before inserting or updating.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Fiche d'un jour férié : table FERIE (IDFERIE, JOUR).</summary>
    public class Fiche_Ferie : FicheSimple
    {
        private readonly ChampSaisie Sai_FERIE;

        public Fiche_Ferie(string mode = "Création", long id = 0)
            : base("Gestion des Jours fériés", 444, 222, mode, id, 354, 39)
        {
            Sai_FERIE = Saisie("Jour férié", 20, 50, 324, 30, 80, 8);

            var lblAide = new System.Windows.Forms.Label();
            lblAide.Text = "Explication :" + System.Environment.NewLine +
                           "Si un jour férié se répète chaque année (par exemple le 1er Janvier), ne saisissez que le format MMJJ soit 0101." +
                           System.Environment.NewLine +
                           "Si un jour férié est spécifique à une année, saisissez le jour au format AAAAMMJJ (exemple le 3 Février 2008 : 20080203)";
            lblAide.Location = new System.Drawing.Point(20, 120);
            lblAide.Size = new System.Drawing.Size(414, 89);
            lblAide.ForeColor = Theme.Texte;
            lblAide.Font = Theme.Police;
            Ajoute(lblAide);
        }

        protected override bool Lit()
        {
            var r = Bdd.LitRecherchePremier("FERIE", "IDFERIE", Id);
            if (r == null) return false;
            Sai_FERIE.Valeur = Txt(r["JOUR"]);
            return true;
        }

        protected override bool Valide()
        {
            string saisi = Sai_FERIE.Valeur.Trim();
            // Every character must be a digit and the length must be 4 or 8, so an empty entry
            // fails on length. Four digits are prefixed with 2000, a leap year, so 0229 becomes
            // 20000229 and passes, while 0230 or 1301 fail to parse. Eight digits are parsed as
            // they are, so 20080203 passes and 20070229 fails.
            bool valide = saisi.All(char.IsDigit)
                          && ((saisi.Length == 4 && DateTime.TryParseExact("2000" + saisi, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out _))
                              || (saisi.Length == 8 && DateTime.TryParseExact(saisi, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out _)));
            if (!valide)
            {
                ZalriTix.Commun.Outils.Info("Saisissez le jour au format MMJJ (tous les ans) ou AAAAMMJJ (une année précise).");
                Sai_FERIE.Saisie.Focus();
                return false;
            }
            // The trimmed digits are stored as text exactly as typed, for example "0101", with no
            // date conversion.
            var champs = new System.Collections.Generic.Dictionary<string, object> { ["JOUR"] = saisi };
            if (ModeOuverture == "Création") Id = Bdd.AjouteId("FERIE", champs, "IDFERIE");
            else Bdd.Modifie("FERIE", champs, "IDFERIE", Id);
            return true;
        }
    }
}
