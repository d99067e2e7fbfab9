/*
 * Builds a context menu of eight ready-made date ranges computed from today and opens it under a
 * button. Picking one calls choix with the first and last day of the range.
 */
namespace ZalriTix.Commun;

/// <summary>Liste déroulante de périodes toutes faites sous un bouton ; le choix donne la date de
/// début et de fin (jours entiers). avenir : les périodes suivantes, sinon les précédentes.</summary>
public static class PeriodePredefinie
{
    public static void Ouvre(Control bouton, Action<DateTime, DateTime> choix, bool avenir)
    {
        var menu = new ContextMenuStrip { Font = Theme.Police };
        // Foreach gives each click lambda its own debut and fin.
        foreach (var (libelle, debut, fin) in Periodes(DateTime.Today, avenir))
            menu.Items.Add(libelle, null, (_, _) => choix(debut, fin));
        // Disposal is posted through BeginInvoke, so the menu isn't disposed inside its own Closed
        // event.
        menu.Closed += (_, _) => bouton.BeginInvoke(new Action(menu.Dispose));
        menu.Show(bouton, new Point(0, bouton.Height));
    }

    private static List<(string, DateTime, DateTime)> Periodes(DateTime jour, bool avenir)
    {
        int sens = avenir ? 1 : -1;
        // Steps back to Monday. DayOfWeek counts Sunday as 0, so Sunday gives (0 + 6) % 7 = 6 days
        // back and Wednesday gives 2.
        DateTime lundi = jour.AddDays(-(((int)jour.DayOfWeek + 6) % 7));
        DateTime premier = new DateTime(jour.Year, jour.Month, 1);
        DateTime janvier = new DateTime(jour.Year, 1, 1);
        // sens is +1 or -1, so these are the next or the previous month and year.
        DateTime autreMois = premier.AddMonths(sens), autreAnnee = janvier.AddYears(sens);
        return new List<(string, DateTime, DateTime)>
        {
            ("Aujourd'hui", jour, jour),
            (avenir ? "Demain" : "Hier", jour.AddDays(sens), jour.AddDays(sens)),
            ("Cette semaine", lundi, lundi.AddDays(6)),
            (avenir ? "La semaine prochaine" : "La semaine dernière", lundi.AddDays(7 * sens), lundi.AddDays(7 * sens + 6)),
            ("Ce mois-ci", premier, premier.AddMonths(1).AddDays(-1)),
            (avenir ? "Le mois prochain" : "Le mois dernier", autreMois, autreMois.AddMonths(1).AddDays(-1)),
            ("Cette année", janvier, janvier.AddYears(1).AddDays(-1)),
            (avenir ? "L'année prochaine" : "L'année dernière", autreAnnee, autreAnnee.AddYears(1).AddDays(-1)),
        };
    }
}
