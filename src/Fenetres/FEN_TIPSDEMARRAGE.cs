/*
 * Shows a fixed welcome and information text in a read-only box, under a "J'ai lu et compris - ne
 * plus afficher" check box. Whenever the window closes, however that happens, the state of the
 * check box is written to TIPS.ini in the folder given by Globales.RepDossier. The check box is
 * the only state kept between building the window and closing it.
 */
using System;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Informations sur la gamme SoftyGest®.</summary>
    public class FEN_TIPSDEMARRAGE : FenetreTitre
    {
        /// <summary>
        /// Kept as a field because the FormClosing handler reads its Checked state after the user
        /// has interacted with the window.
        /// </summary>
        private readonly CheckBox INT_TIPS;

        /// <summary>
        /// Lines are separated by "\n" and turned into Environment.NewLine when shown, because a
        /// multiline TextBox only breaks lines on "\r\n".
        /// </summary>
        private const string Texte =
            "Bienvenue dans notre logiciel SoftyGest®.\n\n"
          + "Qu'est ce que la gamme SoftyGest® :\n"
          + "Nous sommes éditeurs de logiciels de gestion depuis plus de 20 ans en France, sur des logiciels "
          + "de caisse, des PMS, et divers logiciels de gestion.\n"
          + "Nous constatons ces dernières années une forte demande de logiciels de gestion SANS ABONNEMENT, "
          + "SANS ACCÈS INTERNET et à un COÛT TRÈS ACCESSIBLE pour les petites entreprises, artisans, et tout "
          + "particulièrement, les auto-entrepreneurs, de plus en plus nombreux.\n\n"
          + "Nous avons donc créé une nouvelle gamme de logiciels, nommée SoftyGest®, commercialisée via notre "
          + "site www.gamme-logiciels.example, composée de divers logiciels de gestion :\n\n"
          + "1) SoftyGest Stock®, logiciel de gestion de stock pour tout type d'entreprise,\n"
          + "2) SoftyGest Trésorerie®, logiciel de gestion de trésorerie pour tout type d'entreprise,\n"
          + "3) SoftyGest Planning®, logiciel de gestion de planning collaboratif, pour tout type d'entreprise.\n\n"
          + "Cette gamme est commercialisée sous le modèle de la vente de licence, à un coût unique, SANS "
          + "AUCUN ABONNEMENT. Si nos clients souhaitent un contrat de maintenance, nous le proposons, mais il "
          + "n'est en aucun cas obligatoire.\n"
          + "La licence peut être monoposte (1 seul PC) ou réseau (plusieurs PC connectés à un même réseau). "
          + "Dans ce cas, il s'agit de licences flottantes, c'est à dire que le client achète un nombre de "
          + "licences souhaitées (donc d'accès simultanés) mais peut installer le logiciel sur autant de PC "
          + "qu'il le souhaite.\n"
          + "Nos logiciels s'installent en local sur les PC (uniquement sous Windows) de nos clients. Pour "
          + "certains logiciels, un module sous Android optionnel est proposé (IMPORTANT : le module Android "
          + "ne peut JAMAIS fonctionner seul. Il faut au moins une version Windows sur PC).\n"
          + "Nos logiciels ne nécessitent donc pas d'être connecté à internet pour être utilisés. Il faut "
          + "cependant lancer le logiciel au moins 1 fois tous les 30 jours en étant connecté à internet pour "
          + "valider la licence. Cela permet à nos clients utilisateurs, en cas de vol de PC ou de panne, de "
          + "ne pas avoir à racheter les licences. Nous pouvons annuler les anciennes et générer les nouvelles "
          + "sans aucun coût.\n\n"
          + "Si vous avez lancé le logiciel sur le dossier EXEMPLE fourni, vous vous trouvez déjà avec un "
          + "paramétrage du logiciel réalisé.\n"
          + "Cela vous permet de l'utiliser immédiatement pour le tester.\n"
          + "Si vous n'avez pas installé le dossier EXEMPLE ou si vous êtes en mode réseau, il convient de "
          + "paramétrer le logiciel pour pouvoir le tester.\n\n"
          + "Bonne découverte de votre logiciel SoftyGest®.";

        public FEN_TIPSDEMARRAGE() : base("Informations sur la gamme SoftyGest®", 1024, 700, true)
        {
            StartPosition = FormStartPosition.CenterParent;

            // Sits at y 40, above the text box, which starts at y 86. Because of that, the text
            // box is 562 px high here instead of 604, while still ending at y 648 like the other
            // tips window.
            INT_TIPS = new CheckBox
            {
                Text = "J'ai lu et compris - ne plus afficher",
                Location = new System.Drawing.Point(12, 40),
                AutoSize = true,
                ForeColor = Theme.Texte
            };
            Controls.Add(INT_TIPS);

            // Read-only and kept out of tabbing, so the check box and the "Fermer" button are the
            // only controls reachable with the keyboard.
            var INT_TXT = new TextBox
            {
                Text = Texte.Replace("\n", Environment.NewLine),
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = System.Drawing.Color.White,
                Location = new System.Drawing.Point(14, 86),
                Size = new System.Drawing.Size(996, 562),
                Font = Theme.Police,
                ScrollBars = ScrollBars.Vertical,
                TabStop = false
            };
            Controls.Add(INT_TXT);

            var quitter = new BoutonCampinGest
            {
                Text = "Fermer",
                Location = new System.Drawing.Point(920, 656),
                Size = new System.Drawing.Size(90, 28),
                Principal = true
            };
            quitter.Click += (s, e) => Close();
            Controls.Add(quitter);
            // Escape triggers "Fermer", which closes the window, and the FormClosing handler below
            // runs for that path too.
            CancelButton = quitter;

            // Hooked on FormClosing rather than on the button, so the choice is saved whether the
            // window is closed with "Fermer", with Escape or from the title bar.
            FormClosing += (s, e) =>
            {
                try
                {
                    // Writes "NON" when the box is checked and an empty string otherwise. A close
                    // with the box unchecked therefore overwrites a "NON" saved earlier.
                    Outils.IniEcrit("TIPS", "TIPS", INT_TIPS.Checked ? "NON" : "", System.IO.Path.Combine(Globales.RepDossier, "TIPS.ini"));
                }
                catch (Exception) { }
            };

            Shown += (s, e) => quitter.Focus();
        }
    }
}
