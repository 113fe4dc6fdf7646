// Stand-in for the Siberix report writer (outside, commercial, not served): the flow layout behind
// its interfaces. Text and grids stack down the page, cell text wraps to its column, rows that do
// not fit go to the next page under the repeated header, and "Page n of N" is drawn once the page
// count is known. Writes PDF through PDFsharp.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Siberix.Graphics;
using Siberix.Report.Grid;
using Siberix.Report.Section;
using Siberix.Report.Text;

namespace Siberix.Report.Layout
{
  internal class SectionBlock : ISection
  {
    internal readonly List<object> blocks = new List<object>();
    internal HeaderBlock header;
    internal PageNumbering numbering;

    public PageSize PageSize { get; set; } = PageSizes.A4;
    public Spacings PageSpacings { get; } = new Spacings();
    public PageNumbering PageNumbering { set => numbering = value; }
    public IHeader AddHeader() => header = new HeaderBlock();
    public IText AddText() => add(new TextBlock());
    public IGrid AddGrid() => add(new GridBlock());
    public IGap AddGap() => add(new GapBlock());
    public void AddPageBreak() => blocks.Add(PageBreak.instance);

    private T add<T>(T block)
    {
      blocks.Add(block);
      return block;
    }
  }

  internal class PageBreak
  {
    internal static readonly PageBreak instance = new PageBreak();
  }

  internal class GapBlock : IGap
  {
    internal float height;
    public Height Height { set => height = value.value; }
  }

  internal class HeaderBlock : IHeader
  {
    internal float height;
    internal bool repeat;
    internal readonly List<(Image img, float x, float y)> images = new List<(Image, float, float)>();
    internal readonly List<(TextBlock text, float x, float y)> texts = new List<(TextBlock, float, float)>();

    public float Height { set => height = value; }
    public bool Repeat { set => repeat = value; }
    public void AddImage(Image img, float x, float y) => images.Add((img, x, y));

    public IText AddText(float x, float y)
    {
      var t = new TextBlock();
      texts.Add((t, x, y));
      return t;
    }
  }

  internal class TextBlock : IText
  {
    internal static readonly Style defaultStyle = new Style(new Font("Arial", 10f), Brushes.Black);
    internal Style style = defaultStyle;
    internal TextAlignment alignment;
    internal readonly StringBuilder content = new StringBuilder();

    public Style Style { set => style = value; }
    public TextAlignment Alignment { set => alignment = value; }
    public void AddContent(string text) => content.Append(text);

    internal XFont font => style.font.x;
    internal double lineHeight => font.GetHeight();

    /// <summary>The content broken into lines no wider than width: at spaces, or inside a word longer than the width.</summary>
    internal List<string> lines(XGraphics g, double width)
    {
      var result = new List<string>();
      foreach (var para in content.ToString().Replace("\t", "    ").Replace("\r", "").Split('\n')) {
        var indent = para.Length - para.TrimStart(' ').Length;
        var line = para.Substring(0, indent);
        var empty = true;
        foreach (var word in para.Substring(indent).Split(' ')) {
          var next = empty ? line + word : line + " " + word;
          if (!empty && g.MeasureString(next, font).Width > width) {
            result.Add(line);
            next = word;
          }
          while (next.Length > 1 && g.MeasureString(next, font).Width > width) {
            var n = next.Length - 1;
            while (n > 1 && g.MeasureString(next.Substring(0, n), font).Width > width) n--;
            result.Add(next.Substring(0, n));
            next = next.Substring(n);
          }
          line = next;
          empty = false;
        }
        result.Add(line);
      }
      return result;
    }

    internal double height(XGraphics g, double width) => lines(g, width).Count * lineHeight;

    /// <summary>Draws the lines from top y in the box [x, x+width], aligned; returns the height used.</summary>
    internal double draw(XGraphics g, double x, double y, double width)
    {
      var ls = lines(g, width);
      foreach (var l in ls) {
        var w = g.MeasureString(l, font).Width;
        var lx = alignment == TextAlignment.Right ? x + width - w : alignment == TextAlignment.Center ? x + (width - w) / 2 : x;
        g.DrawString(l, font, style.brush.x, lx, y, XStringFormats.TopLeft);
        y += lineHeight;
      }
      return ls.Count * lineHeight;
    }
  }

  internal class GridColumn : IColumn
  {
    internal Width width = new RelativeWidth(1f);
    public Width Width { set => width = value; }
  }

  internal class GridCell : ICell
  {
    internal Borders borders;
    internal readonly List<TextBlock> texts = new List<TextBlock>();

    public Borders Borders { set => borders = value; }
    public Spacings Paddings { get; } = new Spacings();
    public CellAlignment Alignment { get; } = new CellAlignment();
    public Background Background { get; } = new Background();

    public IText AddText()
    {
      var t = new TextBlock();
      texts.Add(t);
      return t;
    }

    internal double height(XGraphics g, double width)
    {
      var inner = width - Paddings.Left - Paddings.Right;
      return Paddings.Top + Paddings.Bottom + texts.Sum(t => t.height(g, inner));
    }
  }

  internal class GridRow : IRow, IGridHeader
  {
    internal bool repeat;
    internal readonly List<GridCell> cells = new List<GridCell>();

    public bool Repeat { set => repeat = value; }

    public ICell AddCell()
    {
      var c = new GridCell();
      cells.Add(c);
      return c;
    }
  }

  internal class GridBlock : IGrid
  {
    internal Borders borders;
    internal readonly List<GridColumn> columns = new List<GridColumn>();
    internal readonly List<GridRow> rows = new List<GridRow>();
    internal readonly GridRow header = new GridRow();

    public Borders Borders { set => borders = value; }
    public IGridHeader Header => header;
    public IRow AddRow() => add(rows, new GridRow());
    public IColumn AddColumn() => add(columns, new GridColumn());

    private static T add<T>(List<T> list, T item)
    {
      list.Add(item);
      return item;
    }

    /// <summary>Fixed columns take their width; relative ones share what is left of the available width.</summary>
    internal double[] widths(double available)
    {
      var fixedTotal = columns.Where(c => c.width is FixedWidth).Sum(c => c.width.value);
      var relTotal = columns.Where(c => c.width is RelativeWidth).Sum(c => c.width.value);
      var left = Math.Max(0, available - fixedTotal);
      return columns.Select(c => c.width is FixedWidth ? c.width.value : left * c.width.value / relTotal).ToArray();
    }

    /// <summary>Row height: the tallest of its cells (extra cells past the last column are not shown).</summary>
    internal double height(XGraphics g, GridRow row, double[] widths)
    {
      double h = 0;
      for (int i = 0; i < row.cells.Count && i < widths.Length; ++i) h = Math.Max(h, row.cells[i].height(g, widths[i]));
      return h;
    }

    internal void draw(XGraphics g, GridRow row, double[] widths, double x, double y, double h)
    {
      for (int i = 0; i < row.cells.Count && i < widths.Length; ++i) {
        var c = row.cells[i];
        var w = widths[i];
        if (c.Background.Brush != null) g.DrawRectangle(c.Background.Brush.x, x, y, w, h);
        var ty = y + c.Paddings.Top + (c.Alignment.Vertical == Alignment.Float ? (h - c.height(g, w)) / 2 : 0);
        foreach (var t in c.texts) ty += t.draw(g, x + c.Paddings.Left, ty, w - c.Paddings.Left - c.Paddings.Right);
        var b = c.borders ?? borders;
        if (b != null) {
          g.DrawLine(b.topBottom.x, x, y, x + w, y);
          g.DrawLine(b.topBottom.x, x, y + h, x + w, y + h);
          g.DrawLine(b.leftRight.x, x, y, x, y + h);
          g.DrawLine(b.leftRight.x, x + w, y, x + w, y + h);
        }
        x += w;
      }
    }
  }

  /// <summary>Lays the sections out page by page into a PDF document.</summary>
  internal class Pager
  {
    private readonly PdfDocument doc;
    private readonly List<(PdfPage page, SectionBlock section, int index)> pages = new List<(PdfPage, SectionBlock, int)>();
    private SectionBlock section;
    private XGraphics g;
    private double y, left, width, bottom, bodyTop;

    private Pager(PdfDocument doc) { this.doc = doc; }

    internal static void publish(Report report, List<SectionBlock> sections, string file)
    {
      CALTADEX.CALVORIX.VersionControl.DejaVuFontResolver.install();
      var doc = new PdfDocument();
      doc.Info.Title = report.Info.Title ?? "";
      doc.Info.Author = report.Info.Author ?? "";
      if (report.Info.Copyright != null) doc.Info.Elements.SetString("/Copyright", report.Info.Copyright);
      var pager = new Pager(doc);
      foreach (var s in sections) pager.layout(s);
      pager.numberPages();
      doc.Save(file);
    }

    private void layout(SectionBlock s)
    {
      section = s;
      left = s.PageSpacings.Left;
      width = s.PageSize.Width - s.PageSpacings.Left - s.PageSpacings.Right;
      bottom = s.PageSize.Height - s.PageSpacings.Bottom;
      newPage();
      foreach (var b in s.blocks) {
        if (b is PageBreak) newPage();
        else if (b is GapBlock gap) {
          if (y + gap.height > bottom) newPage();
          else y += gap.height;
        }
        else if (b is TextBlock t) {
          foreach (var line in t.lines(g, width)) {
            fit(t.lineHeight);
            var one = new TextBlock { style = t.style, alignment = t.alignment };
            one.content.Append(line);
            y += one.draw(g, left, y, width);
          }
        }
        else if (b is GridBlock grid) layoutGrid(grid);
      }
      g.Dispose();
    }

    private void layoutGrid(GridBlock grid)
    {
      var widths = grid.widths(width);
      var hasHeader = grid.header.cells.Count > 0;
      var headerHeight = hasHeader ? grid.height(g, grid.header, widths) : 0;
      var firstRow = grid.rows.Count > 0 ? grid.height(g, grid.rows[0], widths) : 0;
      if (hasHeader) {
        // The header goes to the next page with the first row, never alone at the foot of a page.
        fit(headerHeight + firstRow);
        grid.draw(g, grid.header, widths, left, y, headerHeight);
        y += headerHeight;
      }
      foreach (var row in grid.rows) {
        var h = grid.height(g, row, widths);
        if (fit(h) && hasHeader && grid.header.repeat) {
          grid.draw(g, grid.header, widths, left, y, headerHeight);
          y += headerHeight;
        }
        grid.draw(g, row, widths, left, y, h);
        y += h;
      }
    }

    /// <summary>Starts a new page when height does not fit below y (unless the page is still empty); true if it did.</summary>
    private bool fit(double height)
    {
      if (y + height <= bottom || y <= bodyTop) return false;
      newPage();
      return true;
    }

    private void newPage()
    {
      g?.Dispose();
      var page = doc.AddPage();
      page.Width = XUnit.FromPoint(section.PageSize.Width);
      page.Height = XUnit.FromPoint(section.PageSize.Height);
      pages.Add((page, section, pages.Count(p => p.section == section)));
      g = XGraphics.FromPdfPage(page);
      y = section.PageSpacings.Top;
      var h = section.header;
      if (h != null && (h.repeat || pages.Last().index == 0)) {
        foreach (var (img, x, iy) in h.images) g.DrawImage(img.x, left + x, y + iy, img.Width, img.Height);
        foreach (var (t, x, ty) in h.texts) t.draw(g, left + x, y + ty, width - x);
        y += h.height;
      }
      bodyTop = y;
    }

    private void numberPages()
    {
      for (int i = 0; i < pages.Count; ++i) {
        var (page, s, index) = pages[i];
        var n = s.numbering;
        if (n == null || (n.SkipFirst && index == 0)) continue;
        var sectionPages = pages.Count(p => p.section == s);
        var text = new TextBlock { style = n.Style ?? TextBlock.defaultStyle, alignment = TextAlignment.Right };
        text.content.Append(string.Format(n.Template, n.Continue ? i + 1 : index + 1, sectionPages, pages.Count));
        using (var pg = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append)) {
          var bottomY = s.PageSize.Height - s.PageSpacings.Bottom;
          text.draw(pg, s.PageSpacings.Left + n.OffsetX, bottomY + (s.PageSpacings.Bottom - text.lineHeight) / 2,
                    s.PageSize.Width - s.PageSpacings.Left - s.PageSpacings.Right);
        }
      }
    }
  }
}
