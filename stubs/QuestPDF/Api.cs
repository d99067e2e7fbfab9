// Remplacement maison de QuestPDF (membres appelés par le programme seulement) : surface publique (types, descripteurs, méthodes fluides), PDF écrit par PDFsharp 6.2.4.
// Appelants : src/Etats/EtatTableau.cs, src/Etats/EtatPlanningGraphique.cs, et l'aperçu d'impression (GeneratePdf).
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
  /// <summary>Un état : ses métadonnées, ses réglages et sa composition en pages.</summary>
  public interface IDocument
  {
    DocumentMetadata GetMetadata();
    DocumentSettings GetSettings();
    void Compose(IDocumentContainer container);
  }

  /// <summary>Reçoit les pages du document (voir <c>Page</c> dans QuestPDF.Fluent).</summary>
  public interface IDocumentContainer { }

  /// <summary>Un emplacement qui reçoit un seul contenu.</summary>
  public interface IContainer { }

  /// <summary>Une cellule de tableau (accepte ColumnSpan).</summary>
  public interface ITableCellContainer : IContainer { }

  public sealed class DocumentMetadata
  {
    public string Title { get; set; }
    public string Creator { get; set; }
  }

  /// <summary>Aucun réglage n'est lu : seul <see cref="Default"/> est appelé.</summary>
  public sealed class DocumentSettings
  {
    public static DocumentSettings Default => new();
  }

  public enum Unit { Point, Millimetre }

  /// <summary>Style de texte par défaut d'une page (taille et police) ; immuable.</summary>
  public sealed class TextStyle
  {
    internal float? Size;
    internal string? Family;
    internal static readonly TextStyle Default = new();
    internal TextStyle With(float? size = null, string? family = null)
      => new() { Size = size ?? Size, Family = family ?? Family };
  }

  internal static class Unites
  {
    internal static float Pt(this Unit unit, float value) => unit == Unit.Millimetre ? value * 72f / 25.4f : value;
  }
}

namespace QuestPDF.Helpers
{
  /// <summary>Couleurs « Material » appelées, en #RRGGBB.</summary>
  public static class Colors
  {
    public const string White = "#FFFFFF";
    public static class Grey
    {
      public const string Darken1 = "#757575";
      public const string Lighten3 = "#EEEEEE";
      public const string Lighten4 = "#F5F5F5";
    }
  }

  /// <summary>Format de page, en points.</summary>
  public sealed class PageSize
  {
    public float Width { get; }
    public float Height { get; }
    public PageSize(float width, float height) { Width = width; Height = height; }
    /// <summary>Le même format couché (le plus grand côté en largeur).</summary>
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
  }

  public static class PageSizes
  {
    public static PageSize A4 => new(210 * 72f / 25.4f, 297 * 72f / 25.4f);
  }
}

namespace QuestPDF.Fluent
{
  /// <summary>Une page type : format, marge, style par défaut, en-tête, contenu et pied.
  /// L'en-tête et le pied sont répétés sur chaque page ; le contenu coule d'une page à l'autre.</summary>
  public sealed class PageDescriptor
  {
    internal PageSize Format = PageSizes.A4;
    internal float Marge;
    internal TextStyle Style = TextStyle.Default;
    internal readonly Container Entete = new(), Corps = new(), Pied = new();

    public void Size(PageSize pageSize) => Format = pageSize;
    public void Margin(float value, Unit unit = Unit.Point) => Marge = unit.Pt(value);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
    public IContainer Header() => Entete;
    public IContainer Content() => Corps;
    public IContainer Footer() => Pied;
  }

  public sealed class ColumnDescriptor
  {
    internal readonly ColumnEl Colonne = new();
    public IContainer Item() { var c = new Container(); Colonne.Items.Add(c); return c; }
  }

  public sealed class RowDescriptor
  {
    internal readonly RowEl Ligne = new();
    public IContainer ConstantItem(float size, Unit unit = Unit.Point)
    { var c = new Container(); Ligne.Items.Add((c, unit.Pt(size), 0)); return c; }
    public IContainer RelativeItem(float size = 1)
    { var c = new Container(); Ligne.Items.Add((c, 0, size)); return c; }
  }

  public sealed class TableColumnsDefinitionDescriptor
  {
    internal readonly List<float> Poids = new();
    public void RelativeColumn(float size = 1) => Poids.Add(size);
  }

  public sealed class TableCellDescriptor
  {
    internal readonly List<TableCell> Cellules = new();
    public ITableCellContainer Cell() { var c = new TableCell(); Cellules.Add(c); return c; }
  }

  public sealed class TableDescriptor
  {
    internal readonly TableColumnsDefinitionDescriptor Colonnes = new();
    internal readonly TableCellDescriptor Entete = new(), Corps = new();
    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Colonnes);
    /// <summary>Les lignes d'en-tête, répétées en haut de chaque page où le tableau continue.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(Entete);
    /// <summary>Cellules placées de gauche à droite, une nouvelle ligne quand la ligne est pleine.</summary>
    public ITableCellContainer Cell() => Corps.Cell();
  }

  /// <summary>Un morceau de texte (texte fixe, numéro de page ou nombre de pages) et son style.</summary>
  public sealed class TextSpanDescriptor
  {
    internal string Texte = "";
    internal int Sorte;   // 0 texte, 1 numéro de page, 2 nombre de pages
    internal float? Taille;
    internal bool Gras;
    internal string? Couleur;
    public TextSpanDescriptor FontSize(float value) { Taille = value; return this; }
    public TextSpanDescriptor Bold() { Gras = true; return this; }
    public TextSpanDescriptor FontColor(string color) { Couleur = color; return this; }
  }

  public sealed class TextDescriptor
  {
    internal readonly TextEl Bloc = new();
    TextSpanDescriptor Ajout(string texte, int sorte)
    { var s = new TextSpanDescriptor { Texte = texte ?? "", Sorte = sorte }; Bloc.Spans.Add(s); return s; }
    public TextSpanDescriptor Span(string text) => Ajout(text, 0);
    public TextSpanDescriptor CurrentPageNumber() => Ajout("", 1);
    public TextSpanDescriptor TotalPages() => Ajout("", 2);
  }

  public sealed class ImageDescriptor
  {
    internal readonly ImageEl Image;
    internal ImageDescriptor(ImageEl image) => Image = image;
    /// <summary>Agrandie ou réduite pour tenir dans la place restante, proportions gardées.</summary>
    public ImageDescriptor FitArea() { Image.Remplir = true; return this; }
  }

  public static class DocumentExtensions
  {
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    { var p = new PageDescriptor(); handler(p); ((DocumentContainer)document).Pages.Add(p); }

    /// <summary>Met en page et renvoie le PDF.</summary>
    public static byte[] GeneratePdf(this IDocument document)
    { using var flux = new MemoryStream(); Rendu.Ecrire(document, flux); return flux.ToArray(); }

    /// <summary>Met en page et écrit le PDF dans le fichier (remplacé s'il existe).</summary>
    public static void GeneratePdf(this IDocument document, string filePath)
      => File.WriteAllBytes(filePath, document.GeneratePdf());
  }

  public static class TextStyleExtensions
  {
    public static TextStyle FontSize(this TextStyle style, float value) => style.With(size: value);
    public static TextStyle FontFamily(this TextStyle style, string value) => style.With(family: value);
  }

  public static class ContainerExtensions
  {
    static T Poser<T>(IContainer c, T e) where T : Element => ((Container)c).Poser(e);

    public static void Column(this IContainer element, Action<ColumnDescriptor> handler)
    { var d = new ColumnDescriptor(); handler(d); Poser(element, d.Colonne); }

    public static void Row(this IContainer element, Action<RowDescriptor> handler)
    { var d = new RowDescriptor(); handler(d); Poser(element, d.Ligne); }

    public static void Table(this IContainer element, Action<TableDescriptor> handler)
    { var d = new TableDescriptor(); handler(d); Poser(element, new TableEl(d.Colonnes.Poids, d.Entete.Cellules, d.Corps.Cellules)); }

    public static TextSpanDescriptor Text(this IContainer element, string text)
    { var d = new TextDescriptor(); Poser(element, d.Bloc); return d.Span(text); }

    public static void Text(this IContainer element, Action<TextDescriptor> content)
    { var d = new TextDescriptor(); content(d); Poser(element, d.Bloc); }

    public static ImageDescriptor Image(this IContainer element, byte[] imageData)
      => new(Poser(element, new ImageEl(imageData)));

    public static void PageBreak(this IContainer element) => Poser(element, new PageBreakEl());

    public static IContainer Padding(this IContainer element, float value, Unit unit = Unit.Point)
    { float v = unit.Pt(value); return Poser(element, new Padding(v, v, v, v)); }
    public static IContainer PaddingTop(this IContainer element, float value, Unit unit = Unit.Point)
      => Poser(element, new Padding(0, unit.Pt(value), 0, 0));
    public static IContainer PaddingBottom(this IContainer element, float value, Unit unit = Unit.Point)
      => Poser(element, new Padding(0, 0, 0, unit.Pt(value)));

    public static IContainer Border(this IContainer element, float value, Unit unit = Unit.Point)
      => Poser(element, new Border(unit.Pt(value)));
    public static IContainer Background(this IContainer element, string color)
      => Poser(element, new Background(color));
    public static IContainer Height(this IContainer element, float value, Unit unit = Unit.Point)
      => Poser(element, new Height(unit.Pt(value)));

    public static IContainer AlignLeft(this IContainer element) => Poser(element, new Align(0));
    public static IContainer AlignCenter(this IContainer element) => Poser(element, new Align(.5f));
    public static IContainer AlignRight(this IContainer element) => Poser(element, new Align(1));

    public static ITableCellContainer ColumnSpan(this ITableCellContainer tableCellContainer, uint value)
    { ((TableCell)tableCellContainer).Span = (int)Math.Max(1, value); return tableCellContainer; }
  }
}
