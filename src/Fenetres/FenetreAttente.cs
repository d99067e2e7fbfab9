using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Base commune des fenêtres d'attente : un titre et un texte d'annonce, affichés
    /// tant que le traitement lourd s'exécute.
    /// </summary>
    public abstract class FenetreAttente : FenetreTitre
    {
        protected FenetreAttente(string titreFenetre, int largeur, int hauteur, string texte, Rectangle zoneTexte) : base("Patientez...", largeur, hauteur, true)
        {
            Text = titreFenetre;
            StartPosition = FormStartPosition.CenterScreen;
            Libelle(texte, zoneTexte.X, zoneTexte.Y, zoneTexte.Width, zoneTexte.Height, ContentAlignment.TopCenter, Theme.PoliceTitre, Theme.Bordeaux).Name = "LIB_Libellé1";
        }

        /// <summary>
        /// Affiche la fenêtre non modale, rattachée au parent s'il est fourni.
        /// </summary>
        protected static T OuvreFille<T>(T f, IWin32Window? parent) where T : FenetreAttente
        {
            if (parent != null)
            {
                f.Show(parent);
            }
            else
            {
                f.Show();
            }
            f.Refresh();
            return f;
        }
    }

    /// <summary>Attente pendant le contrôle d'intégrité des tickets de caisse.</summary>
    public class FEN_AttenteIntegrite : FenetreAttente
    {
        private static readonly string RC = System.Environment.NewLine;

        public FEN_AttenteIntegrite() : base("Telralor parcours tous les enregistrements des tickets de caisse pour la période sélectionnée et contrôle l'intégrité des données, c'est à dire l'absence de modification des bases",
            629, 178, "Le logiciel parcourt tous les enregistrements des tickets de caisse pour la période sélectionnée," + RC + RC + "et contrôle l'intégrité des données, c'est à dire l'absence de modification des bases par un moyen externe..." + RC + RC + "Les bases de données TICKET et LIGNETICKET sont contrôlées.", new Rectangle(6, 50, 617, 122))
        {
        }

        public static FEN_AttenteIntegrite OuvreFille(IWin32Window? parent) => OuvreFille(new FEN_AttenteIntegrite(), parent);
    }

    /// <summary>
    /// Attente pendant la sauvegarde ou la restauration des bases de données.
    /// </summary>
    public class FEN_AttenteSauvegarde : FenetreAttente
    {
        public FEN_AttenteSauvegarde()
            : base("Sauvegarde/restauration des bases de données en cours...", 566, 130,
                "Sauvegarde ou restauration des bases de données en cours." + System.Environment.NewLine + System.Environment.NewLine + "Veuillez patienter quelques instants....", new Rectangle(33, 49, 499, 73))
        {
        }

        public static FEN_AttenteSauvegarde OuvreFille(IWin32Window? parent) => OuvreFille(new FEN_AttenteSauvegarde(), parent);
    }
}
