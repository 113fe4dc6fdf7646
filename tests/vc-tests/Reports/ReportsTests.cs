/*
 * Renders version-control reports to PDF and checks their text: one project's operation history,
 * several projects' histories combined, and the audit report the Integrate1D analysis writes from
 * a summary file. history builds a synthetic operation log. save writes a finished PdfSharp
 * document to the test folder, and pages reads it back with PdfPig as one flat string per page, so
 * assertions match text rather than layout. The audit tests call summary first, because
 * auditReport only succeeds once that file is in the working folder. Each test instance gets its
 * own temporary folder, removed on Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.VersionControl;
using UglyToad.PdfPig;
using Xunit;

namespace CALTADEX.Tests.Reports
{
    // The header's time is checked under another time zone, set for the whole process: no other test runs beside these.
    [CollectionDefinition(nameof(ReportsTests), DisableParallelization = true)]
    [Collection(nameof(ReportsTests))]
    public class ReportsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes into a fresh, uniquely
        /// named folder and names like history.pdf or audit.pdf never clash between tests.
        /// </summary>
        readonly DirectoryInfo dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vc-reports-" + Guid.NewGuid().ToString("N")));

        /// <summary>
        /// The recursive delete also removes the summary and the PDFs each test leaves behind.
        /// </summary>
        public void Dispose() => dir.Delete(true);

        // Page texts of a PDF, words joined by single spaces, line by line from the top, left to right.
        static string[] pages(string file)
        {
            // PDF coordinates grow upward, so ordering by descending Bottom reads the page from
            // the top. Rounding puts words whose baselines differ by a fraction of a point on one
            // line before they are ordered by Left.
            using (var pdf = PdfDocument.Open(file))
                return pdf.GetPages().Select(p => string.Join(" ", p.GetWords().OrderByDescending(w => Math.Round(w.BoundingBox.Bottom)).ThenBy(w => w.BoundingBox.Left).Select(w => w.Text))).ToArray();
        }

        // Create, then (Checkout, Checkin) pairs: Create makes revision 1, each Checkin the next.
        static CALVORIXProjectLog history(string id, int pairs)
        {
            // Pair k sits at index 2k-1 (Checkout) and 2k (Checkin), at hour offsets 2k and 2k+1
            // from this base, so timestamps rise strictly; pairs = 2 gives five operations at
            // offsets 0, 2, 3, 4 and 5 hours.
            var t = new DateTime(2026, 3, 1, 9, 0, 0);
            // The index n doubles as note suffix and payload number, so index 7 of P1 gets note
            // P1note007 and payload pl7; the tests find each row by this note.
            var ops = new[] { op(id, CALVORIXProjectEvent.Create, "alice", t, 0) }.Concat(Enumerable.Range(1, pairs).SelectMany(k => new[] {
                op(id, CALVORIXProjectEvent.Checkout, "bob", t.AddHours(2 * k), 2 * k - 1),
                op(id, CALVORIXProjectEvent.Checkin, "bob", t.AddHours(2 * k + 1), 2 * k) })).ToArray();
            // The project's creation time equals the Create operation's time, and its name starts
            // with the "Project " that every report row begins with.
            return new CALVORIXProjectLog(new CALVORIXProject { id = id, name = "Project " + id, createdTimestamp = t }, ops);
        }

        /// <summary>
        /// D3 pads the index to three digits, so a note such as P1note001 can never be a prefix of
        /// P1note010 and ordinal searches match one row only.
        /// </summary>
        static CALVORIXOperation op(string id, CALVORIXProjectEvent ev, string user, DateTime t, int n) =>
            new CALVORIXOperation { projectID = id, operation = ev, user = user, timestamp = t, notes = $"{id}note{n:D3}", payloadID = "pl" + n };

        /// <summary>
        /// Awaits the report task, saves the document and returns its page texts; every call
        /// overwrites the same history.pdf in this test's folder.
        /// </summary>
        async Task<string[]> save(Task<PdfSharp.Pdf.PdfDocument> doc)
        {
            var file = Path.Combine(dir.FullName, "history.pdf");
            (await doc).Save(file);
            return pages(file);
        }

        [Fact]
        public async Task projectHistoryListsEveryOperationInOrderOnRepeatedHeaders()
        {
            // 45 pairs make 91 operations, indices 0 to 90, which is enough rows to push the table
            // onto at least three pages.
            var log = history("P1", 45);
            var text = await save(OutputPDF.projectHistory("reporter", log));
            Assert.True(text.Length >= 3);
            for (int i = 0; i < text.Length; ++i) {
                // Every page must repeat the title and the column headings at its top and carry
                // the reporting user with its own page number.
                Assert.StartsWith("IQTL GxP Project Log: Project P1 project rev user operation timestamp notes", text[i]);
                Assert.Contains($"reporter page {i + 1}", text[i]);
            }
            var all = string.Join(" ", text);
            var at = 0;
            // Rows must appear in log order across the joined pages, because each search starts
            // where the previous row was found.
            for (int n = 0; n <= 90; ++n) {
                var o = log.log[n];
                // The revision is n / 2 + 1. Create (0) and the first Checkout (1) show revision
                // 1, and the first Checkin (2) shows revision 2. The timestamp is formatted with
                // the current culture's "g" pattern.
                var row = $"Project P1 {n / 2 + 1} {o.user} {o.operation} {o.timestamp:g} P1note{n:D3}";
                var found = all.IndexOf(row, at, StringComparison.Ordinal);
                Assert.True(found >= 0, row);
                at = found;
            }
        }

        [Fact]
        public async Task projectsHistoryCombinesTheProjects()
        {
            // A has one pair, B two and C none, so C contributes only its Create row and B's last
            // Checkin is revision 3.
            var text = await save(OutputPDF.projectsHistory("reporter", new[] { history("A", 1), history("B", 2), history("C", 0) }, "All projects"));
            var all = string.Join(" ", text);
            // The given title replaces the single-project title and is followed directly by the
            // column headings.
            Assert.StartsWith("All projects project rev", all);
            var rows = new[] { "Project A 1 alice Create", "Project A 2 bob Checkin", "Project B 1 alice Create", "Project B 3 bob Checkin", "Project C 1 alice Create" };
            Assert.All(rows, r => Assert.Contains(r, all));
            // First occurrences must rise in this order, so projects print in the order passed and
            // each keeps its own log order.
            Assert.True(rows.Select(r => all.IndexOf(r, StringComparison.Ordinal)).SequenceEqual(rows.Select(r => all.IndexOf(r, StringComparison.Ordinal)).OrderBy(i => i)));
        }

        // An analysis summary as the Integrate1D section readers parse it: a gel, two reference
        // lanes and three lanes; lane 3 holds lane3Bands bands. With two channels each lane's first
        // channel has automatic band detection off (minimum slope 65535).
        string summary(int lane3Bands = 2, int channels = 1)
        {
            // Band n at pixel pos gets edges pos - 3 and pos + 3 and size pos × 10. Lane n places
            // band b at 1000n + b, so lane 2 band 1 sits at 2001 with edges 1998 and 2004.
            string band(int n, int pos) => $"<Band><Number>{n}</Number><PixelPosition>{pos}</PixelPosition><LeftEdge>{pos - 3}</LeftEdge><RightEdge>{pos + 3}</RightEdge>"
                + $"<MolecularSize>{pos * 10}</MolecularSize><MolecularSizeType>Calculated</MolecularSizeType><Matched>Matched</Matched><MatchedReferenceBand>{n - 1}</MatchedReferenceBand>"
                + "<BandManuallyAdded>False</BandManuallyAdded><LeftEdgeMoved>False</LeftEdgeMoved><RightEdgeMoved>True</RightEdgeMoved><MatchEdited>False</MatchEdited></Band>";
            // Each reference lane has a single band 40 pixels past its origin, with size 1500 and
            // Rf 0.5; Ref A's origin 11 puts it at 51.
            string refLane(string name, int origin) => $"<ReferenceLane><ReferenceLaneName>{name}</ReferenceLaneName><Lane><Origin>{origin}</Origin>"
                + $"<Band><Number>1</Number><PixelPosition>{origin + 40}</PixelPosition><MolecularSize>1500</MolecularSize><Rf>0.5</Rf><BandManuallyAdded>False</BandManuallyAdded><MatchEdited>False</MatchEdited></Band>"
                + "<RfLineValues/><NumberOfRefLaneChanges>0</NumberOfRefLaneChanges></Lane></ReferenceLane>";
            // The lane width is 40 + n, so each lane's page can be told apart by its Width value.
            string lane(int n, int bands) => $"<Lane><Number>{n}</Number><LaneName>Sample {n}</LaneName><Height>300</Height><Width>{40 + n}</Width><LaneCall>Positive</LaneCall>"
                + "<Handle><Co-ordinate X=\"10\" Y=\"20\"/><Edited>True</Edited><Corner>False</Corner></Handle><Gaussian>False</Gaussian><AdvancedFit>False</AdvancedFit>"
                + (channels == 2 ? "<Method>Rolling Disc</Method><MinimumSlope>65535</MinimumSlope><NoiseFactor>2</NoiseFactor>" : "")
                + "<Method>Rolling Disc</Method><RollingBallRadius>50</RollingBallRadius><MinimumSlope>12</MinimumSlope><NoiseFactor>2</NoiseFactor>"
                + "<EdgeMethod>Fixed Width</EdgeMethod><EdgeParameter>3</EdgeParameter><BandsEdited>False</BandsEdited><State>Matched</State><ChannelLane/>"
                + string.Concat(Enumerable.Range(1, bands).Select(b => band(b, 1000 * n + b))) + "<IsStandard>False</IsStandard><LaneQuantity>0</LaneQuantity>"
                + "<MatchedRefLaneName>Ref A</MatchedRefLaneName><NumberOfRefLaneChanges>0</NumberOfRefLaneChanges></Lane>";
            // Each value the gel page is checked for appears here once, for example the second
            // curve-fit parameter 1.25 and the Rf line value 0.25 at (5,100).
            var xml = $"<Summary><NumberOfChannels>{channels}</NumberOfChannels><BaseName>gel-42</BaseName><GelFileName>gel-42.tif</GelFileName><ReportMode>Audit</ReportMode>"
                + "<ModeNote>Checked</ModeNote><InvertMeasurements>False</InvertMeasurements><LaneDetectionMethod>Automatic</LaneDetectionMethod>"
                + "<AutoLaneMethod>Profile</AutoLaneMethod><LaneDetectionAOI Left=\"10\" Right=\"500\" Top=\"20\" Bottom=\"400\"/><LaneWidth>40</LaneWidth>"
                + "<IntensityCalibration><CurveFit><Type>Linear</Type><Parameter>0.5</Parameter><Parameter>1.25</Parameter><RSquared>1</RSquared></CurveFit><Annotations/></IntensityCalibration>"
                + "<RfLinesCurved>False</RfLinesCurved><RfLine><LineEdited>False</LineEdited><RfValue>0.25</RfValue><Co-ordinate X=\"5\" Y=\"100\"/><ValueEdited>False</ValueEdited></RfLine>"
                + "<MWCalculated>True</MWCalculated><MWCurveType>Log-linear</MWCurveType><StandardName>Ladder-1kb</StandardName><SizeUnit>bp</SizeUnit><Weight>1000</Weight><Used>True</Used>"
                + "<MatchingUnit>Pixels</MatchingUnit><MatchingVector>25</MatchingVector><SyntheticReferenceLane>False</SyntheticReferenceLane><NumberOfLanes>3</NumberOfLanes>"
                + "<QuantityCalibration><QuantCalType>Use Curve to Quantify Selected Bands</QuantCalType><NumberOfPoints>0</NumberOfPoints><PickingBands/></QuantityCalibration>"
                + refLane("Ref A", 11) + refLane("Ref B", 22) + lane(1, 2) + lane(2, 2) + lane(3, lane3Bands) + "</Summary>";
            // The audit run reads this file from the working folder, so the write has to happen
            // before auditReport is called.
            File.WriteAllText(Path.Combine(dir.FullName, "summary.xml"), xml);
            return xml;
        }

        // Under the invariant culture, which the expected dates and numbers are written in.
        async Task<(int result, string[] pages)> auditReport()
        {
            // A fixed culture keeps number and date text independent of the machine: 1500 prints
            // as 1,500.000 and the approval date is written month first.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The test folder is the working folder that holds summary.xml. The commit revision,
            // the users and the version string come back on the pages as Image Data Version, Data
            // Creator, Approved By and the page header.
            var args = new IntegrationArgs {
                destinationFile = new FileInfo(Path.Combine(dir.FullName, "audit.pdf")), workingFolder = dir, user = "carol", analysisUser = "bob",
                approveUser = "dave", approved = true, approvalDate = new DateTime(2026, 3, 2, 15, 30, 0), commitRevision = 4, calvorixVersion = "9.8", project = history("P9", 0).project,
            };
            // A non-zero result means no report was written, so the pages are read only on 0 and
            // are null otherwise.
            var result = await Integrations.app(Integrations.integrate1D).auditReport(args);
            return (result, result == 0 ? pages(args.destinationFile.FullName) : null);
        }

        [Fact]
        public async Task auditReportHasGelReferenceLaneAndLanePages()
        {
            // Before summary.xml exists, the run has to fail with a non-zero result.
            Assert.NotEqual(0, (await auditReport()).result);
            summary();
            // The current TZ value, which may be null, is kept so it can be restored below.
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // TimeZoneInfo caches the local zone, so the cache is cleared for the new TZ to take
            // effect during the run and cleared again after restoring.
            TimeZoneInfo.ClearCachedData();
            // One second of slack is needed: the header stamp carries whole seconds and can fall
            // before a start time that has a fraction.
            var start = DateTime.UtcNow.AddSeconds(-1);
            // The task is started and awaited inside try so the zone is put back even if the run
            // throws; awaiting the finished task again afterwards yields its result.
            var report = auditReport();
            try { await report; }
            finally { Environment.SetEnvironmentVariable("TZ", zone); TimeZoneInfo.ClearCachedData(); }
            var (result, text) = await report;
            Assert.Equal(0, result);
            // Six pages: the gel page, one page for each reference lane (Ref A, Ref B) and one for
            // each of the three lanes.
            Assert.Equal(6, text.Length);
            Assert.All(text, t => Assert.StartsWith("CALTADEX CALVORIX 9.8 - carol", t));
            var stamp = Regex.Match(text[0], @"\w{3}, \d{2} \w{3} \d{4} [\d:]{8} GMT").Value; // the header's time, in UTC whatever the local zone
            // A header written in local time would differ from UTC under the changed zone and fall
            // outside the range. AdjustToUniversal keeps the parsed value in UTC for the
            // comparison.
            Assert.InRange(DateTime.ParseExact(stamp, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal), start, DateTime.UtcNow);
            Assert.Contains("Gel Audit Report: gel-42.tif", text[0]);
            foreach (var s in new[] { "Software Version: 9.8", "Image Data Version: 4", "Data Creator: bob", "Approved By: dave", "Approval Date: 03/02/2026 15:30", "Audit Checked", "Lane Detection Method: Automatic",
                                      "Area of Interest: Left 10, Right 500, Top 20, Bottom 400", "Parameter b 1.25", "Value: 0.25", "Handles (5,100)", "Standard Ladder-1kb", "Curve Type: Log-linear",
                                      "Vector: 25", "No Quantity Calibration" })
                Assert.Contains(s, text[0]);
            Assert.Contains("Reference Lane Audit Report: gel-42.tif, Ref A", text[1]);
            Assert.Contains("Origin: 11", text[1]);
            // Ref A's band row shows number 1, position 11 + 40 = 51, Rf 0.5 with three decimals
            // and size 1500 with a thousands separator.
            Assert.Contains("Band Position Rf Molecular Size 1 51 0.500 1,500.000", text[1]);
            Assert.Contains("Reference Lane Audit Report: gel-42.tif, Ref B", text[2]);
            for (int n = 1; n <= 3; ++n) {
                // Lane n is on page n + 2, after the gel page and the two reference-lane pages.
                Assert.Contains($"Lane Audit Report: gel-42.tif, Lane {n} Summary Name: Sample {n}", text[2 + n]);
                Assert.Contains($"Width: {40 + n}", text[2 + n]);
                // Lane n's first band row shows band 1 at 1000n + 1 with edges 1000n - 2 and 1000n
                // + 4; for lane 1 that is 1001, 998 and 1004.
                Assert.Contains($"Band Position Left Edge Right Edge Ref Lane Band 1 {1000 * n + 1} {1000 * n - 2} {1000 * n + 4}", text[2 + n]);
            }
            // Lane 1's handle is marked edited in the summary, which shows as a trailing e after
            // its coordinates.
            Assert.Contains("Handles(e = edited): (10,20)e", text[3]);
        }

        [Fact] // a lane's channels each show their own band detection, the later ones after a manual one too
        public async Task auditReportListsEachChannelsBandDetection()
        {
            summary(channels: 2);
            var text = (await auditReport()).pages;
            // Lane 1's page, index 3, shows channel 1 with no slope or noise values, then channel
            // 2 with the second block's values 12 and 2.
            Assert.Contains("Channel 1 Automatic Detection: No Channel 2 Automatic Detection: Yes Minimum Band Slope: 12 Band Noise Factor: 2", text[3]);
        }

        [Fact]
        public async Task longGridBreaksOverPagesUnderItsRepeatedHeaderAndPagesCountTheWhole()
        {
            // 150 bands in lane 3 make its band table too long for a single page.
            summary(lane3Bands: 150);
            var text = (await auditReport()).pages;
            // The six single-page sections plus at least two more pages taken by the long table.
            Assert.True(text.Length >= 8);
            var lane3 = Array.FindIndex(text, t => t.Contains("Lane 3 Summary"));
            var at = 0;
            // Every page from lane 3's first page to the end must show the table header. Because
            // at carries over from page to page, rows 1 to 150 must follow on in order with none
            // skipped.
            for (int p = lane3; p < text.Length; ++p) {
                var header = text[p].IndexOf("Band Position Left Edge Right Edge Ref Lane Band", StringComparison.Ordinal);
                Assert.True(header >= 0, "header on page " + (p + 1));
                // Row b is matched as its band number followed by position 3000 + b, with spaces
                // on both sides so it cannot match inside a longer number, and it must come after
                // the header on its page.
                for (; at < 150 && text[p].Contains($" {at + 1} {3001 + at} "); ++at)
                    Assert.True(text[p].IndexOf($" {at + 1} {3001 + at} ", StringComparison.Ordinal) > header);
            }
            Assert.Equal(150, at);
            // Each footer's total must equal the whole document's page count, including the pages
            // added by the long table.
            for (int i = 0; i < text.Length; ++i) Assert.EndsWith($"Page {i + 1} of {text.Length}", text[i]);
        }
    }
}
