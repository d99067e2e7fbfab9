/*
 * Entry point and startup sequence. Command-line options run service, installation or database
 * tasks, then exit before any window. Otherwise a session mutex keeps a single instance, and a
 * second launch brings the existing one forward instead. Then settings, UI setup, dossier choice,
 * database upgrade, licence checks and login run in that order, and any refusal ends Main. A
 * splash form stays up until the main window's Shown event closes it.
 */
namespace ZalriTix {
internal static class Program {
/// <summary>
/// Holds the elapsed milliseconds at the previous Etape call, measured on _chrono, which starts
/// when the class is initialised. Example: a total of 1200 ms after 900 ms logs a step of 300 ms.
/// </summary>
static long _precedent;
static readonly System.Diagnostics.Stopwatch _chrono = System.Diagnostics.Stopwatch.StartNew();
/// <summary>
/// Win32 ShowWindow command that restores a minimised window.
/// </summary>
const int SW_RESTORE = 9;
[System.Runtime.InteropServices.DllImport("user32.dll")]
static extern bool SetForegroundWindow(nint hWnd);
[System.Runtime.InteropServices.DllImport("user32.dll")]
static extern bool ShowWindow(nint hWnd, int nCmdShow);
[System.Runtime.InteropServices.DllImport("user32.dll")]
static extern bool IsIconic(nint hWnd);
[System.STAThread]
static void Main(string[] args) {
if (args.Length > 0) {
// Only the first argument is read, trimmed and compared case-insensitively; an unknown option
// falls through to a normal start.
string option = args[0].Trim().ToLowerInvariant();
if (option == "/service") {
// Runs under the service control manager; Run blocks until the service stops, and Main then
// returns without any UI.
System.ServiceProcess.ServiceBase.Run(new Commun.ServiceLicence());
return;
}
if (option == "/installservice" || option == "/desinstallservice") {
// Install and uninstall need administrator rights. Without them, the same option is relaunched
// elevated and this process ends.
if (!Commun.ServiceLicence.EstAdministrateur()) {
Commun.ServiceLicence.RelanceEnAdministrateur(option);
return;
}
if (option == "/installservice") {
// MotDePasseServeur.Prepare is called before installing the service; uninstalling skips it.
Commun.MotDePasseServeur.Prepare();
Commun.ServiceLicence.Installe();
}
else
Commun.ServiceLicence.Desinstalle();
return;
}
if (option == "/installserveur") {
if (!Commun.ServiceLicence.EstAdministrateur()) {
Commun.ServiceLicence.RelanceEnAdministrateur(option);
return;
}
Commun.InstallationServeur.Installe();
return;
}
if (option == "/initsysdba") {
// The value returned by InitialiseSysdba becomes the process exit code; no window is shown.
System.Environment.ExitCode = Commun.InstallationServeur.InitialiseSysdba();
return;
}
}
// The Local\ prefix scopes the mutex to the session. premiere is false when another process
// already owns it, and using keeps it held until Main returns.
using var instance = new System.Threading.Mutex(true, "Local\\SOFTYGESTPLANNING2_Instance", out bool premiere);
if (!premiere) {
ActiveInstanceExistante();
return;
}
// Settings must be loaded first: the Firebird password check further down reads
// Parametres.MotDePasse.
Commun.Parametres.Charger();
string cleSyncfusion = Commun.SecretsDll.Lit("CleSyncfusion");
// An empty key from SecretsDll skips license registration.
if (cleSyncfusion != "")
Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(cleSyncfusion);
Syncfusion.Windows.Forms.LocalizationProvider.Provider = new Commun.TraductionSyncfusion();
ApplicationConfiguration.Initialize();
Commun.CasesTelralor.Active();
// CatchException sends UI-thread exceptions to the ThreadException handler, which shows them
// through JournalErreurs instead of ending the process. This mode must be set before the first
// window is created.
System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
System.Windows.Forms.Application.ThreadException += (_, e) =>
Commun.JournalErreurs.Affiche(e.Exception, "Une erreur est survenue dans la fenêtre");
Commun.BaseExemple.InstalleSiPremierLancement();
using (var societe = new Fenetres.Fen_ChoixSociete())
if (societe.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
// A local, non-embedded Firebird server needs the SYSDBA password from connexion.ini. An empty
// value, or the fixed text compared on the next line, stops startup with a message.
if (Commun.Bdd.BaseLocale && !Commun.Bdd.Embarque) {
if (Commun.Parametres.MotDePasse == "" ||
Commun.Parametres.MotDePasse == "METTRE_MOT_DE_PASSE_ICI") {
Commun.Outils.Erreur("Indiquez le mot de passe Firebird (SYSDBA) dans le fichier connexion.ini," +
System.Environment.NewLine + "à côté de " + System.IO.Path.GetFileName(System.Environment.ProcessPath) + ".");
return;
}
}
try {
// Upgrade first, then procedure creation, then the version record. IndexNonCrees lists unique keys
// blocked by duplicate rows; they are reported, but startup continues.
Commun.Bdd.MetAJourBase();
Commun.Procedures.CreationBases();
Commun.Dossiers.EcritVersion();
if (Commun.Bdd.IndexNonCrees.Count > 0)
Commun.Outils.Erreur("Certaines clés uniques n'ont pas pu être créées (valeurs en double dans la base) :" +
System.Environment.NewLine + System.Environment.NewLine + string.Join(System.Environment.NewLine, Commun.Bdd.IndexNonCrees));
}
catch (Commun.VersionPosteException ex) {
// A VersionPosteException shows its own message and stops. Any other failure gets the generic
// message with connection hints.
Commun.Outils.Erreur(ex.Message);
return;
}
catch (System.Exception ex) {
Commun.Outils.Erreur("Impossible d'ouvrir ou de mettre à jour la base Firebird." + System.Environment.NewLine
+ System.Environment.NewLine + ex.Message + System.Environment.NewLine + System.Environment.NewLine
+ "Vérifiez que Firebird est installé et démarré, et le mot de passe dans connexion.ini.");
return;
}
if (!Commun.Licence.ControleDemarrage()) return;
// CS mode calls ControleAcces, and every other mode calls ControleAccesMonoposte. Both are skipped
// when gbActivé is false, and a failed check ends Main.
if (Commun.Globales.ModeFonctionnement == "CS" && Commun.Globales.gbActivé && !Commun.Licence.ControleAcces()) return;
if (Commun.Globales.ModeFonctionnement != "CS" && Commun.Globales.gbActivé && !Commun.Licence.ControleAccesMonoposte()) return;
if (Commun.Globales.ModeFonctionnement == "CS") Commun.Licence.ControlePCouServeur();
// MN mode always treats this PC as the server.
if (Commun.Globales.ModeFonctionnement == "MN") Commun.Globales.PCServeur = true;
// When not activated, automatic activation is started and startup continues.
if (!Commun.Globales.gbActivé) Fenetres.ActivationAuto.Demarre();
Commun.Demarrage.LitReglages();
using (var login = new Fenetres.Fen_Login())
if (login.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
// SauvegardeAuto can still refuse the opening after login, which ends startup.
if (!Fenetres.SauvegardeAuto.ControleOuverture()) return;
var ouverture = FenetreOuverture();
// Refresh paints the splash at once, since the work that follows blocks the UI thread before any
// message loop runs.
ouverture.Show();
ouverture.Refresh();
System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
if (Commun.Globales.ModeFonctionnement == "CS") Commun.Licence.NotePoste();
// If ApresLogin fails, the splash is closed and Main returns.
if (!Commun.Demarrage.ApresLogin()) { ouverture.Close(); return; }
new System.Action<System.Windows.Forms.Form>(LanceFenetrePrincipale)(ouverture);
}
// La fenêtre principale est créée à part, appelée par un délégué : ses champs sont des types WPF,
// qu'un runtime sans WPF (Mono) ne charge pas, et une méthode qui la crée, ou l'appelle directement
// (AppDomain.ExecuteAssembly, par où passe mono-service), échoue en entier avant sa première ligne ;
// ainsi tout ce que Main fait avant (modes de la ligne de commande, dossier, base, licence, connexion) tourne.
static void LanceFenetrePrincipale(System.Windows.Forms.Form ouverture) {
var principale = new Fenetres.Fen_Demarrage();
// The splash closes only once the main window is first shown, so a window is always on screen.
// Turning TopMost on then off, then calling Activate, brings the main window in front of other
// applications.
principale.Shown += (_, _) => {
ouverture.Close();
System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
principale.TopMost = true;
principale.TopMost = false;
principale.Activate();
};
Commun.CopieTables.Installe();
Commun.MiseAJour.Surveille(principale, "planning-pc", "SOFTYGESTPLANNING2.msi");
// Run starts the message loop and returns when the main window closes.
System.Windows.Forms.Application.Run(principale);
}
static System.Windows.Forms.Form FenetreOuverture() {
// Borderless; the 2-pixel padding over the Bordeaux back colour leaves a thin coloured border
// around the white panel.
var f = new System.Windows.Forms.Form {
FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
Size = new System.Drawing.Size(380, 120),
BackColor = Commun.Theme.Bordeaux, ShowInTaskbar = true,
Text = "SoftyGest Planning",
Padding = new System.Windows.Forms.Padding(2)
};
var cadre = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = System.Drawing.Color.White };
// UseMnemonic is false, so an & in the dossier name is displayed rather than turned into an
// underline.
cadre.Controls.Add(new System.Windows.Forms.Label {
Text = "SoftyGest Planning" + System.Environment.NewLine + System.Environment.NewLine
+ "Ouverture du dossier " + Commun.Globales.gsNomBase + ", un instant...",
Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
Font = Commun.Theme.PoliceTitre, ForeColor = Commun.Theme.Texte, UseMnemonic = false
});
f.Controls.Add(cadre);
return f;
}
/// <summary>
/// Calls to Etape take effect only in DEBUG builds; elsewhere neither the call nor its argument is
/// evaluated.
/// </summary>
[System.Diagnostics.Conditional("DEBUG")]
internal static void Etape(string nom) {
try {
string dossier = @"C:\PROJETS_DEV\SOFTYGESTPLANNING";
// Logs only when a fixed development folder exists, and every error is swallowed, so the log
// cannot interrupt startup.
if (!System.IO.Directory.Exists(dossier)) return;
long ecoule = _chrono.ElapsedMilliseconds;
string ligne = System.DateTime.Now.ToString("HH:mm:ss.fff") + "  total " + ecoule + " ms  étape "
+ (ecoule - _precedent) + " ms  " + nom + System.Environment.NewLine;
_precedent = ecoule;
System.IO.File.AppendAllText(System.IO.Path.Combine(dossier, "diag_demarrage.txt"), ligne);
}
catch (System.Exception) {
}
}
static void ActiveInstanceExistante() {
using var moi = System.Diagnostics.Process.GetCurrentProcess();
// Searches processes with the same name, skipping itself and any without a main window. The first
// match is restored if minimised and brought forward, and the search then stops.
foreach (var p in System.Diagnostics.Process.GetProcessesByName(moi.ProcessName)) {
// Every Process object is disposed, including the skipped ones.
using (p) {
if (p.Id == moi.Id) continue;
nint fenetre = p.MainWindowHandle;
if (fenetre == System.IntPtr.Zero) continue;
if (IsIconic(fenetre)) ShowWindow(fenetre, SW_RESTORE);
SetForegroundWindow(fenetre);
return;
}
}
}
}
}
