/*
 * Builds one PDF from an XML results file: the gel section comes first, then a page for each
 * reference lane that section names, then a page for each lane. All three section builders read
 * the same file and write into the inherited section, in that order, before the report is
 * published.
 */
using System;
using Siberix.Report;
using CALTADEX.CALVORIX.VersionControl;

namespace CALTADEX.CALVORIX.Integrate1D
{
    public class CombinedReport: Report
    {
        private readonly LaneReportSection laneReportSection;
        private readonly RefLaneReportSection refLaneReportSection;
        private readonly GelReportSection gelReportSection;

        public CombinedReport(string xmlFileName, IntegrationArgs args)
            : base("defaultlogo.bmp",
                  String.Format("CALTADEX CALVORIX {0}", args.calvorixVersion), args.user)
        {
            this.gelReportSection = new GelReportSection(xmlFileName, args);
            this.laneReportSection = new LaneReportSection(xmlFileName);
            this.refLaneReportSection = new RefLaneReportSection(xmlFileName);
        }

        public void CreateReport(string reportFileName)
        {

            // This runs before any section writes, and the gel section's result decides how many
            // pages follow.
            InitialiseReport();
            var reportDimensions = gelReportSection.CreateReportSection(section);
            foreach (var refLaneName in reportDimensions.refLaneNames)
            {
                section.AddPageBreak();
                refLaneReportSection.CreateReportSection(refLaneName, section);
            }

            // Lanes are numbered from 1 up to and including the count, so 3 lanes give pages for
            // 1, 2 and 3, and 0 lanes give none.
            for (int laneIndex = 1; laneIndex <= reportDimensions.numberOfLanes; ++laneIndex)
            {
                section.AddPageBreak();
                laneReportSection.CreateReportSection(laneIndex, section);
            }
            report.Publish(reportFileName, Siberix.Report.FileFormat.PDF);
        }
    }
}
