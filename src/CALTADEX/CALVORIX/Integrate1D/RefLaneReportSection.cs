/*
 * Builds the audit section for one reference lane, picked by name rather than by number, in two
 * reads of the summary XML file. AddLaneSummary sets the title and the file-wide Name and PID
 * switches and fills the summary grid. While doing so, it records whether the lane has bands.
 * AddBandTable uses those flags to decide its columns, and ReadBandData rereads the file to add
 * one row per band. The lane is found by a ReferenceLaneName element whose text equals the
 * requested name, and its data is read from the elements that follow.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

using Siberix.Report.Grid;
using Siberix.Report.Section;
using Siberix.Report.Text;

namespace CALTADEX.CALVORIX.Integrate1D
{
    internal class RefLaneReportSection : ReportSection
    {
        #region Variables

        /// <summary>
        /// Compared with the text of each ReferenceLaneName element, and shown in the title.
        /// </summary>
        private string laneName;

        /// <summary>
        /// Set during the summary pass and only ever set to true. bands creates the table, and
        /// bandNames and bandPID add its Name and PID columns.
        /// </summary>
        private bool bands;
        private bool bandNames;
        private bool bandPID;

        private IGrid summaryGrid;
        private IGrid bandTableGrid;
        #endregion

        #region Constructor

        public RefLaneReportSection(string xmlFileName)
            : base(xmlFileName)
        {
            // Nothing to do
        }
        #endregion

        #region CreateReportSection

        public void CreateReportSection(string newLaneName, ISection newSection)
        {
            laneName = newLaneName;
            SetReportSection(newSection);

            // AddLaneSummary must run before AddBandTable because it sets the flags that
            // AddBandTable tests. ReadBandData runs last because it adds rows to the table.
            AddLaneSummary();
            AddBandTable();

            ReadBandData();
        }
        #endregion

        #region Band Table Definition

        /// <summary>
        /// Initialises the band position table
        /// </summary>
        private void AddBandTable()
        {
            // A reference lane with no Band element gets no band table.
            if (!bands) return;

            AddGap();

            IText text = section.AddText();
            text.Style = subTitleStyle;
            text.AddContent("Band Position (grey indicates edited result)");

            bandTableGrid = section.AddGrid();
            bandTableGrid.Header.Repeat = true;
            // The column order here must match the cells ReadBand adds: Band, optional Name and
            // PID, Position, and then Rf and Molecular Size after its loop.
            AddColumn(bandTableGrid, "Band");
            if (bandNames) AddColumn(bandTableGrid, "Name");
            if (bandPID) AddColumn(bandTableGrid, "PID");
            AddColumn(bandTableGrid, "Position");
            AddColumn(bandTableGrid, "Rf");
            AddColumn(bandTableGrid, "Molecular Size");
        }
        #endregion

        #region Lane Summary Definition   

        private void AddLaneSummary()
        {
            AddGap();
            // The title stays empty until a GelFileName element sets its style and content.
            IText text = section.AddText();

            AddResultsGrid(out summaryGrid, "Summary");
            try
            {
                using (XmlTextReader reader = new XmlTextReader(xmlFileName))
                {
                    reader.XmlResolver = null;
                    reader.WhitespaceHandling = WhitespaceHandling.None;

                    // Parse the file and display each of the nodes.

                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                // Example: GelFileName a.gel with lane Ref 1 gives "Reference Lane
                                // Audit Report: a.gel, Ref 1".
                                case "GelFileName":
                                    text.Style = titleStyle;
                                    text.AddContent(string.Format(CultureInfo.InvariantCulture, "Reference Lane Audit Report: {0}, {1}",
                                        GetElementValue(reader), laneName));
                                    break;
                                case "SyntheticReferenceLane":
                                    if (GetElementValue(reader) == "True") AddGridRow(summaryGrid, "Synthetic Reference Lane:", "Yes");
                                    else AddGridRow(summaryGrid, "Synthetic Reference Lane:", "No");
                                    break;
                                // File-wide switches: a True value anywhere in the file adds the
                                // column to the band table.
                                case "BandNamesEdited":
                                    if (GetElementValue(reader) != "True") continue;
                                    bandNames = true;
                                    break;
                                case "BandPIDEdited":
                                    if (GetElementValue(reader) != "True") continue;
                                    bandPID = true;
                                    break;
                                case "ReferenceLaneName":
                                    {
                                        // Other reference lanes are skipped. ReadLaneOnly starts
                                        // right after the matching name.
                                        if (GetElementValue(reader) != laneName) continue;
                                        ReadLaneOnly(reader);
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            catch (XmlException)
            {
                return;
            }
            catch (FileNotFoundException)
            {
                return;
            }
        }

        /// <summary>
        /// Further parsing of Lane Data to print lane summary (lane position etc)
        /// </summary>
        private void ReadLaneOnly(XmlTextReader reader)
        {
            bool finished = false;

            // Read runs before finished is tested, so one node after the end marker is also
            // consumed.
            while (reader.Read() && !finished)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        // Lane Summary
                        case "Origin":
                            AddGridRow(summaryGrid, "Origin:", GetElementValue(reader));
                            break;
                        case "DeletedBandPosition":
                            AddGridRow(summaryGrid, "Deleted Band Position:", GetElementValue(reader));
                            break;
                        // Any Band element in the lane makes AddBandTable create the table.
                        case "Band":
                            bands = true;
                            break;
                        // This element ends the reference lane's summary data.
                        case "NumberOfRefLaneChanges":
                            finished = true;
                            break;
                    }
                }
            }
        }
        #endregion

        #region Read Lane Data

        /// <summary>
        /// Second pass that fills the band table for the named lane. It returns false when the file
        /// is missing or is not well-formed XML, and true otherwise.
        /// </summary>
        public bool ReadBandData()
        {
            try
            {
                using (XmlTextReader reader = new XmlTextReader(xmlFileName))
                {
                    reader.XmlResolver = null;
                    reader.WhitespaceHandling = WhitespaceHandling.None;

                    // Parse the file and display each of the nodes.

                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                case "ReferenceLaneName":
                                    if (GetElementValue(reader) != laneName) break;
                                    ReadLane(reader);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (XmlException)
            {
                return false;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the band data of the reference lane
        /// </summary>
        private void ReadLane(XmlTextReader reader)
        {
            // Reads Band elements until RfLineValues, which ends the lane's band list.
            bool finished = false;

            while (reader.Read() && !finished)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Band":
                            ReadBand(reader);
                            break;
                        case "RfLineValues":
                            finished = true;
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Adds a row to the band table for the current band
        /// </summary>
        private void ReadBand(XmlTextReader reader)
        {
            // ReadBand adds to the table that AddBandTable created when bands was set.
            IRow row = bandTableGrid.AddRow();

            string bandPosition = string.Empty;
            string rfValue = string.Empty;
            string molecularSize = string.Empty;

            bool finished = false;

            while (reader.Read() && !finished)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Number":
                            // Number, Name and PID become cells as soon as they are read, in
                            // column order.
                            AddValue(row, GetElementValue(reader), false);
                            break;
                        case "Name":
                            if (!bandNames) break;

                            AddValue(row, GetElementValue(reader), false);
                            break;
                        case "PID":
                            if (!bandPID) break;

                            AddValue(row, GetElementValue(reader), false);
                            break;
                        case "PixelPosition":
                            bandPosition = GetElementValue(reader);
                            break;
                        case "MolecularSize":
                            string strMol = GetElementValue(reader);
                            // The check is on the text, so only exactly "-1" becomes "N/A". Other
                            // values get three decimals in the current culture, for example 0.5
                            // becomes "0.500".
                            molecularSize = (strMol != @"-1")
                                ? Convert.ToDouble(strMol, CultureInfo.InvariantCulture).ToString(@"#,#0.000", CultureInfo.CurrentCulture) : @"N/A";
                            break;
                        case "Rf":
                            // Rf is parsed with the invariant culture and shown with three
                            // decimals in the current culture.
                            rfValue = Convert.ToDouble(GetElementValue(reader), CultureInfo.InvariantCulture).ToString(@"#,#0.000",
                                CultureInfo.CurrentCulture);
                            break;
                        case "BandManuallyAdded":
                            // The Position cell is added here, flagged by BandManuallyAdded.
                            AddValue(row, bandPosition, Convert.ToBoolean(GetElementValue(reader), CultureInfo.InvariantCulture));
                            break;
                        case "MatchEdited":
                            // MatchEdited is the last element of a band, so reading stops here.
                            finished = true;
                            break;
                    }
                }
            }
            // Rf and molecular size are added after the loop so that they fill the last two
            // columns. Neither cell is ever flagged as edited.
            AddValue(row, rfValue, false);
            AddValue(row, molecularSize, false);
        }
        #endregion
    }   // End class RefLaneReportSection
}   // End namespace
