using System.Data;
using System.Globalization;

namespace ZalriTix.Commun;

/// <summary>Liste déroulante avec son libellé : chaque ligne montre un texte et porte un identifiant.</summary>
public class ChampCombo : UserControl
{
    private readonly Label _libelle = new Label { ForeColor = Theme.Gris, Font = Theme.Police, UseMnemonic = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private int _largeurLibelle = 100;

    public readonly ComboBox Combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = Theme.Police };

    public ChampCombo()
    {
        BackColor = Color.Transparent;
        Controls.Add(Combo);
        Controls.Add(_libelle);
        Combo.SelectionChangeCommitted += (_, _) => SelectionLigne?.Invoke(this, EventArgs.Empty);
        Resize += (_, _) => Place();
        Place();
    }

    /// <summary>Choix d'une ligne par l'utilisateur (pas pendant Remplit).</summary>
    public event EventHandler? SelectionLigne;

    public string Libelle { get => _libelle.Text; set => _libelle.Text = value ?? ""; }

    public bool LectureSeule { get => !Combo.Enabled; set => Combo.Enabled = !value; }

    public int LargeurLibelle { get => _largeurLibelle; set { _largeurLibelle = value; Place(); } }

    /// <summary>Une ligne par enregistrement ; premiere, si donnée, ajoute en tête une ligne
    /// d'identifiant 0 (« &lt;tous&gt; »…), alors choisie.</summary>
    public void Remplit(DataTable donnees, string colTexte, string colId, string? premiere = null)
    {
        Combo.BeginUpdate();
        Combo.Items.Clear();
        if (premiere != null) Combo.Items.Add(new Ligne(premiere, 0L));
        foreach (DataRow r in donnees.Rows)
            Combo.Items.Add(new Ligne(Convert.ToString(r[colTexte]) ?? "", r[colId]));
        Combo.SelectedIndex = premiere != null ? 0 : -1;
        Combo.EndUpdate();
    }

    /// <summary>Identifiant de la ligne choisie, null sans choix ; l'affecter choisit la ligne
    /// d'identifiant égal (nombre ou texte, Outils.ValeursEgales), ou aucune.</summary>
    public object? Valeur
    {
        get => (Combo.SelectedItem as Ligne)?.Id;
        set => Combo.SelectedIndex = value is null or DBNull ? -1
            : Combo.Items.Cast<Ligne>().ToList().FindIndex(l => Outils.ValeursEgales(l.Id, value));
    }

    /// <summary>Le texte choisi ou saisi.</summary>
    public string ValeurTexte => Combo.Text;

    /// <summary>Identifiant numérique de la ligne choisie, 0 sans choix.</summary>
    public long ValeurId => Valeur is null or DBNull ? 0 : (long)Outils.Val(Convert.ToString(Valeur, CultureInfo.InvariantCulture));

    /// <summary>Vrai sans ligne choisie.</summary>
    public bool EstVide => Valeur is null or DBNull;

    private void Place()
    {
        int gauche = Math.Min(_largeurLibelle, Width);
        _libelle.SetBounds(0, 0, gauche, Height);
        Combo.SetBounds(gauche, Math.Max(0, (Height - Combo.Height) / 2), Math.Max(0, Width - gauche), Combo.Height);
    }

    private sealed class Ligne
    {
        public readonly string Texte;
        public readonly object Id;
        public Ligne(string texte, object id) { Texte = texte; Id = id; }
        public override string ToString() => Texte;
    }
}
