// Stand-in for the Siberix report writer (outside, commercial, not served): its Siberix.Report
// types as the Integrate1D reports call them. Publish lays the sections out and writes the PDF
// through PDFsharp (see Layout.cs).
using Siberix.Graphics;

namespace Siberix.Report
{
  public enum FileFormat { PDF }

  public enum PageNumberAlignment { Right }

  public enum Alignment { Float, Fill }

  public class DocumentInfo
  {
    public string Title { internal get; set; }
    public string Author { internal get; set; }
    public string Copyright { internal get; set; }
  }

  public class PageSize
  {
    internal PageSize(float width, float height) { Width = width; Height = height; }
    public float Width { get; }
    internal float Height { get; }
  }

  public static class PageSizes
  {
    public static readonly PageSize A4 = new PageSize(595f, 842f);
  }

  public class Spacings
  {
    public float All { set { Left = Top = Right = Bottom = value; } }
    internal float Left { get; private set; }
    internal float Top { get; private set; }
    public float Right { get; private set; }
    internal float Bottom { get; private set; }
  }

  public abstract class Height
  {
    internal readonly float value;
    internal Height(float value) { this.value = value; }
  }

  public class FixedHeight : Height
  {
    public FixedHeight(float height) : base(height) { }
  }

  public abstract class Width
  {
    internal readonly float value;
    internal Width(float value) { this.value = value; }
  }

  public class FixedWidth : Width
  {
    public FixedWidth(float width) : base(width) { }
  }

  /// <summary>Columns with relative widths share the width the fixed ones leave, in the ratio of their values.</summary>
  public class RelativeWidth : Width
  {
    public RelativeWidth(float percent) : base(percent) { }
  }

  public interface IGap
  {
    Height Height { set; }
  }

  /// <summary>Cell border pens: one for all sides, or one for the left and right and one for the top and bottom.</summary>
  public class Borders
  {
    internal readonly Pen leftRight;
    internal readonly Pen topBottom;

    public Borders(Pen all) : this(all, all) { }

    public Borders(Pen leftRight, Pen topBottom)
    {
      this.leftRight = leftRight;
      this.topBottom = topBottom;
    }
  }

  /// <summary>Vertical place of a cell's text in its row: Fill from the top, Float centred in the space the row leaves.</summary>
  public class CellAlignment
  {
    public Alignment Vertical { internal get; set; }
  }

  public class Background
  {
    public Brush Brush { internal get; set; }
  }

  public class Report
  {
    private readonly System.Collections.Generic.List<Layout.SectionBlock> sections = new System.Collections.Generic.List<Layout.SectionBlock>();

    public DocumentInfo Info { get; } = new DocumentInfo();

    public Section.ISection AddSection()
    {
      var s = new Layout.SectionBlock();
      sections.Add(s);
      return s;
    }

    public void Publish(string file, FileFormat format)
    {
      Layout.Pager.publish(this, sections, file);
    }
  }
}
