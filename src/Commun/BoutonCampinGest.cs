/*
 * Sets flat style, the theme font and a hand cursor once, then lets the Principal setter recolor
 * background, text and border together from Theme.
 */
namespace ZalriTix.Commun;

/// <summary>Bouton plat du logiciel ; le bouton principal d'une fenêtre (OK) est bordeaux.</summary>
public class BoutonCampinGest : Button
{
    private bool _principal;

    public BoutonCampinGest()
    {
        FlatStyle = FlatStyle.Flat;
        Font = Theme.Police;
        Cursor = Cursors.Hand;
        // Goes through the setter, so a new button already has the white look with a border.
        Principal = false;
    }

    public bool Principal
    {
        get => _principal;
        set
        {
            _principal = value;
            BackColor = value ? Theme.Bordeaux : Color.White;
            ForeColor = value ? Color.White : Theme.Texte;
            FlatAppearance.BorderColor = value ? Theme.Bordeaux : Theme.Bordure;
        }
    }
}
