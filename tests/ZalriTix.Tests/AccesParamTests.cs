/*
 * These tests drive the code dialogs that guard the mobile and PA settings. Saisit fills the
 * dialog's first ChampSaisie and posts a click on OK, and each rejected entry shows a message that
 * Pilote closes with OK.
 */
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

public class AccesParamTests
{
    private static Func<Form, bool> Saisit(string code) => f =>
    {
        Pilote.Controles(f).OfType<ChampSaisie>().First().Valeur = code;
        // Cliqué hors de la minuterie : sous Mono, elle ne bat plus pendant son propre Tick.
        f.BeginInvoke(new Action(() => Pilote.Clique(f, "OK")));
        return true;
    };

    [Fact]
    public void Le_code_mobile_du_reglage_ouvre_un_code_faux_ou_vide_est_refuse()
    {
        // CodeAdmin is written in the POSTE section of the settings file and then reloaded, so the
        // dialog expects "Atelier-42".
        Outils.IniEcrit("POSTE", "CodeAdmin", "Atelier-42", Parametres.Fichier);
        Parametres.Charger();
        string heure = "SOFTYGEST" + DateTime.Now.ToString("dd/MM/yyyy") + DateTime.Now.ToString("HH");
        // The inputs are tried in order: empty (refused), a code built from the date and hour
        // (refused), then the configured code (accepted, so Ouvre returns true).
        using var p = new Pilote().Fait(Saisit("")).Bouton("OK").Fait(Saisit(heure)).Bouton("OK").Fait(Saisit("Atelier-42"));
        Assert.True(Fen_AccesParamMobile.Ouvre(null));
        Assert.Contains("Vous n'avez rien saisi.", p.Tout);
        Assert.Contains("Le mot de passe saisi n'est pas correct.", p.Tout);
    }

    [Fact]
    public void Sans_licence_le_code_PA_n_est_pas_disponible()
    {
        Globales.MaChaineLicence = "";
        // After the message is closed, Annuler ends the dialog, so Ouvre returns false.
        using var p = new Pilote().Fait(Saisit("12345678")).Bouton("OK").Bouton("Annuler");
        Assert.False(Fen_AccesParamPA.Ouvre(null));
        Assert.Contains("aucune licence n'est chargée", p.Tout);
    }
}
