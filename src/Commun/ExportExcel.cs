/*
 * Exports an SfDataGrid's displayed rows to an .xlsx workbook. AjouteMenu adds a context-menu
 * entry that calls ExporteAvecChoix. That method refuses an empty view, asks for a path, calls
 * TableVersExcel, then opens the file through the shell. TableVersExcel takes the visible,
 * non-zero-width columns and the view's records, and reads each value from a DataRowView column or
 * a same-named public property. It hands these to Ecrit, which writes headers on row 1 and typed
 * values from row 2 using ClosedXML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Commun
{
    public static class ExportExcel
    {
        /// <summary>
        /// Classeur Excel écrit avec ClosedXML : en-têtes en gras, une ligne par
        /// enregistrement, colonnes ajustées au contenu, valeurs typées (date,
        /// nombre, booléen) plutôt que toutes en texte.
        /// </summary>
        public static void Ecrit(string fichier, IReadOnlyList<string> titres,
            IEnumerable<object[]> lignes)
        {
            using var classeur = new XLWorkbook();
            var feuille = classeur.Worksheets.Add("Feuil1");

            // ClosedXML cells are 1-based, so column c goes to cell c + 1.
            for (int c = 0; c < titres.Count; c++)
                feuille.Cell(1, c + 1).Value = titres[c];
            feuille.Row(1).Style.Font.Bold = true;

            int ligne = 2;
            foreach (var valeurs in lignes)
            {
                // Values beyond the header count are dropped, and a short row leaves its remaining
                // cells empty.
                for (int c = 0; c < valeurs.Length && c < titres.Count; c++)
                    Valeur(feuille.Cell(ligne, c + 1), valeurs[c]);
                ligne++;
            }

            // Run after all rows are written, so widths reflect the data as well as the headers.
            feuille.Columns().AdjustToContents();
            classeur.SaveAs(fichier);
        }

        static void Valeur(IXLCell cellule, object v)
        {
            // Null and DBNull leave the cell empty.
            if (v == null || v is DBNull) return;
            switch (v)
            {
                case DateTime d:
                    cellule.Value = d;
                    // A value at exactly midnight is shown as a date only.
                    cellule.Style.DateFormat.Format = d.TimeOfDay == TimeSpan.Zero
                        ? "dd/mm/yyyy" : "dd/mm/yyyy hh:mm";
                    break;
                // Booleans are written as 1 or 0.
                case bool b: cellule.Value = b ? 1 : 0; break;
                case decimal m: cellule.Value = m; break;
                case double n: cellule.Value = n; break;
                case float f: cellule.Value = f; break;
                // Integer types are stored as double.
                case int or long or short or byte: cellule.Value = Convert.ToDouble(v); break;
                default: cellule.Value = Convert.ToString(v); break;
            }
        }

        /// <summary>
        /// Les colonnes affichées (visibles, de largeur non nulle) de la table,
        /// une ligne par enregistrement de sa vue : tri, groupement et filtre de
        /// l'écran sont respectés. Les en-têtes sont ceux de l'écran, sur une ligne.
        /// </summary>
        public static void TableVersExcel(SfDataGrid table, string fichier)
        {
            // Hidden and zero-width columns are excluded, and headers and values follow the grid's
            // column order.
            var colonnes = table.Columns
                .Where(c => c.Visible && c.Width > 0).ToList();
            // Falls back to MappingName when there is no header text. CR is removed and LF becomes
            // a space, so multi-line headers fit on one line.
            var titres = colonnes.Select(c => (c.HeaderText ?? c.MappingName)
                .Replace("\r", "").Replace("\n", " ")).ToList();

            var lignes = new List<object[]>();
            // With no view, only the header row is written.
            if (table.View != null)
                foreach (Syncfusion.Data.RecordEntry enreg in table.View.Records)
                {
                    var donnees = enreg.Data;
                    lignes.Add(colonnes.Select(c => ValeurDe(donnees, c.MappingName)).ToArray());
                }

            Ecrit(fichier, titres, lignes);
        }

        /// <summary>
        /// Valeur d'une donnée selon sa source : ligne de table ou propriété d'objet.
        /// </summary>
        static object ValeurDe(object donnees, string rubrique)
        {
            // A column absent from the table yields null, which leaves an empty cell.
            if (donnees is DataRowView ligne)
                return ligne.Row.Table.Columns.Contains(rubrique) ? ligne.Row[rubrique] : null;
            // Looks up a public instance property by name; a missing property or null data yields
            // null.
            return donnees?.GetType().GetProperty(rubrique)?.GetValue(donnees);
        }

        /// <summary>
        /// Demande où enregistrer, écrit le classeur puis l'ouvre.
        /// </summary>
        public static void ExporteAvecChoix(SfDataGrid table, string nomPropose)
        {
            // An empty grid shows a message and no dialog.
            if (table.View == null || table.View.Records.Count == 0)
            {
                Outils.Info("La table est vide.");
                return;
            }

            using var dlg = new SaveFileDialog
            {
                Filter = "Classeur Excel (*.xlsx)|*.xlsx",
                FileName = NomFichier(nomPropose) + ".xlsx",
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(table.FindForm()) != DialogResult.OK) return;

            try
            {
                Cursor.Current = Cursors.WaitCursor;
                TableVersExcel(table, dlg.FileName);
            }
            catch (IOException e)
            {
                Outils.Erreur("Impossible d'écrire le fichier Excel." + Environment.NewLine + e.Message);
                return;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

            // If the shell cannot open the file, its path is shown instead.
            try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
            catch (Exception) { Outils.Info("Le fichier a été créé : " + dlg.FileName); }
        }

        /// <summary>Menu contextuel « Exporter la table vers Excel ».</summary>
        public static void AjouteMenu(SfDataGrid table, string nomPropose = null)
        {
            // Reuses an existing context menu and appends the entry to it.
            table.ContextMenuStrip ??= new ContextMenuStrip { Font = Theme.Police };
            table.ContextMenuStrip.Items.Add("Exporter la table vers Excel", null,
                (s, e) => ExporteAvecChoix(table, nomPropose
                    ?? table.FindForm()?.Text ?? table.Name));
        }

        static string NomFichier(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            // A blank or whitespace-only name becomes "Export".
            return s.Trim() == "" ? "Export" : s.Trim();
        }
    }
}
