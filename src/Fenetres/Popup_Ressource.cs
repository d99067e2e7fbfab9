using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Popup "Affecter une tâche à une autre ressource" : choix d'une personne dans une
    /// combo remplie depuis la table PERSONNE (libellés NOMPRENOM, IDs PECLEUNIK). OK / Annuler.
    /// → ID de la personne choisie (0 si annulé).</summary>
    public class Popup_Ressource : FenetreTitre
    {
        private readonly ChampCombo COMBO_PERSONNE;

        private Popup_Ressource() : base("Affecter une tâche à une autre ressource", 350, 145, false)
        {
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

            Controls.Add(new System.Windows.Forms.Label
            {
                Text = "Sélectionnez la ressource de destination",
                Location = new System.Drawing.Point(25, 40), AutoSize = true,
                ForeColor = Theme.Gris, Font = Theme.Police
            });

            COMBO_PERSONNE = new ChampCombo { Libelle = "", LargeurLibelle = 0, Location = new System.Drawing.Point(25, 62), Size = new System.Drawing.Size(300, 26) };
            // The list is sorted by NOMPRENOM. The value behind each entry is PECLEUNIK.
            COMBO_PERSONNE.Remplit(Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY NOMPRENOM"), "NOMPRENOM", "PECLEUNIK");
            Controls.Add(COMBO_PERSONNE);

            var btnOk = new BoutonCampinGest { Text = "OK", Location = new System.Drawing.Point(177, 105), Size = new System.Drawing.Size(80, 24), Principal = true };
            var btnAnnul = new BoutonCampinGest { Text = "Annuler", Location = new System.Drawing.Point(91, 105), Size = new System.Drawing.Size(80, 24) };
            // OK only sets the result. The chosen ID is read after the dialog closes, from the
            // form still inside the using block.
            btnOk.Click += (s, e) => { DialogResult = System.Windows.Forms.DialogResult.OK; Close(); };
            btnAnnul.Click += (s, e) => Close();
            Controls.Add(btnOk); Controls.Add(btnAnnul);
            AcceptButton = btnOk;
            CancelButton = btnAnnul;
        }

        /// <summary>Affiche la popup centrée. Renvoie l'ID de la personne choisie, ou 0 si annulé.</summary>
        public static long Demande(System.Windows.Forms.IWin32Window parent)
        {
            // ValeurId is read before the using block disposes the form. Cancel returns 0.
            using (var f = new Popup_Ressource())
                return f.ShowDialog(parent) == System.Windows.Forms.DialogResult.OK ? f.COMBO_PERSONNE.ValeurId : 0;
        }
    }
}
