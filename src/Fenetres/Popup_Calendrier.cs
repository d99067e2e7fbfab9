using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Popup "Choisissez une date" : calendrier simple + OK/Annuler.
    /// Afficher <see cref="Choisit"/> avec la date initiale ; renvoie la date cliquée/OK (sans l'heure)
    /// ou null si annulé.</summary>
    public class Popup_Calendrier : FenetreTitre
    {
        private readonly System.Windows.Forms.MonthCalendar _cal;

        private Popup_Calendrier(DateTime date) : base("Choisissez une date", 260, 250, false)
        {
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

            _cal = new System.Windows.Forms.MonthCalendar
            {
                Location = new System.Drawing.Point(14, 38),
                MaxSelectionCount = 1,
                SelectionStart = date,
                FirstDayOfWeek = System.Windows.Forms.Day.Monday
            };
            Controls.Add(_cal);

            // Boutons comme les autres popups (BoutonCampinGest) : OK (principal) / Annuler, en bas
            var btnOk = new BoutonCampinGest { Text = "OK", Location = new System.Drawing.Point(84, 212), Size = new System.Drawing.Size(80, 24), Principal = true };
            var btnAnnul = new BoutonCampinGest { Text = "Annuler", Location = new System.Drawing.Point(168, 212), Size = new System.Drawing.Size(80, 24) };
            btnOk.Click += (s, e) => { DialogResult = System.Windows.Forms.DialogResult.OK; Close(); };
            btnAnnul.Click += (s, e) => Close();
            // Clicking a date confirms it at once, the same as OK. Only Annuler or Escape returns
            // null.
            _cal.DateSelected += (s, e) => { DialogResult = System.Windows.Forms.DialogResult.OK; Close(); };
            Controls.Add(btnOk);
            Controls.Add(btnAnnul);
            AcceptButton = btnOk;
            CancelButton = btnAnnul;
        }

        /// <summary>Affiche le calendrier centré sur <paramref name="parent"/> ; renvoie la date choisie (sans l'heure) ou null si annulé.</summary>
        public static DateTime? Choisit(System.Windows.Forms.IWin32Window parent, DateTime date)
        {
            using (var f = new Popup_Calendrier(date))
                return f.ShowDialog(parent) == System.Windows.Forms.DialogResult.OK ? f._cal.SelectionStart.Date : (DateTime?)null;
        }
    }
}
