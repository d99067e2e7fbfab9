/*
 * Modal dialog asking for a signed number of days between -3650 and 3650. Demande builds the form,
 * shows it over the parent and returns the entered value only when OK closes it. Annuler, Escape
 * or closing the window all return 0, the same as an entered 0.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Popup "Décaler une tâche selon un nombre de jour" : saisie d'un entier signé
    /// (positif pour différer, négatif pour avancer). OK / Annuler. → <see cref="Valeur"/>.</summary>
    public class Popup_JourDecalage : FenetreTitre
    {
        private readonly System.Windows.Forms.NumericUpDown SAI_VALEUR;

        /// <summary>Nombre de jours saisi (0 tant que non validé).</summary>
        public int Valeur { get; private set; }

        private Popup_JourDecalage() : base("Décaler une tâche selon un nombre de jour", 340, 145, false)
        {
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

            Controls.Add(new System.Windows.Forms.Label
            {
                Text = "Nombre de jour de décalage :",
                Location = new System.Drawing.Point(30, 62), AutoSize = true,
                ForeColor = Theme.Gris, Font = Theme.Police
            });

            // The range allows about ten years in either direction; NumericUpDown keeps its Value
            // within Minimum and Maximum.
            SAI_VALEUR = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(210, 58), Width = 100,
                Minimum = -3650, Maximum = 3650,
                Font = Theme.Police, TextAlign = System.Windows.Forms.HorizontalAlignment.Center
            };
            Controls.Add(SAI_VALEUR);

            var btnOk = new BoutonCampinGest { Text = "OK", Location = new System.Drawing.Point(193, 105), Size = new System.Drawing.Size(80, 24), Principal = true };
            var btnAnnul = new BoutonCampinGest { Text = "Annuler", Location = new System.Drawing.Point(107, 105), Size = new System.Drawing.Size(80, 24) };
            // Valeur is copied from the control only here, so it stays 0 unless OK is used. Enter
            // also reaches this handler through AcceptButton.
            btnOk.Click += (s, e) => { Valeur = (int)SAI_VALEUR.Value; DialogResult = System.Windows.Forms.DialogResult.OK; Close(); };
            btnAnnul.Click += (s, e) => Close();
            Controls.Add(btnOk); Controls.Add(btnAnnul);
            AcceptButton = btnOk;
            CancelButton = btnAnnul;

            // Once the form is visible, the text is selected and focused, so typing replaces the
            // shown value directly.
            Shown += (s, e) => { SAI_VALEUR.Select(0, SAI_VALEUR.Text.Length); SAI_VALEUR.Focus(); };
        }

        /// <summary>Affiche la popup centrée. Renvoie le décalage saisi, ou 0 si annulé.</summary>
        public static int Demande(System.Windows.Forms.IWin32Window parent)
        {
            // Valeur is read after ShowDialog returns, while the form is still inside the using
            // block, and the form is disposed afterwards.
            using (var f = new Popup_JourDecalage())
                return f.ShowDialog(parent) == System.Windows.Forms.DialogResult.OK ? f.Valeur : 0;
        }
    }
}
