/*
 * Manages the devices allowed on this folder. The grid lists TELEPHONE rows that have a CODETEL, a
 * button makes a one-time pairing code, Retirer deletes the chosen row, and the tick box writes
 * PARAMTEL.DISTANCE. Every change calls Affiche again, which reloads the list and asks the licence
 * service on the server PC for the relay state, turning the reply into a coloured line. All
 * actions run through TablesSP.Protege, and the first load waits for Shown.
 */
using System.Data;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Paramétrage > Accès à distance : les téléphones et PC appairés au dossier, un code
/// d'appairage valable 5 minutes, l'accès à distance du dossier (PARAMTEL) et le voyant de la
/// liaison du PC serveur avec le relais.</summary>
public class Fen_Telephones : FenetreTitre
{
    private readonly SfDataGrid TABLE;
    private readonly CheckBox INT_DISTANCE;
    private readonly Label LIB_CODE, LIB_VALIDITE, LIB_RELAIS;

    public Fen_Telephones() : base("Accès à distance : téléphones et PC portables", 640, 460)
    {
        BoutonsTitre(false, false);
        Libelle("Appareils autorisés sur ce dossier :", 14, 42, 440, 20);
        // The zero-width first column keeps IDTELEPHONE in each row so Retire can delete by id.
        TABLE = Table("TABLE", 14, 64, 430, 220,
            ("IDTELEPHONE", "", 0, "", HorizontalAlignment.Left),
            ("NOM", "Appareil", 280, "", HorizontalAlignment.Left),
            ("DATEAPPAIRAGE", "Appairé le", 130, "date", HorizontalAlignment.Left));
        // LIB_CODE and LIB_VALIDITE are created further down, which works because this lambda only
        // runs on a click.
        Bouton("Nouveau code", 64, () =>
        {
            var (fin, code) = Telephones.CreeCode();
            LIB_CODE.Text = code;
            LIB_VALIDITE.Text = "À saisir sur le téléphone (ou le PC portable hors du bureau) : une seule fois, jusqu'à " + fin.ToString("HH:mm") + ".";
        });
        Bouton("Retirer", 98, Retire);
        Bouton("Autoriser ce PC à distance", 132, () => { Outils.Info(AccesDistant.AppaireCePC()); Affiche(); });
        Bouton("Actualiser", 166, Affiche);

        LIB_CODE = Libelle("", 14, 292, 460, 34, police: new Font("Segoe UI", 16F, FontStyle.Bold), couleur: Theme.Bordeaux);
        LIB_VALIDITE = Libelle("", 14, 326, 612, 20, couleur: Theme.Gris);
        // Checked is set in the initializer, before the handler is attached, so the initial value
        // is not written back; no PARAMTEL row or a NULL gives 0, unticked.
        INT_DISTANCE = new CheckBox { Name = "INT_DISTANCE", Text = "Accès à distance (hors du bureau, par le relais)", Location = new Point(14, 356), Size = new Size(460, 22),
                                      Checked = Convert.ToInt32(Bdd.Valeur("SELECT FIRST 1 COALESCE(DISTANCE, 0) FROM PARAMTEL ORDER BY IDPARAMTEL") ?? 0) == 1 };
        INT_DISTANCE.CheckedChanged += (_, _) => TablesSP.Protege(() =>
        {
            // With no WHERE clause every PARAMTEL row gets the value.
            Bdd.Execute("UPDATE PARAMTEL SET DISTANCE = @D", ("@D", INT_DISTANCE.Checked ? 1 : 0));
            Affiche();
        });
        Controls.Add(INT_DISTANCE);
        LIB_RELAIS = Libelle("", 14, 382, 612, 36);

        var fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(536, 422), Size = new Size(90, 28), Principal = true };
        fermer.Click += (_, _) => Close();
        Controls.Add(fermer);
        CancelButton = fermer;
        Shown += (_, _) => TablesSP.Protege(Affiche);
    }

    private void Bouton(string texte, int y, Action action)
    {
        var b = new BoutonCampinGest { Text = texte, Location = new Point(456, y), Size = new Size(170, 28) };
        b.Click += (_, _) => TablesSP.Protege(action);
        Controls.Add(b);
    }

    /// <summary>La liste des appareils et le voyant du relais, tel que le service de licence du PC
    /// serveur le donne.</summary>
    private void Affiche()
    {
        TABLE.DataSource = Bdd.Requete("SELECT IDTELEPHONE, NOM, DATEAPPAIRAGE FROM TELEPHONE WHERE CODETEL IS NOT NULL ORDER BY NOM");
        string etat;
        try
        {
            // An empty server address means this PC is the server, so localhost is asked.
            var (hote, port) = AccesDistant.Cible(Globales.gsAdresseServeur.Trim() == "" ? "localhost" : Globales.gsAdresseServeur.Trim(), ServiceLicence.Port);
            // A reply such as "IMPOSSIBLE timeout" is shown below as "Relais : impossible,
            // timeout", since Substring(10) drops the ten-letter word.
            etat = AccesDistant.Demande(hote, port, "TELRALOR-RELAIS", 1500);
        }
        catch (Exception)
        {
            // Any failure leaves the state empty, which falls to the last case, the unreachable
            // licence service.
            etat = "";
        }
        (LIB_RELAIS.Text, LIB_RELAIS.ForeColor) =
            etat == "ACTIVE" ? ("Relais : active. Les appareils peuvent se connecter à distance.", Color.ForestGreen)
            : etat == "ENCOURS" ? ("Relais : connexion en cours.", Color.DarkOrange)
            : etat.StartsWith("IMPOSSIBLE") ? ("Relais : impossible, " + etat.Substring(10).Trim(), Color.Firebrick)
            : etat == "DESACTIVE" ? ("Relais : désactivé.", Theme.Gris)
            : ("Relais : service de licence injoignable.", Color.Firebrick);
    }

    private void Retire()
    {
        if (TABLE.SelectedItem is not DataRowView v
            || !Outils.OuiNon("Retirer « " + v["NOM"] + " » ?" + Environment.NewLine + Environment.NewLine + "Il sera refusé dès sa connexion suivante."))
            return;
        Bdd.Execute("DELETE FROM TELEPHONE WHERE IDTELEPHONE = @I", ("@I", v["IDTELEPHONE"]));
        Affiche();
    }
}
