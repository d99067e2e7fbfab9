/*
 * Decides which data folder the program works on at startup. The user opens a folder listed for
 * this PC, creates one, or joins the office folder with a code, and every one of these paths ends
 * in Ouvre. Creation checks the name and asks Fen_ModeFonctionnement for the mode. For
 * client/server it fills the shared Globales server settings before Ouvre reads them. Button
 * handlers run through Protege, so a failure shows a message and leaves the window open.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Choix du dossier au démarrage : ouvrir un dossier de ce PC, ou en créer un, monoposte
/// ou client/serveur (Fen_ModeFonctionnement). Le dossier automatique s'ouvre sans question.</summary>
public class Fen_ChoixSociete : FenetreTitre
{
    private readonly ListBox LISTE;
    private readonly CheckBox INT_AUTO;
    private readonly ChampSaisie SAI_NOM, SAI_SERVEUR;

    public Fen_ChoixSociete() : base("Choix du dossier de SoftyGest Planning®", 520, 432, false)
    {
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        BoutonsTitre(false, false);
        Libelle("Dossiers de ce PC :", 14, 42, 300, 20);
        LISTE = new ListBox { Name = "LISTE", Location = new Point(14, 64), Size = new Size(360, 170), Font = Theme.Police };
        LISTE.Items.AddRange(Dossiers.Liste().ToArray());
        // Selecting the first folder lets Enter, through AcceptButton, open it at once; with no
        // folders nothing is selected and Ouvrir does nothing.
        if (LISTE.Items.Count > 0) LISTE.SelectedIndex = 0;
        Controls.Add(LISTE);
        INT_AUTO = new CheckBox { Name = "INT_AUTO", Text = "Ouvrir ce dossier automatiquement sur ce PC", Location = new Point(14, 240), Size = new Size(360, 22), ForeColor = Theme.Gris };
        Controls.Add(INT_AUTO);
        var ouvrir = new BoutonCampinGest { Text = "Ouvrir", Location = new Point(386, 64), Size = new Size(120, 28), Principal = true };
        Controls.Add(ouvrir);

        Libelle("Nouveau dossier :", 14, 276, 300, 20, police: Theme.PoliceTitre);
        SAI_NOM = new ChampSaisie { Name = "SAI_NOM", Libelle = "Nom du dossier", LargeurLibelle = 120, MaxLength = 50, Location = new Point(14, 298), Size = new Size(360, 28) };
        SAI_SERVEUR = new ChampSaisie { Name = "SAI_SERVEUR", Libelle = "PC serveur", LargeurLibelle = 120, Valeur = Parametres.Serveur, Location = new Point(14, 330), Size = new Size(360, 28) };
        Controls.Add(SAI_NOM);
        Controls.Add(SAI_SERVEUR);
        var creer = new BoutonCampinGest { Text = "Créer", Location = new Point(386, 298), Size = new Size(120, 28) };
        var quitter = new BoutonCampinGest { Text = "Quitter", Location = new Point(386, 394), Size = new Size(120, 28) };
        // Le dossier du bureau, rejoint par le relais avec un code donné au bureau (Paramétrage > Accès à distance).
        var code = new ChampSaisie { Name = "SAI_CODE", Libelle = "Code du bureau", LargeurLibelle = 120, Location = new Point(14, 362), Size = new Size(360, 28) };
        var rejoindre = new BoutonCampinGest { Text = "Rejoindre", Location = new Point(386, 362), Size = new Size(120, 28) };
        Controls.Add(code);
        Controls.Add(rejoindre);
        // Whatever name RejointAvecCode returns is opened like a listed folder; an exception while
        // joining is shown by Protege and the window stays open.
        rejoindre.Click += (_, _) => Protege(() => Ouvre(AccesDistant.RejointAvecCode(code.Valeur)));
        Controls.Add(creer);
        Controls.Add(quitter);

        ouvrir.Click += (_, _) => Protege(() => { if (LISTE.SelectedItem is string nom) Ouvre(nom); });
        LISTE.DoubleClick += (_, _) => Protege(() => { if (LISTE.SelectedItem is string nom) Ouvre(nom); });
        creer.Click += (_, _) => Protege(Cree);
        quitter.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        CancelButton = quitter;
        AcceptButton = ouvrir;
        // Dossier automatique : ouvert sans rien demander (annulable dans le menu ?)
        Load += (_, _) =>
        {
            string auto = Dossiers.DossierAuto;
            // An empty name means there is no automatic folder; the Existe test keeps a folder
            // removed from this PC from being opened, and the window is then shown as usual.
            if (auto != "" && Dossiers.Existe(auto))
            {
                // Ticking the box first makes Ouvre store the same folder again, so it stays
                // automatic.
                INT_AUTO.Checked = true;
                Ouvre(auto);
            }
        };
    }

    private void Protege(Action traitement)
    {
        try { traitement(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    /// <summary>Le dossier choisi devient celui du programme ; la fenêtre se ferme sur OK.</summary>
    private void Ouvre(string nom)
    {
        // Dossiers.Ouvre runs first, so if it throws, the automatic folder is left unchanged.
        Dossiers.Ouvre(nom);
        if (Globales.ModeFonctionnement == "CS") AccesDistant.Choisit(nom, Globales.gsAdresseServeur, Globales.gnPort);
        // With the box unticked the stored name becomes empty, which also removes an automatic
        // folder set earlier.
        Globales.DossierStocké = INT_AUTO.Checked ? nom : "";
        Dossiers.DossierAuto = Globales.DossierStocké;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Cree()
    {
        string nom = SAI_NOM.Valeur.Trim();
        // Rejects a blank name or one with a character Windows forbids in file names; for example
        // "Été/2" is refused and the field gets the focus back.
        if (nom == "" || nom.IndexOfAny("\\/:*?\"<>|".ToCharArray()) >= 0)
        {
            Outils.Info("Indiquez le nom du nouveau dossier, sans les caractères \\ / : * ? \" < > |.");
            SAI_NOM.Saisie.Focus();
            return;
        }
        if (Dossiers.Existe(nom))
        {
            Outils.Info("Le dossier " + nom + " existe déjà sur ce PC. Choisissez un autre nom, ou ouvrez-le dans la liste.");
            SAI_NOM.Saisie.Focus();
            return;
        }
        int choix;
        using (Fen_ModeFonctionnement f = new Fen_ModeFonctionnement())
        {
            f.ShowDialog(this);
            choix = f.Choix;
        }
        // Zero means the mode window was closed without a choice, so nothing is created.
        if (choix == 0)
            return;
        // 1 gives single-station "MN"; any other non-zero choice creates a client/server "CS"
        // folder.
        Dossiers.Cree(nom, choix == 1 ? "MN" : "CS");
        if (choix == 2)
        {
            Globales.gsAdresseServeur = SAI_SERVEUR.Valeur.Trim() != "" ? SAI_SERVEUR.Valeur.Trim() : Parametres.Serveur;
            Globales.gnPort = Parametres.Port;
            Globales.gsCheminBaseServeur = Dossiers.BaseSurServeur(nom);
            Dossiers.EnregistreConnexionClientServeur(nom);
        }
        Ouvre(nom);
    }
}
