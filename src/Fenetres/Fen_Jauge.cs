using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Mini fenêtre de patience avec un titre et une barre de progression dessinée via Paint.
    /// </summary>
    public class Fen_Jauge : Form
    {
        private readonly Label LIB_TITRE;
        private readonly Panel BarreMessage;
        private int _valeur;
        private int _valeurMax = 100;

        public Fen_Jauge() : this("Traitement en cours...")
        {
        }

        protected Fen_Jauge(string texteInitial)
        {
            Text = "Fenêtre de patience";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = Theme.Police;
            AutoScaleMode = AutoScaleMode.None;
            Load += (_, _) => EchelleEcran.Applique(this);
            ClientSize = new Size(315, 68);

            // Titre bordeaux de 44 px.
            var panneau = new Panel { Name = "RadTitre", Location = new Point(0, 0), Size = new Size(315, 44), BackColor = Theme.Bordeaux };
            LIB_TITRE = new Label
            {
                Name = "LIB_TITRE", Text = "Patientez..." + Environment.NewLine + texteInitial,
                Location = new Point(1, 6), Size = new Size(306, 32), ForeColor = Color.White, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.TopCenter, UseMnemonic = false,
            };
            panneau.Controls.Add(LIB_TITRE);
            Controls.Add(panneau);

            // Zone basse 315x24, de couleur neutre, où se dessine la jauge.
            BarreMessage = new Panel { Name = "BarreMessage", Location = new Point(0, 44), Size = new Size(315, 24), BackColor = Color.FromArgb(240, 240, 240) };
            BarreMessage.Paint += (_, e) => DessineJauge(e.Graphics);
            Controls.Add(BarreMessage);
        }

        public void Progression(int Valeur, int ValeurMax = 100, string TitreaAfficher = "")
        {
            if (IsDisposed)
            {
                return;
            }
            if (TitreaAfficher != "")
            {
                LIB_TITRE.Text = "Patientez..." + Environment.NewLine + TitreaAfficher;
            }
            _valeur = Valeur;
            _valeurMax = ValeurMax;
            BarreMessage.Invalidate();
            Refresh();
        }

        private void DessineJauge(Graphics g)
        {
            if (_valeurMax <= 0 || _valeur <= 0)
            {
                return;
            }
            // Le cadre de la jauge occupe la zone basse, la valeur part de la gauche,
            // largeur proportionnelle à Valeur/ValeurMax.
            var cadre = new Rectangle(4, 5, BarreMessage.Width - 9, BarreMessage.Height - 11);
            using (var stylo = new Pen(Theme.Bordure))
            {
                g.DrawRectangle(stylo, cadre);
            }
            int largeur = (int)((long)(cadre.Width - 1) * Math.Min(_valeur, _valeurMax) / _valeurMax);
            if (largeur <= 0)
            {
                return;
            }
            using var pinceau = new SolidBrush(CouleurJauge);
            g.FillRectangle(pinceau, cadre.X + 1, cadre.Y + 1, largeur, cadre.Height - 1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var stylo = new Pen(Theme.Bordure);
            e.Graphics.DrawRectangle(stylo, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        private static readonly Color CouleurJauge = Color.FromArgb(232, 67, 67);

        /// <summary>Ouvre la fenêtre non modale, depuis le thread UI — appelant responsable de la libérer.</summary>
        public static Fen_Jauge OuvreFille(IWin32Window? parent) => Affiche<Fen_Jauge>(new Fen_Jauge(), parent);

        /// <summary>Affiche la fenêtre non modale, rattachée au parent s'il est fourni.</summary>
        protected static T Affiche<T>(T f, IWin32Window? parent) where T : Form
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

        /// <summary>
        /// Affiche la jauge pendant un traitement long, qui reçoit de quoi faire avancer la progression.
        /// </summary>
        public static void Pendant(IWin32Window? parent, Action<Action<int, int, string>> traitement)
        {
            using var j = OuvreFille(parent);
            traitement(delegate (int v, int max, string texte) { j.Progression(v, max, texte ?? ""); });
        }
    }

    /// <summary>
    /// Variante de Fen_Jauge titrée pour la synchronisation avec DECANTE.
    /// </summary>
    public class Fen_JaugeDECANTE : Fen_Jauge
    {
        public Fen_JaugeDECANTE() : base("Synchronisation avec DECANTE...")
        {
        }

        public static new Fen_JaugeDECANTE OuvreFille(IWin32Window? parent) => Affiche<Fen_JaugeDECANTE>(new Fen_JaugeDECANTE(), parent);
    }
}
