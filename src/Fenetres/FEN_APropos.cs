/*
 * Shows a fixed-size about box with a centered title in bordeaux, then a text block and a single
 * Close button. The text block holds the assembly version, the open folder with its mode, and the
 * registration state. The Close button is also the form's CancelButton, so Escape closes the box.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>A propos de SoftyGest Planning® : version du programme, dossier ouvert et licence.</summary>
public class FEN_APropos : FenetreTitre
{
    public FEN_APropos() : base("A propos de SoftyGest Planning®", 460, 250, true)
    {
        BoutonsTitre(false, false);
        string rc = Environment.NewLine;
        Libelle("SoftyGest Planning®", 14, 48, 432, 28, ContentAlignment.MiddleCenter, Theme.PoliceTitre, Theme.Bordeaux);
        // The mode reads client/server only when ModeFonctionnement is exactly "CS"; any other
        // value, empty included, reads as single-user.
        Libelle("Version " + typeof(FEN_APropos).Assembly.GetName().Version + rc + rc
            + "Dossier : " + Globales.gsNomBase + (Globales.ModeFonctionnement == "CS" ? " - Mode Client/Serveur" : " - Mode monoposte") + rc
            + (Globales.gbActivé ? "Version enregistrée : " + Globales.QL + " licence(s)" : "Version DEMO") + rc + rc
            + "Logiciel de la gamme SoftyGest® - www.gamme-logiciels.example",
            14, 84, 432, 110, ContentAlignment.TopCenter);
        var fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(185, 210), Size = new Size(90, 28), Principal = true };
        fermer.Click += (_, _) => Close();
        Controls.Add(fermer);
        CancelButton = fermer;
    }
}
