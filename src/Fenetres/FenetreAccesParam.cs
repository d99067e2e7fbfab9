/*
 * Base dialog for typing an admin password, with an optional on-screen keyboard. The constructor
 * builds the field, the OK and Cancel buttons and the keyboard. Subclasses supply only the
 * expected password and the message shown when no password exists. The static Ouvre shows a dialog
 * modally, disposes it, and returns Resultat, which becomes true only after an exact match.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;
namespace ZalriTix.Fenetres {
public abstract class FenetreAccesParam : Form {
protected readonly ChampSaisie Sai_PassWord;
readonly ClavierTactile FI_CLAVIER;
protected FenetreAccesParam(string titre) {
Text = titre;
Name = GetType().Name;
FormBorderStyle = FormBorderStyle.FixedSingle;
MaximizeBox = false;
MinimizeBox = false;
ShowInTaskbar = false;
StartPosition = FormStartPosition.CenterScreen;
AutoScaleMode = AutoScaleMode.None;
// This handler is registered before AdapteClavier, so screen scaling runs first on Load.
Load += (_, _) => { Commun.EchelleEcran.Applique(this); };
BackColor = Color.White;
Font = Theme.Police;
ClientSize = new Size(1018, 416);
PositionFenetre.Memorise(this);
Sai_PassWord = new ChampSaisie {
Name = "Sai_PassWord", Location = new Point(13, 15), Size = new Size(548, 33),
Libelle = "Mot de passe", LargeurLibelle = 125, MaxLength = 250, TabIndex = 0
};
Sai_PassWord.Saisie.UseSystemPasswordChar = true;
Controls.Add(Sai_PassWord);
var ok = new Button { Name = "OK", Text = "OK", Location = new Point(903, 12), Size = new Size(110, 45), TabIndex = 1 };
Theme.StyleBoutonAction(ok, "IA_ok_gris_24.png", 8);
var annuler = new Button { Name = "Annuler", Text = "Annuler", Location = new Point(903, 63), Size = new Size(110, 45), TabIndex = 2 };
Theme.StyleBoutonAction(annuler, "IA_annuler_gris_24.png", 8);
Controls.Add(ok);
Controls.Add(annuler);
AcceptButton = ok;
CancelButton = annuler;
FI_CLAVIER = new ClavierTactile {
Name = "FI_CLAVIER", Location = new Point(-1, 129), Size = new Size(1020, 286), TabStop = false
};
Controls.Add(FI_CLAVIER);
// The keyboard types into its ChampDestination; the next line sets it before the field ever has
// focus.
Sai_PassWord.Saisie.Enter += (_, _) => FI_CLAVIER.ChampDestination = Sai_PassWord.Saisie;
FI_CLAVIER.ChampDestination = Sai_PassWord.Saisie;
ok.Click += (_, _) => OK_Clic();
// Cancel, Escape through CancelButton, or closing the window all leave Resultat false.
annuler.Click += (_, _) => { Resultat = false; Close(); };
Load += AdapteClavier;
Shown += (_, _) => Sai_PassWord.Saisie.Focus();
}
public bool Resultat { get; private set; }
protected abstract string MotDePasseAttendu();
protected virtual string MessageIndisponible { get { return "Le mot de passe saisi n'est pas correct."; } }
void OK_Clic() {
string entree = Sai_PassWord.Saisie.Text;
// Spaces are removed only for this emptiness check. The comparison below uses the raw text, so
// leading or trailing spaces cause a mismatch.
if (entree.Replace(" ", "") == "") {
Commun.Outils.Info("Vous n'avez rien saisi.");
Sai_PassWord.Saisie.Focus();
return;
}
string attendu = MotDePasseAttendu();
// An empty expected password means no code is configured: the subclass message is shown and the
// dialog stays open.
if (attendu == "") { Commun.Outils.Info(MessageIndisponible); return; }
// The ordinal comparison requires case and accents to match exactly. A wrong entry keeps the
// dialog open for another try.
if (string.Equals(entree, attendu, StringComparison.Ordinal)) {
Resultat = true;
Close();
return;
}
Commun.Outils.Info("Le mot de passe saisi n'est pas correct.");
}
protected static bool Ouvre(IWin32Window parent, FenetreAccesParam f) {
// The form is disposed after ShowDialog returns; Resultat is an auto-property, so it can still be
// read at that point.
using (f) {
f.ShowDialog(parent);
return f.Resultat;
}
}
void AdapteClavier(object? s, EventArgs e) {
if (Commun.Globales.bNePasUtiliseClavierVirtuel || !Commun.Edition.ClavierVirtuel) {
FI_CLAVIER.Visible = false;
// Without the keyboard, the window loses the keyboard's 286-pixel height: 416 - 286 leaves 130
// pixels for the field and buttons.
ClientSize = new Size(ClientSize.Width, ClientSize.Height - 286);
}
else {
Commun.Outils.VerifClavier();
}
}
}
}
