using System;
using System.Xml;
using System.Linq;
using System.IO;
using System.Globalization;

using Siberix.Graphics;
using Siberix.Report;
using Siberix.Report.Grid;
using Siberix.Report.Section;
using Siberix.Report.Text;

namespace CALTADEX.CALVORIX.Integrate1D
{
  /// <summary>
  /// Class <c>ReportSection</c> provides some common methods for inheriting
  /// objects creating section content.
  /// </summary>
  internal class ReportSection
  {
    /// <summary>
    /// @var section is the Report section destination.
    /// </summary>
    protected ISection section;

    /// <summary>
    /// @var xmlFileName is the name of the generated XML file.
    /// </summary>
    protected string xmlFileName;

    /// <summary>
    /// @var numberChannels is the number of channels used to complete the
    /// required assay.
    /// </summary>
    protected int numberChannels;

    /// <summary>
    /// Constructor for class <c>ReportSection</c> with the provision of a
    /// generated XML file name.
    /// </summary>
    public ReportSection(string xmlFileName)
    {
      this.xmlFileName = xmlFileName;
    }

    /// <summary>
    /// Method <c>SetReportSection</c> records in this instance the report
    /// section that has been provided.
    /// </summary>
    protected void SetReportSection(ISection newSection)
    {
      section = newSection;
    }

    /// <summary>
    /// Method <c>CheckIfOnlyTL</c> reads the generated XML file and extracts
    /// the number of channels.  It sets <c>numberChannels</c> to the value
    /// found.  If an exception occurs, then the number of channels is left
    /// unchanged.
    /// </summary>
    protected void CheckIfOnlyTL()
    {
      try
      {
        using (XmlTextReader reader = new XmlTextReader(xmlFileName))
        {
          reader.WhitespaceHandling = WhitespaceHandling.None;
          reader.XmlResolver = null;
          bool done = false;
          // The done flag stops the loop after the first NumberOfChannels element; any later ones
          // are ignored.
          while (reader.Read() && !done)
          {
            if ((reader.NodeType == XmlNodeType.Element)
                        && (reader.Name == "NumberOfChannels"))
            {
              // A value that is not an integer throws FormatException, and a missing value makes
              // it zero. Neither case is caught below.
              numberChannels = System.Convert.ToInt32(GetElementValue(reader),
                                   CultureInfo.InvariantCulture);
              done = true;
            }
          }
        }
      }
      catch (System.Xml.XmlException)
      {
        // Ignore and leave the number of channels unchanged
      }
      catch (System.IO.FileNotFoundException)
      {
        // Ignore and leave the number of channels unchanged
      }
    }

    /// <summary>
    /// Method <c>AddGap</c> adds a gap of 10 points into the section.
    /// </summary>
    protected void AddGap()
    {
      IGap gap = section.AddGap();
      gap.Height = new FixedHeight(10f);
    }

    /// <summary>
    /// Method <c>AddResultsGrid</c> adds a grid with a static text introductory
    /// title.  The grid contains two columns, the left hand one has a width
    /// set to 30% of the page width and the one of the right is set to 70% of
    /// the page width.
    /// </summary>
    protected void AddResultsGrid(out IGrid grid, string name)
    {
      AddGap();
      IText title = section.AddText();
      title.Style = subTitleStyle;
      title.AddContent(name);
      grid = section.AddGrid();
      // A white pen and then a black pen are passed for the grid borders, in the order the Borders
      // constructor defines.
      grid.Borders = new Borders(Pens.White, Pens.Black);
      IColumn c1 = grid.AddColumn();
      // The widths are relative, 30 and 70, so the two columns share the grid width in that ratio.
      c1.Width = new RelativeWidth(30f);
      IColumn c2 = grid.AddColumn();
      c2.Width = new RelativeWidth(70f);
    }

    /// <summary>
    /// Method <c>AddGridRow</c> constructs a row, with a bold type
    /// style for the first cell and a less strong type style for the second
    /// cell, the first called <paramref name="rowName"/> and
    /// the second being called <paramref name="rowValue"/>.
    /// </summary>
    protected static void AddGridRow(IGrid grid, string rowName, string rowValue)
    {
      if (grid == null)
        return;

      IRow row = grid.AddRow();
      AddRowCell(row, typeStyle, rowName);
      AddRowCell(row, valueStyle, rowValue);
    }

    /// <summary>
    /// Method <c>AddGridRowNoValue</c> is a variant of <c>AddGridRow</c> but
    /// the value deliberately exists empty.  The type style is still used.
    /// </summary>
    protected static IRow AddGridRowNoValue(IGrid grid, string rowName)
    {
      // Returns null when there is no grid, so callers must check for null before adding a value
      // cell.
      if (grid == null)
        return null;

      IRow row = grid.AddRow();
      AddRowCell(row, typeStyle, rowName);

      return row;
    }

    /// <summary>
    /// Method <c>AddChannelGridRow</c> constructs a row with a channel-specific
    /// style for a specific bandname.
    /// </summary>
    protected static void AddChannelGridRow(IGrid grid, string rowName)
    {
      if (grid == null)
        return;

      IRow row = grid.AddRow();
      AddRowCell(row, channelStyle, rowName);
    }

    /// <summary>
    /// Method <c>AddRowCell</c> provides a single cell for a row, having a
    /// floating alignment in the vertically empty space with
    /// <paramref name="style"/> and <paramref name="content"/> as the content.
    /// </summary>
    protected static void AddRowCell(IRow row, Style style, string content)
    {
      ICell cell = row.AddCell();
      cell.Paddings.All = 1f;
      cell.Alignment.Vertical = Alignment.Float;

      IText text = cell.AddText();
      text.Style = style;
      text.AddContent(content);
    }

    /// <summary>
    /// Method <c>AddColumn</c> constructs a column for a table with a single
    /// header cell with the given <paramref name="title"/>.
    /// </summary>
    protected static void AddColumn(IGrid table, string title)
    {
      IColumn column = table.AddColumn();
      // Every table column is a fixed 60 points wide, so many columns can run past the page width.
      column.Width = new FixedWidth(60.0f);
      ICell cell = table.Header.AddCell();
      cell.Borders = new Borders(Pens.Black);
      cell.Paddings.All = 3.0f;
      cell.Background.Brush = tableHeaderBrush;
      cell.Alignment.Vertical = Alignment.Fill;
      IText cellText = cell.AddText();
      cellText.Style = tableTitleStyle;
      cellText.AddContent(title);
      cellText.Alignment = TextAlignment.Center;
    }

    /// <summary>
    /// Method <c>AddValue</c> adds a single cell to a table row with the given
    /// <paramref name="value"/>.  It sets the border around the cell and uses
    /// right justification in the cell.  Edited cells get a shaded background.
    /// </summary>
    protected static void AddValue(IRow row, string value, bool edited)
    {
      ICell cell = row.AddCell();
      cell.Borders = new Borders(Pens.Black);
      cell.Paddings.All = 1.0f;
      cell.Alignment.Vertical = Alignment.Fill;

      if (edited)
        cell.Background.Brush = editedBrush;

      // A null value still yields a bordered cell, possibly shaded, so the row keeps its column
      // alignment.
      if (value != null)
      {
        IText cellText = cell.AddText();
        cellText.Style = valueStyle;
        cellText.AddContent(value);
        cellText.Alignment = TextAlignment.Right;
      }
    }

    /// <summary>
    /// Method <c>GetElementValue</c> extracts the value associated with the
    /// local element named. This assumes that
    /// we are positioned at or prior to the "<NAME>" item of interest.
    /// </summary>
    /// <returns>This returns the value if the item exists or null if not.
    /// </returns>
    protected static string GetElementValue(System.Xml.XmlTextReader reader)
    {
      // Reads forward from the current position to the first text node or end tag. An element
      // containing only child elements yields the text of its first descendant; an empty element
      // written as <NAME/> has no end tag and yields null.
      if (reader.NodeType == XmlNodeType.Element && reader.IsEmptyElement) return null;
      while (reader.Read())
      {
        if (reader.NodeType == XmlNodeType.Text)
        {
          // This is the element value and we must skip to the end.
          string value = reader.Value;
          // Skip moves past the text node, so the reader is left after the value.
          reader.Skip();
          return value;
        }
        else if (reader.NodeType == XmlNodeType.EndElement)
        {
          // "Empty" item - simple definition not used.
          return null;
        }
      }
      return null;
    }

    /// <summary>
    /// Method <c>GetRectangleValues</c> extracts the overall region as held in
    /// attributes of the Region element with the given name.
    /// </summary>
    /// <returns>string representation of region in rectangle form.</returns>
    protected static string GetRectangleValues(XmlTextReader reader)
    {
      string left = reader.GetAttribute("Left");
      string right = reader.GetAttribute("Right");
      string top = reader.GetAttribute("Top");
      string bottom = reader.GetAttribute("Bottom");

      // Missing attributes come from GetAttribute as null and are formatted as empty text, for
      // example "Left , Right 5, Top , Bottom ".
      return string.Format(CultureInfo.InvariantCulture,
                "Left {0}, Right {1}, Top {2}, Bottom {3}",
                left, right, top, bottom);
    }

    /// <summary>
    /// Method <c>GetBandValues</c> extracts the lane and band numbers from the
    /// current element (a band) as held in the attributes of such element within
    /// the document.
    /// </summary>
    /// <returns>this returns the lane and band numbers in the form
    /// L(lane)B(band).</returns>
    protected static string GetBandValues(XmlTextReader reader)
    {
      string lane = reader.GetAttribute("LaneNumber");
      string band = reader.GetAttribute("BandNumber");

      return string.Format(CultureInfo.InvariantCulture, "L{0}B{1}",
                               lane, band);
    }

    /// <summary>
    /// Method <c>GetCoordinateValues</c> extracts the coordinates for the
    /// current element as held in the attributes of such element within the
    /// given element and returns such.
    /// </summary>
    /// <returns>this returns the coordinates as "x,y", or as "y,x" when
    /// swapped.</returns>
    protected static string GetCoordinateValues(XmlTextReader reader, bool swap = false)
    {
      string x = reader.GetAttribute("X");
      string y = reader.GetAttribute("Y");

      return swap ?
          string.Format(CultureInfo.InvariantCulture, "{0},{1}", y, x) :
          string.Format(CultureInfo.InvariantCulture, "{0},{1}", x, y);
    }

    protected static Style titleStyle = new Style(
      new Font("Arial", 16f, FontStyle.Bold),
      Brushes.Black
    );
    protected static Style subTitleStyle = new Style(
      new Font("Arial", 10f, FontStyle.Bold),
      Brushes.Black
    );
    protected static Style valueStyle = new Style(
      new Font("Arial", 8f),
      Brushes.Black
    );
    protected static Style typeStyle = new Style(
      new Font("Arial", 8f, FontStyle.Bold),
      Brushes.Black
    );
    protected static Style channelStyle = new Style(
      new Font("Arial", 8f, FontStyle.Underline),
      Brushes.Black
    );
    protected static Style tableTitleStyle = new Style(
      new Font("Arial", 8f, FontStyle.Bold),
      Brushes.White
    );
    protected static Brush tableHeaderBrush = Brushes.SaddleBrown;
    protected static Brush editedBrush = Brushes.LightGray;
  }
}
