using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Champ obligatoire renseigné : sinon message, focus et refus (message individualisé à chaque fiche).</summary>
    internal static class Obligatoire
    {
        /// <summary>
        /// Returns true when the field is refused, which is the reverse of FicheSimple.Refuse. A
        /// whitespace-only value counts as empty.
        /// </summary>
        public static bool Refuse(ChampSaisie c, string message)
        {
            if (c.Valeur.Trim() != "") return false;
            Outils.Info(message);
            c.Saisie.Focus();
            return true;
        }
    }

    // ---------------- Fiches à un champ unique ----------------
    // Libellé saisi (obligatoire), la colonne porte le nom de la table, enregistrement selon le mode choisi.
    public abstract class FicheType : FicheParametre
    {
        private readonly ChampSaisie SAI_TYPE;
        private readonly string _col;
        private readonly string _message;

        /// <summary>
        /// The window is 366 by 119, with OK at (273, 39) and Annuler at (273, 69). The table name
        /// is also passed as the key column.
        /// </summary>
        protected FicheType(string titre, string libelle, string table, string message, string mode, string cle,
            int x, int y, int l, int h) :
            base(titre, 366, 119, mode, cle, table, table, 273, 39)
        {
            _col = table;
            _message = message;
            // Input is limited to 51 characters.
            SAI_TYPE = SaisieEnHaut(libelle, x, y, l, h, 51);
        }

        /// <summary>
        /// This is negated because Obligatoire.Refuse returns true on refusal.
        /// </summary>
        protected override bool Controle() => !Obligatoire.Refuse(SAI_TYPE, _message);
        protected override Dictionary<string, object> EcranVersFichier() => new Dictionary<string, object> { [_col] = SAI_TYPE.Valeur };
        protected override void FichierVersEcran(DataRow r) => SAI_TYPE.Valeur = Txt(r[_col]);
    }
}
