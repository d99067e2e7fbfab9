using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Base des fiches de paramètres à une clé : contrôle de la saisie, puis enregistrement
    /// (ajout en création, modification de l'enregistrement d'origine sinon).
    /// </summary>
    public abstract class FicheParametre : FicheSimple
    {
        private readonly string _table;
        private readonly string _colCle;
        /// <summary>
        /// This is the key at opening, with null taken as "". Lit finds the record with it and
        /// Valide updates that same record, so the key value itself can be changed.
        /// </summary>
        private readonly string _ancienneCle;

        protected abstract Dictionary<string, object> EcranVersFichier();
        protected abstract void FichierVersEcran(DataRow r);
        protected abstract bool Controle();

        /// <summary>Valeur saisie, lue par l'appelant après ShowDialog.</summary>
        public string Valeur { get; private set; } = "";

        protected FicheParametre(string titre, int largeur, int hauteur, string mode, string cle, string table, string colCle, int xOk, int yOk) : base(titre, largeur, hauteur, mode, 0, xOk, yOk)
        {
            _table = table;
            _colCle = colCle;
            _ancienneCle = cle ?? "";
        }

        /// <summary>Saisie avec libellé au-dessus du champ.</summary>
        protected ChampSaisie SaisieEnHaut(string lib, int x, int y, int l, int h, int max)
            => Ajoute(new ChampSaisie { Libelle = lib, LibelleEnHaut = true, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(l, h), MaxLength = max });

        protected override bool Lit()
        {
            // An empty table, or a key that is not found, makes Lit return false, and FicheSimple
            // then closes the window.
            if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM " + _table)) == 0) return false;
            var r = Bdd.LitRecherchePremier(_table, _colCle, _ancienneCle);
            if (r == null) return false;
            FichierVersEcran(r);
            return true;
        }

        protected override bool Valide()
        {
            if (!Controle()) return false;
            // EcranVersFichier is only called once Controle has accepted the input.
            var donnees = EcranVersFichier();
            try
            {
                if (ModeOuverture == "Création") Bdd.Ajoute(_table, donnees);
                else
                {
                    Bdd.Modifie(_table, donnees, _colCle, _ancienneCle);
                    // Bdd.Modifie ne réécrit pas la colonne clé : la clé saisie remplace ici l'ancienne.
                    Bdd.Execute("UPDATE " + _table + " SET " + _colCle + " = @N WHERE " + _colCle + " = @A", ("@N", donnees[_colCle]), ("@A", _ancienneCle));
                }
            }
            catch (Exception ex)
            {
                // On a save failure the window shows a message, returns false and stays open, and
                // Valeur is left unchanged.
                Outils.Info((ModeOuverture == "Création" ? "Impossible d'ajouter un enregistrement" : "Impossible de modifier l'enregistrement") + Environment.NewLine + ex.Message);
                return false;
            }
            // EcranVersFichier must include the key column, otherwise this lookup throws after the
            // record is already saved.
            Valeur = Convert.ToString(donnees[_colCle]) ?? "";
            return true;
        }

        /// <summary>Création d'une nouvelle valeur depuis le « + » d'une liste déroulante (contrôle d'accès).</summary>
        public static void Nouveau(IWin32Window parent, string droit, Func<FicheParametre> fiche, Action<string> apres)
        {
            // Without the right, nothing opens and apres is not called.
            if (!Droits.Autorise(droit)) return;
            // apres receives the saved key only after OK. The fiche is disposed either way.
            using (var f = fiche())
                if (f.ShowDialog(parent) == DialogResult.OK) apres(f.Valeur);
        }

        /// <summary>Remplit de nouveau la liste, en gardant la valeur choisie à défaut d'une nouvelle.</summary>
        public static void Rafraichit(ChampCombo c, DataTable donnees, string rubAffichee, string rubMemorisee, object valeur)
        {
            object memorisee = c.Valeur;
            c.Remplit(donnees, rubAffichee, rubMemorisee, "");
            // A null valeur restores the previously chosen item after the list is refilled.
            c.Valeur = valeur ?? memorisee;
        }
    }
}
