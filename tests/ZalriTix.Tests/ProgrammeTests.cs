using System.Diagnostics;

namespace ZalriTix.Tests;

public class ProgrammeTests : BaseDeTest
{
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalriTix.exe");

    /// <summary>Lance un programme et rend sa sortie d'erreur et sa sortie, et son code.</summary>
    private static (string textes, int code) Lance(string programme, string arguments)
    {
        var psi = new ProcessStartInfo(programme, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        using var p = Process.Start(psi);
        var erreur = p.StandardError.ReadToEndAsync();
        string sortie = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        return (erreur.Result + sortie, p.ExitCode);
    }

    [Fact]
    public void Sous_Mono_et_mono_service_Main_fait_ses_modes_sans_charger_la_fenetre_principale()
    {
        // mono-service exécute Main par AppDomain.ExecuteAssembly, comme pour /service.
        var installe = Lance("mono-service", "--debug -l:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lock") + " \"" + Exe + "\" /installservice");
        Assert.Contains("mono-service -l:/tmp/zalritix-service.lock ZalriTix.exe /service", installe.textes);
        Assert.Equal(0, installe.code);
        // Sans mono-service, ServiceBase.Run rend la main aussitôt.
        var service = Lance("mono", "\"" + Exe + "\" /service");
        Assert.Equal(0, service.code);
        Assert.DoesNotContain("TypeLoadException", service.textes);
        // Le mot de passe SYSDBA est déjà dans connexion.ini : rien à initialiser.
        Assert.Equal(0, Lance("mono", "\"" + Exe + "\" /initsysdba").code);
    }
}
