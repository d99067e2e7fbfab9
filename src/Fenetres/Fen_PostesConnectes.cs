/*
 * A dialog showing how many floating licences are in use and which machines hold them, refreshed
 * when it first appears and on each click of Actualiser. Affiche reads Licence.Postes() once per
 * refresh and uses the result for both the summary line and the list. Any error is passed to
 * JournalErreurs, and the wait cursor is reset whether or not the refresh fails.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Postes connectés : liste des postes qui occupent actuellement une licence.</summary>
public class Fen_PostesConnectes : FenetreTitre
{
    private readonly Label _resume;
    private readonly ListBox _liste;

    public Fen_PostesConnectes() : base("Licences flottantes : postes connectés", 520, 380)
    {
        this.StartPosition = FormStartPosition.CenterParent;

        // UseMnemonic is off so an ampersand in the summary text is shown as-is instead of being
        // taken as an access-key marker.
        _resume = new Label { Location = new Point(14, 42), Size = new Size(492, 24), ForeColor = Theme.Texte, Font = Theme.Police, UseMnemonic = false };
        Controls.Add(_resume);

        // SelectionMode.None makes the list display-only, since nothing acts on a selected entry.
        _liste = new ListBox { Location = new Point(14, 70), Size = new Size(492, 200), Font = Theme.Police, SelectionMode = SelectionMode.None };
        Controls.Add(_liste);

        Controls.Add(new Label
        {
            Text = "Chaque PC, téléphone ou PC portable connecté au dossier occupe une licence, quel que soit le nombre de fenêtres ouvertes. " +
                   "Un poste coupé brutalement (Wi-Fi perdu, PC éteint) peut rester compté quelques minutes.",
            Location = new Point(14, 276), Size = new Size(492, 60), ForeColor = Theme.Gris, Font = Theme.Police, UseMnemonic = false
        });

        var actualiser = new BoutonCampinGest { Text = "Actualiser", Location = new Point(320, 342), Size = new Size(90, 28) };
        var fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(416, 342), Size = new Size(90, 28), Principal = true };
        Controls.Add(actualiser); Controls.Add(fermer);
        CancelButton = fermer;
        fermer.Click += (_, _) => Close();
        actualiser.Click += (_, _) => Affiche();
        // Loading on Shown rather than in the constructor puts the window on screen before
        // Licence.Postes() runs under the wait cursor.
        Shown += (_, _) => Affiche();
    }

    private void Affiche()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            var postes = Licence.Postes();

            // Mode is checked before activation, so any mode other than "CS" shows the single-user
            // text even though the machine list was still fetched. In "CS" mode with activation, 3
            // machines and QL = 5 give "Licences utilisées : 3 sur 5".
            _resume.Text = Globales.ModeFonctionnement != "CS" ? "Mode monoposte : une seule licence, sur ce PC."
                : !Globales.gbActivé ? "Version DEMO : pas de licence enregistrée."
                : "Licences utilisées : " + postes.Count + " sur " + Globales.QL;

            _liste.Items.Clear();
            foreach (var poste in postes)
                _liste.Items.Add(poste.Libelle);

            // The placeholder line means the list is never blank after a successful refresh.
            if (postes.Count == 0)
                _liste.Items.Add("Aucun poste connecté.");
        }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        finally { Cursor = Cursors.Default; }
    }
}
