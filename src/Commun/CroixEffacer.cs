/*
 * Puts a small clickable cross at the right edge of a TextBox that clears it and gives focus back.
 * The cross shows only while there is text and follows the box's background colour.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalriTix.Commun;

// Petite croix discrète dans la zone de saisie : un clic vide le champ / le TextBox.
public static class CroixEffacer
{
    private const int EM_SETMARGINS = 211;
    private const int EC_RIGHTMARGIN = 2;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public static void Ajoute(ChampSaisie champ) => Ajoute(champ.Saisie);

    /// <summary>
    /// One ToolTip is shared by every cross.
    /// </summary>
    private static readonly ToolTip _bulle = new();

    public static void Ajoute(TextBox t)
    {
        var croix = new Label
        {
            Text = "✕", Dock = DockStyle.Right, Width = 20, TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand, ForeColor = Color.FromArgb(138, 148, 160),
            BackColor = t.BackColor, Font = new Font("Segoe UI", 8.5F), Visible = t.Text != ""
        };
        _bulle.SetToolTip(croix, "Effacer la recherche");
        croix.MouseEnter += (s, e) => croix.ForeColor = Color.FromArgb(155, 28, 28);
        croix.MouseLeave += (s, e) => croix.ForeColor = Color.FromArgb(138, 148, 160);
        croix.Click += (s, e) => { t.Text = ""; t.Focus(); };
        t.Controls.Add(croix);
        t.TextChanged += (s, e) => croix.Visible = t.Text != "";
        t.BackColorChanged += (s, e) => croix.BackColor = t.BackColor;
        void Decale()
        {
            // The high word of lParam is the right margin: Width 20 gives 20 << 16, a 20-pixel
            // margin, so typed text stops before the cross. It is sent again on handle creation
            // and font change, and skipped until a handle exists.
            if (t.IsHandleCreated) SendMessage(t.Handle, EM_SETMARGINS, EC_RIGHTMARGIN, croix.Width << 16);
        }
        t.HandleCreated += (s, e) => Decale();
        t.FontChanged += (s, e) => Decale();
        Decale();
    }
}
