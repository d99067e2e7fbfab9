/*
 * Shared helpers: a hand-built modal message box, INI key reading and writing by rewriting whole
 * files, locale-tolerant number parsing, loose value comparison, and window helpers. Info, Erreur,
 * OuiNon, Choix and InfoDelai all funnel into one Message method, which returns the index of the
 * clicked button.
 */
using System.Globalization;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>Messages, fichiers INI et petites conversions employés partout.</summary>
public static class Outils
{
    public static void Info(string message) => Message(message, "Information", SystemIcons.Information, "OK");

    public static void Erreur(string message) => Message(message, "Erreur", SystemIcons.Error, "OK");

    /// <summary>
    /// True only when the first button, Oui, is clicked; closing the window counts as Non.
    /// </summary>
    public static bool OuiNon(string message) => Message(message, "Question", SystemIcons.Question, "Oui", "Non") == 0;

    /// <summary>Rang du bouton choisi, -1 si la fenêtre est fermée sans choix.</summary>
    public static int Choix(string message, params string[] boutons) => Message(message, "Question", SystemIcons.Question, boutons);

    /// <summary>Information qui se ferme seule après le délai (en centièmes de seconde).</summary>
    public static void InfoDelai(string message, int delai) => Message(message, "Information", SystemIcons.Information, delai * 10, "OK");

    private static int Message(string message, string titre, Icon icone, params string[] boutons) => Message(message, titre, icone, 0, boutons);

    /// <summary>
    /// Builds a two-row table, with icon and wrapped text on the first row and buttons on the
    /// second, in a form that sizes itself to its content and stays on top.
    /// </summary>
    private static int Message(string message, string titre, Icon icone, int delaiMs, params string[] boutons)
    {
        using var f = new Form
        {
            Text = titre, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false, TopMost = true,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12), Font = SystemFonts.MessageBoxFont
        };
        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        table.Controls.Add(new PictureBox { Image = icone.ToBitmap(), Size = new Size(40, 40), SizeMode = PictureBoxSizeMode.CenterImage }, 0, 0);
        table.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(560, 0), UseMnemonic = false, Margin = new Padding(6, 10, 6, 16) }, 1, 0);
        var rangee = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        table.Controls.Add(rangee, 0, 1);
        table.SetColumnSpan(rangee, 2);
        // Stays -1 when the window is closed by its close box or by the timer.
        int choix = -1;
        // The row flows right to left, so adding buttons from last to first leaves them in their
        // given order from left to right.
        for (int i = boutons.Length - 1; i >= 0; i--)
        {
            // A copy is made on each pass, because the for variable is shared by all the click
            // lambdas.
            int rang = i;
            var b = new Button { Text = boutons[i], AutoSize = true, MinimumSize = new Size(90, 28) };
            b.Click += (_, _) => { choix = rang; f.Close(); };
            rangee.Controls.Add(b);
            if (i == 0) f.AcceptButton = b;
        }
        f.Controls.Add(table);
        if (delaiMs > 0)
        {
            var minuterie = new System.Windows.Forms.Timer { Interval = delaiMs };
            minuterie.Tick += (_, _) => { minuterie.Stop(); f.Close(); };
            // The timer starts once the form is shown, so the delay counts from display; InfoDelai
            // with 300 gives 3000 ms.
            f.Shown += (_, _) => minuterie.Start();
            // The timer is not in the form's components, so it is disposed here when the form
            // closes.
            f.FormClosed += (_, _) => minuterie.Dispose();
        }
        f.ShowDialog();
        return choix;
    }

    /// <summary>Lecture d'une clé d'un fichier INI ; la valeur par défaut si le fichier, la
    /// section ou la clé manquent.</summary>
    public static string IniLit(string section, string cle, string defaut, string fichier)
    {
        try
        {
            if (!File.Exists(fichier)) return defaut;
            bool dansSection = false;
            // Lines are trimmed. A bracketed line switches the current section by case-insensitive
            // name, and keys before any section are ignored.
            foreach (string brute in File.ReadAllLines(fichier, Encoding.UTF8))
            {
                string l = brute.Trim();
                if (l.StartsWith("[") && l.EndsWith("]"))
                    dansSection = string.Equals(l.Substring(1, l.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                else if (dansSection && l.IndexOf('=') is int egal and > 0
                    && string.Equals(l.Substring(0, egal).Trim(), cle, StringComparison.OrdinalIgnoreCase))
                    return l.Substring(egal + 1).Trim();
            }
        }
        catch (Exception) { }
        return defaut;
    }

    /// <summary>Écriture d'une clé d'un fichier INI (créé au besoin) ; false en cas d'échec.</summary>
    public static bool IniEcrit(string section, string cle, string valeur, string fichier)
    {
        try
        {
            // The whole file is read, edited in memory and written back, so comments and other
            // keys are kept.
            var lignes = File.Exists(fichier) ? File.ReadAllLines(fichier, Encoding.UTF8).ToList() : new List<string>();
            int debut = lignes.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (debut < 0)
            {
                lignes.Add("[" + section + "]");
                lignes.Add(cle + "=" + valeur);
            }
            else
            {
                int fin = debut + 1;
                while (fin < lignes.Count && !lignes[fin].TrimStart().StartsWith("[")) fin++;
                int trouve = lignes.FindIndex(debut + 1, fin - debut - 1, l => l.IndexOf('=') is int egal and > 0
                    && string.Equals(l.Substring(0, egal).Trim(), cle, StringComparison.OrdinalIgnoreCase));
                if (trouve >= 0) lignes[trouve] = cle + "=" + valeur;
                else lignes.Insert(fin, cle + "=" + valeur);
            }
            string? dossier = Path.GetDirectoryName(fichier);
            // The folder is created when missing, and the file is written as UTF-8 without a byte
            // order mark.
            if (!string.IsNullOrEmpty(dossier)) Directory.CreateDirectory(dossier);
            File.WriteAllLines(fichier, lignes, new UTF8Encoding(false));
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Valeur numérique du début du texte (virgule ou point décimal, espaces ignorés) ; 0
    /// si le texte ne commence pas par un nombre.</summary>
    public static decimal Val(string? texte)
    {
        if (texte == null) return 0;
        var s = new StringBuilder();
        // Example: " -1 234,56 €" keeps "-1234.56" and stops at the euro sign, giving -1234.56. A
        // second separator also stops the scan, so "1.2.3" gives 1.2.
        foreach (char c in texte.Trim())
        {
            if (char.IsDigit(c) || (c == '-' || c == '+') && s.Length == 0) s.Append(c);
            else if ((c == ',' || c == '.') && !s.ToString().Contains('.')) s.Append('.');
            else if (c == ' ' || c == '\u00A0' || c == '\u202F') continue;
            else break;
        }
        // A trailing point is dropped, so "5," parses as 5; a lone sign or no digits fails to
        // parse and returns 0.
        return decimal.TryParse(s.ToString().TrimEnd('.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : 0;
    }

    /// <summary>Égalité souple : deux nombres de types différents, ou deux textes aux espaces de
    /// fin près ; null et DBNull sont égaux.</summary>
    public static bool ValeursEgales(object? a, object? b)
    {
        // Null and DBNull count as the same empty value; if only one side is empty, the values are
        // not equal.
        if (a is null or DBNull || b is null or DBNull) return a is null or DBNull && b is null or DBNull;
        // Numbers of any listed type compare by decimal value, so int 5 equals double 5.0.
        if (EstNombre(a) && EstNombre(b)) return Convert.ToDecimal(a) == Convert.ToDecimal(b);
        // A number against another value parses that value's invariant text, so the string "5.00"
        // equals 5, while unparsable text is unequal.
        if (EstNombre(a) || EstNombre(b))
            return decimal.TryParse(Convert.ToString(EstNombre(a) ? b : a, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d)
                && d == Convert.ToDecimal(EstNombre(a) ? a : b);
        // Otherwise the texts must match exactly except for trailing spaces: "abc  " equals "abc",
        // but " abc" does not.
        return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture)?.TrimEnd(), Convert.ToString(b, CultureInfo.InvariantCulture)?.TrimEnd());
    }

    private static bool EstNombre(object o) => o is byte or short or int or long or decimal or double or float;

    /// <summary>Prévient quand la touche Majuscule est verrouillée avant une saisie de code.</summary>
    public static void VerifClavier()
    {
        bool verrouillee;
        try { verrouillee = Control.IsKeyLocked(Keys.CapsLock); }
        catch (Exception) { return; }
        if (verrouillee) Info("Attention : la touche Majuscule (Verr. Maj) est verrouillée.");
    }

    /// <summary>Une fenêtre agrandie occupe la zone de travail de son écran, sans cacher la barre
    /// des tâches.</summary>
    public static void MaximisationZoneTravail(Form f)
    {
        // MaximizedBounds n'est accessible qu'aux classes dérivées de Form.
        var limites = typeof(Form).GetProperty("MaximizedBounds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // If the property isn't found, the null-conditional call does nothing.
        void Applique() => limites?.SetValue(f, Screen.FromControl(f).WorkingArea);
        Applique();
        // Reapplied on every move, so a window moved to another screen maximizes to that screen's
        // working area.
        f.Move += (_, _) => Applique();
    }

    /// <summary>Réduit l'application entière : toutes ses fenêtres ouvertes.</summary>
    public static void ReduitApplication(Form f)
    {
        // The open forms are copied to a list before their states change.
        foreach (Form o in Application.OpenForms.Cast<Form>().ToList())
            o.WindowState = FormWindowState.Minimized;
    }
}
