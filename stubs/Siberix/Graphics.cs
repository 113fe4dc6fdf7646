// Stand-in for the Siberix report writer (outside, commercial, not served): its Siberix.Graphics
// types as the Integrate1D reports call them, backed by PDFsharp.
using PdfSharp.Drawing;

namespace Siberix.Graphics
{
  // 0 is the regular face, which the two-argument Font takes.
  public enum FontStyle { Bold = 1, Underline }

  public class Font
  {
    private readonly string family;
    private readonly float size;
    private readonly FontStyle style;
    private XFont xfont;

    public Font(string family, float size) : this(family, size, default) { }

    public Font(string family, float size, FontStyle style)
    {
      this.family = family;
      this.size = size;
      this.style = style;
    }

    // Made on first use, once the report has set up the fonts PDFsharp draws with.
    internal XFont x => xfont ??= new XFont(family, size,
      style == FontStyle.Bold ? XFontStyleEx.Bold : style == FontStyle.Underline ? XFontStyleEx.Underline : XFontStyleEx.Regular);
  }

  public static class Fonts
  {
    public static Font Arial => new Font("Arial", 9f);
  }

  public class Brush
  {
    internal readonly XBrush x;
    internal Brush(XBrush x) { this.x = x; }
  }

  public static class Brushes
  {
    public static readonly Brush Black = new Brush(XBrushes.Black);
    public static readonly Brush White = new Brush(XBrushes.White);
    public static readonly Brush SaddleBrown = new Brush(XBrushes.SaddleBrown);
    public static readonly Brush LightGray = new Brush(XBrushes.LightGray);
  }

  public class Pen
  {
    internal readonly XPen x;
    internal Pen(XPen x) { this.x = x; }
  }

  public static class Pens
  {
    public static readonly Pen Black = new Pen(XPens.Black);
    public static readonly Pen White = new Pen(XPens.White);
  }

  public class Image
  {
    internal readonly XImage x;

    public Image(string file) { x = XImage.FromFile(file); }

    public float Width => (float)x.PointWidth;
    internal float Height => (float)x.PointHeight;
  }
}
