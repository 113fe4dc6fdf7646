/*
 * Builds one lane's audit section of a report from the summary XML file by reading the file twice.
 * CreateReportSection first runs AddLaneSummary, which fills the summary grids for the selected
 * lane and sets the flags deconv, bands, bandNames, bandPID, mw and matched. AddBandTable and
 * AddComponentTable then use those flags to decide which tables and columns exist. ReadBandData
 * then rereads the file and adds one row per band and one per Gaussian component. Each row's cells
 * are appended in the same order as those columns, so both halves must change together. A lane is
 * chosen by skipping the Lane element after a ReferenceLane and matching the first Number element
 * inside it.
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
    internal class LaneReportSection : ReportSection
    {
        #region Variables

        /// <summary>
        /// The lane number to find. It is compared with the first Number element inside each
        /// candidate Lane element and is shown in the section title.
        /// </summary>
        private int laneNumber;

        /// <summary>
        /// Flags set during the summary pass and read later. deconv (Gaussian True) adds the
        /// component table, bands (any Band element) adds the band table, bandNames and bandPID add
        /// the Name and PID columns, mw (IsStandard True) adds Molecular Size, and matched (State
        /// Matched) adds Ref Lane Band. They are only ever set to true, so a second
        /// CreateReportSection call on the same instance keeps the earlier values.
        /// </summary>
        private bool deconv;
        private bool bands;
        private bool bandNames;
        private bool bandPID;
        private bool mw;
        private bool matched;

        /// <summary>
        /// Summary grids, all created empty before the file is read, so that rows can be added to
        /// any of them in the order the elements appear.
        /// </summary>
        private IGrid summaryGrid;
        private IGrid sizeGrid;
        private IGrid grimaceGrid;
        private IGrid backgroundGrid;
        private IGrid bandDetectGrid;
        private IGrid deconvGrid;
        /// <summary>
        /// quantityGrid exists only once LaneQuantity or UseQuantityStandard creates it. The two
        /// table grids exist only if their flag was set in the first pass.
        /// </summary>
        private IGrid quantityGrid;
        private IGrid bandTableGrid;
        private IGrid deconvTableGrid;
        #endregion

        #region Constructor

        /// <summary>
        /// Takes a summary XML file produced by Integrate1D and generates a report
        /// section for a lane.
        /// </summary>
        /// <params>
        /// xmlFileName     - the file name of the summary file
        /// </params>
        public LaneReportSection(string xmlFileName)
            : base(xmlFileName)
        {
            // Nothing to do
        }
        #endregion

        #region CreateReportSection

        public void CreateReportSection(int newLaneNumber, ISection newSection)
        {
            laneNumber = newLaneNumber;
            SetReportSection(newSection);

            CheckIfOnlyTL();
            // AddLaneSummary must run before the table builders because it sets the flags they
            // test. ReadBandData must run last because it appends rows to the tables they create.
            AddLaneSummary();
            AddBandTable();
            AddComponentTable();

            // The boolean result is not used here, so a missing or malformed file just leaves the
            // tables without rows.
            ReadBandData();
        }

        #endregion

        #region Component Definition

        private void AddComponentTable()
        {
            // The component table is present only when the summary pass found Gaussian set to True
            // for this lane.
            if (!deconv) return;

            AddGap();

            IText text = section.AddText();
            text.Style = subTitleStyle;
            text.AddContent("Band Deconvolution (grey indicates edited result)");

            deconvTableGrid = section.AddGrid();
            deconvTableGrid.Header.Repeat = true;
            // Four columns, matching the four cells ReadComponent adds for each component: its
            // running index, then height, centre and width.
            AddColumn(deconvTableGrid, "Band");
            AddColumn(deconvTableGrid, "Gauss Height");
            AddColumn(deconvTableGrid, "Gauss Centre");
            AddColumn(deconvTableGrid, "Gauss Width");
        }
        #endregion

        #region Band Table Definition

        /// <summary>
        /// Initialises the band position table
        /// </summary>
        private void AddBandTable()
        {
            // bands is set by any Band element inside the selected lane, so a lane with no bands
            // gets no band table.
            if (!bands) return;

            AddGap();

            IText text = section.AddText();
            text.Style = subTitleStyle;
            text.AddContent("Band Position (grey indicates edited result)");

            bandTableGrid = section.AddGrid();
            bandTableGrid.Header.Repeat = true;
            // Each conditional column here has a matching conditional cell in ReadBand, added
            // under the same condition and in the same order. Changing one without the other
            // shifts cells into the wrong columns.
            if (numberChannels > 1) AddColumn(bandTableGrid, "Channel");
            AddColumn(bandTableGrid, "Band");
            if (bandNames) AddColumn(bandTableGrid, "Name");
            if (bandPID) AddColumn(bandTableGrid, "PID");
            AddColumn(bandTableGrid, "Position");
            AddColumn(bandTableGrid, "Left Edge");
            AddColumn(bandTableGrid, "Right Edge");

            if (mw) AddColumn(bandTableGrid, "Molecular Size");

            if (matched) AddColumn(bandTableGrid, "Ref Lane Band");
        }
        #endregion

        #region Lane Summary Definition   

        private void AddLaneSummary()
        {

            // The title text starts empty and gets its content when the BaseName or GelFileName
            // element is reached.
            AddGap();
            IText text = section.AddText();
            text.Style = titleStyle;

            // All six grids are created up front, so their headings appear even when the file
            // holds nothing for them.
            AddResultsGrid(out summaryGrid, "Summary");
            AddResultsGrid(out sizeGrid, "Lane Position");
            AddResultsGrid(out grimaceGrid, "Grimaces");
            AddResultsGrid(out backgroundGrid, "Background");
            AddResultsGrid(out bandDetectGrid, "Band Detection");
            AddResultsGrid(out deconvGrid, "Profile Deconvolution");

            #region Read XML

            // A ReferenceLane element sets this so that the next Lane element is passed over
            // instead of being checked for its number.
            bool refLaneGone = false;

            try
            {
                using (XmlTextReader reader = new XmlTextReader(xmlFileName))
                {
                    // A null resolver stops the reader from fetching external resources, and
                    // skipping whitespace means only content nodes reach the switch.
                    reader.XmlResolver = null;
                    reader.WhitespaceHandling = WhitespaceHandling.None;

                    // Parse the file and display each of the nodes.

                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                // Multi-channel files take the title from BaseName with ".ds"
                                // appended. For example, BaseName gel1 with lane 3 gives "Lane
                                // Audit Report: gel1.ds, Lane 3". Single-channel files use
                                // GelFileName as it is. Each matching element appends more text to
                                // the same title.
                                case "BaseName":    // NumberChannels > 1
                                    if (numberChannels <= 1) continue;
                                    text.AddContent(string.Format(CultureInfo.InvariantCulture, "Lane Audit Report: {0}.ds, Lane {1}",
                                        GetElementValue(reader), laneNumber));
                                    break;
                                case "GelFileName": // NumberChannels == 1
                                    if (numberChannels >= 2) continue;
                                    text.AddContent(string.Format(CultureInfo.InvariantCulture, "Lane Audit Report: {0}, Lane {1}",
                                        GetElementValue(reader), laneNumber));
                                    break;
                                // These are file-wide switches: a True value anywhere in the file
                                // adds the Name or PID column to this lane's band table.
                                case "BandNamesEdited":
                                    if (GetElementValue(reader) != "True") continue;
                                    bandNames = true;
                                    break;
                                case "BandPIDEdited":
                                    if (GetElementValue(reader) != "True") continue;
                                    bandPID = true;
                                    break;
                                case "ReferenceLane":
                                    refLaneGone = true;
                                    break;
                                // Here continue moves on to the next node of the while loop rather
                                // than only leaving the switch.
                                case "Lane":
                                    {
                                        if (refLaneGone)
                                        {
                                            refLaneGone = false;
                                            continue;
                                        }
                                        // FindLaneInXmlFile advances the reader past the lane's
                                        // Number element, so ReadLaneOnly starts from the node
                                        // after it.
                                        if (FindLaneInXmlFile(reader) != laneNumber) continue;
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
            #endregion
        }

        /// <summary>
        /// Further parsing of Lane Data to print lane summary (lane position etc)
        /// </summary>
        private void ReadLaneOnly(XmlTextReader reader)
        {
            // Is band detection automatic
            bool automaticDetection = true;

            // A handle's Co-ordinate and Edited values are held here until its Corner element
            // decides which list they join.
            string edgeMethod = string.Empty;
            string position = string.Empty;
            string handles = string.Empty;
            string cornerHandles = string.Empty;
            string edited = string.Empty;

            // grimaceNum counts Grimace elements. While it is 0, corners are lane handles; after
            // that, they are split corners of the current grimace.
            int grimaceNum = 0;
            string grimaceName = @"No Grimaces";
            string splitCorners = string.Empty;
            string backgroundType = string.Empty;
            bool calibPoint = false;
            string calibX = string.Empty;
            bool finished = false;

            // quantGrid records whether LaneQuantity created the quantity grid. channelIndex
            // numbers channel headers and advances only at MinimumSlope.
            bool quantGrid = false;
            string quantityBandOne = string.Empty;
            int channelIndex = 1;

            // Read runs before finished is tested, so one more node is consumed after the end
            // marker before the loop stops.
            while (reader.Read() && !finished)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        // Lane Summary
                        case "LaneName":
                            AddGridRow(summaryGrid, "Name:", GetElementValue(reader));
                            break;
                        case "ReportNotes":
                            {
                                string reportNotes = GetElementValue(reader);
                                // A null value adds no row.
                                if (reportNotes == null) break;

                                AddGridRow(summaryGrid, "General Notes:", reportNotes);
                                break;
                            }
                        case "Height":
                            AddGridRow(summaryGrid, "Height:", GetElementValue(reader));
                            break;
                        case "Width":
                            AddGridRow(summaryGrid, "Width:", GetElementValue(reader));
                            break;
                        case "LaneCall":
                            {
                                string laneCall = GetElementValue(reader);
                                if (laneCall == null) break;

                                AddGridRow(summaryGrid, "Lane Call:", laneCall);
                                break;
                            }
                        case "Co-ordinate":
                            position = GetCoordinateValues(reader, false);
                            break;
                        case "Edited":
                            // Holds the "e" suffix for the next handle text, or an empty suffix
                            // when that handle is not edited.
                            edited = GetElementValue(reader) == "True" ? @"e" : string.Empty;
                            break;
                        case "Corner":
                            {
                                // Example: a position P, then Edited True, then Corner False
                                // appends " (P)e" to handles, while Corner True appends it to
                                // cornerHandles. After the first Grimace, positions go to
                                // splitCorners without the edit mark.
                                if (grimaceNum == 0)
                                {
                                    if (GetElementValue(reader) == "False")
                                        handles = string.Format(CultureInfo.InvariantCulture, "{0} ({1}){2}", handles, position, edited);
                                    else
                                        cornerHandles = string.Format(CultureInfo.InvariantCulture, "{0} ({1}){2}", cornerHandles, position, edited);
                                }
                                else splitCorners = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", splitCorners, position);
                            }
                            break;
                        case "Grimace":
                            {
                                // Writes the corners collected for the previous grimace under its
                                // name before starting the next one. The first Grimace finds
                                // splitCorners empty and renames to "Grimace 1". The second writes
                                // the "Grimace 1" row and becomes "Grimace 2". The last grimace is
                                // written after the loop.
                                if (splitCorners.Length > 0)
                                {
                                    AddGridRow(grimaceGrid, grimaceName, splitCorners);
                                    splitCorners = string.Empty;
                                }
                                grimaceNum++;
                                grimaceName = string.Format(CultureInfo.InvariantCulture, "Grimace {0}", grimaceNum);
                            }
                            break;
                        case "Gaussian":
                            // deconv must be set before AdvancedFit is read, because that case
                            // uses it to choose its row.
                            if (GetElementValue(reader) != "True") break;

                            deconv = true;
                            break;
                        case "AdvancedFit":
                            // Advanced Fit is shown when deconvolution is on and the value is
                            // True, and Simple Fit when it is on otherwise. With no deconvolution,
                            // the row reads "No Deconvolution".
                            if (GetElementValue(reader) == "True" && deconv) AddGridRow(deconvGrid, "Method:", "Advanced Fit");
                            else if (deconv) AddGridRow(deconvGrid, "Method:", "Simple Fit");
                            else AddGridRow(deconvGrid, "No Deconvolution", string.Empty);
                            break;
                        case "Method":
                            // Each Method starts a channel block in the background grid.
                            // channelIndex advances only at MinimumSlope, so this header carries
                            // the same number as that channel's band detection block.
                            AddChannelHeader(backgroundGrid, channelIndex);
                            backgroundType = GetElementValue(reader);
                            // The stored type "Rolling Disc" is shown as "Rolling Ball"; any other
                            // type is shown as stored.
                            if (backgroundType == "Rolling Disc") AddGridRow(backgroundGrid, "Background Type:", "Rolling Ball");
                            else AddGridRow(backgroundGrid, "Background Type:", backgroundType);
                            break;
                        case "RollingBallRadius":
                            // Background parameters appear only when they fit the type taken from
                            // the most recent Method element.
                            if (backgroundType != "Rolling Disc") break;

                            AddGridRow(backgroundGrid, "Rolling Ball Radius:", GetElementValue(reader));
                            break;
                        case "ValleySlope":
                            if (backgroundType != "Valley to Valley") break;
                            AddGridRow(backgroundGrid, "Valley Slope:", GetElementValue(reader));
                            break;
                        case "BackgroundRectangle":
                            if (backgroundType != "Image Rectangle" && backgroundType != "Image Stripe") break;

                            AddGridRow(backgroundGrid, "Rectangle:", GetRectangleValues(reader));
                            break;
                        case "CalibPoint":
                            // A calibration point is a CalibPoint followed by Input and Output,
                            // and CalibPoint only counts when the background type is Manual.
                            if (backgroundType != "Manual") break;

                            calibPoint = true;
                            break;
                        case "Input":
                            {
                                if (!calibPoint) break;
                                calibX = GetElementValue(reader);
                                break;
                            }
                        case "Output":
                            {
                                // Example: Input 12 then Output 340 give "Position 12 Intensity
                                // 340". The state is then cleared, so each point yields one row,
                                // and an Output without a preceding Input adds nothing.
                                if (!calibPoint || calibX.Length <= 0) break;

                                AddGridRow(backgroundGrid, @"Calibration Point:",
                                    string.Format(CultureInfo.InvariantCulture, "Position {0} Intensity {1}", calibX, GetElementValue(reader)));

                                calibX = string.Empty;
                                calibPoint = false;
                                break;
                            }
                        case "MinimumSlope":
                            // The header uses the current channel number before it is advanced for
                            // the next channel.
                            AddChannelHeader(bandDetectGrid, channelIndex);
                            channelIndex++;
                            string minSlope = GetElementValue(reader);
                            // The value 65535 stored as minimum slope means automatic detection is
                            // off, for this channel only.
                            automaticDetection = minSlope != @"65535";
                            if (automaticDetection)
                            {
                                AddGridRow(bandDetectGrid, "Automatic Detection:", "Yes");
                                AddGridRow(bandDetectGrid, "Minimum Band Slope:", minSlope);
                            }
                            else AddGridRow(bandDetectGrid, "Automatic Detection:", "No");

                            break;
                        case "NoiseFactor":
                            // These three parameters are shown only when the latest MinimumSlope
                            // left automatic detection on for that channel.
                            if (!automaticDetection) break;

                            AddGridRow(bandDetectGrid, "Band Noise Factor:", GetElementValue(reader));
                            break;
                        case "PercentMaxPeak":
                            if (!automaticDetection) break;

                            AddGridRow(bandDetectGrid, "Percentage Maximum Peak:", GetElementValue(reader));
                            break;
                        case "MaxPeakMeasure":
                            if (!automaticDetection) break;

                            AddGridRow(bandDetectGrid, "Maximum Peak Measure:", GetElementValue(reader));
                            break;
                        case "EdgeMethod":
                            {
                                edgeMethod = GetElementValue(reader);
                                AddGridRow(bandDetectGrid, "Edge Detection Method:", edgeMethod);
                                break;
                            }
                        case "EdgeParameter":
                            {
                                // The label follows the most recent EdgeMethod. A parameter for
                                // any other method is not shown.
                                if (edgeMethod == @"Fixed Width") AddGridRow(bandDetectGrid, @"Fixed Width pixels:", GetElementValue(reader));
                                else if (edgeMethod == @"Percentage") AddGridRow(bandDetectGrid, "Percentage:", GetElementValue(reader));
                                break;
                            }
                        case "BandsEdited":
                            if (GetElementValue(reader) == "True")
                                AddGridRow(bandDetectGrid, "Band Positions Edited:", "Yes");
                            else AddGridRow(bandDetectGrid, "Band Positions Edited:", "No");
                            break;
                        case "DeletedBandPosition":
                            AddGridRow(bandDetectGrid, "Deleted Band Position:", GetElementValue(reader));
                            break;
                        case "State":
                            if (GetElementValue(reader) != @"Matched") break;

                            matched = true;
                            break;
                        case "Band":
                            // Any Band element in the lane is enough to create the band table
                            // later.
                            bands = true;
                            break;
                        case "IsStandard":
                            if (GetElementValue(reader) != "True") break;
                            // A standard lane also turns on the Molecular Size column of the band
                            // table.
                            AddGridRow(summaryGrid, "Standard Lane:", "Yes");
                            mw = true;
                            break;
                        case "MatchedRefLaneName":
                            string matchRef = GetElementValue(reader);
                            if (matchRef == null) break;
                            AddGridRow(summaryGrid, "Matched Reference Lane:", matchRef);
                            break;
                        case "LaneQuantity":
                            string laneQuantity = GetElementValue(reader);
                            // A value of "0" adds nothing. Any other value creates the Quantity
                            // Calibration grid and sets quantGrid, so that band one's quantity can
                            // be added to it.
                            if (laneQuantity == @"0") break;

                            quantGrid = true;
                            AddResultsGrid(out quantityGrid, "Quantity Calibration");
                            AddGridRow(quantityGrid, "Lane Quantity:", laneQuantity);
                            break;
                        case "BandOneQuantity":
                            // Kept until QuantifyBandOne arrives, so BandOneQuantity must come
                            // before it to be shown.
                            quantityBandOne = GetElementValue(reader);
                            break;
                        case "QuantifyBandOne":
                            if (!quantGrid || GetElementValue(reader) != "True") break;
                            AddGridRow(quantityGrid, "Band One Quantity:", quantityBandOne);
                            break;
                        case "UseQuantityStandard":
                            if (GetElementValue(reader) != "True") break;
                            // This creates a new quantity grid whether or not LaneQuantity already
                            // made one, and quantityGrid then refers to the new grid.
                            AddResultsGrid(out quantityGrid, "Quantity Calibration");
                            AddGridRow(quantityGrid, "Standard Lane", string.Empty);
                            break;
                        case "NumberOfRefLaneChanges":
                            // This element marks the end of the lane's summary data.
                            finished = true;
                            break;
                    }
                }
            }

            // Written once after the loop. Each handle string holds every handle of its kind. The
            // grimace row is the last grimace, or "No Grimaces" with empty text when there were
            // none.
            AddGridRow(sizeGrid, "Handles(e = edited):", handles);
            AddGridRow(sizeGrid, "Corner Handles(e = edited):", cornerHandles);
            AddGridRow(grimaceGrid, grimaceName, splitCorners);
        }

        /// <summary>
        /// Adds a channel header for specified grid (no action if 1 channel)
        /// </summary>
        /// <param name="grid">Grid to add header to</param>
        /// <param name="channelIndex">Channel Step</param>
        private void AddChannelHeader(IGrid grid, int channelIndex)
        {
            // Single-channel files get no channel headers. From channel 2 on, a blank spacer row
            // comes first; for example, channel 2 adds " " and then "Channel 2".
            if (numberChannels == 1) return;

            if (channelIndex > 1) AddGridRow(grid, @" ", string.Empty);
            AddChannelGridRow(grid, string.Format(CultureInfo.InvariantCulture, "Channel {0}", channelIndex));
        }

        /// <summary>
        /// If multi-channel checks the lane number of the next lane in the file
        /// </summary>
        /// <param name="reader">the xml file</param>
        /// <returns>next lane number OR 0 if no more lanes</returns>
        private static int FindLaneInXmlFile(XmlTextReader reader)
        {
            string strNumber = string.Empty;

            // Reads forward until the first Number element, leaving the reader just after its
            // value, and parses that value with the invariant culture.
            while (strNumber.Length == 0 &&
                reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element &&
                    reader.Name == @"Number")
                {
                    strNumber = GetElementValue(reader);
                }
            }
            return Convert.ToInt32(strNumber, CultureInfo.InvariantCulture);
        }
        #endregion

        #region ReadBandData

        /// <summary>
        /// Second pass over the file, using the same lane selection as AddLaneSummary, to fill the
        /// band and component tables. It returns false when the file is missing or is not
        /// well-formed XML, and true otherwise.
        /// </summary>
        public bool ReadBandData()
        {
            bool refLaneGone = false;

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
                                case "ReferenceLane":
                                    refLaneGone = true;
                                    break;
                                case "Lane":
                                    {
                                        if (refLaneGone)
                                        {
                                            refLaneGone = false;
                                            continue;
                                        }
                                        if (FindLaneInXmlFile(reader) != laneNumber) continue;
                                        ReadLane(reader);
                                    }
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
        /// Reads the band and component data of the lane
        /// </summary>
        private void ReadLane(XmlTextReader reader)
        {
            // Components are numbered 1, 2, 3 and so on across the whole lane, not per channel.
            // channelCount counts ChannelLane elements seen.
            int index = 1;      // Index row in table (if band multichannel index is specified by channel)
            int channelCount = 0;

            bool firstBand = true;
            bool finished = false;

            while (reader.Read() && !finished)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        // From the second ChannelLane on, firstBand is reset so that each
                        // channel's first band carries its label. Example: two channels of three
                        // bands give "Channel 1", " ", " ", "Channel 2", " ", " ".
                        case @"ChannelLane":    // +1 channel count
                            channelCount++;
                            if (channelCount <= 1) break;
                            firstBand = true;
                            break;
                        case "Band":
                            // ReadBand consumes the band's elements up to MatchEdited, so the next
                            // node this loop sees is past that band.
                            ReadBand(reader, channelCount, firstBand);
                            firstBand = false;
                            break;
                        case @"Component":
                            ReadComponent(index, reader);
                            index++;
                            break;
                        // This element ends the lane's band and component data.
                        case "MatchedRefLaneName":
                            finished = true;
                            break;
                    }
                }
            }
        }

        private void ReadComponent(IConvertible index, XmlTextReader reader)
        {
            // ReadComponent adds to the table that AddComponentTable created when deconv was set.
            IRow row = deconvTableGrid.AddRow();
            AddValue(row, index.ToString(CultureInfo.InvariantCulture), false);

            // Values are held until their matching Edited element, which adds the cell together
            // with its edit flag. Cells therefore follow the order of the Edited elements: Height,
            // Centre, then Width, as the columns expect.
            string gaussHeight = string.Empty;
            string gaussCentre = string.Empty;
            string gaussWidth = string.Empty;

            bool finished = false;

            while (reader.Read() && !finished)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Height":
                            gaussHeight = GetElementValue(reader);
                            break;
                        case "Centre":
                            gaussCentre = GetElementValue(reader);
                            break;
                        case "Width":
                            gaussWidth = GetElementValue(reader);
                            break;
                        case "HeightEdited":
                            AddValue(row,
                                Convert.ToDouble(gaussHeight, CultureInfo.InvariantCulture).ToString(@"#,#0.00", CultureInfo.CurrentCulture),
                                Convert.ToBoolean(GetElementValue(reader), CultureInfo.CurrentCulture));
                            break;
                        case "CentreEdited":
                            AddValue(row, gaussCentre, Convert.ToBoolean(GetElementValue(reader), CultureInfo.InvariantCulture));
                            break;
                        case "WidthEdited":
                            AddValue(row, gaussWidth, Convert.ToBoolean(GetElementValue(reader), CultureInfo.InvariantCulture));
                            // WidthEdited is the last element of a component, so reading stops
                            // here.
                            finished = true;
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Adds a row to the band table for the current band
        /// </summary>
        private void ReadBand(XmlTextReader reader, int channelIndex, bool firstBand)
        {
            // ReadBand adds to the table that AddBandTable created when bands was set.
            IRow row = bandTableGrid.AddRow();
            if (numberChannels > 1)
            {
                // The Channel cell is added only for multi-channel files, matching the Channel
                // column.
                if (firstBand) AddValue(row, string.Format(CultureInfo.InvariantCulture, "Channel {0}", channelIndex), false);
                else AddValue(row, @" ", false);
            }
            string bandPosition = string.Empty;
            string edgeLeft = string.Empty;
            string edgeRight = string.Empty;
            string molecularSize = string.Empty;
            string matchRef = string.Empty;

            int matchRefInt = 0;
            bool finished = false;
            bool matchEdit = false;
            bool molType = false;
            while (reader.Read() && !finished)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        // Number, Name and PID become cells as soon as they are read. The position
                        // and edges are held until their flag elements arrive.
                        case "Number":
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
                        case "LeftEdge":
                            edgeLeft = GetElementValue(reader);
                            break;
                        case "RightEdge":
                            edgeRight = GetElementValue(reader);
                            break;
                        case "MolecularSize":
                            double db = Convert.ToDouble(GetElementValue(reader), CultureInfo.InvariantCulture);
                            // A value of -1 is shown as "-"; anything else gets two decimals, for
                            // example 12.5 becomes "12.50".
                            molecularSize = (db == -1) ? @"-" : db.ToString(@"#,#0.00", CultureInfo.CurrentCulture);
                            break;
                        case "MolecularSizeType":
                            // An entered size passes true as the flag of the Molecular Size cell.
                            if (GetElementValue(reader) != "Entered") break;
                            molType = true;
                            break;
                        case "Matched":
                            matchRef = GetElementValue(reader);
                            break;
                        case "MatchedReferenceBand":
                            // Read only when the Matched element said "Matched". The stored index
                            // is shifted by one for display, so 0 becomes "1", while -1 becomes 0
                            // and shows an empty cell like an unmatched band.
                            if (matchRef != @"Matched") break;
                            matchRefInt = Convert.ToInt32(GetElementValue(reader), CultureInfo.InvariantCulture) + 1;
                            break;
                        case "BandManuallyAdded":
                            // The Position cell is added here, with BandManuallyAdded as its flag.
                            AddValue(row, bandPosition, Convert.ToBoolean(GetElementValue(reader), CultureInfo.InvariantCulture));
                            break;
                        case "LeftEdgeMoved":
                            AddValue(row, edgeLeft, Convert.ToBoolean(GetElementValue(reader), CultureInfo.InvariantCulture));
                            break;
                        case "RightEdgeMoved":
                            AddValue(row, edgeRight, Convert.ToBoolean(GetElementValue(reader), CultureInfo.InvariantCulture));
                            break;
                        case "MatchEdited":
                            matchEdit = Convert.ToBoolean(GetElementValue(reader), CultureInfo.InvariantCulture);
                            // MatchEdited is the last element of a band, so its value is kept for
                            // the Ref Lane Band cell and reading stops.
                            finished = true;
                            break;
                    }
                }
            }
            // These last two cells are added after the loop, in the same order as the final two
            // columns in AddBandTable.
            if (mw) AddValue(row, molecularSize, molType);
            if (matched)
            {
                if (matchRefInt == 0) AddValue(row, string.Empty, matchEdit);
                else AddValue(row,
                    matchRefInt.ToString(CultureInfo.InvariantCulture),
                    matchEdit);
            }
        }
        #endregion

    }   // End class LaneReportSection
}   // End namespace
