using System;
using System.IO;

using Siberix.Graphics;
using Siberix.Report;
using Siberix.Report.Section;
using Siberix.Report.Text;


namespace CALTADEX.CALVORIX.Integrate1D
{
  /// <summary>
  /// Class <c>Report</c> encapsulates a Siberix <c>Report</c> containing
  /// a Siberix <c>Section</c> with a header.
  /// </summary>
  public class Report
  {
    /// <summary>
    /// @var report is the main <c>Report</c>.
    /// </summary>
    internal Siberix.Report.Report report;

    /// <summary>
    /// @var section is a single <c>Section</c>.
    /// </summary>
    internal ISection section;

    /// <summary>
    /// @var header is the Header.
    /// </summary>
    internal IHeader header;

    /// <summary>
    /// @var logoFileName is the name of the product logo.
    /// </summary>
    private readonly string logoFileName;

    /// <summary>
    /// @var appName is the product name.
    /// </summary>
    private readonly string appName;

    /// <summary>
    /// @var user contains the name of the current user.
    /// </summary>
    private readonly string user;

    /// <summary>
    /// Constructor for class <c>Report</c> provided the logo file name, the
    /// product name and the name of the current user.
    /// </summary>
    public Report(string logo, string appname, string usr)
    {
        // The logo path is resolved against the entry assembly's folder, so a relative logo name
        // does not depend on the current working directory.
        string assemblypath =
              System.IO.Path.GetDirectoryName(
                  System.Reflection.Assembly.GetEntryAssembly().Location);
        appName = appname;
        // Path.Combine returns the logo name unchanged when it is already rooted.
        logoFileName = Path.Combine(assemblypath, logo);
        user = usr;
    }

    /// <summary>
    /// Method <c>InitialiseReport</c> constructs the <c>Report</c> and then
    /// the <c>Section</c> and inserts the <c>Header</c>.
    /// </summary>
    protected void InitialiseReport()
    {
      report = new Siberix.Report.Report();
      System.Reflection.Assembly ourAssembly =
                               System.Reflection.Assembly.GetExecutingAssembly();
      if (ourAssembly != null && ourAssembly.Location != null)
      {
        System.Diagnostics.FileVersionInfo fileInfo =
            System.Diagnostics.FileVersionInfo.GetVersionInfo(ourAssembly.Location);
        report.Info.Title = "Analysis Report";
        report.Info.Author = fileInfo.CompanyName;
        report.Info.Copyright = fileInfo.LegalCopyright;
      }
      // The section must exist before the header, because InitialiseHeader reads the section's
      // page size and spacings.
      InitialiseSection();
      InitialiseHeader();
    }


    /// <summary>
    /// Method <c>InitialiseSection</c> adds a <c>Section</c> into the
    /// <c>Report</c>.
    /// </summary>
    private void InitialiseSection()
    {
      section = report.AddSection();
      section.PageSize = PageSizes.A4;
      section.PageSpacings.All = 35f;
      // The template "Page {0} of {2}" uses placeholders 0 and 2 as the report writer defines
      // them; numbering starts on the first page because SkipFirst is false.
      section.PageNumbering = 
          new Siberix.Report.Section.PageNumbering() 
          { 
            Style = new Siberix.Report.Text.Style(Fonts.Arial, Brushes.Black), 
            Template = "Page {0} of {2}", 
            Continue = true, 
            SkipFirst = false, 
            Alignment = Siberix.Report.PageNumberAlignment.Right, 
            OffsetX = -10f 
          };
    }

        /// <summary>
        /// Method <c>InitialiseHeader</c> adds a <c>Header</c> into the
        /// <c>Section</c>.
        /// </summary>
        private void InitialiseHeader()
    {
      header = section.AddHeader();
      header.Height = 50f;
      // Repeat places the header on every page, not only the first.
      header.Repeat = true;

      Siberix.Graphics.Image img = new Siberix.Graphics.Image(logoFileName);
      // The logo is right aligned: page width minus right spacing minus image width minus 10
      // points. For a 100 point logo and 35 point spacing, it starts at page width minus 145.
      header.AddImage(img, section.PageSize.Width - section.PageSpacings.Right
                                          - img.Width - 10f, 0f);

      IText headerText = header.AddText(0f, 0f);
      headerText.Style = headerStyle;
      headerText.AddContent(appName + " - " + user);

      IText headerText2 = header.AddText(0f, 12f);
      headerText2.Style = headerStyle;
      // The time zone name is worked out but never added to the header text.
      string tzn = TimeZone.CurrentTimeZone.StandardName;
      if (TimeZone.CurrentTimeZone.IsDaylightSavingTime(DateTime.Now))
        tzn = TimeZone.CurrentTimeZone.DaylightName;
      // The "r" format writes RFC1123 text with a GMT suffix, so the time is given in UTC.
      headerText2.AddContent(DateTime.UtcNow.ToString("r"));
    }

    protected static Style headerStyle = new Style(
      new Font("Arial", 8f),
      Brushes.Black
    );
  }
}
