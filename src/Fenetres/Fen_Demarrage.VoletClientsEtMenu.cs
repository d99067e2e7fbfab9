/*
 * Builds the client pane of the main window, with a client grid above a notebook of appointments,
 * reports and documents, and it also builds the application menu and handles the confirmation and
 * backup reminder at close. ConstruitVoletClients creates the controls once and routes context
 * menus and double-clicks through Protege. VoletAfficheClients loads the clients the first time
 * pane 2 is shown, runs VerifClients on later visits, and keeps the _verifClients timer running
 * only while that pane is shown. Menu entries come from Option, which wraps each action in
 * Protege, and many actions check a right with Droit before opening a modal window.
 * LicenceModifiableIci and AdresseDeCePC decide whether this machine hosts the database, and that
 * gates the licence and restore options.
 */
using System.Data;
using System.Diagnostics;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using Syncfusion.WinForms.Input;
using Syncfusion.WinForms.Input.Enums;
using Syncfusion.WinForms.ListView.Enums;
using Syncfusion.WinForms.ListView.Events;
namespace ZalriTix.Fenetres;

/// <summary>
/// Fenêtre principale de SoftyGest Planning
/// </summary>
public partial class Fen_Demarrage : Form
{
    /// <summary>
    /// Clients (même fenêtre que RDV)
    /// </summary>
    void ConstruitVoletClients()
    {
        // Disposition fiches client (en haut) puis notebook (en bas)
        Panel racine = new() { Dock = DockStyle.Fill, BackColor = Color.White };
        // With horizontal orientation, Panel1 is the top part that holds the client grid and
        // Panel2 is the bottom part that holds the notebook.
        SplitContainer section = new()
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = 6,
            BackColor = Theme.Separateur,
            Padding = new Padding(6),
        };
        section.Panel1.BackColor = Color.White;
        section.Panel2.BackColor = Color.White;
        // The bottom padding of the top part and the top padding of the bottom part leave a gap on
        // each side of the splitter; the value goes through EchelleEcran.Px before use.
        section.Panel1.Padding = new Padding(0, 0, 0, EchelleEcran.Px(12));
        section.Panel2.Padding = new Padding(0, EchelleEcran.Px(12), 0, 0);
        racine.Controls.Add(section);

        // Each tuple gives the field name, the column header, the width and a display format. Dock
        // = Fill, set just after, makes the grid follow the panel's size instead of the position,
        // size and anchors passed here.
        TABLE_CLIENT = TablesSP.Table(section.Panel1, 0, 0, 1000, 414, AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom | AnchorStyles.Right,
                                      ("CODE", "Code", 100, null!),
                                      ("NOM", "Nom", 0, null!),
                                      ("ADRESSE", "Adresse", 200, null!),
                                      ("CODEPOSTAL", "CP", 70, null!),
                                      ("VILLE", "Ville", LargeurRessources, null!),
                                      ("PAYS", "Pays", 90, null!),
                                      ("SUIVIPAR", "Suivi par", 130, null!),
                                      ("TELEPHONE", "Téléphone", 110, null!),
                                      ("MOBILE", "Mobile", 110, null!),
                                      ("EMAIL", "Mail", 170, null!));
        TABLE_CLIENT.Dock = DockStyle.Fill;
        //
        // ---------------------- Menu contextuel ----------------------
        ContextMenuStrip cMenu = new() { Font = Theme.Police };
        // Reloads the grid with AfficheClients under a wait cursor. The try/finally puts the
        // default cursor back even when loading throws.
        cMenu.Items.Add("Rafraîchir la table", ImagesCampinGest.Charge("IA_Rafraichir_Bleu_16.png"), (s, e) => Protege(() =>
        {
            Cursor = Cursors.WaitCursor;
            try { AfficheClients(); } finally { Cursor = Cursors.Default; }
        }));
        cMenu.Items.Add("Rechercher sur le nom, le code ou le téléphone", ImagesCampinGest.Charge("IA_Rechercher_Bleu_16.png"), (s, e) => Protege(RechercheClient));
        cMenu.Items.Add(new ToolStripSeparator());
        cMenu.Items.Add("Nouvelle fiche", ImagesCampinGest.Charge("IA_Nouveau_Bleu_16.png"), (s, e) => Protege(NouveauClient));
        cMenu.Items.Add("Modifier la fiche", ImagesCampinGest.Charge("IA_Modifier_Bleu_16.png"), (s, e) => Protege(ModifieClient));
        cMenu.Items.Add("Supprimer la fiche", ImagesCampinGest.Charge("IA_Supprimer_Rouge_16.png"), (s, e) => Protege(SupprimeClient));
        TABLE_CLIENT.ContextMenuStrip = cMenu;
        // Only data rows (RowType.DefaultRow) open the edit form, so a double-click on a header or
        // other non-data row does nothing.
        TABLE_CLIENT.CellDoubleClick += (s, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Protege(ModifieClient); };
        // Each change of the selected client runs ClientSelectionne through Protege.
        TABLE_CLIENT.SelectionChanged += (s, e) => Protege(ClientSelectionne);

        OngletTelralor notebook = new() { Dock = DockStyle.Fill };
        TabPage ongletRdv = new("Rendez-vous") { BackColor = Color.White };
        TabPage ongletCrv = new("Comptes-rendus") { BackColor = Color.White };
        TabPage ongletDocs = new("Documents") { BackColor = Color.White };
        notebook.TabPages.Add(ongletRdv);
        notebook.TabPages.Add(ongletCrv);
        notebook.TabPages.Add(ongletDocs);
        // The documents panel is kept in _docsClient so other methods can reach it after
        // construction.
        _docsClient = new PanneauDocuments(false);
        ongletDocs.Controls.Add(_docsClient);
        section.Panel2.Controls.Add(notebook);
        //
        // RDV affectés à ce client
        Table_Rech_RDVClient = TablesSP.Table(ongletRdv, 0, 0, 980, 154, AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                                              ("DATEDEBUT", "Date Heure de début", 130, "dd/MM/yyyy HH:mm"),
                                              ("DATEFIN", "Date Heure de fin", 130, "dd/MM/yyyy HH:mm"),
                                              ("LIBTACHE", "Libellé de la tâche", 200, null!),
                                              ("DESCRIPTIF", "Descriptif de la tâche", 0, null!),
                                              ("LIBTACHE_TY", "Type de RDV", 140, null!),
                                              ("NOMPRENOM", "Qui ?", LargeurRessources, null!));
        Table_Rech_RDVClient.Dock = DockStyle.Fill;
        //
        // Comptes-rendus du client
        Table_RechercheCRC = TablesSP.Table(ongletCrv, 0, 0, 985, 164, AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                                            ("DATE_", "Date", 90, "dd/MM/yyyy"),
                                            ("NOMPRENOM", "Créé par", 160, null!),
                                            ("COMMENTAIRE", "Note", 0, null!));
        Table_RechercheCRC.Dock = DockStyle.Fill;
        //
        ContextMenuStrip menuCrv = new() { Font = Theme.Police };
        menuCrv.Items.Add("Nouveau Compte-Rendu", ImagesCampinGest.Charge("IA_Nouveau_Bleu_16.png"), (s, e) => Protege(() =>
        {
            // The client id is read from NUMCLIENT of the selected row. A value of 0 is treated as
            // no client, so no report window opens.
            long id_cli = TablesSP.Id(TABLE_CLIENT, "NUMCLIENT");
            // The report list is reloaded only when NouveauCrv returns true.
            if (id_cli != 0 && TablesSP.NouveauCrv(this, 0, id_cli))
            {
                AfficheCrvClient();
            }
        }));
        menuCrv.Items.Add("Modifier Compte-Rendu", ImagesCampinGest.Charge("IA_Modifier_Bleu_16.png"), (s, e) => Protege(() =>
        {
            // Passes the IDCRV of the selected report and reloads the list only when ModifieCrv
            // returns true.
            if (TablesSP.ModifieCrv(this, TablesSP.Id(Table_RechercheCRC, "IDCRV")))
            {
                AfficheCrvClient();
            }
        }));
        menuCrv.Items.Add("Supprimer Compte-Rendu", ImagesCampinGest.Charge("IA_Supprimer_Rouge_16.png"), (s, e) => Protege(() =>
        {
            // Deletion follows the same pattern: the list is reloaded only when SupprimeCrv
            // returns true.
            if (TablesSP.SupprimeCrv(TablesSP.Id(Table_RechercheCRC, "IDCRV")))
            {
                AfficheCrvClient();
            }
        }));
        Table_RechercheCRC.ContextMenuStrip = menuCrv;
        // Lecture du commentaire du compte-rendu : sa table est trop étroite pour
        // le montrer en entier. Un double-clic l'affiche dans son intégralité.
        Table_RechercheCRC.CellDoubleClick += (s, e) =>
        {
            // Header and other non-data rows are ignored.
            if (e.DataRow.RowType != RowType.DefaultRow)
            {
                return;
            }

            // The pattern test skips the message when the selected item is not a DataRowView.
            // Convert.ToString turns a DBNull comment into an empty string.
            if (Table_RechercheCRC.SelectedItem is DataRowView ligne)
            {
                Outils.Info("Commentaire : " + Convert.ToString(ligne["COMMENTAIRE"]));
            }
        };
        // Double-clic : ouvre le rendez-vous en modification (comme dans la table principale)
        Table_Rech_RDVClient.CellDoubleClick += (s, e) =>
        {
            if (e.DataRow.RowType != RowType.DefaultRow)
            {
                return;
            }
            long id = TablesSP.Id(Table_Rech_RDVClient, "IDTACHE");
            // Returns without opening anything when no IDTACHE is selected or when Droit refuses
            // the M_TACHE right.
            if (id == 0 || !Droit("M_TACHE"))
            {
                return;
            }
            Protege(() =>
            {
                // The using block disposes the task form once its modal dialog closes.
                using (Fiche_TACHE f = new("Modif", id))
                {
                    f.ShowDialog(this);
                }
                // Runs after every closing of the dialog, whatever the user did, so the bottom
                // tabs are rebuilt for the same client.
                ClientSelectionne();
            });
        };
        // Index 2 is the same pane number that VoletAfficheClients reacts to.
        Volet[2].Controls.Add(racine);
        // Set after the whole tree is added to the pane. The default of 414 matches the height
        // given to the client grid.
        section.SplitterDistance = 414;
        // Called last, once the default splitter distance is in place.
        MemoireSeparateurs.Active(section);
    }

    /// <summary>Branche l'affichage des clients sur le volet</summary>
    void VoletAfficheClients(int n)
    {
        // n is the pane being shown. Any other pane stops the timer, so VerifClients does not run
        // while the clients are hidden.
        if (n != 2)
        {
            _verifClients.Stop();
            return;
        }
        // The flag makes the first visit do the full load and attach the Tick handler only once.
        // Without it, each visit would add another handler, and VerifClients would run several
        // times per tick.
        if (!_clientsInitialises)
        {
            _clientsInitialises = true;
            _verifClients.Tick += (s, e) => Protege(VerifClients);
            // Affiche un message d'attente à la place de la table pendant le chargement
            Control? ancien = Volet[2].Controls.Count > 0 ? Volet[2].Controls[0] : null;
            Label attente = new() { Text = "Chargement...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = Theme.PoliceTitre, ForeColor = Theme.Gris, BackColor = Color.White };
            if (ancien != null)
            {
                ancien.Visible = false;
            }
            Volet[2].Controls.Add(attente);
            attente.BringToFront();
            // Refresh paints the label right away, because AfficheClients then runs on the UI
            // thread and blocks painting until it returns.
            Volet[2].Refresh();
            Cursor = Cursors.WaitCursor;
            try { AfficheClients(); }
            finally
            {
                // The finally block removes and disposes the label and shows the panel again, even
                // when loading throws.
                Volet[2].Controls.Remove(attente);
                attente.Dispose();
                if (ancien != null)
                {
                    ancien.Visible = true;
                }
                Cursor = Cursors.Default;
            }
        }
        else
        {
            // Later visits call VerifClients instead of reloading the whole table.
            VerifClients();
        }
        // Both branches end here, so the timer runs whenever pane 2 is displayed.
        _verifClients.Start();
    }

    /// <summary>Confirmation avant de quitter le logiciel (et sauvegarde automatique)</summary>
    void Fermeture(FormClosingEventArgs e)
    {
        // With no open folder (empty RepDossier), the method returns without asking, and the
        // window closes with no save or reminder.
        if (Globales.RepDossier == "")
        {
            return;
        }
        // Answering no sets e.Cancel, which keeps the window open.
        if (!Outils.OuiNon("Etes-vous certain de vouloir quitter SoftyGest Planning® ?"))
        {
            e.Cancel = true;
        }
        else
        {
            // The planning is saved before any backup step, and SAUVEGARDE.INI is read from the
            // open folder.
            SauvePlanning();
            string ini = Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");
            // A configured automatic backup with a non-empty folder takes priority, and the
            // reminder below is skipped.
            if (SauvegardeAuto.Concerne && SauvegardeAuto.Dossier() != "")
            {
                SauvegardeAuto.Fermeture(this);                       // sauvegarde automatisée → sauvegarde + arrêt
            }
            else if (Droits.VerifGroupware("P_SAUVEGARDE") && Globales.gbActivé && !AccesDistant.Actif)
            {
                // The reminder applies only with the P_SAUVEGARDE groupware right, gbActivé set
                // and no remote access. A missing or unreadable DATE gives null.
                DateTime? derniereSauvegarde = DateIni(Outils.IniLit("SAUVEGARDE", "DATE", "", ini));
                int jours = (int)Outils.Val(Outils.IniLit("SAUVEGARDE", "JOURSAUVEGARDE", "", ini));
                // A day count of 0 falls back to 7.
                if (jours == 0) jours = 7;
                // Example with jours = 7: a last backup 9 days old gives 9 > 7, so the user is
                // asked; exactly 7 days gives no prompt. A null date always asks.
                if (derniereSauvegarde == null || (DateTime.Today - derniereSauvegarde.Value).Days > jours)
                {
                    if (Outils.OuiNon("La dernière sauvegarde des bases de données date de plus de " + jours + " jour(s)." + Environment.NewLine + "Désirez-vous lancer une sauvegarde maintenant ?"))
                    {
                        using FEN_Sauvegarde f = new();
                        f.ShowDialog(this);
                    }
                }
            }
        }
    }

    /// <summary>Date de sauvegarde du .ini (ex. « 20240518 », parfois suivie de l'heure)</summary>
    static DateTime? DateIni(string s)
    {
        // Null is treated as an empty string and surrounding spaces are removed.
        s = (s ?? "").Trim();
        // Only the first 8 characters are parsed, as yyyyMMdd in the invariant culture, so a time
        // after them is ignored. A shorter string or an invalid date returns null.
        return s.Length >= 8 && DateTime.TryParseExact(s[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d) ? d : null;
    }

    // =============================================================== Menu & ToolStrip ===============================================================

    /// <summary>Ajoute une option de menu (sous-menu si des sous-options suivent)</summary>
    ToolStripMenuItem Option(ToolStripItemCollection parent, string libelle, Action? action = null)
    {
        // A Click handler is attached only when an action is given. Top-level entries such as
        // "Paramétrage" get none and serve as parents through their DropDownItems. The item is
        // returned so callers can change Enabled or Text, or keep it in a field.
        ToolStripMenuItem it = new(libelle);
        if (action != null)
            it.Click += (s, e) => Protege(action);
        parent.Add(it);
        return it;
    }

    /// <summary>Ligne de séparation entre deux groupes d'options</summary>
    static void Separateur(ToolStripItemCollection parent) => parent.Add(new ToolStripSeparator());

    /// <summary>Menu « Paramétrage / Analyses / ? » du logiciel SoftyGest Planning® - les droits de chaque option sont vérifiés au clic</summary>
    System.Windows.Forms.MenuStrip ConstruitMenu()
    {
        // Each Option call adds its entry in order, so the order of the calls below is the order
        // shown in the menus.
        System.Windows.Forms.MenuStrip menu = new() { BackColor = Color.White, Font = Theme.Police, Padding = new Padding(6, 4, 0, 4) };

        // ------------------------------ Paramétrage du logiciel ------------------------------
        ToolStripItemCollection param = Option(menu.Items, "Paramétrage").DropDownItems;
        Option(param, "Modifier mon mot de passe...", MonMotDePasse);
        Separateur(param);
        Option(param, "Paramétrage des Groupes de Ressources", () =>
        {
            if (!Droit("P_GROUPE")) return;
            using Fen_GroupeTableau f = new();
            // Resources are refreshed when the window returns OK or reports changes through
            // Modifie.
            if (f.ShowDialog(this) == DialogResult.OK || f.Modifie) RessourcesModifiees();
        });
        Option(param, "Paramétrage des Ressources", () =>
        {
            if (!Droit("P_PERSONNE")) return;
            using Fen_PersonneTableau f = new();
            f.ShowDialog(this);
            // After the resources window, both the welcome display and the resources are
            // refreshed, but only if Modifie is set.
            if (f.Modifie) { AfficheBienvenue(); RessourcesModifiees(); }
        });
        Option(param, "Paramétrage des Groupwares (droits d'accès)", () =>
        {
            if (Droit("P_GROUPWARE")) { using Fen_GroupwareTableau f = new(); f.ShowDialog(this); }
        });
        Option(param, "Paramétrage des Types de Tâches", () =>
        {
            if (!Droit("P_TYPETACHE")) return;
            using (Fen_TypeTacheTableau f = new())
            {
                f.ShowDialog(this);
            }
            // TypesTachesModifies runs after every closing, whether or not anything changed.
            TypesTachesModifies();
        });
        Option(param, "Paramétrage des Compétences", () =>
        {
            if (Droit("P_COMPETENCE")) { using Fen_CompetenceTableau f = new(); f.ShowDialog(this); }
        });
        Option(param, "Paramétrage des Jours Fériés", () =>
        {
            if (!Droit("P_FERIE")) return;
            using (Fen_FerieTableau f = new())
            {
                f.ShowDialog(this);
            }
            // FeriesModifies runs after every closing of the holidays window, as with the task
            // types.
            FeriesModifies();
        });
        Separateur(param);
        Option(param, "Accès à distance (téléphones, PC portables)", () =>
        {
            // This entry checks the P_GROUPWARE right, the same right as the groupware and name
            // settings.
            if (Droit("P_GROUPWARE")) { using Fen_Telephones f = new(); f.ShowDialog(this); }
        });
        Option(param, "Nom des fiches (Affaire, Chantier, Client...)", () =>
        {
            if (!Droit("P_GROUPWARE")) return;
            using Fen_TermeAffaire f = new();
            // The folder display is refreshed only when the window returns OK.
            if (f.ShowDialog(this) == DialogResult.OK) AfficheDossier();
        });

        // ------------------------------ Analyses ------------------------------
        ToolStripItemCollection an = Option(menu.Items, "Analyses").DropDownItems;
        Option(an, "Analyse des temps passés", () => { if (Droit("P_ANALYSE")) { using Fen_TempsPasse f = new(); f.ShowDialog(this); } });
        Option(an, "Recherche Disponibilités", () => { if (Droit("P_DISPONIBILITE")) { using Fen_Disponibilite f = new(); f.ShowDialog(this); } });
        // The tasks are refreshed after every closing of this window.
        Option(an, "Traitements divers sur liste rendez-vous", () => { if (Droit("P_TRAITEMENT")) { using Fen_Suppression f = new(); f.ShowDialog(this); RafraichitTaches(); } });
        Option(an, "Purge des documents joints", () => { if (Droit("P_TRAITEMENT")) { using Fen_PurgeDocuments f = new(); f.ShowDialog(this); } });

        // ------------------------------ Aide ------------------------------
        ToolStripItemCollection aide = Option(menu.Items, "?").DropDownItems;
        Option(aide, "A propos de SoftyGest Planning®", () => { using FEN_APropos f = new(); f.ShowDialog(this); });
        Option(aide, "Besoin d'un accès distant ?", () => { using FEN_TIPSACCESDISTANT f = new(); f.ShowDialog(this); });
        Separateur(aide);
        Option(aide, "Sauvegarder les données", () =>
        {
            if (!Droit("P_SAUVEGARDE")) return;
            // En accès distant, la sauvegarde n'est pas permise
            if (AccesDistant.Actif)
            {
                // In remote access, the user gets this message and the backup window does not
                // open.
                Outils.Info("La sauvegarde ne peut pas se faire à distance." + Environment.NewLine + Environment.NewLine +
                            "Lancez-la depuis un poste du bureau.");
                return;
            }
            using FEN_Sauvegarde f = new();
            f.ShowDialog(this);
        });
        // The mode is tested once, when the menu is built, so this entry exists only if the mode
        // was "CS" at that moment.
        if (Globales.ModeFonctionnement == "CS")
        {
            Option(aide, "Répertoire de sauvegarde...", () =>
            {
                if (!Droit("P_SAUVEGARDE")) return;
                // Remote access blocks this setting, as it blocks the backup.
                if (AccesDistant.Actif)
                {
                    Outils.Info("Ce réglage se fait depuis un poste du bureau.");
                    return;
                }
                using FEN_SauvegardeAuto f = new(false);
                f.ShowDialog(this);
            });
        }
        Option(aide, "Restaurer une sauvegarde", () =>
        {
            if (!Droit("P_RESTAURE")) return;
            // In client/server mode, a restore needs this PC to host the base (by base name or by
            // server address) and no remote access.
            if (Globales.ModeFonctionnement == "CS")
            {
                // La restauration doit se faire sur le PC serveur (désigné aussi par une de ses IP)
                if (!(Dossiers.ServeurSurCePC(Globales.gsNomBase) || AdresseDeCePC(Globales.gsAdresseServeur)) || AccesDistant.Actif)
                {
                    // The user is told to restore from the server PC, and nothing more happens.
                    Outils.Info("La restauration se fait sur le PC serveur." + Environment.NewLine + Environment.NewLine +
                                "Lancez SoftyGest Planning sur le PC serveur, ouvrez ce dossier, puis relancez la restauration.");
                    return;
                }
                // Les autres postes ne doivent pas etre connectes
                List<string> autres = Licence.AutresPostesDuDossier();
                // Any other connected workstation blocks the restore. At most 10 of their names
                // are listed in the message.
                if (autres.Count > 0)
                {
                    Outils.Info("D'autres postes sont connectés à ce dossier :" + Environment.NewLine + Environment.NewLine +
                                string.Join(Environment.NewLine, autres.Take(10)) + Environment.NewLine + Environment.NewLine +
                                "Fermez SoftyGest Planning sur ces postes (et sur les téléphones), puis relancez la restauration.");
                    return;
                }
            }
            using FEN_Restaure f = new();
            // Outside client/server mode, the restore window opens with only the P_RESTAURE check.
            f.ShowDialog(this);
        });
        Separateur(aide);
        // Enabled is computed once, when the menu is built. Enregistrement checks
        // LicenceModifiableIci again at each click.
        Option(aide, "Enregistrer/désenregistrer la licence achetée de SoftyGest Planning®", Enregistrement).Enabled = LicenceModifiableIci;
        Option(aide, "Licences flottantes : postes connectés", () => { using Fen_PostesConnectes f = new(); f.ShowDialog(this); });
        Separateur(aide);
        // Both automation entries are kept in fields and start disabled. Their handlers disable
        // them again once they have run.
        Menu_AnnuleAutomatisme = Option(aide, "Annuler automatisme de connexion sur ce PC", AnnuleAutomatisme);
        Menu_AnnuleAutomatisme.Enabled = false;
        Menu_AnnuleAutomatismeDossier = Option(aide, "Annuler automatisme de dossier sur ce PC", AnnuleAutomatismeDossier);
        Menu_AnnuleAutomatismeDossier.Enabled = false;
        // The reference is kept so BasculeToasts can switch this entry's text.
        ANNULE_TOASTS = Option(aide, "Ne pas faire apparaître les messages au démarrage sur l'automatisme", BasculeToasts);
        Separateur(aide);
        Option(aide, "Importer les données d'une ancienne version", () =>
        {
            if (!Droit("P_RESTAURE")) return;
            using Fen_ImportWinDev f = new();
            f.ShowDialog(this);
        });
        Separateur(aide);
        // Lance l'exe autonome de prise de contrôle à distance (visible à tous, qu'on soit connecté ou non).
        Option(aide, "Prise de contrôle à distance (Société BELVIDEX)", () =>
        {
            // The program is looked for in the application's base directory. UseShellExecute
            // starts it through the shell, and a missing file gives a message instead.
            string exe = Path.Combine(AppContext.BaseDirectory, "AideDistantBELVIDEX.exe");
            if (File.Exists(exe))
            {
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
            else
            {
                Outils.Info("Le programme de prise de contrôle à distance (AideDistantBELVIDEX.exe) n'est pas installé.");
            }
        });
        // Options whose only check is at click time still appear to every user.
        return menu;
    }

    /// <summary>Annule l'automatisme de connexion de ce PC</summary>
    void AnnuleAutomatisme()
    {
        // Writes LOGINAUTO = 0 to LOGINAUTO.ini in the open folder. If the write fails, the entry
        // stays enabled so the user can try again.
        if (!Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", "0", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")))
        {
            Outils.Info("impossible d'écrire dans le répertoire du logiciel." + Environment.NewLine + Environment.NewLine + "Traitement annulé.");
            return;
        }
        Menu_AnnuleAutomatisme.Enabled = false;
        Outils.Info("L'automatisme de connexion a bien été annulé." + Environment.NewLine + Environment.NewLine +
                    "Lors du prochain démarrage de SoftyGest Planning, il sera nécessaire de sélectionner un utilisateur et de saisir un mot de passe.");
    }

    /// <summary>Annule l'automatisme du saisie du dossier sur ce PC</summary>
    void AnnuleAutomatismeDossier()
    {
        // Both stored folder values are cleared, with no check of success, and the entry is
        // disabled.
        Dossiers.DossierAuto = "";
        Globales.DossierStocké = "";
        Menu_AnnuleAutomatismeDossier.Enabled = false;
        Outils.Info("L'automatisme de sélection de Dossier bien été annulé." + Environment.NewLine + Environment.NewLine +
                    "Lors du prochain démarrage de SoftyGest Planning, il sera nécessaire de sélectionner un Dossier.");
    }

    /// <summary>Faire / ne pas faire apparaître les messages d'automatisme au démarrage du logiciel</summary>
    void BasculeToasts()
    {
        string fichier = Path.Combine(Globales.RepDossier, "LOGINAUTO.ini");
        // A non-zero _casToast means the messages are currently off. Example: _casToast = 1 gives
        // eteint = true, so TOAST is written as "0", _casToast becomes 0 and the entry reads "Ne
        // pas faire apparaître..." again.
        bool eteint = _casToast != 0;
        if (!Outils.IniEcrit("LOGINAUTO", "TOAST", eteint ? "0" : "1", fichier))
        {
            Outils.Info("impossible d'écrire dans le répertoire du logiciel." + Environment.NewLine + Environment.NewLine + "Traitement annulé.");
            return;
        }
        // The field and the text change only after the ini write succeeds, so the display never
        // disagrees with the file.
        _casToast = eteint ? 0 : 1;
        ANNULE_TOASTS.Text = eteint ? "Ne pas faire apparaître les messages au démarrage sur l'automatisme" : "Faire apparaître les messages au démarrage sur l'automatisme";
        Outils.Info(eteint ? "Les messages sur l'automatisme seront bien affichés au démarrage du logiciel." : "Les messages sur l'automatisme ne seront plus affichés au démarrage du logiciel.");
    }

    // =============================================================== Modification de la licence ===============================================================

    /// <summary>
    /// La licence ne se modifie que hors mode client/serveur, ou depuis le poste
    /// qui héberge la base (base locale, ou adresse du serveur désignant ce poste).
    /// </summary>
    static bool LicenceModifiableIci =>
        Globales.ModeFonctionnement != "CS" ||
        Dossiers.ServeurSurCePC(Globales.gsNomBase) || AdresseDeCePC(Globales.gsAdresseServeur);

    /// <summary>Vrai si l'adresse du serveur désigne ce poste (localhost, son nom ou une de ses IP).</summary>
    static bool AdresseDeCePC(string adresse)
    {
        // Null becomes an empty string, and an empty address never counts as this PC.
        adresse = (adresse ?? "").Trim();
        if (adresse == "")
        {
            return false;
        }
        // The loopback forms and the machine name (without regard to case) are accepted with no
        // network lookup.
        if (adresse.Equals("localhost", StringComparison.OrdinalIgnoreCase) || adresse == "127.0.0.1" || adresse == "::1" ||
            adresse.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        try
        {
            // Only an IP literal is compared with this host's addresses. Any other host name
            // returns false without a DNS query.
            if (System.Net.IPAddress.TryParse(adresse, out System.Net.IPAddress? ip))
            {
                // Any exception thrown by the DNS calls is caught, and the address is then treated
                // as not this PC.
                System.Net.IPAddress[] mesIp = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
                return mesIp.Any(l => l.Equals(ip));
            }
        }
        catch (Exception) { return false; }
        return false;
    }

    /// <summary>Enregistrement/désenregistrement de la licence</summary>
    void Enregistrement()
    {
        // Both checks run again at click time, even when the menu entry is enabled.
        if (!LicenceModifiableIci)
        {
            return;
        }
        if (!Droit("P_LICENCE"))
        {
            return;
        }
        // The folder display is refreshed after the licence window closes, whatever its result.
        using (Fen_Enregistrement f = new()) f.ShowDialog(this);
        AfficheDossier();
    }

    // =============================================================== Bascule Demarrage ===============================================================

    /// <summary>Fichier des données pour les rendez-vous</summary>
    string FichierTache => Path.Combine(Globales.RepDossier, "TACHE.INI");
}
