/*
 * Builds and drives the first pane of the main window: a header with two sub-tabs (display
 * settings and printing), a stack of criteria boxes on the left, a scheduler hosted through
 * ElementHost in the centre under a painted period header, and a seven-entry legend at the bottom.
 * ConstruitVoletPlanning creates the controls once and wires their events to small handlers, most
 * of which run their work through Protege. Refresh handlers do nothing while CasDemarrage is set;
 * otherwise they call AjoutEnleveressource, Reconstruit or ChangeVue, using the shared period
 * fields _du and _au, where _au lies one day past the last shown day. AfficheOnglet switches panes
 * and, through VoletAffichePlanning, initialises the planning on its first display and runs the
 * version timer only while pane 1 is shown. SauvePlanning writes the current period, sizes and
 * criteria into the LASTVALUES section of FichierTache.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Fenetres;

// ==========================================================================
// Fenetre principale : bandeau d'etat, onglets et volet 1 (le planning).
// ----------------------------------------------------------------------
// CONTENU DU VOLET 1
// - ONGLET Affichage : heures de début+de fin, hauteur, largeur des jours,
//   7 jours / 5 jours, supprimer icones, affichage rapide, tâches
//   réalisées ou non, rendez-vous et types de tâches à glisser/déposer.
// - ONGLET Impressions : imprimer le planning (texte ou graphique)
// - GAUCHE : boites des critères (ressources, types, clients)
// - CENTRE : en-tête avec flèches et périodes, puis le planning
// - BAS DE PAGE : legende des tâches (images et signification)
public partial class Fen_Demarrage
{
    // ---------------------------------------------------------------------
    // Message de bienvenue de l'utilisateur connecté
    // ---------------------------------------------------------------------
    private void AfficheBienvenue()
    {
        // Looks up the first PERSONNE row whose PECLEUNIK matches the logged-in user id; when
        // there is no row, Case3 keeps whatever text it already had.
        var personne = ZalriTix.Commun.Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK",
            ZalriTix.Commun.Globales.gnUtilisateur);
        if (personne == null) return;
        // A null CIVILITE is read as 0, which falls to the empty title below, so the greeting then
        // shows only the name.
        int civilite = personne["CIVILITE"] is DBNull ? 0 : Convert.ToInt32(personne["CIVILITE"]);
        // Codes 1 to 3 map to the three courtesy titles; any other value, including 0, gives an
        // empty string.
        string titre = civilite switch
        {
            1 => "Madame",
            2 => "Mademoiselle",
            3 => "Monsieur",
            _ => ""
        };
        // The title and the trimmed NOMPRENOM are appended to the greeting; for example CIVILITE 3
        // with NOMPRENOM "NOM  " gives " Bienvenue, Monsieur NOM".
        Case3.Text = " Bienvenue, " + titre + " " + Convert.ToString(personne["NOMPRENOM"]).Trim();
    }

    // ---------------------------------------------------------------------
    // Dossier ouvert, mode de fonctionnement et version
    // ---------------------------------------------------------------------
    private void AfficheDossier()
    {
        // The activation flag picks the suffix, which is appended to both mode texts below.
        string version = ZalriTix.Commun.Globales.gbActivé ? " - Version enregistrée" : " - Version DEMO";
        // Only the mode "CS" gets the client/server wording, plus the remote note when
        // AccesDistant.Actif is set; any other mode value is shown as single-user with local
        // bases.
        Case1.Text = ZalriTix.Commun.Globales.ModeFonctionnement == "CS"
            ? "Dossier : " + ZalriTix.Commun.Globales.gsNomBase + " - Mode Client/Serveur"
              + (ZalriTix.Commun.AccesDistant.Actif ? " (à distance, par Internet)" : "") + version
            : "Dossier : " + ZalriTix.Commun.Globales.gsNomBase + " - Mode monoposte <bases locales>" + version;
        // Tab button 2 is relabelled with the configured business term; the null check skips this
        // when that slot has no button.
        if (BT_ONGLET[2] != null)
            BT_ONGLET[2].Text = ZalriTix.Commun.TermeAffaire.Nom;
    }

    // ---------------------------------------------------------------------
    // Affichage d'un volet de la fenetre principale
    // ---------------------------------------------------------------------
    private void AfficheOnglet(int n)
    {
        // Stored so that KeyDown_Planning handles planning keys only while pane 1 is the active
        // one.
        _ongletActif = n;
        // The pane and tab-button arrays are 1-based, slots 1 to NbOnglets. Exactly one pane is
        // made visible, and its button gets the dark blue background with white text while the
        // others return to FondOnglet and TexteOnglet.
        for (int i = 1; i <= NbOnglets; i++)
        {
            Volet[i].Visible = i == n;
            BT_ONGLET[i].BackColor = i == n ? System.Drawing.Color.FromArgb(51, 102, 153) : FondOnglet;
            BT_ONGLET[i].ForeColor = i == n ? System.Drawing.Color.White : TexteOnglet;
        }
        // Other panes get the fixed product title here; switching to pane 1 leaves Text as it is.
        if (n != 1)
            Text = "SoftyGest Planning®";
        // Both calls receive every pane number, so each can react to its own pane being entered or
        // left. VoletAffichePlanning also stops or starts the version timer.
        VoletAffichePlanning(n);
        VoletAfficheClients(n);
    }

    /// <summary>
    /// Builds the whole pane 1 layout inside a 1000x620 panel; the children's anchors are set
    /// against that size and stretch once the panel is docked to fill Volet[1] at the end. A single
    /// ToolTip instance serves every control except the planning header.
    /// </summary>
    private void ConstruitVoletPlanning()
    {
        var volet = new Panel
        {
            Size = new System.Drawing.Size(1000, 620),
            BackColor = ZalriTix.Commun.Look.Fond
        };
        var bulle = new ToolTip();

        // ---- En-tete : onglets + panneaux ----
        var entete = new Panel
        {
            Location = new System.Drawing.Point(6, 4),
            Size = new System.Drawing.Size(988, 134),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        ZalriTix.Commun.Look.Carte(entete);

        var bandeau = new Panel
        {
            Dock = DockStyle.Top,
            Height = 22,
            BackColor = System.Drawing.Color.FromArgb(51, 102, 153)
        };
        var pageAff = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.White
        };
        var pageImp = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.White,
            Visible = false
        };
        // Sous-onglets : libellés placés à l'abscisse x dans le bandeau ; un clic montre leur page.
        Label onglet(string texte, int x, Panel page)
        {
            // Each label's click handler shows only its own page and recolours every control in
            // the strip, so the clicked label turns white with blue text and the others go
            // transparent with white text.
            System.Windows.Forms.Label onglet = new System.Windows.Forms.Label
                {
                    Text = texte, Location = new System.Drawing.Point(x, 3), AutoSize = true, Padding = new System.Windows.Forms.Padding(4, 1, 4, 1), Cursor = System.Windows.Forms.Cursors.Hand, Font = ZalriTix.Commun.Theme.Police
                };
            // The handler captures page and onglet from this call, so each label compares against
            // its own page and identifies itself in the loop below.
            onglet.Click += (s, e) =>
                {
                    pageAff.Visible = page == pageAff;
                    pageImp.Visible = page == pageImp;
                    
                    foreach (System.Windows.Forms.Control c in bandeau.Controls)
                    {
                        bool actif = c == onglet;
                        c.BackColor = (actif ? System.Drawing.Color.White : System.Drawing.Color.Transparent);
                        c.ForeColor = (actif ? System.Drawing.Color.FromArgb(51, 102, 153) : System.Drawing.Color.White);
                    }
                };
            bandeau.Controls.Add(onglet);
            return onglet;
        }
        // Only the Affichage label is kept, because no click has happened yet and it has to start
        // with the active colours by hand.
        Control ongAff = onglet("Affichage", 30, pageAff);
        onglet("Impressions", 104, pageImp);
        // Onglet actif = même couleur que le panneau (fait corps avec lui)
        ongAff.BackColor = System.Drawing.Color.White;
        ongAff.ForeColor = System.Drawing.Color.FromArgb(51, 102, 153);
        // The strip's Controls[1] is the Impressions label, the second one added, so it gets white
        // text on the blue strip as the inactive tab.
        ongAff.Parent.Controls[1].ForeColor = System.Drawing.Color.White;

        // Pages are added first and the strip last. Docking works from the last-added control
        // back, so the strip takes the top 22 px and the visible page fills the rest.
        entete.Controls.Add(pageAff);
        entete.Controls.Add(pageImp);
        entete.Controls.Add(bandeau);
        volet.Controls.Add(entete);

        // =============================================================
        // ONGLET 1 : AFFICHAGE
        // =============================================================
        Panel affichage = Groupe(pageAff, "Affichage", 0, 2, 710, 108);

        // ---- Hauteur des lignes ----
        Control hMoins = PetitBoutonImage(affichage,
            "IA_HauteurMoins_Bleu_16.png",
            8, 31, "Diminuer la hauteur des lignes des ressources", bulle, "▼");
        // Resized after creation so the height buttons match the 28x21 size of the width buttons.
        hMoins.Size = new System.Drawing.Size(28, 21);
        hMoins.Click += Click_MoinsHauteur;
        // hPlus sits at y 8 above hMoins at y 31, so "increase" is on top. The width pair below
        // puts "decrease" on top instead.
        Control hPlus = PetitBoutonImage(affichage,
            "IA_HauteurPlus_Bleu_16.png",
            8, 8, "Augmenter la hauteur des lignes des ressources", bulle, "▲");
        hPlus.Size = new System.Drawing.Size(28, 21);
        hPlus.Click += Click_PlusHauteur;

        // ---- Largeur des jours : meme taille des deux boutons que pour la
        //      hauteur ----
        Button lMoins = PetitBoutonImage(affichage, "",
            LargeurMini, 8,
            "Diminuer la largeur des jours", bulle, "◀");
        // The width buttons are created with no image name and then passed to FlecheTournee along
        // with the height-button images, at the x position LargeurMini.
        lMoins.Size = new System.Drawing.Size(28, 21);
        FlecheTournee(lMoins, "IA_HauteurMoins_Bleu_16.png");
        lMoins.Click += Click_LargeurMoins;
        Button lPlus = PetitBoutonImage(affichage, "",
            LargeurMini, 31,
            "Augmenter la largeur des jours", bulle, "▶");
        lPlus.Size = new System.Drawing.Size(28, 21);
        FlecheTournee(lPlus, "IA_HauteurPlus_Bleu_16.png");
        lPlus.Click += Click_LargeurPlus;

        // The "00:00" mask takes four digits around the colon. The value is read back through
        // HeureSaisie, which SauvePlanning treats as possibly null.
        Sai_HeureDeb = new MaskedTextBox
        {
            Mask = "00:00",
            Location = new System.Drawing.Point(126, 15),
            Size = new System.Drawing.Size(56, 26),
            TextAlign = HorizontalAlignment.Center
        };
        affichage.Controls.Add(new Label
        {
            Text = "De",
            Location = new System.Drawing.Point(100, 19),
            AutoSize = true,
            ForeColor = ZalriTix.Commun.Theme.Texte
        });
        affichage.Controls.Add(Sai_HeureDeb);
        affichage.Controls.Add(new Label
        {
            Text = "à",
            Location = new System.Drawing.Point(188, 19),
            AutoSize = true,
            ForeColor = ZalriTix.Commun.Theme.Texte
        });
        Sai_HeureFIN = new MaskedTextBox
        {
            Mask = "00:00",
            Location = new System.Drawing.Point(204, 15),
            Size = new System.Drawing.Size(56, 26),
            TextAlign = HorizontalAlignment.Center
        };
        affichage.Controls.Add(Sai_HeureFIN);

        // Auto resets the line height and day width through BT_ParDefaut; Afficher applies the
        // typed hours through BT_GO.
        Bouton(affichage, "Auto", 8, 58, 86, 28,
            "Remettre la hauteur des lignes et la largeur des jours en mode automatique", bulle,
            AnchorStyles.Top | AnchorStyles.Left)
            .Click += Click_Auto;
        Bouton(affichage, "Afficher", 100, 58, 160, 28,
            "Afficher le planning selon les heures définies ci-dessus", bulle,
            AnchorStyles.Top | AnchorStyles.Left)
            .Click += Click_Afficher;

        Int_icone = new CheckBox
        {
            Text = "Supprimer icônes",
            Location = new System.Drawing.Point(282, 17),
            AutoSize = true,
            ForeColor = ZalriTix.Commun.Theme.Texte
        };
        // Hiding icons only re-applies the resource filter through MajRessources, whereas fast
        // display also recomputes widths and rebuilds.
        Int_icone.CheckedChanged += ClicRessources;
        affichage.Controls.Add(Int_icone);
        bulle.SetToolTip(Int_icone, "Ne pas afficher les icônes (réalisée, importante, " + ZalriTix.Commun.TermeAffaire.Min + "...) dans les tâches");
        Int_SIMPLE = new CheckBox
        {
            Text = "Affichage rapide",
            Location = new System.Drawing.Point(282, 61),
            AutoSize = true,
            ForeColor = ZalriTix.Commun.Theme.Texte
        };
        affichage.Controls.Add(Int_SIMPLE);
        bulle.SetToolTip(Int_SIMPLE,
            "Une case par jour, sans les heures : affichage plus rapide, " +
            "tâches déplacées par journées entières");
        // Toggling fast display goes through ChangeAffichage, which recomputes the width rules,
        // re-applies the resources and calls Reconstruit.
        Int_SIMPLE.CheckedChanged += Chk_AfficheRapideChanged;

        affichage.Controls.Add(new Label
        {
            Text = "Semaine sur",
            Location = new System.Drawing.Point(450, 8),
            AutoSize = true,
            ForeColor = ZalriTix.Commun.Theme.Texte
        });
        // 7 days starts checked. Both radio buttons share the affichage parent, so checking one
        // unchecks the other.
        Rad7Jours = new RadioButton
        {
            Text = "7 jours",
            Location = new System.Drawing.Point(450, 33),
            AutoSize = true,
            Checked = true,
            ForeColor = ZalriTix.Commun.Theme.Texte
        };
        Rad5Jours = new RadioButton
        {
            Text = "5 jours",
            Location = new System.Drawing.Point(450, 59),
            AutoSize = true,
            ForeColor = ZalriTix.Commun.Theme.Texte
        };
        foreach (RadioButton r in new[] { Rad7Jours, Rad5Jours })
        {
            // A switch between the two radio buttons raises CheckedChanged on both, the one being
            // unchecked and the one being checked: ClicVueSemaine acts on the checked one only.
            r.CheckedChanged += ClicVueSemaine;
            affichage.Controls.Add(r);
        }

        // ---- Sélection des tâches : toutes, non réalisées, réalisées ----
        var panEtat = new Panel
        {
            Location = new System.Drawing.Point(566, 4),
            Size = new System.Drawing.Size(140, 80)
        };
        string[] intitules = { "Toutes", "Non réalisées", "Réalisées" };
        for (int i = 0; i < 3; i++)
        {
            // This copy of the loop index matters: the lambda would otherwise capture the single
            // for variable, which is 3 once the loop ends, and every button would call
            // ChangeRealise(3).
            int n = i;
            // Only index 0, "Toutes", starts checked. Every change, including the unchecking of
            // the previous button, reaches ChangeRealise, which ignores unchecked buttons.
            SEL_REALISE[i] = new RadioButton
            {
                Text = intitules[i],
                Location = new System.Drawing.Point(0, 4 + i * 26),
                AutoSize = true,
                Checked = i == 0,
                ForeColor = ZalriTix.Commun.Theme.Texte
            };
            SEL_REALISE[i].CheckedChanged += (_, _) => Protege(() => ChangeRealise(n));
            panEtat.Controls.Add(SEL_REALISE[i]);
        }
        affichage.Controls.Add(panEtat);
        panEtat.Height = 76;

        // RadioButton dessines avec le fond transparent
        foreach (Control c in affichage.Controls.Cast<Control>()
            .Concat(panEtat.Controls.Cast<Control>()))
        {
            // The sequence is built after panEtat was added, so panEtat comes from affichage's
            // children and its radio buttons from the second sequence. Only labels, check boxes,
            // radio buttons and panEtat itself become transparent; buttons keep their colours.
            if (c is CheckBox || c is RadioButton || c is Label || c == panEtat)
                c.BackColor = System.Drawing.Color.Transparent;
        }

        // ---- Rendez-vous (éléments à glisser/déposer) ----
        Panel outils = Groupe(pageAff, "Rendez-vous (éléments à glisser/déposer)", 718, 2, 270, 108);
        // Right anchoring lets the group widen with the header, and ListeTypeTache, anchored the
        // same way, widens along with it.
        outils.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // The two drag sources carry the codes FAIT and IMPORTANT and are stacked at y 8 and 42,
        // in the left strip that ends where ListeTypeTache starts at x 60.
        outils.Controls.Add(BoutonAGlisser("IA_TacheRealisee_Vert_16.png",
            new System.Drawing.Point(8, 8), AnchorStyles.Top | AnchorStyles.Left,
            "FAIT",
            "Faites glisser l'image sur une tâche pour changer le statut \"Tâche réalisée\"", bulle));
        outils.Controls.Add(BoutonAGlisser("IA_TacheImportance_Orange_16.png",
            new System.Drawing.Point(8, 42), AnchorStyles.Top | AnchorStyles.Left,
            "IMPORTANT",
            "Faites glisser l'image sur une tâche pour changer le statut \"Importance\"", bulle));

        // ---- Liste des types de tâches à glisser vers le planning pour créer
        //      une tâche ----
        ListeTypeTache = new FlowLayoutPanel
        {
            Name = "ListeTypeTache",
            Location = new System.Drawing.Point(60, 6),
            Size = new System.Drawing.Size(outils.Width - 64, 72),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = true,
            BackColor = System.Drawing.Color.White,
            AutoScroll = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        bulle.SetToolTip(ListeTypeTache,
            "Sélectionnez un type de tâche et faites le glisser sur la ligne de la " +
            "ressource et le jour et heure souhaités pour créer une tâche");
        // Right-clicking and choosing Rafraîchir reloads the list through AfficheTypeTache, which
        // runs TypesTachesModifies under Protege.
        var menuTypes = new ContextMenuStrip { Font = ZalriTix.Commun.Theme.Police };
        menuTypes.Items.Add("Rafraîchir", null, (_, _) => AfficheTypeTache());
        ListeTypeTache.ContextMenuStrip = menuTypes;
        outils.Controls.Add(ListeTypeTache);

        // =============================================================
        // ONGLET 2 : IMPRESSIONS
        // =============================================================
        Panel imp = Groupe(pageImp, "Impressions", 0, 2, 330, 108);
        // Both print buttons are LargeurRessources wide; the graphic one starts at x 168.
        Bouton(imp, "Format Texte", 8, 10,
            LargeurRessources, 46,
            "Imprimer le planning des tâches au format texte pour une période donnée et des ressources données",
            bulle, AnchorStyles.Top | AnchorStyles.Left).Click += Click_Imprime;
        Bouton(imp, "Format Graphique", 168, 10,
            LargeurRessources, 46,
            "Imprimer le planning des tâches au format graphique selon affichage en cours",
            bulle, AnchorStyles.Top | AnchorStyles.Left).Click += Click_ImprimeGraphique;

        // =============================================================
        // GAUCHE : BOITES DES CRITERES (un bouton par boite, empilés en
        // haut, la boite ouverte remplit le reste)
        // =============================================================
        var criteres = new Panel
        {
            Location = new System.Drawing.Point(6, 142),
            Size = new System.Drawing.Size(170, 442),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
        };
        ZalriTix.Commun.Look.Carte(criteres);
        // Index 0 is left empty so the boxes and their buttons use slots 1 to 3, like the main tab
        // arrays.
        string[] boiteNoms = { "", "Par ressource", "Par Type de Tâche", "Par " + ZalriTix.Commun.TermeAffaire.Min };
        for (int i = 1; i <= 3; i++)
        {
            // Per-iteration copy so each button's click opens its own box rather than the loop's
            // final value.
            int n = i;
            var bouton = new Button
            {
                Text = boiteNoms[i],
                Dock = DockStyle.Top,
                Height = 24,
                FlatStyle = FlatStyle.Flat,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                BackColor = FondOnglet,
                ForeColor = TexteOnglet,
                Cursor = Cursors.Hand,
                UseMnemonic = false,
                TabStop = false
            };
            bouton.FlatAppearance.BorderColor = ZalriTix.Commun.Theme.Bordure;
            bouton.Click += (_, _) => AfficheBoite(n);
            // Buttons and boxes are stored in the _boiteBouton and _boite fields, which
            // AfficheBoite receives the index for. Every box starts hidden.
            _boiteBouton[i] = bouton;
            _boite[i] = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.White,
                Visible = false
            };
        }

        // ---- Contenu des boites ----
        ConstruitBoiteRessources(_boite[1], bulle);
        ConstruitBoiteTypes(_boite[2], bulle);
        ConstruitBoiteClient(_boite[3], bulle);

        // L'ordre d'ajout fait l'empilage avec Dock Top
        for (int i = 1; i <= 3; i++) criteres.Controls.Add(_boite[i]);
        // Boxes take indexes 0 to 2, then buttons 3, 2 and 1 take indexes 3, 4 and 5. Docking runs
        // from the highest index, so button 1 docks topmost, then 2, then 3, and the Fill boxes
        // share the space left below them.
        for (int i = 3; i >= 1; i--) criteres.Controls.Add(_boiteBouton[i]);
        volet.Controls.Add(criteres);

        // =============================================================
        // CENTRE : PLANNING avec panneau + flèches AU-DESSUS
        // =============================================================
        var milieu = new Panel
        {
            Location = new System.Drawing.Point(182, 142),
            Size = new System.Drawing.Size(812, 442),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        ZalriTix.Commun.Look.Carte(milieu);

        // En-tête du planning : flèches et périodes
        _entetePlanning = new PanelDouble
        {
            Dock = DockStyle.Top,
            Height = 44,
            BackColor = System.Drawing.Color.White
        };
        // Painting goes to DessineEntete and clicks to ClicEntete, both wrapped in Protege.
        _entetePlanning.Paint += RedessineEntetePlanning;
        _entetePlanning.MouseClick += Entete_Clic;

        // InitialDelay bas (300 ms) pour que l'infobulle apparaisse vite,
        // ReshowDelay à 100 ms quand une infobulle est déjà affichée.
        var bulleEntete = new ToolTip { InitialDelay = 300, ReshowDelay = 100 };
        // Holds the last text given to bulleEntete, or null when there is none, so the handlers
        // below can skip redundant SetToolTip calls on every mouse move.
        string texteEntete = null;
        _entetePlanning.MouseMove += (_, e) =>
        {
            // Only a TrouveLabelCentral result below 3 counts as being over the central title;
            // other positions clear the hint.
            bool surTitreCentral = TrouveLabelCentral(e.X) < 3;
            if (surTitreCentral)
            {
                // The upper half of the header offers the month view and the lower half the week
                // view.
                texteEntete = (e.Y < _entetePlanning.ClientSize.Height / 2) ? "Cliquez pour afficher le planning en mode Mois" : "Cliquez pour afficher le planning en mode Semaine";
                Case2.Text = texteEntete;
                // The tooltip is set only when the text changes, not on every mouse move.
                if (texteEntete != bulleEntete.GetToolTip(_entetePlanning))
                    bulleEntete.SetToolTip(_entetePlanning, texteEntete);
                _entetePlanning.Cursor = Cursors.Hand;
            }
            else
            {
                // No hint over the resource column: the tooltip is removed once.
                if (texteEntete != null) { texteEntete = null; bulleEntete.SetToolTip(_entetePlanning, null); }
                Case2.Text = "";
                _entetePlanning.Cursor = Cursors.Default;
            }
        };
        _entetePlanning.MouseLeave += (_, _) =>
        {
            _entetePlanning.Cursor = Cursors.Default;
            Case2.Text = "";
            // The hint goes with the mouse, so the next hover sets it again.
            texteEntete = null;
            bulleEntete.SetToolTip(_entetePlanning, null);
        };
        // The arrows at x 2 and 32 shift the period one step back or forward through ChangePeriode
        // and DecalePeriode.
        PetitBoutonImage(_entetePlanning,
            "IA_PeriodePrecedente_BleuFonce_16.png",
            2, 9, "Période précédente", bulle, "◀")
            .Click += (_, _) => ChangePeriode(-1);
        PetitBoutonImage(_entetePlanning,
            "IA_PeriodeSuivante_BleuFonce_16.png",
            32, 9, "Période suivante", bulle, "▶")
            .Click += (_, _) => ChangePeriode(+1);
        // Titres : Ce mois / Cette semaine / Aujourd'hui, liens empilés à droite des flèches (y)
        void titre(string texte, int y, string aide, Action action)
        {
            // Links sit at x 64, right of the two arrows. They are 14 px high at y 1, 15 and 29,
            // so the three stack without overlapping inside the 44 px header. Each click runs its
            // action through Protege.
            System.Windows.Forms.LinkLabel lien = new System.Windows.Forms.LinkLabel
                {
                    Text = texte, Location = new System.Drawing.Point(64, y), Size = new System.Drawing.Size(84, 14), Font = new System.Drawing.Font("Segoe UI", 7.5f), LinkColor = ZalriTix.Commun.Theme.Texte, ActiveLinkColor = ZalriTix.Commun.Theme.Bordeaux, LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline
                };
            bulle.SetToolTip(lien, aide);
            lien.LinkClicked += (s, e) => Protege(action);
            _entetePlanning.Controls.Add(lien);
        }
        titre("Ce mois", 1,
            "Afficher le planning du mois en cours", Click_Mois);
        titre("Cette semaine", 15,
            "Afficher le planning de la semaine en cours", Click_Semaine);
        titre("Aujourd'hui", 29,
            "Afficher le planning d'aujourd'hui", Click_Aujourd);

        // ---- Planning, masqué au départ (Opacity = 0) ----
        PL_TACHE = ConstruitPlanning();
        // The WPF scheduler PL_TACHE is hosted through ElementHost. It starts at Opacity 0 with
        // _planningMasque set, so it stays invisible while its opacity remains 0.
        _hotePlanning = new System.Windows.Forms.Integration.ElementHost
        {
            Dock = DockStyle.Fill,
            Child = PL_TACHE,
            BackColor = System.Drawing.Color.White
        };
        PL_TACHE.Background = System.Windows.Media.Brushes.White;
        PL_TACHE.Opacity = 0;
        _planningMasque = true;

        // The host is added before the header so the Top-docked header is laid out first and the
        // Fill host takes the remaining area.
        milieu.Controls.Add(_hotePlanning);
        milieu.Controls.Add(_entetePlanning);
        volet.Controls.Add(milieu);

        // =============================================================
        // BAS DE PAGE : LEGENDE DES TACHES
        // =============================================================
        // Tableau 7 colonnes égales, une ligne.
        var legende = new TableLayoutPanel
        {
            Location = new System.Drawing.Point(6, 588),
            Size = new System.Drawing.Size(988, 26),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = ZalriTix.Commun.Look.Fond,
            Padding = new Padding(0),
            ColumnCount = 7,
            RowCount = 1
        };
        // Seven equal columns of 100/7, about 14.29 % each, one for each Legende call below.
        for (int i = 0; i < 7; i++)
            legende.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 100f / 7f));
        legende.RowStyles.Add(
            new RowStyle(SizeType.Percent, 100f));
        void Legende(string image, string texte)
        {
            // The image is loaded once per entry and captured by its paint handler; a null image
            // leaves only the text drawn.
            System.Drawing.Image fanion = ZalriTix.Commun.ImagesCampinGest.Charge(image, 0);
            // Entry width is 21 px (16 px icon plus a 5 px gap) plus the measured text plus 2; for
            // example, 60 px of text gives an 83 px panel. Anchor None centres the entry in its
            // cell.
            int largeur = System.Windows.Forms.TextRenderer.MeasureText(texte, ZalriTix.Commun.Theme.Police, System.Drawing.Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
            System.Windows.Forms.Panel entree = new System.Windows.Forms.Panel
                {
                    Size = new System.Drawing.Size(21 + largeur + 2, 26), Anchor = AnchorStyles.None, Margin = new System.Windows.Forms.Padding(0), BackColor = ZalriTix.Commun.Look.Fond
                };
            entree.Paint += (s, e) =>
                {
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    
                    if (fanion != null)
                    {
                        // (26 - 16) / 2 = 5, so the 16x16 icon is vertically centred in the 26 px
                        // entry.
                        e.Graphics.DrawImage(fanion, new System.Drawing.Rectangle(0, (entree.Height - 16) / 2, 16, 16));
                    }
                    
                    TextRenderer.DrawText(e.Graphics, texte, ZalriTix.Commun.Theme.Police, new System.Drawing.Rectangle(21, 0, entree.Width - 21, entree.Height), ZalriTix.Commun.Theme.Texte,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                };
            // The column index is the child count before the add, so the first call lands in
            // column 0, the second in column 1, and so on in call order.
            legende.Controls.Add(entree, legende.Controls.Count, 0);
        }

        Legende("IA_TacheRealisee_Vert_16.png", "Réalisée");
        Legende("IA_TacheImportanceRDV_Orange_16.png", "Importante");
        // This entry's text is the configured business term rather than a fixed word.
        Legende("IA_client_bordeaux_16.png", ZalriTix.Commun.TermeAffaire.Nom);
        Legende("IA_Dupliquer_Bleu_16.png", "Dupliquée");
        Legende("IA_calendrier_gris_24.png", "Tâche répétée");
        Legende("IA_Verrou_16.png", "Tâche verrouillée");
        Legende("IA_file-pencil_gris_24.png", "Compte-rendu lié");

        volet.Controls.Add(legende);

        // ---- Le volet remplit l'onglet 1 ----
        volet.Dock = DockStyle.Fill;
        // Docked and added only after all children have been positioned against the 1000x620
        // design size.
        Volet[1].Controls.Add(volet);
        // The resources box is the one open at start.
        AfficheBoite(1);

        // A form-level key handler; KeyDown_Planning filters it down to pane 1.
        KeyDown += KeyDown_Planning;

        // Vérification périodique de la version
        _verifVersion.Tick += Verif_Tick;
    }

    // ---------------------------------------------------------------------
    // Gestionnaires des contrôles du volet 1
    // ---------------------------------------------------------------------
    private void Click_PlusHauteur(object s, System.EventArgs e)
    {
        // Each click changes the line height by 10, up or down.
        Protege(() => ChangeHauteur(10));
    }

    private void Click_MoinsHauteur(object s, System.EventArgs e)
    {
        Protege(() => ChangeHauteur(-10));
    }

    private void Click_LargeurMoins(object s, System.EventArgs e)
    {
        // Day width steps by PasLargeur in either direction.
        Protege(() => ChangeLargeur(-PasLargeur));
    }

    private void Click_LargeurPlus(object s, System.EventArgs e)
    {
        Protege(() => ChangeLargeur(PasLargeur));
    }

    private void Click_Auto(object s, System.EventArgs e)
    {
        Protege(BT_ParDefaut);
    }

    private void Click_Afficher(object s, System.EventArgs e)
    {
        Protege(BT_GO);
    }

    private void ClicRessources(object s, System.EventArgs e)
    {
        Protege(MajRessources);
    }

    private void MajRessources()
    {
        // While CasDemarrage is set, check-box changes do not refresh the planning.
        if (!CasDemarrage)
        {
            AjoutEnleveressource();
        }
    }

    private void Chk_AfficheRapideChanged(object s, System.EventArgs e)
    {
        Protege(ChangeAffichage);
    }

    private void ChangeAffichage()
    {
        if (!CasDemarrage)
        {
            // The width rules use the current view type and the span in days; for example, _du on
            // a Monday and _au on the next Monday give 7. The resources are then re-applied and
            // the planning rebuilt.
            ReglesLargeur(PL_TACHE.ViewType, (_au - _du).Days);
            AjoutEnleveressource();
            Reconstruit();
        }
    }

    private void ClicVueSemaine(object s, System.EventArgs e)
    {
        Protege(() =>
            {
                // Of the two CheckedChanged events, only the button now checked acts. It switches
                // to a day timeline starting on the Monday of the current _du, spanning
                // NbJoursSemaine days.
                if (((System.Windows.Forms.RadioButton)s).Checked && !CasDemarrage)
                {
                    ChangeVue(Syncfusion.UI.Xaml.Scheduler.SchedulerViewType.TimelineDay, ZalriTix.Fenetres.Fen_Demarrage.Lundi(_du), NbJoursSemaine);
                }
            });
    }

    private void ChangeRealise(int n)
    {
        // The button being unchecked raises the event too and is ignored here.
        if (!SEL_REALISE[n].Checked)
        {
            return;
        }
        
        string realise;
        
        // Index to filter value: 0 "Toutes" gives null, 1 "Non réalisées" gives "", and 2
        // "Réalisées" gives "Coche16.png". The value is stored in CasRealise before the resources
        // are re-applied.
        switch (n)
        {
        case 1:
            realise = "";
            break;

        case 2:
            realise = "Coche16.png";
            break;

        default:
            realise = null;
            break;
        }
        
        CasRealise = realise;
        
        if (!CasDemarrage)
        {
            AjoutEnleveressource();
        }
    }

    private void AfficheTypeTache()
    {
        Protege(TypesTachesModifies);
    }

    private void Click_Imprime(object s, System.EventArgs e)
    {
        Protege(PlanningTexte);
    }

    private void PlanningTexte()
    {
        // Without the I_PLANNINGT right, nothing opens and no refresh happens.
        if (!ZalriTix.Fenetres.Fen_Demarrage.Droit("I_PLANNINGT"))
        {
            return;
        }
        // The dialog is modal and disposed by the using block; the planning is refreshed after it
        // closes.
        using (Fen_PlanningTexte f = new Fen_PlanningTexte())
        {
            f.ShowDialog(this);
        }
        AjoutEnleveressource();
    }

    private void Click_ImprimeGraphique(object s, System.EventArgs e)
    {
        Protege(PlanningGraphique);
    }

    private void PlanningGraphique()
    {
        if (ZalriTix.Fenetres.Fen_Demarrage.Droit("I_PLANNINGG"))
        {
            // _au is one day past the last shown day, so the print ends the day before. For
            // example, _du on Monday the 1st and _au on Monday the 8th print the 1st to Sunday the
            // 7th.
            ZalriTix.Commun.Impression.Apercu(this, new ZalriTix.Etats.EtatPlanningGraphique(ImagePlanning(), _du, _au.AddDays(-1.0)), "Planning graphique");
        }
    }

    private void RedessineEntetePlanning(object s, System.Windows.Forms.PaintEventArgs e)
    {
        Protege(() => DessineEntete(e.Graphics));
    }

    private void Entete_Clic(object s, System.Windows.Forms.MouseEventArgs e)
    {
        Protege(() => ClicEntete(e.Location));
    }

    private void ChangePeriode(int sens)
    {
        Protege(() => DecalePeriode(sens));
    }

    private void Click_Mois()
    {
        // Month timeline positioned on today; the day count passed is 0.
        ChangeVue(Syncfusion.UI.Xaml.Scheduler.SchedulerViewType.TimelineMonth, System.DateTime.Today, 0);
    }

    private void Click_Semaine()
    {
        // Week view starting on the Monday of today's week, spanning NbJoursSemaine days.
        ChangeVue(Syncfusion.UI.Xaml.Scheduler.SchedulerViewType.TimelineDay, ZalriTix.Fenetres.Fen_Demarrage.Lundi(System.DateTime.Today), NbJoursSemaine);
    }

    private void Click_Aujourd()
    {
        // A one-day timeline on today.
        ChangeVue(Syncfusion.UI.Xaml.Scheduler.SchedulerViewType.TimelineDay, System.DateTime.Today, 1);
    }

    private void KeyDown_Planning(object s, System.Windows.Forms.KeyEventArgs e)
    {
        // Keys are handled only on pane 1 and when focus is not in the ElementHost. When
        // TouchePlanning returns true, the key is marked as handled.
        if (_ongletActif == 1 && !(ActiveControl is System.Windows.Forms.Integration.ElementHost) && TouchePlanning(e.KeyData))
        {
            e.Handled = true;
        }
    }

    private void Verif_Tick(object s, System.EventArgs e)
    {
        Protege(VerifVersion);
    }

    // ---------------------------------------------------------------------
    // Affichage du planning à l'ouverture du volet 1
    // ---------------------------------------------------------------------
    private void VoletAffichePlanning(int n)
    {
        // Any other pane stops the version timer and skips planning work.
        if (n != 1)
        {
            // Planning verifie uniquement quand il est à l'ecran
            _verifVersion.Stop();
            return;
        }
        // Initialisation runs only on the first display of pane 1, guarded by _planningInitialise.
        if (!_planningInitialise)
        {
            InitialisePlanning();
        }
        AfficheRadTitre();
        // The timer restarts each time pane 1 is shown, pairing with the Stop above.
        _verifVersion.Start();
    }

    // ---------------------------------------------------------------------
    // Sauvegarde des critères pour les restituer à l'ouverture suivante
    // ---------------------------------------------------------------------
    private void SauvePlanning()
    {
        // Nothing is written before the planning is initialised or when RepDossier is an empty
        // string.
        if (!_planningInitialise || ZalriTix.Commun.Globales.RepDossier == "") return;
        string fichier = FichierTache;
        // Dates are written as yyyyMMdd. Au is stored as the last shown day (_au minus one),
        // matching the end date used for printing.
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "Du", _du.ToString("yyyyMMdd"), fichier);
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "Au", _au.AddDays(-1).ToString("yyyyMMdd"), fichier);
        // Flags are written as "1" or "0".
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "MOIS", _modeMois ? "1" : "0", fichier);
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "HAUTEUR", _hauteurRessource.ToString(), fichier);
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "LARGEUR", _largeurJour.ToString(), fichier);
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "RAPIDE",
            Int_SIMPLE.Checked ? "1" : "0", fichier);
        // Lists are joined with ";"; for example {"A","B"} becomes "A;B", and an empty list writes
        // an empty value.
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "ListeGroupeRessource",
            string.Join(";", ListeGroupeRessource), fichier);
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "ListeRessource",
            string.Join(";", ListeRessource), fichier);
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "ListeType",
            string.Join(";", ListeType), fichier);
        // When HeureSaisie returns null, the hours fall back to 0000 and 2359, the full day.
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "HeureDeb",
            HeureSaisie(Sai_HeureDeb) ?? "0000", fichier);
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "HeureFin",
            HeureSaisie(Sai_HeureFIN) ?? "2359", fichier);
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "Tri", TriparTache, fichier);
        // Jours affichés du planning des tâches
        ZalriTix.Commun.Outils.IniEcrit("LASTVALUES", "NBJOURSEM", NbJoursSemaine.ToString(), fichier);
    }
}
