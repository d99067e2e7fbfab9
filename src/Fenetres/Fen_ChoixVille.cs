/*
 * Shows a modal grid of postal code and city pairs so the user can pick one. The constructor
 * copies the given list into a two-column DataTable sorted by city and then by code, and binds it
 * to a grid whose columns map to those two column names. Clicking Renvoyer or double-clicking a
 * row both go through Renvoie, which stores the selected pair in Choix and closes with OK. Annuler
 * or Escape closes with Cancel and leaves Choix unset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Events;

namespace ZalriTix.Fenetres;

/// <summary>Fenêtre modale permettant de choisir un code postal et une ville parmi les correspondances connues.</summary>
public class Fen_ChoixVille : Commun.FenetreTitre
{
    readonly SfDataGrid Table_CPVille;

    /// <summary>Code postal et ville choisis ; (null, null) si l'utilisateur a annulé.</summary>
    public (string CP, string VILLE) Choix { get; private set; }

    public Fen_ChoixVille(List<(string CP, string VILLE)> liste) : base("Sélection d'une ville ou d'un code postal", 505, 570, false)
    {
        BoutonsTitre(true, true);
        StartPosition = FormStartPosition.CenterScreen;

        var dt = new DataTable();
        dt.Columns.Add("CP", typeof(string));
        dt.Columns.Add("VILLE", typeof(string));
        // The sort is ordinal, so it compares character codes: "Zurich" comes before "Évry",
        // because 'Z' is U+005A and 'É' is U+00C9.
        foreach (var (cp, ville) in liste.OrderBy(x => x.VILLE, StringComparer.Ordinal).ThenBy(x => x.CP, StringComparer.Ordinal))
        {
            dt.Rows.Add(cp, ville);
        }

        Table_CPVille = new SfDataGrid
        {
            Name = "Table_CPVille",
            Location = new Point(24, 50), Size = new Size(450, 457),
            AutoGenerateColumns = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        ((System.ComponentModel.ISupportInitialize)Table_CPVille).BeginInit();
        // Automatic column generation is off, so only these two columns are shown. Their
        // MappingName values must match the DataTable column names "CP" and "VILLE".
        Table_CPVille.Columns.Add(new GridTextColumn { MappingName = "CP", HeaderText = "Code Postal", Width = 92 });
        Table_CPVille.Columns.Add(new GridTextColumn { MappingName = "VILLE", HeaderText = "Ville", Width = 339 });
        ((System.ComponentModel.ISupportInitialize)Table_CPVille).EndInit();
        Commun.Theme.StyleTable(Table_CPVille, multiselection: false);
        Commun.CadrageCampinGest.Applique(Table_CPVille);
        // Once the DataTable is bound, each grid item is a DataRowView, and Renvoie depends on
        // that type.
        Table_CPVille.DataSource = dt;
        Controls.Add(Table_CPVille);

        var BT_Annuler = new Commun.BoutonCampinGest { Name = "BT_Annuler", Text = "Annuler", Location = new Point(168, 525), Size = new Size(80, 24),
            Anchor = AnchorStyles.Bottom };
        var BT_Renvoyer = new Commun.BoutonCampinGest { Name = "BT_Renvoyer", Text = "Renvoyer", Principal = true, Location = new Point(254, 525), Size = new Size(80, 24),
            Anchor = AnchorStyles.Bottom };
        Controls.AddRange(new Control[] { BT_Annuler, BT_Renvoyer });
        // Escape raises BT_Annuler's click, which gives the same Cancel result as clicking it.
        CancelButton = BT_Annuler;

        BT_Annuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        BT_Renvoyer.Click += (s, e) => Renvoie();
        Table_CPVille.CellDoubleClick += (s, e) => Renvoie();
    }

    void Renvoie()
    {
        // When no row is selected, nothing is returned and the window stays open. This holds for
        // both the button and a double-click.
        if (Table_CPVille.SelectedItem is not DataRowView row) return;
        Choix = (Convert.ToString(row["CP"]), Convert.ToString(row["VILLE"]));
        DialogResult = DialogResult.OK;
        Close();
    }
}
