/*
 * Adds a "Copier" entry that copies the formatted value of the right-clicked cell to the context
 * menu of any grid. The application-wide filter sees each right-button press before the control
 * does. It clears the shared text and equips the nearest DataGridView or SfDataGrid up the parent
 * chain. The grid's cell handler then stores the cell text, and the menu's Opening handler inserts
 * the entry, whose Click copies that static text. The two sets make repeated equipping idempotent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;

namespace ZalriTix.Commun;

// Sur un clic droit dans une table, la valeur de la case sous le curseur est proposée par « Copier »
// en tête du menu de la table.
public sealed class CopieTables : IMessageFilter
{
    private const int WM_RBUTTONDOWN = 0x0204;
    private const string Marque = "COPIER_CASE";
    private static string _texte = "";
    private static readonly HashSet<Control> _tables = new();
    private static readonly HashSet<ContextMenuStrip> _menus = new();

    public static void Installe() => Application.AddMessageFilter(new CopieTables());

    public bool PreFilterMessage(ref Message m)
    {
        // Returning false lets every message through, so the grid still selects and opens its menu
        // as usual.
        if (m.Msg != WM_RBUTTONDOWN) return false;
        try
        {
            _texte = "";
            for (Control? c = Control.FromHandle(m.HWnd); c != null; c = c.Parent)
            {
                if (c is DataGridView grille) { Equipe(grille); break; }
                if (c is SfDataGrid sf) { Equipe(sf); break; }
            }
        }
        catch (Exception) { /* menu simple : l'erreur n'empêche rien */ }
        return false;
    }

    private static void Equipe(DataGridView g)
    {
        // Add is false for a grid already seen, so its handlers are attached only once; Disposed
        // removes it from the set.
        if (_tables.Add(g))
        {
            g.CellMouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
                    _texte = Texte(g.Rows[e.RowIndex].Cells[e.ColumnIndex].FormattedValue);
            };
            g.Disposed += (s, e) => _tables.Remove(g);
        }
        g.ContextMenuStrip ??= new ContextMenuStrip { Font = Theme.Police };
        Accroche(g.ContextMenuStrip);
    }

    private static void Equipe(SfDataGrid t)
    {
        if (_tables.Add(t))
        {
            t.CellClick += (s, e) =>
            {
                if (e.MouseEventArgs.Button != MouseButtons.Right || e.DataRow == null || e.DataColumn?.GridColumn == null) return;
                if (e.DataRow.RowType != RowType.DefaultRow || t.View == null) return;
                _texte = Texte(t.View.GetPropertyAccessProvider().GetFormattedValue(e.DataRow.RowData, e.DataColumn.GridColumn.MappingName));
            };
            t.Disposed += (s, e) => _tables.Remove(t);
        }
        // Both menus may exist and each is hooked; a ContextMenuStrip is created only when neither
        // exists.
        if (t.RecordContextMenu != null) Accroche(t.RecordContextMenu);
        if (t.ContextMenuStrip == null && t.RecordContextMenu == null)
            t.ContextMenuStrip = new ContextMenuStrip { Font = Theme.Police };
        if (t.ContextMenuStrip != null) Accroche(t.ContextMenuStrip);
    }

    /// <summary>
    /// Null and DBNull give "", which the Click handler treats as nothing to copy; other values are
    /// converted and trimmed.
    /// </summary>
    private static string Texte(object? v) => v == null || v is DBNull ? "" : Convert.ToString(v)?.Trim() ?? "";

    private static void Accroche(ContextMenuStrip menu)
    {
        if (!_menus.Add(menu)) return;
        menu.Opening += (s, e) =>
        {
            if (!menu.Items.Cast<ToolStripItem>().Any(i => Equals(i.Tag, Marque)))
            {
                var copier = new ToolStripMenuItem("Copier") { Tag = Marque };
                copier.Click += (_, _) =>
                {
                    if (_texte != "") { try { Clipboard.SetText(_texte); } catch (Exception) { } }
                };
                menu.Items.Insert(0, copier);
                if (menu.Items.Count > 1) menu.Items.Insert(1, new ToolStripSeparator { Tag = Marque });
            }
            // If another handler cancelled a menu that holds only the entry and its separator, the
            // cancel is undone so the entry still shows.
            if (e.Cancel && menu.Items.Cast<ToolStripItem>().All(i => Equals(i.Tag, Marque))) e.Cancel = false;
        };
        menu.Disposed += (s, e) => _menus.Remove(menu);
    }
}
