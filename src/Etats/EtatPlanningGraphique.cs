using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalriTix.Etats;

/// <summary>Le planning graphique en PDF : une image du planning sur une page.
/// Paysage : un planning s'allonge en largeur.</summary>
public sealed class EtatPlanningGraphique : IDocument
{
  private readonly byte[] _image;
  private readonly string _titre;

  /// <summary>
  /// The PNG bytes are kept as given. The period bounds appear only in the title, in dd/MM/yyyy.
  /// </summary>
  public EtatPlanningGraphique(byte[] imagePng, DateTime du, DateTime au)
   { _image = imagePng;
     _titre = $"Planning graphique pour la période du {du:dd/MM/yyyy} au {au:dd/MM/yyyy}"; }

  public DocumentMetadata GetMetadata() => new() { Title = _titre, Creator = "SOFTYGESTPLANNING" };
  public DocumentSettings GetSettings() => DocumentSettings.Default;

  public void Compose(IDocumentContainer document)
    => document.Page(page =>
       {
         // The page is always landscape, whatever the period length.
         page.Size(PageSizes.A4.Landscape());
         page.Margin(5, Unit.Millimetre);
         page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

         page.Header().Row(r =>
            {
              // This empty cell mirrors the 30 mm date cell so the title stays centred.
              r.ConstantItem(30, Unit.Millimetre);
              r.RelativeItem().AlignCenter().Text(_titre).FontSize(14).Bold();
              r.ConstantItem(30, Unit.Millimetre).AlignRight().Text(DateTime.Today.ToString("dd/MM/yyyy"));
            });

         // FitArea : on garde les proportions, et le planning tient sur la page.
         page.Content().PaddingTop(2, Unit.Millimetre).Image(_image).FitArea();

         page.Footer().AlignRight().Text(t =>
            { t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
       });
}
