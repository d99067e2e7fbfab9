/*
 * Prepares Windows Forms before any window exists: visual styles, GDI text rendering rather than
 * GDI+ by default, and a system-DPI-aware process on Windows NT.
 */
namespace ZalriTix;
static class ApplicationConfiguration {
[System.Runtime.InteropServices.DllImport("user32.dll")]
static extern bool SetProcessDPIAware();
public static void Initialize() {
System.Windows.Forms.Application.EnableVisualStyles();
System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
// SetHighDpiMode(SystemAware) n'existe pas sur net48 : même réglage par user32, sous Windows.
if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT) SetProcessDPIAware();
}
}
