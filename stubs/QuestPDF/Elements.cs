// Remplacement maison de QuestPDF (membres appelés par le programme seulement) : moteur de mise en page (mesurer, couper entre pages, dessiner avec PDFsharp 6.2.4).
// Chaque élément sait se mesurer dans une largeur donnée, se dessiner dans une boîte, et se couper
// en « ce qui tient sur la page » / « la suite » : la colonne et le tableau se coupent entre leurs
// lignes (l'en-tête du tableau est repris), le saut de page force la page suivante ; les autres
// éléments sont insécables et passent entiers à la page suivante.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
  /// <summary>Ce que la mise en page connaît au moment de mesurer ou de dessiner.</summary>
  internal sealed class Ctx
  {
    internal XGraphics G;
    internal int Page, Total;          // Total = 0 pendant le découpage (pas encore connu)
    internal TextStyle Style = TextStyle.Default;
    internal float HAlign;             // alignement des lignes de texte (0 gauche, .5 centre, 1 droite)
    readonly Dictionary<string, XFont> polices = new();
    readonly Dictionary<string, XBrush> brosses = new();

    internal XFont Police(string famille, float taille, bool gras)
    {
      string cle = famille + "|" + taille + "|" + gras;
      if (!polices.TryGetValue(cle, out var f))
        polices[cle] = f = new XFont(famille, taille, gras ? XFontStyleEx.Bold : XFontStyleEx.Regular);
      return f;
    }

    internal XBrush Brosse(string couleur) => brosses.TryGetValue(couleur, out var b) ? b : brosses[couleur] = new XSolidBrush(Couleur(couleur));

    /// <summary>"#RRGGBB" ou "#AARRGGBB".</summary>
    internal static XColor Couleur(string hex)
    {
      uint v = Convert.ToUInt32(hex.TrimStart('#'), 16);
      return XColor.FromArgb((int)(hex.TrimStart('#').Length <= 6 ? v | 0xFF000000 : v));
    }
  }

  internal abstract class Element
  {
    internal const float Eps = 0.01f;
    /// <summary>Taille voulue dans une largeur et une hauteur disponibles.</summary>
    internal abstract (float W, float H) Measure(float w, float h, Ctx c);
    internal abstract void Draw(Ctx c, float x, float y, float w, float h);
    internal virtual bool Secable => false;
    /// <summary>(ce qui va sur cette page, la suite) ; null = rien. En haut de page (<paramref name="haut"/>),
    /// un élément trop grand est posé quand même, pour que la mise en page avance toujours.</summary>
    internal virtual (Element? Fait, Element? Reste) Split(float w, float h, bool haut, Ctx c)
      => haut || Measure(w, h, c).H <= h + Eps ? (this, null) : (null, this);
  }

  /// <summary>Emplacement à un seul contenu ; les décorations (marge, bord, fond, alignement) en dérivent.</summary>
  internal class Container : Element, IContainer
  {
    internal Element? Child;
    internal T Poser<T>(T e) where T : Element
    {
      if (Child != null) throw new InvalidOperationException("Cet emplacement a déjà un contenu.");
      Child = e; return e;
    }
    protected virtual (float G, float H, float D, float B) Retraits => default;
    protected virtual void Avant(Ctx c, float x, float y, float w, float h) { }
    protected virtual void Apres(Ctx c, float x, float y, float w, float h) { }

    internal override (float W, float H) Measure(float w, float h, Ctx c)
    {
      var r = Retraits;
      var s = Child?.Measure(w - r.G - r.D, h - r.H - r.B, c) ?? (0, 0);
      return (s.W + r.G + r.D, s.H + r.H + r.B);
    }

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
      var r = Retraits;
      Avant(c, x, y, w, h);
      Child?.Draw(c, x + r.G, y + r.H, w - r.G - r.D, h - r.H - r.B);
      Apres(c, x, y, w, h);
    }

    internal override bool Secable => Child?.Secable == true;

    internal override (Element? Fait, Element? Reste) Split(float w, float h, bool haut, Ctx c)
    {
      if (!Secable) return base.Split(w, h, haut, c);
      var r = Retraits;
      var (fait, reste) = Child!.Split(w - r.G - r.D, h - r.H - r.B, haut, c);
      return (fait == null ? null : Copie(fait), reste == null ? null : Copie(reste));
    }

    /// <summary>La même décoration autour d'un autre contenu (un morceau du contenu coupé).</summary>
    Container Copie(Element contenu) { var k = (Container)MemberwiseClone(); k.Child = contenu; return k; }
  }

  internal sealed class TableCell : Container, ITableCellContainer { internal int Span = 1; }

  internal sealed class Padding(float g, float h, float d, float b) : Container
  {
    protected override (float G, float H, float D, float B) Retraits => (g, h, d, b);
  }

  internal sealed class Border(float epaisseur) : Container
  {
    protected override void Apres(Ctx c, float x, float y, float w, float h)
      => c.G.DrawRectangle(new XPen(XColors.Black, epaisseur), x, y, w, h);
  }

  internal sealed class Background(string couleur) : Container
  {
    protected override void Avant(Ctx c, float x, float y, float w, float h)
      => c.G.DrawRectangle(c.Brosse(couleur), x, y, w, h);
  }

  /// <summary>Hauteur fixe (un blanc, le plus souvent).</summary>
  internal sealed class Height(float hauteur) : Container
  {
    internal override bool Secable => false;
    internal override (float W, float H) Measure(float w, float h, Ctx c)
      => (Child?.Measure(w, hauteur, c).W ?? 0, hauteur);
    internal override void Draw(Ctx c, float x, float y, float w, float h) => Child?.Draw(c, x, y, w, hauteur);
  }

  /// <summary>Le contenu garde sa largeur et se place à gauche, au centre ou à droite.</summary>
  internal sealed class Align(float f) : Container
  {
    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
      if (Child == null) return;
      var s = Child.Measure(w, h, c);
      float cw = Math.Min(s.W, w), avant = c.HAlign;
      c.HAlign = f;
      Child.Draw(c, x + (w - cw) * f, y, cw, Math.Min(s.H, h));
      c.HAlign = avant;
    }
  }

  internal sealed class PageBreakEl : Element
  {
    internal override (float W, float H) Measure(float w, float h, Ctx c) => (0, 0);
    internal override void Draw(Ctx c, float x, float y, float w, float h) { }
    internal override bool Secable => true;
    // En haut de page il n'a plus rien à faire ; sinon rien ici, et la suite commence la page suivante.
    internal override (Element? Fait, Element? Reste) Split(float w, float h, bool haut, Ctx c)
      => haut ? (null, null) : (null, new Container());
  }

  /// <summary>Des éléments empilés ; coupée entre deux éléments (ou dans un élément sécable).</summary>
  internal sealed class ColumnEl : Element
  {
    internal readonly List<Element> Items = new();
    internal override bool Secable => true;

    internal override (float W, float H) Measure(float w, float h, Ctx c)
    {
      float lw = 0, lh = 0;
      foreach (var it in Items) { var s = it.Measure(w, h - lh, c); lw = Math.Max(lw, s.W); lh += s.H; }
      return (lw, lh);
    }

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
      float pris = 0;
      foreach (var it in Items) { float ih = it.Measure(w, h - pris, c).H; it.Draw(c, x, y + pris, w, ih); pris += ih; }
    }

    internal override (Element? Fait, Element? Reste) Split(float w, float h, bool haut, Ctx c)
    {
      var fait = new ColumnEl(); float pris = 0;
      for (int i = 0; i < Items.Count; i++)
        {
          var (f, r) = Items[i].Split(w, h - pris, haut && pris <= 0, c);
          if (f != null) { fait.Items.Add(f); pris += f.Measure(w, h - pris, c).H; }
          if (r != null)
            {
              var reste = new ColumnEl(); reste.Items.Add(r);
              reste.Items.AddRange(Items.Skip(i + 1));
              return (fait.Items.Count > 0 ? fait : null, reste);
            }
        }
      return (fait, null);
    }
  }

  /// <summary>Des éléments côte à côte : largeurs fixes, le reste partagé selon les poids.</summary>
  internal sealed class RowEl : Element
  {
    internal readonly List<(Container C, float Fixe, float Poids)> Items = new();

    float[] Largeurs(float w)
    {
      float libre = w - Items.Sum(i => i.Fixe), poids = Items.Sum(i => i.Poids);
      return Items.Select(i => i.Poids > 0 ? Math.Max(0, libre) * i.Poids / poids : i.Fixe).ToArray();
    }

    internal override (float W, float H) Measure(float w, float h, Ctx c)
    {
      var l = Largeurs(w); float lh = 0;
      for (int i = 0; i < Items.Count; i++) lh = Math.Max(lh, Items[i].C.Measure(l[i], h, c).H);
      return (Items.Any(i => i.Poids > 0) ? w : l.Sum(), lh);
    }

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
      var l = Largeurs(w);
      for (int i = 0; i < Items.Count; i++) { Items[i].C.Draw(c, x, y, l[i], h); x += l[i]; }
    }
  }

  /// <summary>Tableau à colonnes relatives ; coupé entre deux lignes, l'en-tête repris sur chaque morceau.</summary>
  internal sealed class TableEl : Element
  {
    readonly float[] poids;
    readonly List<List<(TableCell E, int Col)>> entete, lignes;

    internal TableEl(List<float> poidsColonnes, List<TableCell> entete, List<TableCell> corps)
    {
      if (poidsColonnes.Count == 0) throw new InvalidOperationException("Tableau sans ColumnsDefinition.");
      poids = poidsColonnes.ToArray(); this.entete = Placer(entete); lignes = Placer(corps);
    }

    TableEl(TableEl t, List<List<(TableCell, int)>> lignes) { poids = t.poids; entete = t.entete; this.lignes = lignes; }

    /// <summary>Cellules posées de gauche à droite ; une ligne neuve quand la suivante ne tient plus.</summary>
    List<List<(TableCell, int)>> Placer(List<TableCell> cellules)
    {
      var res = new List<List<(TableCell, int)>>(); int col = poids.Length;
      foreach (var cel in cellules)
        {
          cel.Span = Math.Min(cel.Span, poids.Length);
          if (col + cel.Span > poids.Length) { res.Add(new()); col = 0; }
          res[res.Count - 1].Add((cel, col)); col += cel.Span;
        }
      return res;
    }

    float[] Bords(float w)   // abscisse de chaque bord de colonne, de 0 à w
    {
      var b = new float[poids.Length + 1]; float total = poids.Sum();
      for (int i = 0; i < poids.Length; i++) b[i + 1] = b[i] + w * poids[i] / total;
      return b;
    }

    static float Hauteur(List<(TableCell E, int Col)> ligne, float[] b, Ctx c)
      => ligne.Count == 0 ? 0 : ligne.Max(p => p.E.Measure(b[p.Col + p.E.Span] - b[p.Col], 1e6f, c).H);

    internal override (float W, float H) Measure(float w, float h, Ctx c)
    { var b = Bords(w); return (w, entete.Concat(lignes).Sum(l => Hauteur(l, b, c))); }

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
      var b = Bords(w);
      foreach (var ligne in entete.Concat(lignes))
        {
          float lh = Hauteur(ligne, b, c);
          foreach (var (e, col) in ligne) e.Draw(c, x + b[col], y, b[col + e.Span] - b[col], lh);
          y += lh;
        }
    }

    internal override bool Secable => true;

    internal override (Element? Fait, Element? Reste) Split(float w, float h, bool haut, Ctx c)
    {
      var b = Bords(w);
      float pris = entete.Sum(l => Hauteur(l, b, c)); int n = 0;
      while (n < lignes.Count)
        {
          float lh = Hauteur(lignes[n], b, c);
          if (pris + lh > h + Eps && !(haut && n == 0)) break;
          pris += lh; n++;
        }
      if (n == lignes.Count) return pris <= h + Eps || haut ? (this, null) : (null, this);
      if (n == 0) return (null, this);
      return (new TableEl(this, lignes.GetRange(0, n)), new TableEl(this, lignes.GetRange(n, lignes.Count - n)));
    }
  }

  /// <summary>Texte riche coupé en lignes au mot près (au caractère près pour un mot plus large que la place).</summary>
  internal sealed class TextEl : Element
  {
    internal readonly List<TextSpanDescriptor> Spans = new();
    static readonly Regex Jetons = new(@"\n|[ \t]+|[^ \t\n]+");

    sealed class Ligne { internal readonly List<(string T, XFont F, XBrush B, float W)> P = new(); internal float W, Asc, H; internal bool Mot; }

    static float Largeur(Ctx c, string s, XFont f) => (float)c.G.MeasureString(s, f).Width;

    static void Mesurer(Ligne l, XFont f)
    {
      l.Asc = Math.Max(l.Asc, (float)(f.Size * f.Metrics.Ascent / f.Metrics.UnitsPerEm));
      l.H = Math.Max(l.H, (float)f.GetHeight());
    }

    static void Ajouter(Ligne l, string t, XFont f, XBrush b, float tw)
    {
      int k = l.P.Count - 1;
      if (k >= 0 && l.P[k].F == f && l.P[k].B == b) l.P[k] = (l.P[k].T + t, f, b, l.P[k].W + tw);
      else l.P.Add((t, f, b, tw));
      l.W += tw; Mesurer(l, f);
    }

    static void Rogner(Ligne l, Ctx c)   // les blancs en fin de ligne ne comptent pas
    {
      int k = l.P.Count - 1;
      if (k < 0) return;
      var (t, f, b, tw) = l.P[k]; string r = t.TrimEnd(' ', '\t');
      if (r == t) return;
      float rw = Largeur(c, r, f); l.W -= tw - rw;
      if (r.Length == 0) l.P.RemoveAt(k); else l.P[k] = (r, f, b, rw);
    }

    List<Ligne> Lignes(float w, Ctx c)
    {
      var res = new List<Ligne> { new() }; bool coupe = false;
      Ligne Nouvelle() { Rogner(res[res.Count - 1], c); var l = new Ligne(); res.Add(l); return l; }
      foreach (var s in Spans)
        {
          var f = c.Police(c.Style.Family ?? "Arial", s.Taille ?? c.Style.Size ?? 12, s.Gras);
          var b = c.Brosse(s.Couleur ?? "#000000");
          string texte = s.Sorte switch
            { 1 => c.Page.ToString(), 2 => c.Total > 0 ? c.Total.ToString() : "99", _ => s.Texte.Replace("\r", "") };
          var l = res[res.Count - 1];
          if (l.P.Count == 0) Mesurer(l, f);
          foreach (Match m in Jetons.Matches(texte))
            {
              string t = m.Value;
              if (t == "\n") { l = Nouvelle(); Mesurer(l, f); coupe = false; continue; }
              if (t[0] == ' ' || t[0] == '\t')
                { if (!(coupe && l.P.Count == 0)) Ajouter(l, t, f, b, Largeur(c, t, f)); continue; }
              float tw = Largeur(c, t, f);
              if (l.Mot && l.W + tw > w + Eps) { l = Nouvelle(); coupe = true; }
              while (tw > w + Eps && t.Length > 1)   // mot trop large : coupé au caractère
                {
                  int n = 1;
                  while (n < t.Length && l.W + Largeur(c, t.Substring(0, n + 1), f) <= w + Eps) n++;
                  string debut = t.Substring(0, n);
                  Ajouter(l, debut, f, b, Largeur(c, debut, f)); l.Mot = true;
                  t = t.Substring(n); tw = Largeur(c, t, f);
                  l = Nouvelle(); coupe = true;
                }
              Ajouter(l, t, f, b, tw); l.Mot = true;
            }
        }
      Rogner(res[res.Count - 1], c);
      return res;
    }

    internal override (float W, float H) Measure(float w, float h, Ctx c)
    {
      var l = Lignes(w, c);
      return (l.Max(x => x.W), l.Sum(x => x.H));
    }

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
      foreach (var l in Lignes(w, c))
        {
          float lx = x + Math.Max(0, w - l.W) * c.HAlign;
          foreach (var (t, f, b, tw) in l.P) { c.G.DrawString(t, f, b, lx, y + l.Asc, XStringFormats.BaseLineLeft); lx += tw; }
          y += l.H;
        }
    }
  }

  /// <summary>Image à la largeur disponible, ou (FitArea) la plus grande qui tient dans la place restante ;
  /// proportions gardées.</summary>
  internal sealed class ImageEl(byte[] donnees) : Element
  {
    internal bool Remplir;
    XImage? image;
    XImage Image => image ??= XImage.FromStream(new MemoryStream(donnees));

    internal override (float W, float H) Measure(float w, float h, Ctx c)
    {
      float iw = Image.PixelWidth, ih = Image.PixelHeight;
      float k = Math.Max(0, Remplir ? Math.Min(w / iw, h / ih) : w / iw);
      return (iw * k, ih * k);
    }

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    { var s = Measure(w, h, c); c.G.DrawImage(Image, x, y, s.W, s.H); }
  }

  internal sealed class DocumentContainer : IDocumentContainer { internal readonly List<PageDescriptor> Pages = new(); }
}
