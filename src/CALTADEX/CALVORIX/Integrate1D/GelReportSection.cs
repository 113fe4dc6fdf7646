/*
 * Builds the gel audit section of a report from an XML summary file. It writes a title and ten
 * titled grids, filling the summary grid from the integration arguments and the rest during one
 * forward pass with an XmlTextReader. The main loop in AddGelAuditData switches on element names
 * and hands the same reader to helper readers for lane boxes, lattices, Rf lines and intensity and
 * quantity calibration. Each helper consumes nodes until its own end marker and then returns, and
 * the main loop resumes wherever the reader now stands. The grid fields are shared state written
 * by all of these methods, and many rows depend on values seen earlier in the file, so element
 * order in the XML decides what is reported. CreateReportSection is the public entry point and
 * binds the section and channel mode before parsing begins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using Siberix.Report.Grid;
using CALTADEX.CALVORIX.VersionControl;

namespace CALTADEX.CALVORIX.Integrate1D
{
    /// <summary>
    /// Derives from ReportSection and uses its inherited section, xmlFileName and numberChannels
    /// members and its static row helpers. Construct it with a file name and arguments, then call
    /// CreateReportSection with the section to fill.
    /// </summary>
    class GelReportSection : ReportSection
    {
        /// <summary>
        /// Result handed back from CreateReportSection. Because it is a struct the caller gets a
        /// copy, and refLaneNames is a new array built from the parser's list when the pass ends.
        /// </summary>
        public struct gelReportSecitonInfo_t
        {
            /// <summary>
            /// Set from a NumberOfLanes element; if several appear, the last one read wins.
            /// </summary>
            public int numberOfLanes { get; set; }
            /// <summary>
            /// One entry per ReferenceLaneName element, in file order, with duplicates kept as they
            /// appear.
            /// </summary>
            public string[] refLaneNames { get; set; }
        }

        /// <summary>
        /// Every grid field is assigned by AddResultsGrid inside AddGelAuditData before any row is
        /// written. All the reader helpers below write into these fields directly, so they can only
        /// run after that point.
        /// </summary>
        IGrid summaryGrid;
        IGrid auditReportGrid;
        IGrid intenCalibGrid;
        IGrid laneGrid;
        IGrid laneBoxGrid;
        IGrid rfGrid;
        IGrid mwGrid;
        IGrid quantityGrid;
        IGrid normGrid;
        IGrid matchGrid;

        /// <summary>
        /// Labels for the successive Line elements inside one LaneBox. ReadLaneBox steps through
        /// these values in declaration order and compares against Left, so reordering them changes
        /// both the row labels and which lines read coordinates with the extra flag.
        /// </summary>
        enum lineIndex
        {
            Top,
            Bottom,
            Left,
            Right,
            End
        }

        /// <summary>
        /// Names for curve-fit parameters. The enum value's name is formatted into the row label,
        /// so the first parameter shows as "Parameter a". Both curve-fit readers start a fresh
        /// local at a for each call.
        /// </summary>
        enum parameter
        {
            a,
            b,
            c,
            d
        }

        /// <summary>
        /// Read only by UpdateSummary to fill the summary grid; the XML parse does not use it.
        /// </summary>
        private IntegrationArgs    _args;

        /// <summary>
        /// Nothing is opened or read here. The file is opened by name only when CreateReportSection
        /// runs, so a bad path shows up as an exception from that call.
        /// </summary>
        public GelReportSection(String xmlFileName, IntegrationArgs args)
            : base(xmlFileName)
        {
            _args = args;
        }

        /// <summary>
        /// Sets the target section and checks the channel mode before reading the file, because
        /// numberChannels drives the choices made while parsing.
        /// </summary>
        public gelReportSecitonInfo_t CreateReportSection(Siberix.Report.Section.ISection newSection)
        {
            SetReportSection(newSection);
            CheckIfOnlyTL();
            // Any exception raised while reading the file propagates out of this call, and no
            // struct is returned in that case.
            return AddGelAuditData();
        }

        /// <summary>
        /// Makes one forward pass over the XML and fills the grids in their fixed order. Returns
        /// the lane count (0 if absent) and the reference lane names in document order.
        /// </summary>
        private gelReportSecitonInfo_t AddGelAuditData()
        {
            // The title text object is created before the grids so it sits above them. Its content
            // is appended later, when BaseName or GelFileName is met during the parse. If neither
            // element qualifies, the title stays empty; if a qualifying element appears twice, its
            // text is appended twice.
            AddGap();
            
            Siberix.Report.Text.IText gelAuditText = section.AddText();
            gelAuditText.Style = ReportSection.titleStyle;

            // The grids must all exist before UpdateSummary and the parse loop run, since both
            // write into them through the fields.
            AddResultsGrid(out summaryGrid, "Summary");
            AddResultsGrid(out auditReportGrid, "Audit Report Notes");
            AddResultsGrid(out intenCalibGrid, "Intensity Calibration");
            AddResultsGrid(out laneGrid, "Lane Creation (General)");
            AddResultsGrid(out laneBoxGrid, "Lane Creation (Lane Boxes)");
            AddResultsGrid(out rfGrid, "Rf Lines");
            AddResultsGrid(out mwGrid, "Molecular Size");
            AddResultsGrid(out matchGrid, "Matching");
            AddResultsGrid(out quantityGrid, "Quantity Calibration");
            AddResultsGrid(out normGrid, "Normalization");

            // Summary rows depend only on _args, so they are written before the XML file is even
            // opened.
            UpdateSummary();

            // Declared outside the try block so the values gathered during the parse are still in
            // scope for the return statement after the reader is disposed.
            Int32 numberOfLanes = 0;
            List<String> ReferenceLaneNames = new List<String>();

            try
            {
                // The using block disposes the reader on both the normal path and the rethrow
                // path.
                using (XmlTextReader reader = new XmlTextReader(xmlFileName))
                {
                    // External entities and DTD references are not resolved.
                    reader.XmlResolver = null;
                    // With whitespace skipped, each Read lands on the next significant node. The
                    // extra node that several helpers consume after their end marker is therefore
                    // a real element, text or end tag, not formatting whitespace.
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    // General Info
                    Int32 laneBoxCount = 1;
                    Int32 rfLineCount = 1;
                    // These strings carry state across elements: later cases and the post-loop
                    // block read them. An element that never appears leaves its value empty, and
                    // that empty value is what gets reported.
                    String laneDetectionMethod = String.Empty;                    
                    String rfWeight = String.Empty;
                    String rfUsed = String.Empty;
                    String mwUseRf = String.Empty;
                    String mwStandard = String.Empty;
                    String mwCurveType = String.Empty;
                    String mwUnit = String.Empty;
                    String matchingUnit = String.Empty;
                    String reportMode = String.Empty;
                    // Decides after the loop whether the molecular size details or the fallback
                    // row are written.
                    Boolean useMW = false;
                    // Counts QuantityCalibration blocks in this pass; it is separate from the
                    // local of the same name inside ReadQuantityCalibration.
                    Int32 qcCount = 1;

                    // Only element start tags are dispatched, and names with no case are ignored.
                    // When a helper returns, it has already advanced this same reader, so the next
                    // Read here continues past everything the helper consumed.
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Matching is on the qualified name and is case-sensitive, so a
                            // prefixed or differently cased element falls through silently.
                            // Generic names such as Weight and Used are handled here wherever they
                            // occur outside a helper's span.
                            switch (reader.Name)
                            {
                                // Multi-channel data names the report after BaseName with a .ds
                                // suffix; single-channel data uses GelFileName instead.
                                case "BaseName":
                                    if (numberChannels > 1)
                                    {
                                        gelAuditText.AddContent(string.Format(CultureInfo.InvariantCulture, "Gel Audit Report: {0}.ds", ReportSection.GetElementValue(reader)));
                                    }
                                    break;
                                case "GelFileName":
                                    if (numberChannels < 2)
                                    {
                                        gelAuditText.AddContent(string.Format(CultureInfo.InvariantCulture, "Gel Audit Report: {0}", ReportSection.GetElementValue(reader)));
                                    }
                                    break;
                                case "InvertMeasurements":
                                    // Lane rows are added to laneGrid in the order their elements
                                    // appear in the file, interleaved with the lattice rows below.
                                    ReportSection.AddGridRow(laneGrid, "Invert Measurements:", ReportSection.GetElementValue(reader));
                                    break;
                                case "MedianProfiles":
                                    ReportSection.AddGridRow(laneGrid, "Median Profiles:", ReportSection.GetElementValue(reader));
                                    break;
                                case "YPosition":
                                    ReportSection.AddGridRow(laneGrid, "Tier Splitter Position:", ReportSection.GetElementValue(reader));
                                    break;
                                case "LaneDetectionMethod":
                                    // Kept for the later method-specific cases. The comparisons
                                    // there are exact and case-sensitive, so any value other than
                                    // "Automatic" or "ALF" suppresses all of those rows.
                                    laneDetectionMethod = ReportSection.GetElementValue(reader);
                                    ReportSection.AddGridRow(laneGrid, "Lane Detection Method:", laneDetectionMethod);
                                    break;
                                case "AutoLaneMethod":
                                    // These rows depend on LaneDetectionMethod having appeared
                                    // earlier in the file; if it comes later, they are silently
                                    // dropped.
                                    if (laneDetectionMethod == "Automatic")
                                    {
                                        ReportSection.AddGridRow(laneGrid, "Automatic Method:", ReportSection.GetElementValue(reader));
                                    }
                                    break;
                                case "AutoLaneType":
                                    if (laneDetectionMethod == "Automatic")
                                    {
                                        ReportSection.AddGridRow(laneGrid, "Lane Type:", ReportSection.GetElementValue(reader));
                                    }
                                    break;
                                case "AlfLanes":
                                    // The ALF rows follow the same rule as the automatic ones:
                                    // LaneDetectionMethod must already have been read as "ALF".
                                    if (laneDetectionMethod == "ALF")
                                    {
                                        ReportSection.AddGridRow(laneGrid, "Number of Lanes:", ReportSection.GetElementValue(reader));
                                    }
                                    break;
                                case "AlfInitialGap":
                                    if (laneDetectionMethod == "ALF")
                                    {
                                        ReportSection.AddGridRow(laneGrid, "Initial Gap:", ReportSection.GetElementValue(reader));
                                    }
                                    break;
                                case "AlfInterLaneGap":
                                    if (laneDetectionMethod == "ALF")
                                    {
                                        ReportSection.AddGridRow(laneGrid, "Inter Lane Gap:", ReportSection.GetElementValue(reader));
                                    }
                                    break;
                                case "LaneDetectionAOI":
                                    if (laneDetectionMethod == "Automatic")
                                    {
                                        ReportSection.AddGridRow(laneGrid, "Area of Interest:", ReportSection.GetRectangleValues(reader));
                                    }
                                    break;
                                case "LaneBox":
                                    // The header row has an empty value; ReadLaneBox then adds the
                                    // indented rows for this box beneath it.
                                    ReportSection.AddGridRow(laneBoxGrid, string.Format(CultureInfo.InvariantCulture,
                                                                                         "Lane Box {0}", laneBoxCount), String.Empty);
                                    ReadLaneBox(reader);
                                    laneBoxCount++;
                                    break;
                                case "Rows":
                                    ReportSection.AddGridRow(laneGrid, "Rows:", ReportSection.GetElementValue(reader));
                                    break;
                                case "Columns":
                                    ReportSection.AddGridRow(laneGrid, "Columns:", ReportSection.GetElementValue(reader));
                                    break;
                                case "LaneWidth":
                                    ReportSection.AddGridRow(laneGrid, "Lane Width:", ReportSection.GetElementValue(reader));
                                    break;
                                case "MainLattice":
                                    // Both lattices share ReadLattice and write their corner rows
                                    // into laneGrid under this header.
                                    ReportSection.AddGridRow(laneGrid, "Main Lattice:", String.Empty);
                                    ReadLattice(reader);
                                    break;
                                case "OffsetLattice":
                                    ReportSection.AddGridRow(laneGrid, "Offset Lattice:", String.Empty);
                                    ReadLattice(reader);
                                    break;
                                case "IntensityCalibrationUnit":
                                    String unit = ReportSection.GetElementValue(reader);
                                    // A null value from GetElementValue omits the row entirely
                                    // instead of writing it blank; the calibration file row below
                                    // follows the same rule.
                                    if (unit != null)
                                    {
                                        ReportSection.AddGridRow(intenCalibGrid, "Unit:", unit);
                                    }
                                    break;
                                case "IntensityCalibrationFile":
                                    String inputFile = ReportSection.GetElementValue(reader);
                                    if (inputFile != null)
                                    {
                                        ReportSection.AddGridRow(intenCalibGrid, "Original Calibration File:", inputFile);
                                    }
                                    break;
                                case "IntensityCalibration":
                                    // Reports the curve fits inside the block by passing the
                                    // shared reader to the helper, which returns after the
                                    // Annotations marker.
                                    ReadIntensityCalibration(reader);
                                    break;
                                case "RfLinesCurved":
                                    // Only the exact string "True" counts as yes. "true", an empty
                                    // value or anything else is reported as No.
                                    if (ReportSection.GetElementValue(reader) == "True")
                                    {
                                        ReportSection.AddGridRow(rfGrid, "Curved Rf Lines:", "Yes");
                                    }
                                    else
                                    {
                                        ReportSection.AddGridRow(rfGrid, "Curved Rf Lines:", "No");
                                    }
                                    break;
                                case "RfLine":
                                    ReportSection.AddGridRow(rfGrid, string.Format(CultureInfo.InvariantCulture,
                                                                                     "Rf Line {0}", rfLineCount), String.Empty);
                                    // Adds this line's type, value and handle rows under the
                                    // header just written.
                                    ReadRfLine(reader);
                                    rfLineCount++;
                                    break;
                                case "MWCalculated":
                                    // The last MWCalculated element read decides; a later False
                                    // cancels an earlier True.
                                    useMW = ReportSection.GetElementValue(reader) == "True";
                                    break;
                                case "MWLinesUseRf":
                                    if (ReportSection.GetElementValue(reader) == "True")
                                    {
                                        mwUseRf = "Yes";
                                    }
                                    else
                                    {
                                        mwUseRf = "No";
                                    }
                                    break;
                                case "MWCurveType":
                                    // The curve type, standard and unit are only stored here and
                                    // are written together after the loop, so their position in
                                    // the file does not matter for layout.
                                    mwCurveType = ReportSection.GetElementValue(reader);
                                    break;
                                case "StandardName":
                                    mwStandard = ReportSection.GetElementValue(reader);
                                    break;
                                case "SizeUnit":
                                    mwUnit = ReportSection.GetElementValue(reader);
                                    break;
                                case "Weight":
                                    // Only remembered here; the weight reaches the report only
                                    // through a later Used element set to True.
                                    rfWeight = ReportSection.GetElementValue(reader);
                                    break;
                                case "Used":
                                    if (ReportSection.GetElementValue(reader) == "True")
                                    {
                                        // Weights accumulate in document order. Each Used=True
                                        // appends " (weight)" taken from the most recent Weight
                                        // element, so Weight must precede its Used flag. For
                                        // weights 10 and 20 the result is " (10) (20)".
                                        rfUsed = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", rfUsed, rfWeight);
                                    }
                                    break;
                                case "NumberOfLanes":
                                    // A non-numeric value throws here, which fails the report.
                                    numberOfLanes = Convert.ToInt32(ReportSection.GetElementValue(reader), CultureInfo.InvariantCulture);
                                    break;
                                case "ReferenceLaneName":
                                    // The value is added as returned, with no filtering of empty
                                    // or repeated names.
                                    ReferenceLaneNames.Add(ReportSection.GetElementValue(reader));
                                    break;
                                case "QuantityCalibration":
                                    // For multi-channel data, each calibration block gets a
                                    // channel heading, with a blank spacer row before every block
                                    // but the first.
                                    if (numberChannels > 1)
                                    {
                                        if (qcCount > 1)
                                        {
                                            ReportSection.AddGridRow(quantityGrid, @" ", string.Empty);
                                        }
                                        ReportSection.AddChannelGridRow(quantityGrid, string.Format(CultureInfo.InvariantCulture,
                                            "Channel {0}", qcCount));
                                    }
                                    // Reads the block's curves, bands and normalisation, writing
                                    // to quantityGrid and normGrid.
                                    ReadQuantityCalibration(reader);
                                    // Advanced for every block, including single-channel data
                                    // where the count is never shown.
                                    qcCount++;
                                    break;
                                case "MatchingUnit":
                                    // Must come before MatchingVector, since the vector's
                                    // formatting depends on whether this value is exactly "Rf".
                                    matchingUnit = ReportSection.GetElementValue(reader);
                                    ReportSection.AddGridRow(matchGrid, "Match by:", matchingUnit);
                                    break;
                                case "MatchingVector":
                                    if (matchingUnit != "Rf")
                                    {
                                        // Outside Rf mode the vector text is reported exactly as
                                        // stored, with no parsing.
                                        ReportSection.AddGridRow(matchGrid, "Vector:", ReportSection.GetElementValue(reader));
                                    }
                                    else
                                    {
                                        // In Rf mode the stored vector is scaled down by 10000.
                                        // For example, 2500 becomes 0.25, shown as "0.250" in the
                                        // current culture.
                                        Double rfVector = Convert.ToDouble(ReportSection.GetElementValue(reader), CultureInfo.InvariantCulture) / 10000;
                                        // Parsing uses the invariant culture but display uses the
                                        // current one. For example, a stored 123456789 becomes
                                        // 12345.6789 and shows as "12,345.679" in a culture with
                                        // comma grouping and a point decimal.
                                        ReportSection.AddGridRow(matchGrid, "Vector:", rfVector.ToString("#,#0.000", CultureInfo.CurrentCulture));
                                    }
                                    break;
                                case "MatchingStandardLane":
                                    if (ReportSection.GetElementValue(reader) == "True")
                                    {
                                        ReportSection.AddGridRow(matchGrid, "Match Standard Lanes:", "Yes");
                                    }
                                    else
                                    {
                                        ReportSection.AddGridRow(matchGrid, "Match Standard Lanes:", "No");
                                    }
                                    break;
                                case "SyntheticReferenceLane":
                                    if (ReportSection.GetElementValue(reader) == "True")
                                    {
                                        ReportSection.AddGridRow(matchGrid, "Synthetic Reference Lane:", "Yes");
                                    }
                                    else
                                    {
                                        ReportSection.AddGridRow(matchGrid, "Synthetic Reference Lane:", "No");
                                    }
                                    break;
                                case "ReportMode":
                                    reportMode = ReportSection.GetElementValue(reader);
                                    break;
                                case "ModeNote":
                                    // A missing note becomes an empty string, so a row is still
                                    // written for every ModeNote element.
                                    String modeNote = ReportSection.GetElementValue(reader) ?? string.Empty;
                                    // The row label is the last ReportMode read, so ReportMode
                                    // must precede its ModeNote.
                                    ReportSection.AddGridRow(auditReportGrid, reportMode, modeNote);
                                    break;
                            }
                        }
                    }
                    // laneBoxCount starts at 1, so still being 1 means no LaneBox element was
                    // found.
                    if (laneBoxCount == 1)
                    {
                        // Keeps the lane box grid from appearing empty when the file has no boxes.
                        ReportSection.AddGridRow(laneBoxGrid, "No Lane Boxes", String.Empty);
                    }
                    // The molecular size rows are written only after the whole file is read,
                    // because their values come from elements scattered through it.
                    if (useMW)
                    {
                        // The tab-prefixed labels indent unit and weights under the standard name.
                        // The weights string keeps its leading space from the accumulation, for
                        // example " (10) (20)".
                        ReportSection.AddGridRow(mwGrid, "Standard", mwStandard);
                        ReportSection.AddGridRow(mwGrid, "\tUnit:", mwUnit);
                        ReportSection.AddGridRow(mwGrid, "\tWeights:", rfUsed);
                        ReportSection.AddGridRow(mwGrid, "Using Rf Lines:", mwUseRf);
                        ReportSection.AddGridRow(mwGrid, "Curve Type:", mwCurveType);
                    }
                    else
                    {
                        // Written when MWCalculated was absent or not exactly "True", regardless
                        // of any other molecular size elements that were read.
                        ReportSection.AddGridRow(mwGrid, "No Molecular Size Calibration", String.Empty);
                    }
                }
            }
            catch
            {
                // A summary that can't be read fails the report rather than giving a partial one.
                throw;
            }

            // Built after the reader is disposed; numberOfLanes stays 0 and the array is empty
            // when the matching elements never appeared.
            return new gelReportSecitonInfo_t
            {
                numberOfLanes = numberOfLanes,
                refLaneNames = ReferenceLaneNames.ToArray()
            };
        }

        /// <summary>
        /// Adds one Rf line's rows under the header written by the caller: the type and value as
        /// they arrive, then all handle coordinates as a single row once the line ends. A
        /// ValueEdited element must close each line; without one, the loop reads to the end of the
        /// file and the main loop sees no further elements.
        /// </summary>
        private void ReadRfLine(XmlTextReader reader)
        {
            // Accumulates " (coordinate)" for each Co-ordinate element, so coordinates p and q
            // give " (p) (q)", with a leading space.
            String rfPositions = String.Empty;
            Boolean end = false;
            // The loop condition reads one more node before testing the flag, so the element after
            // ValueEdited is consumed here; the caller's loop resumes after it.
            while (reader.Read() && !end)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "LineEdited":
                            // Only the exact string "True" counts as manual; any other value,
                            // including an empty one, is reported as automatic.
                            if (ReportSection.GetElementValue(reader) == "True")
                            {
                                ReportSection.AddGridRow(rfGrid, "\tLine Type:", "Manually created");
                            }
                            else
                            {
                                ReportSection.AddGridRow(rfGrid, "\tLine Type:", "Created Automatically");
                            }
                            break;
                        case "RfValue":
                            ReportSection.AddGridRow(rfGrid, "\tValue:", ReportSection.GetElementValue(reader));
                            break;
                        case "Co-ordinate":
                            rfPositions = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", rfPositions,
                                                        ReportSection.GetCoordinateValues(reader));
                            break;
                        case "ValueEdited":
                            end = true;
                            break;
                    }
                }
            }

            // Written even when no Co-ordinate element was seen, with an empty value.
            ReportSection.AddGridRow(rfGrid, "\tHandles", rfPositions);
        }

        /// <summary>
        /// Scans forward for CurveFit blocks and hands each one to CalibrationCurveFit on the same
        /// reader, so several fits can be reported before Annotations ends the block.
        /// </summary>
        private void ReadIntensityCalibration(XmlTextReader reader)
        {
            Boolean end = false;
            // Read is evaluated before the flag, so the node following Annotations is consumed
            // inside this loop and never reaches the caller's switch.
            while (reader.Read() && !end)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "CurveFit":
                            // The helper reads past its RSquared marker before returning, and this
                            // loop then resumes with the node after that.
                            CalibrationCurveFit(reader);
                            break;
                        case "Annotations":
                            end = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes one curve fit into intenCalibGrid. Position gates the point rows, Type writes the
        /// curve type or a "No Calibration" row, and each Parameter gets the next letter.
        /// </summary>
        private void CalibrationCurveFit(XmlTextReader reader)
        {
            string position = string.Empty;
            string type = string.Empty;

            Boolean end = false;
            // Local to the call, so each curve fit restarts its labels at a.
            parameter par = parameter.a;

            // Stops at RSquared, but the read that ends the loop also consumes the next node; the
            // RSquared value itself is not reported.
            while (reader.Read() && !end)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Position":
                            // Remembered for the Output and ImageRectangle cases; an exact "True"
                            // is required.
                            position = ReportSection.GetElementValue(reader);
                            break;
                        case "Output":
                            // Output and ImageRectangle are reported only when the preceding
                            // Position element was "True".
                            if (position == "True")
                            {
                                ReportSection.AddGridRow(intenCalibGrid, "Curve Point", String.Empty);
                                ReportSection.AddGridRow(intenCalibGrid, "\tOutput:", ReportSection.GetElementValue(reader));
                            }
                            break;
                        case "ImageRectangle":
                            if (position == "True")
                            {
                                ReportSection.AddGridRow(intenCalibGrid, "\tGel Position:", ReportSection.GetRectangleValues(reader));
                            }
                            break;
                        case "Type":
                            type = ReportSection.GetElementValue(reader);
                            // A Type element with no value marks an uncalibrated curve.
                            if (type != null)
                            {
                                ReportSection.AddGridRow(intenCalibGrid, "Curve Type:", type);
                            }
                            else
                            {
                                ReportSection.AddGridRow(intenCalibGrid, "No Calibration", String.Empty);
                            }
                            break;
                        case "Parameter":
                            // Parameters are labelled a, b, c, d in order of appearance; a fifth
                            // would be labelled with a bare number.
                            ReportSection.AddGridRow(intenCalibGrid, string.Format(CultureInfo.InvariantCulture, "Parameter {0}", par),
                                ReportSection.GetElementValue(reader));
                            // Incrementing the enum past d is allowed and yields an unnamed value,
                            // which is why a fifth parameter loses its letter.
                            par++;
                            break;
                        case "RSquared":
                            end = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the corner rows of one lattice to laneGrid in the order the corners appear. If
        /// BottomLeft comes before another corner, that corner is left to the main loop, which has
        /// no case for it and ignores it.
        /// </summary>
        private void ReadLattice(XmlTextReader reader)
        {
            Boolean end = false;
            // BottomLeft is the last corner handled; after it, one more node is read and then
            // control returns to the caller.
            while (reader.Read() && !end)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "TopLeft":
                            // GetCoordinateValues converts the element at the reader into the
                            // row's text; the same call serves all four corners.
                            ReportSection.AddGridRow(laneGrid, "\tTop Left:", ReportSection.GetCoordinateValues(reader));
                            break;
                        case "TopRight":
                            ReportSection.AddGridRow(laneGrid, "\tTop Right:", ReportSection.GetCoordinateValues(reader));
                            break;
                        case "BottomRight":
                            ReportSection.AddGridRow(laneGrid, "\tBottom Right:", ReportSection.GetCoordinateValues(reader));
                            break;
                        case "BottomLeft":
                            ReportSection.AddGridRow(laneGrid, "\tBottom Left:", ReportSection.GetCoordinateValues(reader));
                            end = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one lane box's rows. Box settings are reported as they arrive, while handle
        /// coordinates are collected per Line and written as one row for each line.
        /// </summary>
        private void ReadLaneBox(XmlTextReader reader)
        {
            // Kept as raw strings and compared against exact "True" or "False" values. A missing
            // Automatic or ALF element leaves the string empty, which fails both kinds of check.
            String auto = String.Empty;
            String ALF = String.Empty;
            String laneBoxPositions = String.Empty;
            // The default label is used only when the box has no Line element; the flush after the
            // loop then writes it.
            String line = "No Lane Boxes";
            String laneBoxValues = String.Empty;

            // The local deliberately shares its name with the enum type; C# resolves
            // lineIndex.Left in the comparison below to the enum member.
            lineIndex lineIndex = lineIndex.Top;
            Boolean end = false;

            // Reads until the BoxLanes element; each Line element starts a new handle row,
            // labelled in enum order Top, Bottom, Left, Right.
            while (reader.Read() && !end)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Automatic":
                            auto = ReportSection.GetElementValue(reader);
                            break;
                        case "ALF":
                            ALF = ReportSection.GetElementValue(reader);
                            break;
                        case "OriginalNumberLanes":
                            ReportSection.AddGridRow(laneBoxGrid, "\tOriginal Number of Lanes:", ReportSection.GetElementValue(reader));
                            break;
                        case "NumberLanes":
                            ReportSection.AddGridRow(laneBoxGrid, "\tNumber of Lanes:", ReportSection.GetElementValue(reader));
                            break;
                        case "PercentageWidth":
                            // Requires both flags to have been read as exactly "False" before
                            // PercentageWidth; with either one missing or later in the file, the
                            // row is dropped.
                            if (auto == "False" && ALF == "False")
                            {
                                ReportSection.AddGridRow(laneBoxGrid, "\tPercentage Width:", ReportSection.GetElementValue(reader));
                            }
                            break;
                        case "AuditString":
                            String correctingString = ReportSection.GetElementValue(reader);
                            // Editing notes are shown only for automatic boxes and only when the
                            // audit string is not null.
                            if ((auto == "True") && (correctingString != null))
                            {
                                ReportSection.AddGridRow(laneBoxGrid, "\tEditing:", correctingString);
                            }
                            break;
                        case "Line":
                            if (laneBoxPositions.Length > 0)
                            {
                                // The previous line's handles are written only when the next Line
                                // begins. The last line is flushed after the loop.
                                ReportSection.AddGridRow(laneBoxGrid, line, laneBoxPositions);
                                laneBoxPositions = string.Empty;
                            }
                            // lineIndex is advanced after the label is built, so the first Line is
                            // labelled Top, the second Bottom and so on. A fifth Line would show
                            // End, and further ones would show bare numbers.
                            line = string.Format(CultureInfo.InvariantCulture, "\t{0} Handles: ", lineIndex);
                            // Advancing the enum past End is allowed and yields an unnamed value.
                            lineIndex++;
                            break;
                        case "Co-ordinate":
                            // After the third Line has been seen, lineIndex is already past Left.
                            // Co-ordinates of the Left and Right lines are read with the extra
                            // flag, and those of Top and Bottom without it.
                            if (lineIndex > lineIndex.Left)
                            {
                                // The value is only held here; it is appended to the line's
                                // handles when the matching Edited element arrives.
                                laneBoxValues = ReportSection.GetCoordinateValues(reader, true);
                            }
                            else
                            {
                                laneBoxValues = ReportSection.GetCoordinateValues(reader);
                            }
                            break;
                        case "Edited":
                            String editedMark = ReportSection.GetElementValue(reader) == "True" ? "e" : String.Empty;
                            // Each handle is appended as " (x)" and suffixed with "e" when the
                            // Edited element is True. Co-ordinate must come before Edited, or the
                            // previous handle's value is repeated.
                            laneBoxPositions = string.Format(CultureInfo.InvariantCulture, "{0} ({1}){2}", laneBoxPositions, laneBoxValues, editedMark);
                            break;
                        case "BoxLanes":
                            // The loop's next Read still consumes the node after BoxLanes before
                            // the flag stops it.
                            end = true;
                            break;
                    }
                }
            }

            // Flushes the final line. If no Line element was seen, this writes the "No Lane Boxes"
            // label with an empty value.
            ReportSection.AddGridRow(laneBoxGrid, line, laneBoxPositions);
        }

        /// <summary>
        /// Reads one QuantityCalibration block up to PickingBands. It writes calibration rows into
        /// quantityGrid as curves and bands are met, adds normalisation rows into normGrid, and
        /// finishes with summary rows that depend on the calibration type and on whether any curve
        /// was written.
        /// </summary>
        private void ReadQuantityCalibration(XmlTextReader reader)
        {
            // Quantity calibration details
            String qcType = String.Empty;
            String qcUnit = String.Empty;
            String qcValues = String.Empty;
            String normType = String.Empty;
            String normValue = String.Empty;
            String multiplexType = String.Empty;
            String multiplexChannel = String.Empty;

            Int32 qcCount = 1;
            Boolean hasNorm = false;
            Boolean end = false;

            while (reader.Read() && !end)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "QuantCalType":
                            // The type is compared against fixed strings throughout this method
                            // and is passed on to BandQuantification, so it must be read before
                            // NumberOfPoints and BandQuantification.
                            qcType = ReportSection.GetElementValue(reader);
                            break;
                        case "Unit":
                            // Used in the method header rows and passed to BandQuantification, so
                            // Unit must precede them to be shown.
                            qcUnit = ReportSection.GetElementValue(reader);
                            break;
                        case "NumberOfPoints":
                            // A curve with zero points is skipped entirely and does not advance
                            // qcCount. The method and unit rows are written only before the first
                            // real curve.
                            if (ReportSection.GetElementValue(reader) != "0")
                            {
                                if (qcCount == 1)
                                {
                                    if (qcType == "Quantify from Standard Lane")
                                    {
                                        // For example, a first curve of the standard-lane type
                                        // writes the method row with this suffix, then the unit
                                        // row, then "Calibration Curve 1:".
                                        ReportSection.AddGridRow(quantityGrid, "Calibration Method:", qcType + " (See individual lanes to see which ones are Standards)");
                                    }
                                    else
                                    {
                                        ReportSection.AddGridRow(quantityGrid, "Calibration Method:", qcType);
                                    }
                                    ReportSection.AddGridRow(quantityGrid, "Calibration Unit:", qcUnit);
                                }
                                ReportSection.AddGridRow(quantityGrid, string.Format(CultureInfo.InvariantCulture,
                                    "Calibration Curve {0}:", qcCount), String.Empty);
                                // The fit and the band lists are read from the same reader in this
                                // order, so in the XML the curve fit must come before its band
                                // list.
                                QuantityCalibrationCurveFit(reader);

                                // Standard-lane calibration has no band curve block, so the band
                                // list is read only for the other types.
                                if (qcType != "Quantify from Standard Lane")
                                {
                                    QuantityCalibrationCurve(reader);
                                }
                                qcCount++;
                            }
                            break;
                        case "BandQuantification":
                            // For any other type the block is not consumed here, so its inner
                            // elements pass through this switch and those whose names match a case
                            // are handled as if they sat outside it.
                            if ((qcType == "Quantify Average of Selected Bands") ||
                                (qcType == "Quantify Total of Selected Bands") ||
                                (qcType == "Quantify Single Lane"))
                            {
                                BandQuantification(reader, qcType, qcUnit);
                            }
                            break;
                        case "Name":
                            // Standard names are reported only after at least one curve has been
                            // written.
                            if (qcCount > 1)
                            {
                                // GetElementValue is called only inside the check, so an
                                // unreported Name element is not read through GetElementValue.
                                ReportSection.AddGridRow(quantityGrid, "Standard", ReportSection.GetElementValue(reader));
                            }
                            break;
                        case "Value":
                            // Values accumulate with a leading space, for example " (1) (2)", and
                            // are shown only for the standard-lane type after the loop.
                            qcValues = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", qcValues, ReportSection.GetElementValue(reader));
                            break;
                        case "NormalisingType":
                            normType = ReportSection.GetElementValue(reader);
                            break;
                        case "NormalisingValue":
                            normValue = ReportSection.GetElementValue(reader);
                            break;
                        case "NormalisingBand":
                            // The method and value rows use whatever NormalisingType and
                            // NormalisingValue were read last, which are empty if those elements
                            // did not come first.
                            ReportSection.AddGridRow(normGrid, "Method:", normType);
                            ReportSection.AddGridRow(normGrid, "Value:", normValue);
                            ReportSection.AddGridRow(normGrid, "Band Number:", ReportSection.GetBandValues(reader));
                            hasNorm = true;
                            break;
                        case "NormalisingLane":
                            ReportSection.AddGridRow(normGrid, "Method:", normType);
                            ReportSection.AddGridRow(normGrid, "Value:", normValue);
                            ReportSection.AddGridRow(normGrid, "Lane Number:", ReportSection.GetElementValue(reader));
                            hasNorm = true;
                            break;
                        case "MultiplexNormalisingType":
                            // Must precede MultiplexNormalisingChannel and
                            // MultiplexNormalisingLane, since both compare against it by exact
                            // string.
                            multiplexType = ReportSection.GetElementValue(reader);
                            break;
                        case "MultiplexNormalisingChannel":
                            multiplexChannel = ReportSection.GetElementValue(reader);
                            // The channel is reported here only for housekeeping normalisation.
                            // Total-protein normalisation reports it later with the lane.
                            if (multiplexType == "Housekeeping Genes")
                            {
                                ReportSection.AddGridRow(normGrid, "Method:", multiplexType);
                                ReportSection.AddGridRow(normGrid, "Normalising Channel:", multiplexChannel);
                                hasNorm = true;
                            }
                            break;
                        case "MultiplexNormalisingLane":
                            if (multiplexType == "Total Protein Normalisation")
                            {
                                ReportSection.AddGridRow(normGrid, "Method:", multiplexType);
                                ReportSection.AddGridRow(normGrid, "Normalising Channel:", multiplexChannel);
                                ReportSection.AddGridRow(normGrid, "Lane Number:", ReportSection.GetElementValue(reader));
                                hasNorm = true;
                            }
                            break;
                        case "PickingBands":
                            // Ends the block, though the loop's Read consumes one more node before
                            // testing the flag.
                            end = true;
                            break;
                    }
                }
            }

            // qcCount here is local to this call; it still equals 1 when no curve with points was
            // read.
            if (qcCount == 1 && (qcType == "Use Curve to Quantify Selected Bands" || qcType == "Quantify from Standard Lane"))
            {
                // Worked trace: the standard-lane type with no curve leaves qcCount at 1 and takes
                // this branch, so no Values row is written. With one curve, qcCount is 2, the
                // first test fails, and the third branch writes Values.
                ReportSection.AddGridRow(quantityGrid, "No Quantity Calibration", String.Empty);
            }
            else if (qcType == "Quantify Individual Lanes")
            {
                // This type writes its method and unit rows here, after the loop, rather than
                // before the first curve.
                ReportSection.AddGridRow(quantityGrid, "Calibration Method:", qcType + " (See individual lanes for their calibration values)");
                ReportSection.AddGridRow(quantityGrid, "Calibration Unit:", qcUnit);
            }
            else if (qcType == "Quantify from Standard Lane")
            {
                ReportSection.AddGridRow(quantityGrid, "\tValues:", qcValues);
            }

            // Each QuantityCalibration block writes its own "No Normalisation" row if none of the
            // normalisation elements matched within it.
            if (!hasNorm)
            {
                ReportSection.AddGridRow(normGrid, "No Normalisation", String.Empty);
            }
        }

        /// <summary>
        /// Collects the band lists for one calibration curve and always writes both rows, even when
        /// a list is empty.
        /// </summary>
        private void QuantityCalibrationCurve(XmlTextReader reader)
        {
            String quantifyBands = string.Empty;
            String quantifyCurveBands = string.Empty;
            // Switched on by BandsUsingCurve and never switched off within the call.
            bool band = false;
            Boolean end = false;

            // The flag is tested before Read, so the read stops right after the
            // QuantityCalibrationCurve element without consuming another node.
            while (!end && reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "BandsUsingCurve":
                            band = true;
                            break;
                        case "Band":
                            // Bands before BandsUsingCurve build the curve, and bands after it use
                            // the curve.
                            if (band)
                            {
                                // Band entries are joined without spaces, so bands b1 and b2 give
                                // "(b1)(b2)", unlike the space-separated lists elsewhere.
                                quantifyCurveBands = string.Format(CultureInfo.InvariantCulture, "{0}({1})", quantifyCurveBands,
                                                                   ReportSection.GetBandValues(reader));
                            }
                            else
                            {
                                quantifyBands = string.Format(CultureInfo.InvariantCulture, "{0}({1})", quantifyBands,
                                                              ReportSection.GetBandValues(reader));
                            }
                            break;
                        case "QuantityCalibrationCurve":
                            end = true;
                            break;
                    }
                }
            }

            ReportSection.AddGridRow(quantityGrid, "\tBands to Create Curve:", quantifyBands);
            ReportSection.AddGridRow(quantityGrid, "\tBands using Curve:", quantifyCurveBands);
        }

        /// <summary>
        /// Writes the curve type and lettered parameters for one quantity curve into quantityGrid,
        /// indented under the "Calibration Curve" header. The loop also consumes the node after
        /// RSquared before ReadQuantityCalibration calls QuantityCalibrationCurve.
        /// </summary>
        private void QuantityCalibrationCurveFit(XmlTextReader reader)
        {
            Boolean end = false;
            // Local to the call, so each curve's parameters restart at a.
            parameter par = parameter.a;

            while (reader.Read() && !end)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Type":
                            ReportSection.AddGridRow(quantityGrid, "\tCurve Type:", ReportSection.GetElementValue(reader));
                            break;
                        case "Parameter":
                            ReportSection.AddGridRow(quantityGrid, string.Format(CultureInfo.InvariantCulture, "\tParameter {0}", par),
                                                     ReportSection.GetElementValue(reader));
                            par++;
                            break;
                        case "RSquared":
                            end = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reports a band-based quantity calibration. Type and unit come from the enclosing block,
        /// because this method reads only the quantity, the selected lane and the bands up to
        /// QuantityStandard.
        /// </summary>
        private void BandQuantification(XmlTextReader reader, String type, String unit)
        {
            String quantifyBands = string.Empty;
            // The quantity is compared as a string, so "0.0" or "00" count as set and are
            // reported, while only the exact "0" gives no calibration.
            String quantity = "0";
            Int32 lane = 0;
            Boolean end = false;

            Boolean usingBands = false;
            Boolean hasSelectedLane = false;

            // The flag is tested first, so reading stops exactly at QuantityStandard.
            while (!end && reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Quantity":
                            quantity = ReportSection.GetElementValue(reader);
                            break;
                        case "QuantifiedUsingBands":
                            // Bands that come before QuantifiedUsingBands are skipped, since only
                            // bands after the marker are collected.
                            usingBands = true;
                            break;
                        case "Band":
                            if (usingBands)
                            {
                                quantifyBands = string.Format(CultureInfo.InvariantCulture, "{0}({1})", quantifyBands,
                                                                  ReportSection.GetBandValues(reader));
                            }
                            break;
                        case "SelectedQuantityLane":
                            hasSelectedLane = true;
                            // The stored lane index is zero-based, and the report shows it
                            // one-based: 0 becomes lane 1.
                            lane = Convert.ToInt32(ReportSection.GetElementValue(reader), CultureInfo.InvariantCulture) + 1;
                            break;
                        case "QuantityStandard":
                            end = true;
                            break;
                    }
                }
            }

            // A quantity of exactly "0" (the default when no Quantity element appears) is reported
            // as no calibration.
            if (quantity != "0")
            {
                ReportSection.AddGridRow(quantityGrid, "Calibration Method:", type);
                ReportSection.AddGridRow(quantityGrid, "Calibration Unit:", unit);
                ReportSection.AddGridRow(quantityGrid, "Quantity:", quantity);

                // A selected lane takes precedence: when one is present, the collected bands are
                // not shown.
                if (hasSelectedLane)
                {
                    ReportSection.AddGridRow(quantityGrid, "Lane Number:", lane.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    ReportSection.AddGridRow(quantityGrid, "Quantifying Bands:", quantifyBands);
                }
            }
            else
            {
                ReportSection.AddGridRow(quantityGrid, "No Quantity Calibration", String.Empty);
            }
        }

        /// <summary>
        /// Fills summaryGrid from _args. The version, revision, creator and creation time rows are
        /// always written, and the approval rows depend on the approved flag.
        /// </summary>
        private void UpdateSummary()
        {
            // Times are shown with the short date pattern of the current culture followed by
            // 24-hour HH:mm.
            DateTime createdTime = _args.project.createdTimestamp;
            DateTime approvalTime = _args.approvalDate;

            ReportSection.AddGridRow(summaryGrid, "Software Version:", _args.calvorixVersion);
            ReportSection.AddGridRow(summaryGrid, "Image Data Version:", 
                                     string.Format(CultureInfo.InvariantCulture, "{0}", _args.commitRevision));
            ReportSection.AddGridRow(summaryGrid, "Data Creator:", _args.analysisUser);

            // The invariant culture here only joins the two parts. ToShortDateString and the ":"
            // in "HH:mm" both follow the current culture, so 14:05 prints with that culture's time
            // separator.
            ReportSection.AddGridRow(summaryGrid, "Date Created:", string.Format(CultureInfo.InvariantCulture, "{0} {1}",
                    createdTime.ToShortDateString(), createdTime.ToString("HH:mm")));

            // Unapproved data shows a fixed "Not Approved" instead of a user and date.
            if (_args.approved)
            {
                // The approver and date are shown only when approved is true; approvalDate is
                // otherwise ignored.
                ReportSection.AddGridRow(summaryGrid, "Approved By:", _args.approveUser);
                ReportSection.AddGridRow(summaryGrid, "Approval Date:", string.Format(CultureInfo.InvariantCulture,
                    "{0} {1}", approvalTime.ToShortDateString(), approvalTime.ToString("HH:mm")));
            }
            else
            {
                ReportSection.AddGridRow(summaryGrid, "Approved By:", "Not Approved");
            }
        }
    }
}
