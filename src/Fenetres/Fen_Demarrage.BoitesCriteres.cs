/*
 * Builds the left-hand criteria boxes of the start and planning window and switches between them.
 * Small factories create titled panels, buttons, a draggable button and three-column checkable
 * tables. The resource box splits a group table from a resource table, the type box holds one
 * table, and the client box drives VarClient. Toggling a row, or pressing Tous or Aucun, runs the
 * section's change handler through Protege, but row clicks are ignored while _remplissage is set.
 * AfficheBoite shows one of the three boxes and restacks the tab buttons around it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Écran de démarrage et de planning, à boîtes à onglets :
    /// Boîte 1 - Choix Ressources ; Boîte 2 - Choix Type de tâche ; Boîte 3 - Choix Client.
    /// </summary>
    public partial class Fen_Demarrage : Form
    {
        /// <summary>Cadre à titre en bas.</summary>
        private static Panel Groupe(Control parent, string titre, int x, int y, int l, int h)
        {
            Panel p = new Panel { Location = new Point(x, y), Size = new Size(l, h), BackColor = Color.White };
            p.Paint += (_, e) =>
            {
                // f is the screen-scaled height of the title strip along the bottom edge; at a
                // scale where Px(21) gives 21 on a 100-pixel-high panel, the strip fills y 79 to
                // 99 and the dividing line sits at y 79.
                int f = EchelleEcran.Px(21);
                using (SolidBrush fond = new SolidBrush(Look.FondTitre))
                    e.Graphics.FillRectangle(fond, 0, p.Height - f, p.Width, f);
                using (Pen pen = new Pen(Look.Cadre))
                {
                    // DrawRectangle paints one pixel beyond the given size, so the width and
                    // height are reduced by one to keep the right and bottom edges inside the
                    // panel.
                    e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
                    e.Graphics.DrawLine(pen, 0, p.Height - f, p.Width, p.Height - f);
                    // NoPrefix makes an ampersand in the title display as itself instead of
                    // underlining the next character.
                    TextRenderer.DrawText(e.Graphics, titre, Theme.Police,
                        new Rectangle(0, p.Height - f, p.Width, f), Look.TexteTitre,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
            };
            parent.Controls.Add(p);
            return p;
        }

        private BoutonCampinGest Bouton(Control parent, string texte, int x, int y, int l, int h,
            string aide, ToolTip bulle, AnchorStyles ancre = AnchorStyles.Top | AnchorStyles.Left)
        {
            BoutonCampinGest b = new BoutonCampinGest
            {
                Text = texte, Location = new Point(x, y), Size = new Size(l, h), Anchor = ancre
            };
            // An empty help string means no tooltip is registered, and bulle is not touched in
            // that case.
            if (aide != "") bulle.SetToolTip(b, aide);
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Image du bouton tournée d'un quart de tour ; le texte du bouton est effacé.
        /// </summary>
        private static void FlecheTournee(Button b, string image)
        {
            // If the image cannot be loaded, the button is left as it was and keeps its text.
            Image source = ImagesCampinGest.Charge(image, 0);
            if (source == null) return;
            // The rotation is applied to a new Bitmap built from the loaded image, not to the
            // loaded image itself; Rotate90FlipNone turns it a quarter turn clockwise.
            Bitmap tournee = new Bitmap(source);
            tournee.RotateFlip(RotateFlipType.Rotate90FlipNone);
            b.Image = tournee;
            b.Text = "";
        }

        /// <summary>
        /// Petit bouton plat sur fond blanc.
        /// Sans image, le bouton affiche son libellé.
        /// </summary>
        private static Button PetitBoutonImage(Control parent, string image, int x, int y, string aide, ToolTip bulle,
            string texte = "")
        {
            // The 28 by 26 size is not passed through EchelleEcran, unlike the sizes in LigneType
            // and the title strip.
            Button b = new Button
            {
                Location = new Point(x, y),
                Size = new Size(28, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                Image = image == "" ? null : ImagesCampinGest.Charge(image, 0),
                TabStop = false,
                Cursor = Cursors.Hand
            };
            // The label is used when the image name is empty or the image fails to load, so the
            // button is never blank if texte is given.
            if (b.Image == null) b.Text = texte;
            b.FlatAppearance.BorderColor = Theme.Bordure;
            // The tooltip is set unconditionally, so bulle must be non-null here, unlike in
            // Bouton.
            bulle.SetToolTip(b, aide);
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>Bouton à image que l'on fait glisser ; il transporte la donnée indiquée.</summary>
        internal static BoutonCampinGest BoutonAGlisser(string image, Point position, AnchorStyles ancrage, string donnee,
            string aide, ToolTip bulle)
        {
            // The button is returned without being added to any parent; the caller places it.
            BoutonCampinGest b = new BoutonCampinGest
            {
                Location = position,
                Size = new Size(44, 29),
                Anchor = ancrage,
                Image = ImagesCampinGest.Charge(image, 0),
                Cursor = Cursors.Hand, TabStop = false
            };
            bulle.SetToolTip(b, aide);
            // A left-button press starts a copy drag carrying donnee as a plain string; DoDragDrop
            // does not return until the drop ends, and drop targets must accept Copy and read
            // string data.
            b.MouseDown += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    b.DoDragDrop(donnee, DragDropEffects.Copy);
            };
            return b;
        }

        #region Boîtes

        private void ConstruitBoiteRessources(Panel p, ToolTip bulle)
        {
            // Groupe et Ressource sont séparés par un SplitContainer horizontal déplaçable ;
            // sa position est mémorisée.
            SplitContainer split = new SplitContainer
            {
                Name = "SPLIT_Boite1",
                Orientation = Orientation.Horizontal,
                SplitterWidth = 5,
                BackColor = Theme.Separateur,
                TabStop = false,
                Dock = DockStyle.Fill,
                Panel1MinSize = 80, Panel2MinSize = 80
            };
            split.Panel1.BackColor = Color.White;
            split.Panel2.BackColor = Color.White;
            // The scaled bottom padding of the upper pane and top padding of the lower pane leave
            // a white gap on each side of the splitter bar.
            split.Panel1.Padding = new Padding(0, 0, 0, EchelleEcran.Px(12));
            split.Panel2.Padding = new Padding(0, EchelleEcran.Px(12), 0, 0);

            Panel barreGroupes = new Panel { Dock = DockStyle.Bottom, Height = 22 };
            TABLE_GROUPE = TableCochable(split.Panel1, "Groupe", "Cliquez pour sélectionner/desélectionner un groupe", bulle);
            // BasculeLigne returns false for header clicks and during filling, so GroupeModifie
            // runs only after a real user toggle.
            TABLE_GROUPE.CellClick += (_, e) => { if (BasculeLigne(TABLE_GROUPE, e.RowIndex)) Protege(GroupeModifie); };
            Bouton(barreGroupes, "Tous", 0, 0, 80, 21, "Sélectionner tous les groupes", bulle).Click +=
                (_, _) => Protege(() => { Coche(TABLE_GROUPE, true); GroupeModifie(); });
            Bouton(barreGroupes, "Aucun", 82, 0, 80, 21, "Ne pas sélectionner de groupe", bulle).Click +=
                (_, _) => Protege(() => { Coche(TABLE_GROUPE, false); GroupeModifie(); });
            split.Panel1.Controls.Add(barreGroupes);
            // Docked controls are laid out from the back of the z-order forward, so bringing the
            // Fill table to the front makes it take only the space left above the bottom button
            // bar.
            TABLE_GROUPE.BringToFront();

            Panel barreRessources = new Panel { Dock = DockStyle.Bottom, Height = 22 };
            TABLE_RESSOURCE = TableCochable(split.Panel2, "Ressource", "Cliquez pour sélectionner/desélectionner une ressource", bulle);
            TABLE_RESSOURCE.CellClick += (_, e) => { if (BasculeLigne(TABLE_RESSOURCE, e.RowIndex)) Protege(RessourceModifiee); };
            Bouton(barreRessources, "Tous", 0, 0, 80, 21, "Sélectionner toutes les ressources", bulle).Click +=
                (_, _) => Protege(() => { Coche(TABLE_RESSOURCE, true); RessourceModifiee(); });
            Bouton(barreRessources, "Aucun", 82, 0, 80, 21, "Ne pas sélectionner de ressources", bulle).Click +=
                (_, _) => Protege(() => { Coche(TABLE_RESSOURCE, false); RessourceModifiee(); });
            split.Panel2.Controls.Add(barreRessources);
            TABLE_RESSOURCE.BringToFront();
            p.Controls.Add(split);
            // The distance is set after the split is added to p, giving the group table an initial
            // upper pane of 180 pixels, within the 80-pixel minimums of both panes.
            split.SplitterDistance = 180;

            SeparateurDirect.Active(split, null);
            MemoireSeparateurs.Active(split);
        }

        private void ConstruitBoiteTypes(Panel p, ToolTip bulle)
        {
            // Same layout as the resource box in a single panel: a bottom bar with Tous and Aucun
            // and a fill table brought to the front.
            Panel l = new Panel { Dock = DockStyle.Bottom, Height = 22 };
            TABLE_TYPE = TableCochable(p, "Type de tâche", "Cliquez pour sélectionner/desélectionner un type de tâche", bulle);
            TABLE_TYPE.CellClick += (_, e) => { if (BasculeLigne(TABLE_TYPE, e.RowIndex)) Protege(TypeModifie); };
            Bouton(l, "Tous", 0, 0, 80, 21, "Sélectionner tous les types de tâches", bulle).Click +=
                (_, _) => Protege(() => { Coche(TABLE_TYPE, true); TypeModifie(); });
            Bouton(l, "Aucun", 82, 0, 80, 21, "Ne pas sélectionner de Type de Tâches", bulle).Click +=
                (_, _) => Protege(() => { Coche(TABLE_TYPE, false); TypeModifie(); });
            p.Controls.Add(l);
            TABLE_TYPE.BringToFront();
        }

        private void ConstruitBoiteClient(Panel p, ToolTip bulle)
        {
            // The fixed 160 by 60 size makes the sentence wrap inside the box; UseMnemonic false
            // keeps any ampersand in TermeAffaire visible.
            p.Controls.Add(new Label
            {
                Text = "A l'aide de la liste ci-dessous, vous pouvez filtrer l'affichage du planning " +
                       "par fiche (" + TermeAffaire.Min + ").",
                Location = new Point(4, 8), Size = new Size(160, 60),
                ForeColor = Theme.Texte, UseMnemonic = false
            });
            p.Controls.Add(new Label
            {
                Text = TermeAffaire.Nom + " :", Location = new Point(4, 70), AutoSize = true,
                ForeColor = Theme.Gris
            });
            // The combo has no caption of its own because the label above it serves as the
            // caption.
            Combo_Client = new ChampCombo { Libelle = "", LargeurLibelle = 0, Location = new Point(4, 90), Size = new Size(134, 26) };
            Combo_Client.SelectionLigne += (_, _) => Protege(() =>
            {
                // A null value is read as 0, and 0 is stored as a null VarClient, meaning no
                // client filter; any other number becomes the filter before AjoutEnleveressource
                // is called.
                long num = Convert.ToInt64(Combo_Client.Valeur ?? 0L);
                VarClient = num == 0L ? null : num;
                AjoutEnleveressource();
            });
            p.Controls.Add(Combo_Client);
            PetitBoutonImage(p, "IA_Rechercher_Bleu_16.png", 140, 90, "Rechercher (" + TermeAffaire.Min + ")", bulle).Click +=
                (_, _) => Protege(() =>
                {
                    // The search dialog is disposed after use; a cancel or a zero client number
                    // leaves the current filter unchanged.
                    using (Fen_SelectClient f = new Fen_SelectClient())
                        if (f.ShowDialog(this) == DialogResult.OK && f.NumClient != 0L)
                        {
                            // Both the combo and VarClient are set here, so the displayed value
                            // and the filter agree.
                            Combo_Client.Valeur = f.NumClient;
                            VarClient = f.NumClient;
                            AjoutEnleveressource();
                        }
                });
            // Clears the combo and VarClient together, then refreshes through
            // AjoutEnleveressource.
            Bouton(p, "Aucun filtrage", 4, 124, 160, 24, "Annuler le filtrage (" + TermeAffaire.Min + ")", bulle).Click +=
                (_, _) => Protege(() => { Combo_Client.Valeur = 0L; VarClient = null; AjoutEnleveressource(); });
        }

        /// <summary>Remplit la liste de la boîte Client.</summary>
        private void RemplitClientsPlanning()
        {
            // Loads every client ordered by name, with NOM shown and NUMCLIENT as value; "<Aucun>"
            // is passed as the text for the empty entry.
            Combo_Client.Remplit(Bdd.Requete("SELECT NUMCLIENT, NOM FROM CLIENT ORDER BY NOM"), "NOM", "NUMCLIENT", "<Aucun>");
            // Restores the current filter in the freshly filled list, selecting 0 when no client
            // is filtered.
            Combo_Client.Valeur = VarClient ?? 0L;
        }

        /// <summary>Tableau à case à cocher, avec une colonne libellé et une colonne identifiant masquée.</summary>
        private static DataGridView TableCochable(Control parent, string titre, string aide, ToolTip bulle)
        {
            // Column order matters: 0 is the checkbox, 1 the label and 2 the hidden id, and
            // BasculeLigne, Coche, IdsCoches and TextesCoches use these positions.
            DataGridView t = new DataGridView { Dock = DockStyle.Fill };
            Theme.StyleTable(t);
            // Bordure fine autour du tableau.
            t.BorderStyle = BorderStyle.None;
            t.Paint += (_, e) =>
            {
                using (Pen pn = new Pen(Theme.Bordure))
                    e.Graphics.DrawRectangle(pn, 0, 0, t.Width - 1, t.Height - 1);
            };
            // The border is drawn in Paint at the current size, so a resize repaints the whole
            // grid to avoid stale edge lines.
            t.Resize += (_, _) => t.Invalidate();
            t.ColumnHeadersDefaultCellStyle.BackColor = Edition.CouleurEnteteTable;
            t.ColumnHeadersDefaultCellStyle.SelectionBackColor = Edition.CouleurEnteteTable;
            t.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // Sélectionner une ligne ne doit pas la repeindre en bleu.
            t.DefaultCellStyle.SelectionBackColor = Color.White;
            // Alternating rows keep their light grey when selected instead of turning white.
            t.AlternatingRowsDefaultCellStyle.SelectionBackColor = Theme.GrisClair;
            t.DefaultCellStyle.SelectionForeColor = Theme.Texte;
            t.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            t.RowTemplate.Height = EchelleEcran.Px(22);
            t.Columns.Add(new DataGridViewCheckBoxColumn { Name = "COL_SEL", HeaderText = "", Width = 26 });
            t.Columns.Add(new DataGridViewTextBoxColumn { Name = "COL_VAL", HeaderText = titre, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            // The id column is typed long so that IdsCoches can convert it directly.
            t.Columns.Add(new DataGridViewTextBoxColumn { Name = "COL_ID", Visible = false, ValueType = typeof(long) });
            bulle.SetToolTip(t, aide);
            parent.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// Un clic dans une cellule bascule la case à cocher de la ligne, sauf pendant le remplissage.
        /// </summary>
        private bool BasculeLigne(DataGridView t, int ligne)
        {
            // A negative index is a click on the column header, which must not toggle anything.
            if (_remplissage || ligne < 0) return false;
            DataGridViewCell c = t.Rows[ligne].Cells[0];
            object ancienne = t.Rows[ligne].Cells[0].Value;
            // Any value other than true becomes true, and true becomes false; for example, an
            // empty cell (null) is checked on the first click.
            c.Value = !(ancienne is bool b && b);
            // Returning true tells the caller to run the section's change handler.
            return true;
        }

        private static void Coche(DataGridView t, bool valeur)
        {
            // Sets every row without checking _remplissage; the callers run the change handler
            // themselves afterwards.
            foreach (DataGridViewRow r in t.Rows)
                r.Cells[0].Value = valeur;
        }

        /// <summary>Identifiants des lignes cochées.</summary>
        private static List<long> IdsCoches(DataGridView t)
        {
            // Only cells holding the boolean true count, so unset (null) checkboxes are treated as
            // unchecked; ids come back in grid row order.
            return t.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells[0].Value is bool b && b)
                .Select(r => Convert.ToInt64(r.Cells[2].Value))
                .ToList();
        }

        /// <summary>Libellés des lignes cochées.</summary>
        private static List<string> TextesCoches(DataGridView t)
        {
            // Convert.ToString turns a null label into an empty string, so the list has one entry
            // per checked row.
            return t.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells[0].Value is bool b && b)
                .Select(r => Convert.ToString(r.Cells[1].Value))
                .ToList();
        }

        #endregion

        /// <summary>
        /// The low byte becomes red, the next green and the third blue, and the top byte is ignored
        /// with opaque alpha; for example, 0x336699 gives red 153, green 102, blue 51.
        /// </summary>
        private static Color CouleurWinDev(int c) =>
            Color.FromArgb(c & 0xFF, (c >> 8) & 0xFF, (c >> 16) & 0xFF);

        /// <summary>Lundi de la semaine de la date donnée.</summary>
        internal static DateTime Lundi(DateTime d)
        {
            // DayOfWeek runs from Sunday 0 to Saturday 6, and adding 6 modulo 7 gives Monday 0
            // through Sunday 6; Wednesday gives 2 days back, and Sunday gives 6, so Sunday belongs
            // to the week of the preceding Monday.
            int recul = ((int)d.DayOfWeek + 6) % 7;
            // The time of day is dropped, so the result is midnight on that Monday.
            return d.Date.AddDays(-recul);
        }

        /// <summary>
        /// Number of days shown per week: 5 when Rad5Jours is checked, otherwise 7.
        /// </summary>
        private int NbJoursSemaine => Rad5Jours.Checked ? 5 : 7;

        /// <summary>
        /// Ligne de type de tâche : case carrée de la couleur du type, nom du type,
        /// clic pour le choisir comme type actif, et glissable sur le planning ("TYPE:id").
        /// </summary>
        internal static Panel LigneType(long id, string libelle, Color couleur, bool choisi, ToolTip bulle,
            Action<long> choix)
        {
            int taille = EchelleEcran.Px(11);
            int x0 = EchelleEcran.Px(2);
            int xt = EchelleEcran.Px(18);
            // Tag holds the id, so MouseDown can find this row among its siblings when it
            // highlights the chosen type.
            Panel l = new Panel
            {
                Size = new Size(EchelleEcran.Px(230), EchelleEcran.Px(18)),
                Margin = new Padding(0), Cursor = Cursors.Hand,
                Tag = id, BackColor = choisi ? FondTypeChoisi : Color.White
            };
            l.Paint += (_, e) =>
            {
                // Centres the colour square vertically; with an 18-pixel row and an 11-pixel
                // square, y is 3.
                int y = (l.Height - taille) / 2;
                using (SolidBrush b = new SolidBrush(couleur))
                    e.Graphics.FillRectangle(b, x0, y, taille, taille);
                // The outline is drawn one pixel larger than the fill, framing the colour square
                // in grey.
                using (Pen pen = new Pen(Color.FromArgb(150, 150, 150)))
                    e.Graphics.DrawRectangle(pen, x0, y, taille, taille);
                TextRenderer.DrawText(e.Graphics, libelle, Theme.Police, new Rectangle(xt, 0, l.Width - xt, l.Height),
                    Theme.Texte, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            };
            bulle.SetToolTip(l, libelle + " : faites glisser ce type sur le planning pour créer une tâche");
            l.MouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // Every sibling is repainted: the one whose boxed long Tag equals id gets
                // FondTypeChoisi, and all others become white.
                foreach (Control c in l.Parent.Controls)
                    c.BackColor = Equals(c.Tag, id) ? FondTypeChoisi : Color.White;
                // The choice is reported before the drag starts, because DoDragDrop blocks until
                // the drop ends.
                choix(id);
                // The payload is a string such as "TYPE:42" for id 42.
                l.DoDragDrop("TYPE:" + id, DragDropEffects.Copy);
            };
            return l;
        }

        private void AfficheBoite(int n)
        {
            // _boite and _boiteBouton are indexed from 1 to 3, so each needs at least four slots.
            for (int i = 1; i <= 3; i++)
            {
                _boite[i].Visible = i == n;
                // The active tab gets a fixed highlight colour with white text; the others use
                // FondOnglet and TexteOnglet.
                _boiteBouton[i].BackColor = i == n ? Color.FromArgb(51, 102, 153) : FondOnglet;
                _boiteBouton[i].ForeColor = i == n ? Color.White : TexteOnglet;
            }

            // Les onglets après la boîte affichée vont en bas, les autres en haut.
            for (int i = n + 1; i <= 3; i++)
            {
                // Each later tab is sent to the back in turn, so tab 3 ends up furthest back and
                // is docked first, at the very bottom, with the other later tabs stacked above it.
                _boiteBouton[i].Dock = DockStyle.Bottom;
                _boiteBouton[i].SendToBack();
            }

            for (int i = n; i >= 1; i--)
            {
                // Walking down from n and sending each tab to the back puts tab 1 furthest back,
                // so it docks first at the top, followed by tabs 2 to n; for n = 2, tabs 1 and 2
                // sit at the top and tab 3 at the bottom.
                _boiteBouton[i].Dock = DockStyle.Top;
                _boiteBouton[i].SendToBack();
            }

            // Bringing the shown box to the front places it after the tabs in layout order, so
            // when docked it takes the space left between the two tab stacks.
            _boite[n].BringToFront();
        }
    }
}
