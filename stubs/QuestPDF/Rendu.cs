// Remplacement maison de QuestPDF (membres appelés par le programme seulement) : découpage en pages et écriture du PDF par PDFsharp 6.2.4, polices TrueType du système.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
  internal static class Rendu
  {
    /// <summary>Deux passes : le contenu de chaque page type est d'abord coupé en pages (le nombre total
    /// est alors connu), puis chaque page est dessinée avec son en-tête, son morceau de contenu et son pied.</summary>
    internal static void Ecrire(IDocument document, Stream sortie)
    {
      Polices.Installer();
      var conteneur = new DocumentContainer();
      document.Compose(conteneur);
      var meta = document.GetMetadata() ?? new DocumentMetadata();
      document.GetSettings();

      var c = new Ctx { G = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards) };
      var pages = new List<(PageDescriptor P, Element? Morceau)>();
      foreach (var p in conteneur.Pages)
        {
          c.Style = p.Style;
          Element? reste = p.Corps;
          do
            {
              c.Page = pages.Count + 1;
              var z = Zones(p, c);
              var (morceau, suite) = reste.Split(z.W, z.Corps, true, c);
              if (morceau == null && suite != null) throw new InvalidOperationException("Mise en page bloquée.");
              pages.Add((p, morceau)); reste = suite;
            }
          while (reste != null);
        }

      var pdf = new PdfDocument();
      pdf.Info.Title = meta.Title ?? "";
      pdf.Info.Creator = meta.Creator ?? "";
      c.Total = pages.Count;
      for (int i = 0; i < pages.Count; i++)
        {
          var (p, morceau) = pages[i];
          var page = pdf.AddPage();
          page.Width = XUnit.FromPoint(p.Format.Width);
          page.Height = XUnit.FromPoint(p.Format.Height);
          using var g = XGraphics.FromPdfPage(page);
          c.G = g; c.Page = i + 1; c.Style = p.Style;
          var z = Zones(p, c); float m = p.Marge;
          p.Entete.Draw(c, m, m, z.W, z.Entete);
          g.Save(); g.IntersectClip(new XRect(m, m + z.Entete, z.W, z.Corps));   // un élément plus haut que la page est coupé
          morceau?.Draw(c, m, m + z.Entete, z.W, z.Corps);
          g.Restore();
          p.Pied.Draw(c, m, p.Format.Height - m - z.Pied, z.W, z.Pied);
        }
      pdf.Save(sortie, false);
    }

    /// <summary>Largeur utile, hauteurs de l'en-tête, du contenu (le reste) et du pied.</summary>
    static (float W, float Entete, float Corps, float Pied) Zones(PageDescriptor p, Ctx c)
    {
      float w = p.Format.Width - 2 * p.Marge, h = p.Format.Height - 2 * p.Marge;
      float he = p.Entete.Measure(w, h, c).H, hp = p.Pied.Measure(w, h, c).H;
      return (w, he, Math.Max(0, h - he - hp), hp);
    }
  }

  /// <summary>Trouve les fichiers TrueType : Windows\Fonts (Arial, Times New Roman, Courier New, Segoe UI),
  /// sinon fonts-liberation (Liberation Sans/Serif/Mono, mêmes métriques qu'Arial/Times/Courier),
  /// sinon fonts-dejavu-core. Toute famille sans empattement inconnue prend la police d'Arial.</summary>
  internal sealed class Polices : IFontResolver
  {
    static readonly object verrou = new();

    /// <summary>Ne remplace pas un résolveur déjà posé par le programme.</summary>
    internal static void Installer()
    {
      lock (verrou)
        if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new Polices();
    }

    static IEnumerable<string> Fichiers(string famille, int v)   // v : 0 normal, 1 gras, 2 italique, 3 les deux
    {
      string f = famille.ToLowerInvariant();
      string sorte = f.Contains("courier") || f.Contains("mono") || f.Contains("consolas") ? "Mono"
                   : f.Contains("times") || (f.Contains("serif") && !f.Contains("sans")) ? "Serif" : "Sans";
      if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
          string dossier = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
          if (f == "segoe ui") yield return Path.Combine(dossier, new[] { "segoeui", "segoeuib", "segoeuii", "segoeuiz" }[v] + ".ttf");
          string nom = sorte switch { "Mono" => "cour", "Serif" => "times", _ => "arial" };
          yield return Path.Combine(dossier, nom + new[] { "", "bd", "i", "bi" }[v] + ".ttf");
        }
      foreach (string d in new[] { "liberation", "liberation2" })
        yield return $"/usr/share/fonts/truetype/{d}/Liberation{sorte}-{new[] { "Regular", "Bold", "Italic", "BoldItalic" }[v]}.ttf";
      string dejavu = sorte switch { "Mono" => "DejaVuSansMono", "Serif" => "DejaVuSerif", _ => "DejaVuSans" };
      string penche = sorte == "Serif" ? "Italic" : "Oblique";
      yield return $"/usr/share/fonts/truetype/dejavu/{dejavu}{new[] { "", "-Bold", "-" + penche, "-Bold" + penche }[v]}.ttf";
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
      int v = (bold ? 1 : 0) + (italic ? 2 : 0);
      foreach (string chemin in Fichiers(familyName, v))
        if (File.Exists(chemin)) return new FontResolverInfo(chemin);
      foreach (string chemin in Fichiers(familyName, 0))   // pas de fichier gras/italique : simulé
        if (File.Exists(chemin)) return new FontResolverInfo(chemin, bold, italic);
      throw new FileNotFoundException($"Aucune police TrueType pour « {familyName} » : installez le paquet fonts-liberation.");
    }

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
  }
}
