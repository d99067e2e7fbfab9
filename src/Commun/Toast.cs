/*
 * Shows a small, always-on-top notice in the lower-right corner of the working area of the screen
 * the form sits on, without taking the focus. Affiche builds the form and its label and wires
 * clicks on either of them to close it. It waits for Shown to set the position and start the
 * optional timer, because the auto-sized form only has its final size then. Closing the form
 * always disposes it.
 */
namespace ZalriTix.Commun;

/// <summary>Avis discret en bas à droite de l'écran, sans prendre le focus ; un clic le ferme.</summary>
public static class Toast
{
    /// <summary>alerte : sur fond bordeaux ; permanent : reste jusqu'au clic, sinon 8 secondes.</summary>
    public static void Affiche(string message, bool alerte, bool permanent)
    {
        var f = new FenetreToast { BackColor = alerte ? Theme.Bordeaux : Color.White, Padding = new Padding(0, 0, 14, 14) };
        var texte = new Label
        {
            Text = message, AutoSize = true, MaximumSize = new Size(360, 0), Font = Theme.Police, UseMnemonic = false,
            ForeColor = alerte ? Color.White : Theme.Texte, Location = new Point(14, 14)
        };
        f.Controls.Add(texte);
        texte.Click += (_, _) => f.Close();
        f.Click += (_, _) => f.Close();
        // The form has no border style, so the frame is drawn by hand; Width - 1 and Height - 1
        // keep the right and bottom edges inside the drawable area.
        f.Paint += (_, e) => { using var stylo = new Pen(Theme.Bordure); e.Graphics.DrawRectangle(stylo, 0, 0, f.Width - 1, f.Height - 1); };
        f.Shown += (_, _) =>
        {
            Rectangle zone = Screen.FromControl(f).WorkingArea;
            // For a working area at the origin measuring 1920 by 1040 and a form measuring 380 by
            // 60, the toast lands at (1528, 968), leaving 12 pixels to the right and bottom edges.
            f.Location = new Point(zone.Right - f.Width - 12, zone.Bottom - f.Height - 12);
            if (permanent) return;
            var minuterie = new System.Windows.Forms.Timer { Interval = 8000 };
            minuterie.Tick += (_, _) => { minuterie.Dispose(); f.Close(); };
            minuterie.Start();
        };
        f.FormClosed += (_, _) => f.Dispose();
        f.Show();
    }

    private sealed class FenetreToast : Form
    {
        public FenetreToast()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        protected override bool ShowWithoutActivation => true;
    }
}
