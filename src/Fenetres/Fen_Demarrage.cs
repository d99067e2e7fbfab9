/*
 * Main window of the application: it builds a status bar, a menu and a strip of two tab buttons,
 * each showing one docked panel (Planning and the client tab), then fills those panels. The client
 * tab shows CLIENT rows joined to PERSONNE, and selecting a row loads that client's appointments,
 * reports and documents into side grids. A signature of the form "count|latest DATEMODIF|highest
 * NUMCLIENT" is stored after each load. VerifClients compares the stored signature with the
 * database to reload after changes made elsewhere. After a local create, edit or delete,
 * RafraichitLigneClient patches a single row instead, unless the database shows other changes.
 * Event handlers run through Protege, so an exception is logged and the cursor reset instead of
 * escaping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ZalriTix.Commun;
using Syncfusion.UI.Xaml.Scheduler;
using Syncfusion.WinForms.Controls;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;

namespace ZalriTix.Fenetres;

public partial class Fen_Demarrage : Form
{
    // ---- Onglet "Clients"
    private SfDataGrid TABLE_CLIENT, Table_Rech_RDVClient, Table_RechercheCRC;
    private PanneauDocuments _docsClient;

    /// <summary>
    /// VerifClients returns at once while this is false, so no polling query runs before the client
    /// tab has been filled.
    /// </summary>
    private bool _clientsInitialises;

    /// <summary>
    /// 10 000 ms, so a check at most every ten seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _verifClients = new() { Interval = 10000 };
    /// <summary>
    /// Holds the signature last stored by MemoriseVersionClients. Because a COUNT is never null,
    /// VersionClients never returns an empty string, so the first comparison always differs.
    /// </summary>
    private string _versionClients = "";

    /// <summary>
    /// LEFT JOIN keeps clients with no PECLEUNIK, or with no matching person, with SUIVIPAR null.
    /// Callers append their own ORDER BY. The single-row query in RafraichitLigneClient repeats
    /// this column list, and rows are copied by column name, so both lists must stay in step.
    /// </summary>
    private const string SelectClients = "SELECT C.NUMCLIENT, C.CODE, C.NOM, C.ADRESSE, C.CODEPOSTAL, C.VILLE, C.PAYS, C.TELEPHONE, C.MOBILE, C.EMAIL, "
        + "P.NOMPRENOM AS SUIVIPAR "
        + "FROM CLIENT C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK";

    /// <summary>
    /// Null until the first MemoriseVersionClients, which makes RafraichitLigneClient fall back to
    /// a full reload.
    /// </summary>
    private DateTime? _dmClients;

    /// <summary>
    /// Row count at the last stored signature; RafraichitLigneClient expects the new count to be
    /// this plus its delta.
    /// </summary>
    private long _nbClients;
    private readonly ToolStripStatusLabel Case1, Case2, Case3;

    // ---- Onglets de la feuille
    private const int NbOnglets = 2;

    /// <summary>
    /// Sized NbOnglets + 1 so that tabs use indexes 1..NbOnglets; slot 0 stays empty, matching the
    /// empty first entry of TitresOnglets.
    /// </summary>
    private readonly Button[] BT_ONGLET = new Button[NbOnglets + 1];
    private readonly Panel[] Volet = new Panel[NbOnglets + 1];
    /// <summary>
    /// 1 is the Planning tab and 2 the client tab; VerifClients acts only when this is 2.
    /// </summary>
    private int _ongletActif = 1;

    private ToolStripMenuItem ANNULE_TOASTS, Menu_AnnuleAutomatisme, Menu_AnnuleAutomatismeDossier;
    /// <summary>
    /// Read from the TOAST key of LOGINAUTO.ini; 0 means the startup messages are shown and the
    /// menu offers to hide them.
    /// </summary>
    private int _casToast;

    private bool _remplissage;

    // ---- Onglet "Planning"
    private Syncfusion.UI.Xaml.Scheduler.SfScheduler PL_TACHE;

    private System.Windows.Forms.Integration.ElementHost _hotePlanning;

    private Panel _entetePlanning;

    private DataGridView TABLE_GROUPE, TABLE_RESSOURCE, TABLE_TYPE;
    private Commun.ChampCombo Combo_Client;
    private MaskedTextBox Sai_HeureDeb, Sai_HeureFIN;
    private CheckBox Int_SIMPLE, Int_icone;
    private RadioButton Rad7Jours, Rad5Jours;
    private readonly RadioButton[] SEL_REALISE = new RadioButton[3];
    private int _largeurJour = -1, _hauteurRessource = 60;
    private ZalriTix.Commun.BulleHeure? _bulle;
    private FlowLayoutPanel ListeTypeTache;
    private readonly Panel[] _boite = new Panel[4];
    private readonly Button[] _boiteBouton = new Button[4];

    private bool _planningInitialise;

    private bool CasDemarrage = true;
    private DateTime _du = DateTime.Today, _au = DateTime.Today.AddDays(7);
    private List<long> ListeRessource = new(), ListeGroupeRessource = new();
    private List<string> ListeType = new();

    private string TriparTache = "Ressource",
        CasRealise;

    private object VarClient;

    private long _idTacheSelectionnee = 0, MaIdTypeTache = 0;

    /// <summary>Cache local des collaborateurs : PECLEUNIK -> (NOMPRENOM, GROUPE_RESSOURCE)
    /// </summary>
    private Dictionary<long, (string Nom, string Groupe)> _personnes = new();

    private readonly System.Windows.Forms.Timer _verifVersion = new() { Interval = 3000 };
    private string _versionTaches = "";

    private const int LargeurRessources = 150;
    private DateTime? _dateVoulue;
    private OperationsTaches _opsCache;

    /// <summary>
    /// WPF DataTemplate parsed from text: the bound object must expose Data.Fond, Titre, Texte,
    /// Detail, VisIcones and seven Img/Vis pairs, each drawn as a 16-pixel icon in a bottom row.
    /// </summary>
    internal const string ModeleTache = """
<DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"><Border Background="{Binding Data.Fond}" BorderBrush="#40000000" BorderThickness="0.5" CornerRadius="4" Padding="1,1,1,0" ClipToBounds="True"><DockPanel LastChildFill="True"><TextBlock DockPanel.Dock="Top" Text="{Binding Data.Titre}" Foreground="{Binding Data.Texte}" FontWeight="Bold" FontSize="11" Margin="3,1,3,0" TextTrimming="CharacterEllipsis"/><StackPanel DockPanel.Dock="Bottom" Orientation="Horizontal" Height="16" Margin="3,0,2,10" ClipToBounds="True" Visibility="{Binding Data.VisIcones}"><Image Width="16" Height="16" Margin="0,0,2,0" Source="{Binding Data.ImgFait}" Visibility="{Binding Data.VisFait}"/><Image Width="16" Height="16" Margin="0,0,2,0" Source="{Binding Data.ImgImportant}" Visibility="{Binding Data.VisImportant}"/><Image Width="16" Height="16" Margin="0,0,2,0" Source="{Binding Data.ImgClient}" Visibility="{Binding Data.VisClient}"/><Image Width="16" Height="16" Margin="0,0,2,0" Source="{Binding Data.ImgCrv}" Visibility="{Binding Data.VisCrv}"/><Image Width="16" Height="16" Margin="0,0,2,0" Source="{Binding Data.ImgVerrou}" Visibility="{Binding Data.VisVerrou}"/><Image Width="16" Height="16" Margin="0,0,2,0" Source="{Binding Data.ImgRepete}" Visibility="{Binding Data.VisRepete}"/><Image Width="16" Height="16" Margin="0,0,2,0" Source="{Binding Data.ImgDuplique}" Visibility="{Binding Data.VisDuplique}"/></StackPanel><TextBlock Text="{Binding Data.Detail}" Foreground="{Binding Data.Texte}" FontSize="10" TextWrapping="Wrap" Margin="3,0,3,0"/></DockPanel></Border></DataTemplate>
""";

    internal const bool DessinRapide = true;

    /// <summary>
    /// Tooltip template that binds only Data.Bulle and wraps its text at 420 units wide.
    /// </summary>
    internal const string ModeleBulle = """
<DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"><Border Background="White" BorderBrush="#B8C4D2" BorderThickness="1" CornerRadius="4" Padding="8,6,8,6"><Border.Effect><DropShadowEffect BlurRadius="8" ShadowDepth="2" Opacity="0.25"/></Border.Effect><TextBlock Text="{Binding Data.Bulle}" TextWrapping="Wrap" MaxWidth="420" Foreground="#1B2B3C" FontSize="12"/></Border></DataTemplate>
""";

    private readonly ToolTip bulleTypes = new();

    private double? _xAppui, _xLacher;

    private DateTime? _heureAppui;

    private bool _modeMois;

    internal const int PasMinutes = 5;

    private const int LargeurMini = 40, LargeurMaxi = 2000;

    private int _recalages;

    private DateTime? _vueDebut;
    private bool _verificationProgrammee;
    private bool _feriesLus;

    private bool _bascule;

    private const int PasLargeur = 20;

    private bool _reconstructionProgrammee;

    private bool _planningMasque;
    private Label _messageAttente;
    private bool _attente;
    private System.Windows.Forms.Timer _gardeMasque;

    private System.Windows.Controls.ScrollViewer _zoneDef;

    private string _cleFond = "";

    /// <summary>
    /// Any insert or delete changes NB, a new highest id changes MI, and an edit that stamps
    /// DATEMODIF changes DM. For example, 12 clients with highest id 57 give "12|&lt;date&gt;|57".
    /// </summary>
    private static string VersionClients()
    {
        DataRow v = Bdd.Requete("SELECT COUNT(*) AS NB, MAX(DATEMODIF) AS DM, MAX(NUMCLIENT) AS MI FROM CLIENT", []).Rows[0];
        return Convert.ToString(v["NB"]) + "|" + Convert.ToString(v["DM"]) + "|" + Convert.ToString(v["MI"]);
    }

    /// <summary>
    /// Skips unless the client tab is built and shown, the form is active and visible, and no mouse
    /// button is held, so the grid is never rebound in the middle of a click or drag.
    /// </summary>
    private void VerifClients()
    {
        if (!_clientsInitialises || _ongletActif != 2 || ActiveForm != this || !Visible) return;
        if (MouseButtons != MouseButtons.None) return;
        // On a mismatch the whole grid is reloaded, and the planning's client list is refilled
        // only if the planning has been built.
        if (VersionClients() == _versionClients) return; AfficheClients();
        if (_planningInitialise) RemplitClientsPlanning();
    }

    /// <summary>
    /// Keeps the selected NUMCLIENT (0 means none), rebinds the full list sorted by name, restores
    /// that selection, refreshes the side grids, then stores a fresh signature.
    /// </summary>
    private void AfficheClients()
    {
        var keep = TablesSP.Id(TABLE_CLIENT, "NUMCLIENT");
        TABLE_CLIENT.DataSource = Bdd.Requete(SelectClients + " ORDER BY C.NOM", []);
        if (keep != 0) TablesSP.Selectionne(TABLE_CLIENT, "NUMCLIENT", keep);
        ClientSelectionne(); MemoriseVersionClients(Bdd.Requete("SELECT COUNT(*) AS NB, MAX(DATEMODIF) AS DM, MAX(NUMCLIENT) AS MI FROM CLIENT", []).Rows[0]);
    }

    /// <summary>
    /// c is the client just changed and ecart the expected change in row count: +1 after a create,
    /// 0 after an edit, −1 after a delete. Returns true when the grid was fully reloaded or the
    /// row's name differs, which tells callers to refill the planning's client list.
    /// </summary>
    private bool RafraichitLigneClient(long c, int ecart)
    {
        var t = TABLE_CLIENT.DataSource as System.Data.DataTable;
        // With no table bound or no stored date, there is nothing to patch, so it reloads
        // everything.
        if (t == null || !_dmClients.HasValue) { AfficheClients(); return true; }
        // AUTRES counts rows, other than c, modified strictly after the stored latest date, so
        // edits made elsewhere since the last load are detected in the same query.
        var v = Bdd.Requete("SELECT COUNT(*) AS NB, MAX(DATEMODIF) AS DM, MAX(NUMCLIENT) AS MI, SUM(CASE WHEN DATEMODIF > @D AND NUMCLIENT <> @C THEN 1 ELSE 0 END) AS AUTRES FROM CLIENT", ("@D", _dmClients.Value), ("@C", c)).Rows[0];
        // SUM over an empty table yields NULL, read here as zero.
        long autres = v["AUTRES"] is DBNull ? 0 : Convert.ToInt64(v["AUTRES"]);
        // Example: _nbClients 12 and ecart +1 accept NB 13 with AUTRES 0 and patch one row. NB 14,
        // or any AUTRES above 0, means someone else changed the table, so it reloads.
        if (Convert.ToInt64(v["NB"]) != _nbClients + ecart || autres > 0) { AfficheClients(); return true; }
        // After a delete nothing is fetched, so r stays null and the old row is only removed.
        var r = ecart < 0 ? null : Bdd.Requete("SELECT C.NUMCLIENT, C.CODE, C.NOM, C.ADRESSE, C.CODEPOSTAL, C.VILLE, C.PAYS, C.TELEPHONE, C.MOBILE, C.EMAIL, P.NOMPRENOM AS SUIVIPAR FROM CLIENT C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK WHERE C.NUMCLIENT = @C", ("@C", c));
        // The existing row is found by id, skipping rows whose NUMCLIENT is null.
        var ancienne = t.Rows.Cast<System.Data.DataRow>().FirstOrDefault(row => row["NUMCLIENT"] is not DBNull && Convert.ToInt64(row["NUMCLIENT"]) == c);
        var ancien = ancienne == null ? null : Convert.ToString(ancienne["NOM"]);
        if (ancienne != null) t.Rows.Remove(ancienne);
        string nom = null;
        if (r != null && r.Rows.Count > 0)
        {
            // ReadOnly is cleared on every column so that the new row can be filled.
            foreach (System.Data.DataColumn col in t.Columns) col.ReadOnly = false;
            var nouvelle = t.NewRow();
            // Copies only the columns present in both tables; others keep their defaults.
            foreach (System.Data.DataColumn col in t.Columns) if (r.Columns.Contains(col.ColumnName)) nouvelle[col.ColumnName] = r.Rows[0][col.ColumnName];
            nom = Convert.ToString(nouvelle["NOM"]);
            int i = 0;
            while (i < t.Rows.Count && string.CompareOrdinal(Convert.ToString(t.Rows[i]["NOM"]), nom) <= 0) i++;
            t.Rows.InsertAt(nouvelle, i);
        }
        // AcceptChanges leaves the removal and insertion with no pending state. v is the same row
        // that passed the checks above, so the stored signature matches what was verified.
        t.AcceptChanges(); MemoriseVersionClients(v);
        if (nom != null) TablesSP.Selectionne(TABLE_CLIENT, "NUMCLIENT", c);
        // After a delete, nom is null and ancien is the old name, so this is true. After a create,
        // ancien is null, so this is true whenever the new row was found.
        return nom != ancien;
    }

    /// <summary>
    /// Builds the string in the same format as VersionClients so that VerifClients can compare the
    /// two directly.
    /// </summary>
    private void MemoriseVersionClients(System.Data.DataRow v)
    {
        _versionClients = Convert.ToString(v["NB"]) + "|" + Convert.ToString(v["DM"]) + "|" + Convert.ToString(v["MI"]);
        _nbClients = Convert.ToInt64(v["NB"]);
        // An empty table gives a null maximum, stored as DateTime.MinValue, so every later
        // DATEMODIF counts as newer.
        _dmClients = v["DM"] is DBNull ? DateTime.MinValue : Convert.ToDateTime(v["DM"]);
    }

    /// <summary>
    /// With id 0 (no selection) both grids are cleared, while the documents panel still receives 0.
    /// </summary>
    private void ClientSelectionne()
    {
        var c = TablesSP.Id(TABLE_CLIENT, "NUMCLIENT");
        Table_Rech_RDVClient.DataSource = c == 0 ? null : TablesSP.RendezVous(c);
        AfficheCrvClient();
        _docsClient.Affiche(c, 0);
    }

    private void AfficheCrvClient()
    {
        var c = TablesSP.Id(TABLE_CLIENT, "NUMCLIENT");
        Table_RechercheCRC.DataSource = c == 0 ? null : TablesSP.ComptesRendus(c, 0);
    }

    /// <summary>
    /// A cancelled dialog, or one returning id 0, changes nothing.
    /// </summary>
    private void RechercheClient()
    {
        using var f = new Fen_SelectClient();
        if (f.ShowDialog(this) != DialogResult.OK || f.NumClient == 0) return;
        TablesSP.Selectionne(TABLE_CLIENT, "NUMCLIENT", f.NumClient);
        ClientSelectionne();
    }

    private void NouveauClient()
    {
        if (!Droit("A_CLIENT")) return;
        // Without activation, creation is refused once the table already has more than 4 rows:
        // with 4 existing rows a fifth is allowed, and with 5 it is refused.
        if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM CLIENT", [])) > 4) { Outils.Info("En version DEMO, vous ne pouvez pas créer plus de 5 fiches."); return; }
        using var f = new Fiche_CLIENT("Création", 0);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The count is expected to rise by one; the row is reselected and the side grids reloaded.
        var nomChange = RafraichitLigneClient(f.NumClient, +1); TablesSP.Selectionne(TABLE_CLIENT, "NUMCLIENT", f.NumClient); ClientSelectionne();
        if (_planningInitialise && nomChange) RemplitClientsPlanning();
    }

    private void ModifieClient()
    {
        if (!Droit("M_CLIENT")) return;
        var c = TablesSP.Id(TABLE_CLIENT, "NUMCLIENT");
        if (c == 0) return;
        // The record is checked before the form opens, so a row deleted on another workstation
        // causes a reload instead of editing a missing record.
        if (Bdd.LitRecherchePremier("CLIENT", "NUMCLIENT", c) == null) { Outils.Info("Impossible de trouver la fiche sélectionnée." + Environment.NewLine + Environment.NewLine + "Il a dû être supprimé sur un autre poste." + Environment.NewLine + Environment.NewLine + "La table va être rafraîchie."); AfficheClients(); return; }
        using var f = new Fiche_CLIENT("Modif", c);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // An edit leaves the count unchanged, so the delta is 0.
        var nomChange = RafraichitLigneClient(c, 0);
        if (_planningInitialise && nomChange) RemplitClientsPlanning();
    }

    private void SupprimeClient()
    {
        long c = TablesSP.Id(TABLE_CLIENT, "NUMCLIENT");
        if (c == 0) return;
        if (!Droit("S_CLIENT")) return;
        // Deleting a client that has documents additionally needs the S_DOC right.
        int docs = DocumentsSP.Nombre(c);
        if (docs > 0 && !Droit("S_DOC")) return;
        if (!Outils.OuiNon("Voulez-vous vraiment supprimer cette fiche (" + TermeAffaire.Min + ") ?" + (docs == 0 ? "" : Environment.NewLine + Environment.NewLine + (docs == 1 ? "Son document joint sera supprimé aussi." : "Ses " + docs + " documents joints seront supprimés aussi.")))) return;
        // Tasks are unlinked, and their DATEMODIF stamped, before the client row is deleted, so no
        // task keeps a NUMCLIENT that no longer exists.
        Bdd.Execute("UPDATE TACHE SET NUMCLIENT = NULL, DATEMODIF = @D WHERE NUMCLIENT = @C", ("@D", DateTime.Now), ("@C", c));
        Bdd.Execute("DELETE FROM CLIENT WHERE NUMCLIENT = @C", ("@C", c));
        RafraichitLigneClient(c, -1);
        ClientSelectionne();
        if (_planningInitialise)
        {
            // Equals on the boxed value matches only when VarClient holds a long equal to c; the
            // planning filter is then cleared.
            if (VarClient != null && VarClient.Equals(c)) VarClient = null;
            RemplitClientsPlanning(); AjoutEnleveressource();
        }
    }

    // ---- Onglets en boutons centrés + volets
    private static string[] TitresOnglets => ["", "Planning", TermeAffaire.Nom];

    /// <summary>
    /// Controls are added fill panel first, then tab strip, menu and status bar. WinForms docks
    /// from the back of the z-order, so the bars take their edges first and the tab panels fill the
    /// rest.
    /// </summary>
    public Fen_Demarrage()
    {
        AffichagePropre.Active(this);
        Text = "SelviVia Planning®";
        Font = Theme.Police;
        BackColor = Look.Fond;
        AutoScaleMode = AutoScaleMode.None;
        // Screen scaling is applied on Load, because AutoScaleMode is None.
        this.Load += (_, _) => EchelleEcran.Applique(this);
        ClientSize = new Size(1030, 751);
        MinimumSize = new Size(800, 600);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        PositionFenetre.Memorise(this, true);
        KeyPreview = true;
        // Failure to read the executable's icon is ignored, leaving the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath); } catch { }

        // ---- Barre d'état
        var barre = new StatusStrip { SizingGrip = true, BackColor = Look.BarreEtat, ForeColor = Look.TexteTitre };
        barre.Paint += (_, e) => Ombre.DessinRelief(e.Graphics, Look.ClairCote);
        barre.MouseEnter += (_, _) => barre.Cursor = Cursors.Hand;
        barre.MouseLeave += (_, _) => barre.Cursor = Cursors.Default;
        Case1 = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        Case2 = new ToolStripStatusLabel { AutoSize = false, Width = 330, TextAlign = ContentAlignment.MiddleLeft, BorderSides = ToolStripStatusLabelBorderSides.Left };
        Case3 = new ToolStripStatusLabel { AutoSize = false, Width = 330, TextAlign = ContentAlignment.MiddleLeft, BorderSides = ToolStripStatusLabelBorderSides.Left };
        barre.Items.AddRange([Case1, Case2, Case3]);
        Case3.ToolTipText = "Cliquez pour modifier votre mot de passe";
        Case3.MouseEnter += (_, _) => Case3.ForeColor = Look.BarreEtat;
        Case3.MouseLeave += (_, _) => Case3.ForeColor = Look.TexteTitre;
        // Clicking the third status cell opens the password change, guarded like other handlers.
        Case3.Click += (_, _) => Protege(MonMotDePasse);

        // ---- Bandeau des onglets
        var bandeauOnglets = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Look.Fond, Padding = new Padding(16, 6, 16, 4) };
        var fondOnglets = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(6, 4, 0, 0), WrapContents = false };
        fondOnglets.Paint += (s, e) =>
        {
            using (System.Drawing.Pen crayon = new System.Drawing.Pen(ZalriTix.Commun.Look.Cadre))
            {
                e.Graphics.DrawRectangle(crayon, 0, 0, fondOnglets.Width - 1, fondOnglets.Height - 1);
            }
        };
        bandeauOnglets.Controls.Add(fondOnglets);
        // One button per tab, numbered from 1 so its number indexes BT_ONGLET, Volet and
        // TitresOnglets.
        for (int n = 1; n <= NbOnglets; n++)
        {
            var bt = new Button
            {
                Name = "BT_ONGLET" + n,
                Text = TitresOnglets[n],
                AutoSize = true,
                Height = 28,
                MinimumSize = new Size(110, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = FondOnglet,
                ForeColor = TexteOnglet,
                Margin = new Padding(0, 0, 4, 0),
                Padding = new Padding(6, 0, 6, 0),
                Cursor = Cursors.Hand,
                UseMnemonic = false
            }; bt.FlatAppearance.BorderSize = 0;
            {
                // numero is copied per iteration because a for-loop variable is shared by all
                // iterations. Capturing n directly would make every button open tab 3.
                int numero = n; bt.Click += (_, _) => Protege(() => AfficheOnglet(numero));
            }
            BT_ONGLET[n] = bt; fondOnglets.Controls.Add(bt);
        }

        var zoneOnglets = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 8), BackColor = Look.Fond };
        for (int n = 1; n <= NbOnglets; n++)
        {
            Volet[n] = new Panel { Dock = DockStyle.Fill, BackColor = Look.Fond, Visible = false, Name = "Volet" + n };
            // Each panel draws its own one-pixel frame inside its bounds.
            Volet[n].Paint += (s, e) => { var p = (Panel)s; using var pen = new Pen(Look.Cadre); e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); };
            zoneOnglets.Controls.Add(Volet[n]);
        }

        // ---- Menu
        var menu = ConstruitMenu();
        MainMenuStrip = menu;
        Controls.Add(zoneOnglets); Controls.Add(bandeauOnglets); Controls.Add(menu); Controls.Add(barre);
        Volet[1].Size = new Size(1000, 620); Volet[2].Size = new Size(1000, 620);
        ConstruitVoletPlanning();
        ConstruitVoletClients();
        // Registered after the scaling handler, so DeclarationsGlobales runs after scaling on the
        // same Load event.
        Load += (_, _) => Protege(DeclarationsGlobales);
        Shown += (_, _) => Protege(FinInitialisation);
        FormClosing += (_, e) => Protege(() => Fermeture(e));
        ActivationAuto.ActivationReussie += AfficheDossier;
        // ActivationAuto raises a static event, so the handler is removed on close to stop it
        // calling a closed form.
        FormClosed += (_, _) => ActivationAuto.ActivationReussie -= AfficheDossier;
    }

    /// <summary>
    /// Any exception is caught, the cursor is reset in case a wait cursor was set, and the error is
    /// shown; nothing is rethrown.
    /// </summary>
    private void Protege(System.Action traitement)
    {
        try { traitement(); }
        catch (Exception ex) { Cursor = Cursors.Default; JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    private static bool Droit(string droit) => Droits.Autorise(droit);

    private static long NbEnr(string table) => Convert.ToInt64(Bdd.Valeur($"SELECT COUNT(*) FROM {table}", []));

    private void DeclarationsGlobales()
    {
        // The TOAST key of LOGINAUTO.ini in the dossier folder gives the toast setting; the menu
        // text then offers the opposite choice.
        _casToast = (int)Outils.Val(Outils.IniLit("LOGINAUTO", "TOAST", "", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")));
        ANNULE_TOASTS.Text = _casToast == 0 ? "Ne pas faire apparaître les messages au démarrage sur l'automatisme" : "Faire apparaître les messages au démarrage sur l'automatisme";
    }

    private void FinInitialisation()
    {
        Cursor = Cursors.WaitCursor;
        // The wait cursor is reset in finally even if loading the welcome text, the dossier or tab
        // 1 fails.
        try { AfficheBienvenue(); AfficheDossier(); AfficheOnglet(1); }
        finally { Cursor = Cursors.Default; }
        var aut = Outils.IniLit("LOGINAUTO", "LOGINAUTO", "", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")).Trim();
        // Any value other than empty or "0" means automatic login is set, so its cancel menu is
        // enabled; the toast appears only when _casToast is 0.
        if (aut != "" && aut != "0")
        {
            Menu_AnnuleAutomatisme.Enabled = true;
            if (_casToast == 0) Toast.Affiche("Vous avez automatisé l'accès à SelviVia Planning sur votre profil." + Environment.NewLine + Environment.NewLine + "Si vous souhaitez annuler cet automatisme, menu ?", false, false);
        }
        // A stored dossier likewise enables its own cancel menu and, under the same setting, its
        // own toast.
        if (Globales.DossierStocké != "") { Menu_AnnuleAutomatismeDossier.Enabled = true; if (_casToast == 0) Toast.Affiche("Vous avez automatisé l'accès à SelviVia Planning pour la sélection du Dossier." + Environment.NewLine + Environment.NewLine + "Si vous souhaitez annuler cet automatisme, menu ?", false, false); }
    }

    private void MonMotDePasse()
    {
        var r = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Globales.gnUtilisateur);
        if (r == null) { Outils.Info("Aucun collaborateur n'est connecté."); return; }
        // An empty LOGIN only adds advice before the dialog; the password dialog opens in both
        // cases.
        if (Convert.ToString(r["LOGIN"]).Trim() == "") Outils.Info("Vous n'avez pas encore de mot de passe." + Environment.NewLine + Environment.NewLine + "Dans la fenêtre qui va s'ouvrir, laissez l'ancien mot de passe vide et saisissez 2 fois le mot de passe que vous souhaitez.");
        using var f = new FEN_ModifPasse(Globales.gnUtilisateur); f.ShowDialog(this);
    }
}
