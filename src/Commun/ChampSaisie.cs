/*
 * Puts a Label and the public TextBox Saisie in one control and lays them out again on every
 * resize or layout setting change, either side by side or with the label above. Most properties
 * pass straight through to Saisie. Indication creates, the first time it is set, a grey hint label
 * drawn inside the text box itself.
 */
namespace ZalriTix.Commun;

/// <summary>Champ de saisie : un libellé (à gauche, ou au-dessus) et sa zone de texte Saisie.</summary>
public class ChampSaisie : UserControl
{
    /// <summary>
    /// UseMnemonic off shows an ampersand in the caption as typed, instead of turning it into an
    /// access-key underline.
    /// </summary>
    private readonly Label _libelle = new Label { ForeColor = Theme.Gris, Font = Theme.Police, UseMnemonic = false, AutoEllipsis = true };
    private int _largeurLibelle = 100;
    private bool _enHaut;

    public readonly TextBox Saisie = new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = Theme.Police };

    public ChampSaisie()
    {
        BackColor = Color.Transparent;
        Controls.Add(Saisie);
        Controls.Add(_libelle);
        // Every size change reruns Place, so the layout always follows the current Width and
        // Height.
        Resize += (_, _) => Place();
        Place();
    }

    public string Libelle { get => _libelle.Text; set => _libelle.Text = value ?? ""; }

    public int LargeurLibelle { get => _largeurLibelle; set { _largeurLibelle = value; Place(); } }

    public bool LibelleEnHaut { get => _enHaut; set { _enHaut = value; Place(); } }

    /// <summary>Nombre de caractères permis ; 0 : sans limite.</summary>
    public int MaxLength { get => Saisie.MaxLength == 32767 ? 0 : Saisie.MaxLength; set => Saisie.MaxLength = value > 0 ? value : 32767; }

    /// <summary>
    /// Toggling multiline reruns Place, because a multiline box takes the whole remaining height
    /// instead of its preferred height.
    /// </summary>
    public bool Multiligne { get => Saisie.Multiline; set { Saisie.Multiline = value; Saisie.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None; Place(); } }

    public bool LectureSeule { get => Saisie.ReadOnly; set => Saisie.ReadOnly = value; }

    public bool AlignementDroite { get => Saisie.TextAlign == HorizontalAlignment.Right; set => Saisie.TextAlign = value ? HorizontalAlignment.Right : HorizontalAlignment.Left; }

    /// <summary>Le texte saisi, jamais null.</summary>
    public string Valeur { get => Saisie.Text; set => Saisie.Text = value ?? ""; }

    /// <summary>Tout changement du texte.</summary>
    public event EventHandler Modification { add => Saisie.TextChanged += value; remove => Saisie.TextChanged -= value; }

    private Label _indication;

    /// <summary>Texte gris montré dans la zone vide, hors saisie.</summary>
    public string Indication
    {
        get => _indication?.Text ?? "";
        set
        {
            if (_indication == null)
            {
                _indication = new Label { Dock = DockStyle.Fill, ForeColor = Color.DarkGray, BackColor = Saisie.BackColor, UseMnemonic = false, Cursor = Cursors.IBeam };
                _indication.Click += (_, _) => Saisie.Focus();
                // The hint shows only while the box is empty and not focused; these three events
                // are the moments when either condition can change.
                EventHandler montre = (_, _) => _indication.Visible = Saisie.Text == "" && !Saisie.Focused;
                Saisie.TextChanged += montre;
                Saisie.GotFocus += montre;
                Saisie.LostFocus += montre;
                // Added as a child of the text box and docked to fill it, so it covers the text
                // area.
                Saisie.Controls.Add(_indication);
            }
            _indication.Text = value ?? "";
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // Focus given to the composite control is passed on to the text box.
        Saisie.Focus();
    }

    /// <summary>Libellé à gauche sur LargeurLibelle, ou au-dessus ; la zone prend le reste, centrée
    /// en hauteur quand elle n'a qu'une ligne.</summary>
    private void Place()
    {
        // Worked example with the label on the left: Width 300, Height 30, LargeurLibelle 100 and
        // a preferred height of 23 give gauche 100, reste 30 and h 23, so the box sits at (100, 3)
        // with width 200.
        int haut = _enHaut ? _libelle.Font.Height + 4 : 0;
        int gauche = _enHaut ? 0 : Math.Min(_largeurLibelle, Width);
        _libelle.SetBounds(0, 0, _enHaut ? Width : gauche, _enHaut ? haut : Height);
        _libelle.TextAlign = _enHaut ? ContentAlignment.BottomLeft : ContentAlignment.MiddleLeft;
        int reste = Math.Max(0, Height - haut);
        int h = Saisie.Multiline ? reste : Math.Min(reste, Saisie.PreferredHeight);
        Saisie.SetBounds(gauche, haut + (reste - h) / 2, Math.Max(0, Width - gauche), h);
    }
}
