/*
 * Shows a small borderless modal dialog where the user chooses between two options, with or
 * without a background grid, and returns the choice as a number. The dialog builds two radio
 * buttons and two styled buttons. OK stores the position of the checked option plus one in Retour,
 * and Annuler stores 0. Ouvre shows the dialog, waits for it to close, and reads Retour before the
 * dialog is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Petite fenêtre modale de choix : avec ou sans grille de fond.
    /// </summary>
    public class Popup_Grille : Form
    {
        private readonly RadioButton[] Sel_Grille;

        /// <summary>
        /// Holds 0 for cancel and 1 or 2 for the option chosen. The value stays 0 when the dialog
        /// is closed any other way.
        /// </summary>
        public int Retour { get; private set; }

        public Popup_Grille()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = Theme.Police;
            AutoScaleMode = AutoScaleMode.None;
            Load += (_, _) => EchelleEcran.Applique(this);

            // Both action buttons sit on the same row at y 150 with a size of 100 by 45. Only x
            // changes between them.
            Button Bouton(string nom, string texte, string image, int x)
            {
                var b = new Button { Name = nom, Text = texte, Location = new Point(x, 150), Size = new Size(100, 45) };
                Theme.StyleBoutonAction(b, image, 8);
                Controls.Add(b);
                return b;
            }

            ClientSize = new Size(258, 219);
            string[] libelles = { "Avec Grille de fond", "Sans Grille de fond" };
            Sel_Grille = new RadioButton[libelles.Length];
            // The options are stacked 47 px apart, at y 30 and 77, and each one keeps its label
            // index.
            for (int i = 0; i < libelles.Length; i++)
            {
                Sel_Grille[i] = new RadioButton
                {
                    Name = "Sel_Grille" + (i + 1), Text = libelles[i], Location = new Point(43, 30 + i * 47),
                    Size = new Size(174, 26), ForeColor = Theme.Gris, BackColor = Color.White, UseMnemonic = false,
                };
                Controls.Add(Sel_Grille[i]);
            }
            Sel_Grille[0].Checked = true; // avec grille par défaut

            var annuler = Bouton("Annuler", "Annuler", "IA_annuler_gris_24.png", 23);
            var ok = Bouton("OK", "OK", "IA_ok_gris_24.png", 135);
            annuler.Click += (_, _) => { Retour = 0; Close(); };
            ok.Click += (_, _) =>
            {
                // FindIndex gives 0 or 1 for the checked option, which becomes 1 or 2. If no
                // option were checked, it would give -1 + 1 = 0, the same as cancel.
                Retour = Array.FindIndex(Sel_Grille, r => r.Checked) + 1;
                Close();
            };
            // Enter triggers OK and Escape triggers Annuler, so the keyboard follows the same
            // paths as the mouse.
            AcceptButton = ok;
            CancelButton = annuler;
        }

        /// <summary>
        /// The form has no border style, so a one-pixel frame is drawn around the client area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var stylo = new Pen(Theme.Bordure);
            e.Graphics.DrawRectangle(stylo, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>Modale — retourne 0 si on annule, 1 avec grille, 2 sans.</summary>
        public static int Ouvre(IWin32Window? parent)
        {
            using var f = new Popup_Grille();
            f.ShowDialog(parent);
            return f.Retour;
        }
    }
}
