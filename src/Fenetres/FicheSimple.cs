/*
 * Provides the common base for small create/edit dialogs. The constructor adds OK and Cancel
 * buttons and wires three steps in order. On Load, in any mode other than "Création", it calls Lit
 * and closes the window if Lit returns false; in creation mode it calls Creation; in both cases it
 * then calls ApresInitialisation. On Shown, it picks the field that gets the initial focus. OK
 * calls Valide and closes with DialogResult.OK only if Valide returns true. Each handler runs
 * through Protege, so an exception is shown to the user instead of escaping. Derived classes
 * supply Lit and Valide and use the helpers to build fields, format amounts and refuse input.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Base des petites fenêtres de fiche (création / modification) simples.</summary>
    public abstract class FicheSimple : FenetreTitre
    {
        /// <summary>
        /// Only the exact string "Création" is treated as creation. Any other value follows the
        /// reading path through Lit.
        /// </summary>
        protected readonly string ModeOuverture; // "Création" ou "Modification"
        protected long Id;

        /// <summary>Bulle d'aide.</summary>
        protected readonly ToolTip Bulle = new ToolTip();

        /// <summary>Champ souhaité au premier plan — repli automatique s'il est absent.</summary>
        protected Control ChampInitial;

        protected FicheSimple(string titre, int largeur, int hauteur, string mode, long id, int xOk, int yOk) : base(titre, largeur, hauteur, false)
        {
            ModeOuverture = mode;
            Id = id;
            StartPosition = FormStartPosition.CenterParent;

            // Cancel is placed 30 px below OK. Both buttons are 24 px high, which leaves a 6 px
            // gap between them.
            var ok = new BoutonCampinGest { Text = "OK", Location = new System.Drawing.Point(xOk, yOk), Size = new System.Drawing.Size(80, 24), Principal = true };
            var annuler = new BoutonCampinGest { Text = "Annuler", Location = new System.Drawing.Point(xOk, yOk + 30), Size = new System.Drawing.Size(80, 24) };
            Controls.Add(ok);
            Controls.Add(annuler);
            CancelButton = annuler;

            annuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            // DialogResult is set only after Valide returns true, so a refused input or an
            // exception caught by Protege leaves the window open.
            ok.Click += (s, e) => Protege(() => { if (Valide()) { DialogResult = DialogResult.OK; Close(); } });
            Load += (s, e) => Protege(() =>
            {
                // When the window closes from Load, the return stops Creation and
                // ApresInitialisation from running on a window that is already closing.
                if (ModeOuverture != "Création" && !Lit())
                {
                    Outils.Info("Le fichier ne contient aucun enregistrement.");
                    Close();
                    return;
                }
                if (ModeOuverture == "Création") Creation();
                ApresInitialisation();
            });

            // Repli automatique : sans champ souhaité, le premier champ de saisie libre prend le focus.
            Shown += (s, e) =>
            {
                if (ActiveControl is TextBoxBase || ActiveControl is ComboBox) return; // l'utilisateur a déjà posé son choix
                Control cible = ChampInitial ?? PremierChamp(this);
                // A ChampSaisie is a container, not an input box, so focus goes to its inner
                // Saisie box.
                if (cible is ChampSaisie cs) cs.Saisie.Focus();
                else cible?.Focus();
            };
        }

        /// <summary>Premier champ de saisie utile, lu dans l'ordre d'affichage (en tenant compte des colonnes).</summary>
        private static Control PremierChamp(Control parent)
        {
            // Searches the whole control tree for the field that comes first on screen, reading
            // top to bottom and then left to right.
            Control meilleur = null;
            System.Drawing.Point posMeilleur = System.Drawing.Point.Empty;
            void Cherche(Control p)
            {
                foreach (Control c in p.Controls)
                {
                    if (!c.Visible || !c.Enabled) continue;
                    if (c is TabControl tab)
                    {
                        // Only the selected page of a tab control is searched, because fields on
                        // hidden pages cannot take focus.
                        if (tab.SelectedTab != null) Cherche(tab.SelectedTab);
                        continue;
                    }
                    // A read-only ChampSaisie is neither chosen nor searched inside, because of
                    // the else branch below.
                    bool champ = c is ChampSaisie sc && !sc.LectureSeule
                              || c is ChampCombo
                              || c is ComboBox
                              || (c is TextBoxBase tb && !tb.ReadOnly && !(c.Parent is ChampSaisie));
                    if (champ)
                    {
                        // Converts each position into the coordinates of the root control, so
                        // fields placed in different containers can be compared.
                        System.Drawing.Point pos = parent.PointToClient(c.Parent.PointToScreen(c.Location));
                        // Fields within 4 px vertically count as the same row. For example, with
                        // the best so far at (200, 50), a field at (20, 53) wins because |53 − 50|
                        // = 3 is within 4 and 20 < 200. A field at (300, 40) also wins, because 40
                        // is less than 50 − 4 = 46, which makes it a higher row.
                        if (meilleur == null || pos.Y < posMeilleur.Y - 4 || (Math.Abs(pos.Y - posMeilleur.Y) <= 4 && pos.X < posMeilleur.X))
                        { meilleur = c; posMeilleur = pos; }
                    }
                    else if (!(c is ChampSaisie) && !(c is ChampCombo)) Cherche(c);
                }
            }
            Cherche(parent);
            return meilleur;
        }

        protected abstract bool Lit();
        protected abstract bool Valide();

        /// <summary>Exécute une action et signale toute erreur.</summary>
        protected void Protege(Action traitement)
        {
            // Every exception is caught here, so the wrapped code never passes an error on to the
            // calling event handler.
            try { traitement(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        }

        protected static string Txt(object v) => v is DBNull || v == null ? "" : Convert.ToString(v);
        /// <summary>
        /// Turns a database null into 0. Convert.ToDecimal still throws on text that is not
        /// numeric.
        /// </summary>
        protected static decimal Dec(object v) => v is DBNull || v == null ? 0m : Convert.ToDecimal(v);
        protected static object VideEnNull(string v) => v.Trim() == "" ? DBNull.Value : v;

        /// <summary>Signale une fonction pas encore disponible.</summary>
        protected static void AFaire(string fenetre)
        {
            Outils.Info("Cette fonction (" + fenetre + " de SoftyGest Planning3) n'est pas encore traduite dans SoftyGest Planning4.");
        }

        /// <summary>
        /// Runs only in creation mode, before ApresInitialisation.
        /// </summary>
        protected virtual void Creation() { }
        protected virtual void ApresInitialisation() { }

        // Constructeurs de champs, gestion des montants.
        protected T Ajoute<T>(T c) where T : Control { Controls.Add(c); return c; }
        protected ChampSaisie Saisie(string lib, int x, int y, int l, int h, int largeurLib, int max = 0)
            => Ajoute(new ChampSaisie { Libelle = lib, LargeurLibelle = largeurLib, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(l, h), MaxLength = max });
        protected ChampSaisie Montant(string lib, int x, int y, int l, int largeurLib)
        {
            var c = Saisie(lib, x, y, l, 28, largeurLib);
            c.AlignementDroite = true;
            // On leaving the field, the "€" sign is removed and the value is formatted again. For
            // example, 1234.5 with N2 in fr-FR gives "1 234,50" followed by " €".
            c.Saisie.Leave += (s, e) => c.Valeur = Outils.Val(c.Valeur.Replace("€", "")).ToString("N2", CultureInfo.GetCultureInfo("fr-FR")) + " €";
            return c;
        }
        /// <summary>
        /// The fr-FR group separator is a no-break space (U+00A0) or a narrow no-break space
        /// (U+202F), depending on the runtime's culture data, so both are removed along with
        /// ordinary spaces before Outils.Val reads the value.
        /// </summary>
        protected static decimal ValMontant(ChampSaisie c) => Outils.Val(c.Valeur.Replace("€", "").Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", ""));
        protected static void AfficheMontant(ChampSaisie c, decimal v) => c.Valeur = v.ToString("N2", CultureInfo.GetCultureInfo("fr-FR")) + " €";

        /// <summary>Bouton « + » d'ajout, avec sa bulle d'aide.</summary>
        protected BoutonCampinGest Plus(int x, int y, string aide, Action clic)
        {
            var b = Ajoute(new BoutonCampinGest { Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(24, 22), Image = ImagesCampinGest.Charge("IA_Nouveau_Bleu_16.png", 0) });
            // If the image cannot be loaded, the button shows "+" as text so it is never left
            // blank.
            if (b.Image == null) b.Text = "+";
            Bulle.SetToolTip(b, aide);
            b.Click += (s, e) => Protege(clic);
            return b;
        }

        /// <summary>Affiche un message, place le focus sur le champ fautif et rend <b>false</b> (refus).</summary>
        protected static bool Refuse(Control c, string message)
        {
            // Returns false so that a check can end with "return Refuse(champ, message);".
            Outils.Info(message);
            c.Focus();
            return false;
        }
    }
}
