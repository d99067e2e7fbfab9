/*
 * Static helpers that Analyse windows call while building their controls. Protege runs an action
 * and reports any exception through JournalErreurs instead of letting it escape. TableCochable,
 * Coche and Cochees share a grid whose cell 0 holds the checkbox state. Date places a label and a
 * DateTimePicker. Habille wraps the picker in a white panel tagged ChampDate, and ApresLibelle
 * keeps a field pushed to the right of its label. The tag lets a later Date call find the previous
 * field on the same row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;
namespace ZalriTix.Fenetres {
// Outils communs à l'espace Analyse : tableaux cochables, champs de date,
// alignement des libellés, menus contextuels.
internal static class OutilsAnalyse
{
public static readonly CultureInfo Fr = new CultureInfo("fr-FR");
// ---- Protection générale des sous-fenêtres : une exception ne ferme pas le logiciel ----
public static void Protege(Action a) {
try { a(); }
catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
}
// ---- Tableau simple avec case à cocher en première colonne ----
public static DataGridView TableCochable(Control parent, int x, int y, int l, int h, string titre) {
var t = new DataGridView { Location = new Point(x, y), Size = new Size(l, h) };
Theme.StyleTable(t);
// Surbrillance uniquement sur la case à cocher.
t.DefaultCellStyle.SelectionBackColor = Color.White;
t.DefaultCellStyle.SelectionForeColor = Color.FromArgb(51, 51, 51);
// Column order matters: the click handler, Coche and Cochees all address the checkbox as cell 0,
// while the two hidden columns are for callers.
t.Columns.Add(new DataGridViewCheckBoxColumn { Name = "COL_SEL", HeaderText = "", Width = 26 });
t.Columns.Add(new DataGridViewTextBoxColumn { Name = "COL_LIB", HeaderText = titre,
AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
t.Columns.Add(new DataGridViewTextBoxColumn { Name = "COL_ID", Visible = false });
t.Columns.Add(new DataGridViewTextBoxColumn { Name = "COL_GROUPE", Visible = false });
t.CellClick += (_, e) => {
if (e.RowIndex >= 0) {
// A click anywhere on a row flips its box. A null or non-bool value counts as unchecked, so the
// first click sets true. Header clicks have RowIndex -1 and are ignored.
t.Rows[e.RowIndex].Cells[0].Value = !(t.Rows[e.RowIndex].Cells[0].Value is bool b && b);
}
};
parent.Controls.Add(t);
return t;
}
public static void Coche(DataGridView t, bool v) {
foreach (DataGridViewRow r in t.Rows) r.Cells[0].Value = v;
}
public static List<DataGridViewRow> Cochees(DataGridView t) {
// Only cells holding bool true count; untouched rows whose cell is still null are unchecked.
return t.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[0].Value is bool b && b).ToList();
}
public static DateTimePicker Date(Control parent, string libelle, int x, int y, int largeurLib,
bool heure = false) {
var lib = new Label {
Text = libelle, Location = new Point(x, y + 4), AutoSize = true,
ForeColor = Theme.Gris, Font = Theme.Police
};
// Le libellé se cale après le champ date qui le précède sur la même rangée.
var precedent = parent.Controls.OfType<Panel>().Where(p =>
p.Tag as string == "ChampDate"
&& Math.Abs(p.Top - y) < 6 && p.Left < x)
.OrderByDescending(p => p.Left).FirstOrDefault();
parent.Controls.Add(lib);
// The previous field is the ChampDate panel with the largest Left still left of x and a Top within
// 5 pixels of y; the new label is pushed 4 pixels past it only if it overlaps.
if (precedent != null) ApresLibelle(precedent, lib, false, 4);
// With heure, the picker shows date and time in a custom format and gets a 150-pixel frame instead
// of 110.
var d = new DateTimePicker {
Format = heure ? DateTimePickerFormat.Custom : DateTimePickerFormat.Short,
CustomFormat = heure ? "dd/MM/yyyy HH:mm" : null,
Location = new Point(x + largeurLib, y)
};
parent.Controls.Add(d);
// Habille moves the picker into a panel, so the label alignment acts on that panel; the returned
// picker now lives inside it.
var hote = Habille(d, heure ? 150 : 110);
ApresLibelle(lib, hote, false, 8);
return d;
}
// Le cadre blanc à coins carrés qui unit saisie et flèche.
public static Panel Habille(DateTimePicker d, int largeur) {
// Precondition: the picker must already have a parent, since the frame takes its place there.
Control parent = d.Parent!;
var hote = new Panel {
Location = d.Location, Size = new Size(largeur, 26), BackColor = Color.White,
Anchor = d.Anchor,
// Repère du cadre blanc : permet de retrouver le champ précédent d'une même rangée.
Tag = "ChampDate"
};
hote.Paint += (_, e) => {
// The control is first cleared to the parent's real background, so the area outside the drawn zone
// blends in.
e.Graphics.Clear(Theme.FondReel(parent));
Theme.DessineZone(e.Graphics, new Rectangle(0, 0, hote.Width - 1, hote.Height - 1),
Color.White, Theme.BordureChamp);
};
// The picker's child index is saved and given to the panel, so the frame keeps the picker's
// stacking position.
int i = parent.Controls.GetChildIndex(d);
parent.Controls.Remove(d);
d.Font = Theme.Police;
d.Width = largeur - 4;
// The picker is centred vertically in the 26-pixel frame: a 22-pixel picker sits at y = 2. A
// taller picker is pinned at 0.
d.Location = new Point(2, Math.Max(0, (hote.Height - d.Height) / 2));
// Clipping one pixel on every side hides the picker's own border so only the frame's border shows.
// The region is fixed in pixels, so the SizeChanged handler rebuilds it after each resize.
d.Region = new Region(new Rectangle(1, 1, d.Width - 2, d.Height - 2));
d.SizeChanged += (_, _) => d.Region = new Region(new Rectangle(1, 1, d.Width - 2, d.Height - 2));
hote.Controls.Add(d);
parent.Controls.Add(hote);
parent.Controls.SetChildIndex(hote, i);
return hote;
}
// Un champ cadre calé après un libellé : un libellé trop long (ou agrandi par l'échelle du
// moniteur) cacherait son cadre blanc. Le bord gauche du champ suit donc le libellé.
public static void ApresLibelle(Control libelle, Control zone, bool garderDroite, int ecart = 8) {
void Aligne() {
// Does nothing while EchelleEcran.EnCours is set.
if (EchelleEcran.EnCours) return;
bool echelleFaite = EchelleEcran.EstFaite(libelle.FindForm());
// Before the form is scaled, an auto-sized label's width is divided by Facteur and the gap stays
// raw. For example, with Facteur 1.5, Left 10, Width 150 and gap 8, the end is 10 + 100 + 8 = 118.
// After scaling, the width is used as is and the gap goes through Px.
float facteurLibelle = echelleFaite
? 1
: (libelle is Label etiquette && etiquette.AutoSize ? EchelleEcran.Facteur : 1);
int fin = libelle.Left + (int)Math.Ceiling(libelle.Width / facteurLibelle)
+ (echelleFaite ? EchelleEcran.Px(ecart) : ecart);
// A field is only ever moved right; one already past the label's end is left alone.
if (fin <= zone.Left) return;
// garderDroite keeps the right edge fixed and narrows the field, never below 40 pixels. Otherwise
// the whole field shifts right and keeps its width.
if (garderDroite) {
int droit = zone.Right;
zone.SetBounds(fin, zone.Top, Math.Max(40, droit - fin), zone.Height);
}
else {
zone.Left = fin;
}
}
// Alignment runs again whenever the label changes size or position, so new text or later scaling
// still pushes the field.
libelle.SizeChanged += (_, _) => Aligne();
libelle.LocationChanged += (_, _) => Aligne();
Aligne();
}
// Menu contextuel d'une zone de texte : « Nouvel alinéa » ajoute en fin de texte une ligne
// commençant par la signature et la date.
public static void MenuAlinea(ChampSaisie champ, ContextMenuStrip menu = null) {
// A supplied menu is not attached here. Only when none is passed is a new one created and set on
// the text box.
if (menu == null) {
menu = new ContextMenuStrip { Font = Theme.Police };
champ.Saisie.ContextMenuStrip = menu;
}
// The item is inserted at index 0, so it heads the menu even if other items exist. Its handler
// runs through Protege, so a failure is reported instead of thrown.
menu.Items.Insert(0, new ToolStripMenuItem("Nouvel alinéa", null, (_, _) => Protege(() => {
// The header is a bullet, gsGPWPersonne, the date as dd/MM/yyyy and the time as HH:mm, followed by
// a colon.
string entete = "• " + Globales.gsGPWPersonne + " "
+ DateTime.Today.ToString("dd/MM/yyyy") + " - " + DateTime.Now.ToString("HH:mm") + " : ";
// Empty text gets the header alone; otherwise the header starts a new line after the existing
// text.
champ.Valeur = champ.Valeur == "" ? entete : champ.Valeur + Environment.NewLine + entete;
champ.Saisie.Focus();
// The caret goes after the header and is scrolled into view, so typing continues from there.
champ.Saisie.SelectionStart = champ.Valeur.Length;
champ.Saisie.ScrollToCaret();
})));
}
public static string Txt(object v) {
// DBNull and null give an empty string; any other value is converted and trimmed, so " 12 " gives
// "12".
return v is DBNull || v == null ? "" : Convert.ToString(v).Trim();
}
}
}
