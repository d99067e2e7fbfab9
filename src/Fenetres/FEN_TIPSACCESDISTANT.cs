/*
 * Shows a fixed help text on remote access through a relay for phones and laptops, in a read-only,
 * scrollable box with two buttons below it. "Copier le texte" puts the same text on the Windows
 * clipboard so it can be pasted into an e-mail, and "Fermer" closes the window. The text is kept
 * as one constant with "\n" line breaks and converted in both places it is used, so the screen and
 * the clipboard always show the same lines. There is no other state: once the constructor has
 * built the controls, only the button handlers act.
 */
using System;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Besoin d'un tuto / L'accès distant des téléphones Android.</summary>
    public class FEN_TIPSACCESDISTANT : FenetreTitre
    {
        /// <summary>
        /// Help text for whoever manages the network: the outbound relay tunnel, what the local
        /// network must allow, the security measures, how to add or remove a device, and what the
        /// status light means. Lines are separated by a bare "\n" only. Every place that uses the
        /// text turns that into Environment.NewLine, because a multiline WinForms TextBox on
        /// Windows only breaks a line on "\r\n" and would otherwise show the whole text as one run
        /// of characters.
        /// </summary>
        private const string Texte =
            "ACCÈS DISTANT SÉCURISÉ PAR RELAIS (TÉLÉPHONES ANDROID ET PC PORTABLES) - SoftyGest Planning®\n"
          + "Fonctionnement et sécurité, à l'attention de la personne qui gère le réseau.\n"
          + "\n"
          + "En bref : vos données restent chez vous, sur votre PC serveur. Vos téléphones et vos PC portables "
          + "s'y connectent de partout, par une liaison cryptée de bout en bout. Rien à installer ni à régler "
          + "sur votre box. Ce n'est ni du SaaS, ni du « cloud » : rien n'est stocké en dehors de chez vous.\n"
          + "\n"
          + "1) À QUOI ÇA SERT\n"
          + "Au bureau, les téléphones Android et les PC se connectent directement au PC serveur par le réseau "
          + "local. L'accès à distance leur permet de se connecter aussi hors du bureau (4G, Wi-Fi d'un hôtel...), "
          + "par Internet, sans VPN et sans aucun réglage sur la box ou le routeur. Le basculement est "
          + "automatique : rien à choisir.\n"
          + "Sur un PC portable à distance, le logiciel est un peu moins réactif qu'au bureau (chaque échange "
          + "avec la base passe par Internet).\n"
          + "Les données restent sur le PC serveur du client : rien n'est stocké chez BELVIDEX.\n"
          + "\n"
          + "2) PRINCIPE : UN RELAIS (TUNNEL INVERSÉ)\n"
          + "   Téléphone ou PC portable  --->  Relais BELVIDEX. (203.0.113.7, port 443)  <---  PC serveur\n"
          + "Le PC serveur ouvre LUI-MÊME une connexion SORTANTE vers le relais et la garde ouverte (elle est "
          + "rétablie toute seule après une coupure). Quand un téléphone ou un PC hors du bureau se présente "
          + "au relais, le relais demande au PC serveur d'ouvrir une connexion sortante de plus, puis il "
          + "recopie les octets entre les deux, sans pouvoir les lire.\n"
          + "Aucune connexion n'entre jamais sur le réseau du client.\n"
          + "\n"
          + "3) CE QU'IL FAUT SUR LE RÉSEAU DU CLIENT\n"
          + "- Aucun port entrant, aucune redirection de port, aucun VPN.\n"
          + "- Le PC serveur doit pouvoir sortir en TCP vers 203.0.113.7 sur le port 443"
          + " (connexion directe, sans proxy).\n"
          + "- IMPORTANT : sur le port 443, ce flux N'EST PAS du HTTPS standard (le cryptage est fait "
          + "par le logiciel lui-même). Un pare-feu qui inspecte le HTTPS (déchiffrement SSL/TLS) ou qui filtre "
          + "les protocoles sur le port 443 peut le bloquer : il faut alors autoriser l'adresse "
          + "203.0.113.7 pour le PC serveur, sans inspection.\n"
          + "- Le PC serveur doit rester allumé et relié à Internet pendant les heures d'utilisation (mise en "
          + "veille désactivée).\n"
          + "- La connexion est tenue par le service Windows « SoftyGestPlanningLicence » (installé avec "
          + "le PC serveur, démarrage automatique). Rien ne passe par les écrans du logiciel.\n"
          + "\n"
          + "4) SÉCURITÉ\n"
          + "- Appairage : chaque téléphone est autorisé une fois depuis le PC (Paramétrage > Accès à distance), "
          + "avec un code à usage unique valable 5 minutes. Le téléphone reçoit alors sa propre clé secrète (256 bits), gardée dans le coffre-fort d'Android. Un PC portable s'autorise de la même façon, au bureau (bouton « Autoriser ce PC à distance ») : sa clé est gardée cryptée par Windows sur ce PC. Aucun secret commun n'est livré dans l'application.\n"
          + "- Cryptage de bout en bout entre l'appareil (téléphone ou PC) et le PC serveur : AES-256-GCM, une clé par sens, nouvelle à chaque connexion (tirée de la clé du téléphone et de nombres au "
          + "hasard des deux côtés). Toute donnée modifiée, rejouée ou déplacée en route coupe la connexion.\n"
          + "- Authentification mutuelle : l'appareil et le PC serveur se prouvent qu'ils connaissent la clé "
          + "du téléphone, sans jamais la transmettre.\n"
          + "- Le relais ne connaît aucune clé : il ne peut ni lire les données, ni se faire passer pour "
          + "l'appareil ou pour le PC serveur.\n"
          + "- Le PC serveur prouve son identité au relais par une signature (ECDSA P-256) : personne ne peut "
          + "prendre sa place.\n"
          + "- Accès limité : à distance, un appareil n'atteint QUE la base de données SoftyGest Planning et "
          + "le service de licence de ce PC (ports locaux 3080 et 3085). Jamais Windows, les fichiers, les partages "
          + "ou le reste du réseau.\n"
          + "- Un appareil inconnu, ou appairé à un dossier où l'accès à distance n'est pas coché, est refusé "
          + "avant d'atteindre la base.\n"
          + "- Chaque téléphone ou PC connecté compte comme un poste dans les licences flottantes.\n"
          + "\n"
          + "5) LE RELAIS BELVIDEX.\n"
          + "- Serveur privé virtuel hébergé en France (Hostinger), administré par BELVIDEX.\n"
          + "- Programme lancé sous un utilisateur sans droits, seuls les ports 22 (administration) et "
          + "443 ouverts, mises à jour de sécurité automatiques.\n"
          + "- Journal : identifiant du PC serveur, adresses IP, heures, durées et volumes des connexions. "
          + "Jamais le contenu (il est crypté).\n"
          + "\n"
          + "6) ACTIVER, ARRÊTER, RETIRER UN APPAREIL\n"
          + "- Activer : Paramétrage > Accès à distance, case « Accès à distance » (réglage propre à chaque "
          + "dossier). L'appareil doit ensuite se connecter une fois au bureau pour recevoir l'adresse du PC "
          + "serveur sur le relais.\n"
          + "- PC portable : au bureau, dossier ouvert, Paramétrage > Accès à distance, bouton « Autoriser ce PC à distance ». Il apparaît alors dans la liste comme « PC » suivi de son nom.\n"
          + "- Arrêter : décocher la case. La liaison avec le relais et les appareils connectés à distance "
          + "sont coupés immédiatement.\n"
          + "- Retirer un appareil (perdu, volé, salarié parti) : le supprimer de la liste. Il est refusé dès "
          + "sa connexion suivante (au plus tard quand il quitte l'application).\n"
          + "\n"
          + "7) AU BUREAU\n"
          + "Au bureau, le téléphone (Wi-Fi) ou le PC se connecte d'abord directement au PC serveur, sur les "
          + "ports TCP 3080 (base de données) et 3085 (service de licence). Les règles du pare-feu Windows sont créées par l'installation du PC serveur. L'appareil et le PC serveur doivent être sur le même réseau local. Si le PC serveur n'est pas joignable "
          + "directement, l'appareil passe par le relais.\n"
          + "\n"
          + "8) DÉPANNAGE : LE VOYANT DE LA FENÊTRE DES TÉLÉPHONES\n"
          + "- Vert « active » : le PC serveur est relié au relais, les appareils peuvent se connecter à "
          + "distance.\n"
          + "- Orange « connexion en cours » : le PC essaie de joindre le relais (nouvel essai toutes les 5 "
          + "secondes à 1 minute). S'il reste orange : vérifier l'accès Internet du PC serveur et la sortie "
          + "TCP vers 203.0.113.7:443 (point 3).\n"
          + "- Rouge « impossible » : le message indique la cause.\n"
          + "- Rouge « service de licence injoignable » : le service « SoftyGestPlanningLicence » est arrêté sur le PC serveur, ou ce PC n'arrive pas à le joindre.\n"
          + "- Gris « désactivé » : la case n'est pas cochée.\n"
          + "Sur le téléphone, l'onglet Plus indique « Connexion : au bureau (Wi-Fi) » ou « à distance (par "
          + "Internet) ». Sur un PC, la barre du bas indique « (à distance, par Internet) » après « Mode "
          + "Client/Serveur ».";

        /// <summary>
        /// Builds the controls on a 1024 × 700 window. The text box fills it from x 14 to 1010 and
        /// from y 44 to 648, which leaves a strip at y 656 for the two buttons.
        /// </summary>
        public FEN_TIPSACCESDISTANT() : base("Besoin d'un accès distant ? Accès distant sécurisé par relais", 1024, 700, true)
        {
            // CenterParent takes effect when the window is opened with an owner, as ShowDialog
            // does, so it appears centred over the calling window.
            StartPosition = FormStartPosition.CenterParent;
            BoutonsTitre(false, false);

            // ReadOnly still lets the user select text and copy it with Ctrl+C. TabStop = false
            // keeps the box out of keyboard tabbing, so Tab moves only between the two buttons.
            // The vertical scroll bar is needed because the text is longer than the 604 px of the
            // box.
            var texte = new TextBox
            {
                Text = Texte.Replace("\n", Environment.NewLine),
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = System.Drawing.Color.White,
                Location = new System.Drawing.Point(14, 44),
                Size = new System.Drawing.Size(996, 604),
                Font = Theme.Police,
                ScrollBars = ScrollBars.Vertical,
                TabStop = false
            };
            Controls.Add(texte);

            // Placed so that its right edge (774 + 136 = 910) leaves a 10 px gap before "Fermer",
            // which starts at x 920.
            var copier = new BoutonCampinGest { Text = "Copier le texte", Location = new System.Drawing.Point(774, 656), Size = new System.Drawing.Size(136, 28) };
            // The same conversion as the display is applied here, so a pasted copy keeps its line
            // breaks in an e-mail client.
            copier.Click += (s, e) =>
            {
                // Clipboard.SetText throws an ExternalException when another process holds the
                // clipboard. That case is caught and reported with a message asking the user to
                // retry, and the window stays open.
                try
                {
                    Clipboard.SetText(Texte.Replace("\n", Environment.NewLine));
                    Outils.Info("Le texte est copié." + Environment.NewLine + Environment.NewLine + "Vous pouvez le coller dans un e-mail (Ctrl + V).");
                }
                catch (Exception) { Outils.Info("Impossible de copier le texte pour le moment. Réessayez."); }
            };
            Controls.Add(copier);

            // Its right edge is 920 + 90 = 1010, which lines up with the right edge of the text
            // box.
            var fermer = new BoutonCampinGest { Text = "Fermer", Location = new System.Drawing.Point(920, 656), Size = new System.Drawing.Size(90, 28), Principal = true };
            fermer.Click += (s, e) => Close();
            Controls.Add(fermer);
            // With CancelButton set, pressing Escape clicks this button and so closes the window
            // through the same handler.
            CancelButton = fermer;
            // Puts the initial focus on "Fermer", so Enter or Space closes the window and the text
            // does not open with a selection or a caret.
            Shown += (s, e) => fermer.Focus();
        }
    }
}
