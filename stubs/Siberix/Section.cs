// Stand-in for the Siberix report writer (outside, commercial, not served): its section, text and
// grid interfaces as the Integrate1D reports call them.
using Siberix.Graphics;

namespace Siberix.Report.Section
{
  public interface ISection
  {
    PageSize PageSize { get; set; }
    Spacings PageSpacings { get; }
    PageNumbering PageNumbering { set; }
    IHeader AddHeader();
    Text.IText AddText();
    Grid.IGrid AddGrid();
    IGap AddGap();
    void AddPageBreak();
  }

  public interface IHeader
  {
    float Height { set; }
    bool Repeat { set; }
    void AddImage(Image img, float x, float y);
    Text.IText AddText(float x, float y);
  }

  /// <summary>
  /// Footer page numbers. Template placeholders: {0} the page number, {1} the section's page
  /// count, {2} the report's page count. Continue numbers on from the sections before.
  /// </summary>
  public class PageNumbering
  {
    public Text.Style Style { internal get; set; }
    public string Template { internal get; set; }
    public bool Continue { internal get; set; }
    public bool SkipFirst { internal get; set; }
    public PageNumberAlignment Alignment { internal get; set; }
    public float OffsetX { internal get; set; }
  }
}

namespace Siberix.Report.Text
{
  public class Style
  {
    internal readonly Font font;
    internal readonly Brush brush;

    public Style(Font font, Brush brush)
    {
      this.font = font;
      this.brush = brush;
    }
  }

  // 0 is left, the default.
  public enum TextAlignment { Center = 1, Right }

  public interface IText
  {
    Style Style { set; }
    TextAlignment Alignment { set; }
    void AddContent(string text);
  }
}

namespace Siberix.Report.Grid
{
  public interface IGrid
  {
    Borders Borders { set; }
    IColumn AddColumn();
    IRow AddRow();
    IGridHeader Header { get; }
  }

  /// <summary>The grid's header row; with Repeat it heads the grid again on each page it runs on to.</summary>
  public interface IGridHeader
  {
    bool Repeat { set; }
    ICell AddCell();
  }

  public interface IRow
  {
    ICell AddCell();
  }

  public interface IColumn
  {
    Width Width { set; }
  }

  public interface ICell
  {
    Borders Borders { set; }
    Spacings Paddings { get; }
    CellAlignment Alignment { get; }
    Background Background { get; }
    Text.IText AddText();
  }
}
