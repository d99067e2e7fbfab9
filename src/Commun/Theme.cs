using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Commun;

/// <summary>Polices, couleurs et habillage communs des fenêtres Windows Forms.</summary>
public static class Theme
{
    public static readonly Font Police = new Font("Segoe UI", 9F);
    public static readonly Font PoliceTitre = new Font("Segoe UI", 10F, FontStyle.Bold);

    public static readonly Color Bordeaux = Color.FromArgb(128, 28, 40);
    public static readonly Color Bordure = Color.FromArgb(184, 196, 210);
    public static readonly Color BordureChamp = Color.FromArgb(166, 166, 166);
    public static readonly Color Texte = Color.FromArgb(51, 51, 51);
    public static readonly Color Separateur = Color.FromArgb(220, 220, 220);
    public static readonly Color Gris = Color.FromArgb(102, 102, 102);
    public static readonly Color GrisClair = Color.FromArgb(230, 230, 230);

    /// <summary>Table en lecture seule, une ligne entière sélectionnée à la fois, sans ligne
    /// d'ajout ; l'appelant rétablit ce qu'il veut autrement.</summary>
    public static void StyleTable(DataGridView t)
    {
        t.ReadOnly = true;
        t.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        t.MultiSelect = false;
        t.AllowUserToAddRows = false;
        t.AllowUserToDeleteRows = false;
        t.AllowUserToResizeRows = false;
        t.RowHeadersVisible = false;
        t.BackgroundColor = Color.White;
        t.BorderStyle = BorderStyle.FixedSingle;
        t.GridColor = Bordure;
        t.Font = Police;
        t.EnableHeadersVisualStyles = false;
        t.ColumnHeadersDefaultCellStyle.BackColor = Color.White;
        t.ColumnHeadersDefaultCellStyle.ForeColor = Gris;
        t.DefaultCellStyle.ForeColor = Texte;
        t.DefaultCellStyle.SelectionBackColor = Bordeaux;
        t.DefaultCellStyle.SelectionForeColor = Color.White;
    }

    /// <summary>Table Syncfusion : police du thème, listes, dates et totaux dessinés en GDI
    /// (Renderers.cs), cases à cocher arrondies une fois CasesTelralor activées.</summary>
    public static void StyleTable(SfDataGrid t, bool multiselection = true)
    {
        t.Font = Police;
        t.CellRenderers["ComboBox"] = new ComboGdi(t);
        t.CellRenderers["DateTime"] = new DateGdi(t);
        t.CellRenderers["TableSummary"] = new TotalGdi(t);
        if (CasesTelralor.Actives) t.CellRenderers["CheckBox"] = new CaseArrondie(t);
    }

    /// <summary>Bouton de la barre de titre : plat sur le bordeaux, l'image ou à défaut un signe.</summary>
    public static void StyleBoutonTitre(Button b, string png)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(Bordeaux);
        b.BackColor = Bordeaux;
        b.ForeColor = Color.White;
        b.TabStop = false;
        b.Cursor = Cursors.Hand;
        b.Image = ImagesCampinGest.Charge(png);
        if (b.Image == null)
        {
            b.Padding = Padding.Empty;
            b.Text = png.Contains("fermer") ? "✕" : png.Contains("agrandir") ? "□" : "–";
        }
    }

    /// <summary>Bouton d'action : plat et blanc, bordé, l'image devant le texte.</summary>
    public static void StyleBoutonAction(Button b, string png, int padding)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Bordure;
        b.BackColor = Color.White;
        b.ForeColor = Texte;
        b.Font = Police;
        b.Cursor = Cursors.Hand;
        b.Padding = new Padding(padding, 0, padding, 0);
        b.Image = ImagesCampinGest.Charge(png);
        b.ImageAlign = ContentAlignment.MiddleLeft;
        b.TextImageRelation = b.Image == null ? TextImageRelation.Overlay : TextImageRelation.ImageBeforeText;
    }

    /// <summary>Bouton à image seule (choix d'un fichier...) : comme un bouton d'action, « ... » sans l'image.</summary>
    public static void StyleBoutonImage(Button b, string png)
    {
        StyleBoutonAction(b, png, 0);
        if (b.Image == null) b.Text = "...";
    }

    /// <summary>Couleur réellement visible derrière le contrôle : celle du premier parent non transparent.</summary>
    public static Color FondReel(Control c)
    {
        for (; c != null; c = c.Parent)
            if (c.BackColor.A == 255) return c.BackColor;
        return Color.White;
    }

    /// <summary>Zone à coins carrés : fond plein et bord d'un pixel.</summary>
    public static void DessineZone(Graphics g, Rectangle r, Color fond, Color bord)
    {
        using (var pinceau = new SolidBrush(fond)) g.FillRectangle(pinceau, r);
        using (var stylo = new Pen(bord)) g.DrawRectangle(stylo, r);
    }
}
