/*
 * Renders a tabular PDF report with QuestPDF: the caller fills Groupe objects, each a heading plus
 * rows of cell strings with a bold flag, and passes them with the column definitions to the
 * constructor. Compose lays out a single A4 page template whose content flows onto as many pages
 * as it needs. Every group becomes its own table using the same column weights. The group heading
 * and column titles sit in the table header, so they repeat when a table runs across pages.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalriTix.Etats;

/// <summary>Liste tabulaire avec entêtes de groupe, en QuestPDF.</summary>
public sealed class EtatTableau : IDocument
{
  /// <summary>
  /// Each column gives its header text, a relative width weight and whether its cells are
  /// right-aligned. The group list is kept by reference, so groups added before Compose still
  /// appear.
  /// </summary>
  public EtatTableau(string titre, string sousTitre, (string Titre, float Poids, bool Droite)[] colonnes,
                     List<Groupe> groupes, bool paysage = false, bool sautDePage = false)
  { _titre = titre; _sousTitre = sousTitre; _colonnes = colonnes; _groupes = groupes;
    _paysage = paysage; _sautDePage = sautDePage; }

  /// <summary>Un groupe : une entête (le chantier) suivie de ses lignes.</summary>
  public sealed class Groupe
   { public string Titre = ""; public readonly List<(string[] Cellules, bool Gras)> Lignes = new(); }

  private readonly List<Groupe> _groupes;
  private readonly string _titre, _sousTitre;
  private readonly (string Titre, float Poids, bool Droite)[] _colonnes;
  private readonly bool _paysage, _sautDePage;

  public DocumentMetadata GetMetadata() => new() { Title = _titre, Creator = "SOFTYGESTPLANNING" };
  public DocumentSettings GetSettings()  => DocumentSettings.Default;

  public void Compose(IDocumentContainer document)
    => document.Page(page =>
       {
         page.Size(_paysage ? PageSizes.A4.Landscape() : PageSizes.A4);
         page.Margin(5, Unit.Millimetre);
         page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

         page.Header().Column(col =>
            {
              col.Item().Row(r =>
                 {
                   // This empty 30 mm cell balances the 30 mm date cell on the right, keeping the
                   // title centred on the page.
                   r.ConstantItem(30, Unit.Millimetre);
                   r.RelativeItem().AlignCenter().Text(_titre).FontSize(16).Bold();
                   r.ConstantItem(30, Unit.Millimetre).AlignRight().Text(DateTime.Today.ToString("dd/MM/yyyy")).FontSize(8);
                 });
              if (_sousTitre != "")
                col.Item().PaddingBottom(2, Unit.Millimetre).AlignCenter().Text(_sousTitre).FontSize(10);
            });

         page.Content().Column(col =>
            {
              bool premier = true;
              foreach (Groupe g in _groupes)
                {
                  // The premier flag stops a break before the first group. Every later group
                  // starts a new page only when sautDePage is set.
                  if (_sautDePage && !premier)
                    col.Item().PageBreak();
                  premier = false;

                  col.Item().Table(t =>
                     {
                       // Weights are relative: weights 1, 2, 1 give the middle column half the
                       // table width.
                       t.ColumnsDefinition(c =>
                          { foreach (var colonne in _colonnes) c.RelativeColumn(colonne.Poids); });

                       // En-tête du groupe (le chantier) puis en-têtes de colonnes - répétés à chaque page.
                       t.Header(h =>
                          {
                            // The heading spans all columns. A group with an empty title gets only
                            // the column-title row.
                            if (g.Titre != "")
                              h.Cell().ColumnSpan((uint)_colonnes.Length).Background(Colors.Grey.Darken1)
                               .Padding(2).Text(g.Titre).FontSize(9).Bold().FontColor(Colors.White);
                            foreach (var colonne in _colonnes)
                              h.Cell().Border(.5f).Background(Colors.Grey.Lighten3).Padding(2)
                               .AlignCenter().Text(colonne.Titre).Bold();
                          });

                       foreach (var ligne in g.Lignes)
                         {
                           var cellules = ligne.Cellules; bool gras = ligne.Gras;
                           // The loop follows the column count, not the row's cells. Missing or
                           // null cells print empty, and extra cells are dropped: with 3 columns,
                           // ["a"] gives "a", "", "".
                           for (int i = 0; i < _colonnes.Length; i++)
                             {
                               var cel = t.Cell().Border(.5f).Padding(2);
                               // Bold rows also get a light grey background so they stand out.
                               if (gras) cel = cel.Background(Colors.Grey.Lighten4);
                               var bloc = (_colonnes[i].Droite ? cel.AlignRight() : cel.AlignLeft())
                                          .Text(i < cellules.Length ? cellules[i] ?? "" : "");
                               if (gras) bloc.Bold();
                             }
                         }
                     });

                  // This gap is added after every group, including the last one.
                  col.Item().Height(3, Unit.Millimetre);   // petit blanc entre deux chantiers
                }
            });

         page.Footer().AlignRight().Text(t =>
            { t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
       });
}
