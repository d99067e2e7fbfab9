using System;
using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Base commune des tableaux de tarif : une grille en lecture seule, les boutons
    /// Nouveau/Modifier/Supprimer, le double-clic ouvrant la <see cref="Fiche"/> de la ligne.
    /// </summary>
    public abstract class TableauTarif : FenetreTitre
    {
        protected Syncfusion.WinForms.DataGrid.SfDataGrid TABLE = null!;
        protected Button NOUVEAU = null!;
        protected Button MODIFIER = null!;
        protected Button SUPPRIME = null!;

        private readonly string _cle;

        protected TableauTarif(string titre, int largeur, int hauteur, string cle) : base(titre, largeur, hauteur, titreCentre: false)
        {
            _cle = cle;
            BoutonsTitre(reduire: false, agrandir: true);
        }

        /// <summary>
        /// Grille du tableau, avec une hauteur d'en-tête agrandie.
        /// </summary>
        protected Syncfusion.WinForms.DataGrid.SfDataGrid TableTarif(
            int x, int y, int l, int h, params (string Header, string Column, int Width, string? Format, HorizontalAlignment Align)[] colonnes)
        {
            var grille = Table("TABLE", x, y, l, h, colonnes.Select(c => (c.Column, c.Header, c.Width, c.Format, c.Align)).ToArray());
            grille.HeaderRowHeight = EchelleEcran.Px(42);
            return grille;
        }

        protected void Boutons(int x, int y)
        {
            NOUVEAU = BoutonAction("&Nouveau", "IA_nouveau_gris_24.png", x, y, 110, 45);
            MODIFIER = BoutonAction("&Modifier", "IA_modifier_gris_24.png", x, y + 56, 110, 45);
            SUPPRIME = BoutonAction("Supprimer", "IA_supprimer_gris_24.png", x, y + 112, 110, 45);
            foreach (var b in new[] { NOUVEAU, MODIFIER, SUPPRIME })
            {
                b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            }
            TABLE.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;

            NOUVEAU.Click += (_, _) => Protege(() => AfficheTable(Fiche(null)));
            MODIFIER.Click += (_, _) => Protege(MODIFIER_Clic);
            SUPPRIME.Click += (_, _) => Protege(SUPPRIME_Clic);
            TABLE.CellDoubleClick += (_, e) => { if (e.DataRow.RowType == Syncfusion.WinForms.DataGrid.Enums.RowType.DefaultRow) Protege(MODIFIER_Clic); };
            Load += (_, _) => Protege(() => AfficheTable());
        }

        /// <summary>
        /// Exécute un traitement en affichant l'erreur éventuelle.
        /// </summary>
        protected static void Protege(Action traitement)
        {
            try
            {
                traitement();
            }
            catch (Exception ex)
            {
                ZalriTix.Commun.JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre");
            }
        }

        protected DataRow? LigneSelectionnee => (TABLE.SelectedItem as DataRowView)?.Row;

        /// <summary>
        /// Rafraîchit la grille — sur la ligne <paramref name="cleASelectionner"/> s'il est précisé (Fiche
        /// renvoie la clé du tarif que l'utilisateur vient d'enregistrer, pour retrouver la ligne qu'il
        /// vient de modifier ou de créer dans les deux cas), sinon sur la ligne actuellement sélectionnée.
        /// </summary>
        protected void AfficheTable(object? cleASelectionner = null)
        {
            var cle = cleASelectionner ?? LigneSelectionnee?[_cle];
            var data = Lit();
            TABLE.DataSource = data;
            if (cle == null)
            {
                return;
            }
            foreach (DataRowView v in data.DefaultView)
            {
                if (ZalriTix.Commun.Outils.ValeursEgales(v[_cle], cle))
                {
                    TABLE.SelectedItem = v;
                    return;
                }
            }
        }

        private void MODIFIER_Clic()
        {
            if (LigneSelectionnee is not DataRow ligne)
            {
                return;
            }
            var cle = ligne[_cle];
            AfficheTable(Fiche(ligne) ?? cle);
        }

        private void SUPPRIME_Clic()
        {
            if (LigneSelectionnee is not DataRow ligne)
            {
                return;
            }
            if (!ZalriTix.Commun.Outils.OuiNon("Voulez-vous supprimer l'enregistrement ?"))
            {
                return;
            }
            try
            {
                Supprime(ligne);
            }
            catch (Exception ex)
            {
                // Si l'enregistrement est référencé ailleurs, la base refuse la suppression.
                if (ex.Message.IndexOf("FOREIGN KEY", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ZalriTix.Commun.Outils.Erreur(MessageIntegrite);
                }
                else
                {
                    ZalriTix.Commun.Outils.Erreur(ex.Message);
                }
                return;
            }
            AfficheTable();
        }

        protected abstract DataTable Lit();
        /// <summary>
        /// Saisie d'un enregistrement, null pour un nouveau. Renvoie la valeur de la clé à sélectionner
        /// après le rafraîchissement (celle de la saisie quand elle est validée), null si la saisie est
        /// annulée, auquel cas la sélection d'origine est conservée.
        /// </summary>
        protected abstract object? Fiche(DataRow? ligne);
        protected abstract void Supprime(DataRow ligne);

        /// <summary>
        /// Message affiché quand la base refuse la suppression d'un enregistrement référencé ailleurs.
        /// </summary>
        protected abstract string MessageIntegrite { get; }
    }
}
