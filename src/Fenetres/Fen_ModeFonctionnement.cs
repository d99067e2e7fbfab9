/*
 * Asks whether the software should run standalone on local databases or as client/server with
 * databases on a server PC. The answer is left in Choix, to be read once the form has closed. The
 * constructor builds the explanation, two radio buttons and the OK and Annuler buttons. Only the
 * buttons' Click handlers set Choix before closing.
 */
namespace ZalriTix.Fenetres;

using System;
using System.Windows.Forms;
using ZalriTix.Commun;

/// <summary>Choix du mode de fonctionnement de SoftyGest Planning (monoposte ou client/serveur) : le choix est lu dans Choix après fermeture.</summary>
public class Fen_ModeFonctionnement : FenetreTitre
{
    /// <summary>Valeur de décision lue après fermeture : 0 = annulé, 1 = monoposte, 2 = client-serveur.</summary>
    public int Choix { get; private set; } = 0;

    public Fen_ModeFonctionnement() : base("Choix du mode de fonctionnement de SoftyGest Planning®", 930, 318, false)
    {
        BoutonsTitre(true, false);
        StartPosition = FormStartPosition.CenterParent;

        const string nom = "SoftyGest Planning®";
        Libelle(nom + " peut fonctionner de 2 façons :" + Environment.NewLine
            + "1) Soit en mode local (monoposte) : les bases de données sont créées sur ce PC et aucun autre PC ne pourra n'y accéder" + Environment.NewLine
            + "2) Soit en mode client/serveur : les bases de données sont créées sur le PC serveur, sur lequel est installé le serveur de données" + Environment.NewLine + Environment.NewLine
            + "Sélectionnez le mode de fonctionnement que vous souhaitez mettre en place :" + Environment.NewLine
            + "NB : vous pourrez modifier ce mode de fonctionnement ultérieurement - Si vous souhaitez seulement évaluer " + nom + ", préférez la version monoposte.",
            10, 52, 910, 96, System.Drawing.ContentAlignment.TopCenter, Theme.PoliceTitre, System.Drawing.Color.Black);

        // Monoposte starts checked, so OK with no change gives 1. Both radio buttons sit directly
        // on the form, so checking one unchecks the other.
        RadioButton optMono = new RadioButton
        {
            Text = "Monoposte (bases locales)", Location = new System.Drawing.Point(312, 166), Size = new System.Drawing.Size(400, 22), Checked = true, ForeColor = Theme.Gris
        };
        RadioButton optClient = new RadioButton
        {
            Text = "Client/Serveur (bases partagées sur un serveur)" + Environment.NewLine
                + "NB : le serveur de données s'installe sur le PC serveur à la création du dossier",
            Location = new System.Drawing.Point(312, 198), Size = new System.Drawing.Size(500, 40), ForeColor = Theme.Gris,
            CheckAlign = System.Drawing.ContentAlignment.TopLeft, TextAlign = System.Drawing.ContentAlignment.TopLeft
        };
        Controls.Add(optMono);
        Controls.Add(optClient);

        BoutonCampinGest ok = new BoutonCampinGest { Name = "OK", Text = "OK", Location = new System.Drawing.Point(383, 264), Size = new System.Drawing.Size(78, 23), Principal = true };
        BoutonCampinGest annuler = new BoutonCampinGest { Name = "BT_Annuler", Text = "Annuler", Location = new System.Drawing.Point(470, 264), Size = new System.Drawing.Size(78, 23) };
        Controls.Add(ok);
        Controls.Add(annuler);

        // OK gives 1 when the monoposte button is checked and 2 otherwise, and Annuler sets 0.
        // Closing the form any other way leaves Choix at its initial 0, the same as cancelling.
        ok.Click += (s, e) => { Choix = optMono.Checked ? 1 : 2; Close(); };
        annuler.Click += (s, e) => { Choix = 0; Close(); };
        // Pressing Enter triggers OK through AcceptButton, so it gives the same choice as a click.
        AcceptButton = ok;
    }
}
