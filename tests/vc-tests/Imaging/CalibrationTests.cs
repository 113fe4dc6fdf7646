/*
 * Checks the calibration kit in three ways. A lookup table generated from a wedge must reproduce
 * that wedge's step values for every CurveType and stay monotone between the steps. A calibration
 * saved to a .cal file must load back unchanged and, once embedded in tag 50500 of a TIFF, be
 * exposed by the image library as a lookup with unit and metadata. Malformed .cal content must
 * raise an exception. Each test writes its files into its own folder from Img.dir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using CALTADEX.CalibrationKit;
using CALTADEX.ImageKit;
using CALTADEX.ImageKit.TiffOut;
using CALTADEX.ImageLib.TIFF;
using Xunit;
using L = CALTADEX.ImageLib;
using CalIO = CALTADEX.CalibrationKit.IO;

namespace CALTADEX.Tests.Imaging
{
    public class CalibrationTests
    {
        // A known curve of each type, rising or falling over the wedge's intensities 20..230.
        static readonly Dictionary<CurveType, Func<double, double>> curves = new Dictionary<CurveType, Func<double, double>>
        {
            [CurveType.STRAIGHT_LINE] = x => 0.05 + 0.01 * x,
            [CurveType.POLY2] = x => 0.1 + 0.002 * x + 3e-5 * x * x,
            [CurveType.POLY3] = x => 0.1 + 0.01 * x - 5e-5 * x * x + 2e-7 * x * x * x,
            [CurveType.POLY4] = x => 0.2 + 0.005 * x + 1e-5 * x * x + 1e-8 * x * x * x + 1e-10 * x * x * x * x,
            [CurveType.EXPONENTIAL] = x => 0.1 * Math.Exp(0.012 * x),
            [CurveType.POWER] = x => 0.01 * Math.Pow(x, 1.1),
            [CurveType.LOG] = x => 0.8 * Math.Log(0.1 * x),
            [CurveType.RODBARD] = x => 3.0 + (0.05 - 3.0) / (1 + Math.Pow(x / 120, 2.5)),
            [CurveType.EXP_WITH_OFFSET] = x => 2.5 * Math.Exp(-0.015 * x) + 0.1,
            [CurveType.EXP_RECOVERY] = x => 2 * (1 - Math.Exp(-0.01 * x)) + 0.1,
            [CurveType.INV_RODBARD] = x => 1.0 * Math.Pow((x + 10) / (300 - x), 1 / 1.5),
        };

        /// <summary>
        /// One theory case per CurveType member. A member with no entry in curves fails its case at
        /// curves[type] with KeyNotFoundException.
        /// </summary>
        public static IEnumerable<object[]> types => Enum.GetValues<CurveType>().Select(t => new object[] { t });

        [Theory, MemberData(nameof(types))] // issue 6 job 1 and the rule: each listed fit meets its own curve's steps, monotone between them
        public void lookupTableFitsEachCurveType(CurveType type)
        {
            // Eight intensities: 20, 50, 80 and so on up to 20 + 7·30 = 230. The monotonicity loop
            // below therefore covers exactly the wedge's range.
            var intensities = Enumerable.Range(0, 8).Select(i => 20.0 + i * 30).ToArray();
            var wedge = new StepWedge { name = "w", steps = intensities.Select(curves[type]).ToArray() };
            // The table has 256 entries indexed by integer intensity. The steps sit at whole
            // intensities, so lut[(int)x] lands on a step exactly.
            var lut = GEN.lookupTable(wedge, intensities, type, 256);
            Assert.Equal(256, lut.Length);
            for (int i = 0; i < intensities.Length; i++)
                Assert.Equal(wedge.steps[i], lut[(int)intensities[i]], 0.001);
            // The direction comes from the two ends: +1 for rising curves, −1 for falling ones
            // such as EXP_WITH_OFFSET. Each neighbouring difference may go against it by at most
            // 1e-9. If both ends were equal, sign would be 0 and the loop could not fail.
            var sign = Math.Sign(lut[230] - lut[20]);
            for (int x = 21; x <= 230; x++)
                Assert.True(sign * (lut[x] - lut[x - 1]) >= -1e-9, $"{type} not monotone at {x}");
        }

        [Fact] // issue 6 job 2: a .cal file, applied to a TIFF by apply-calibration's path, found and looked up by the image library
        public async Task calFileAppliedToTiffIsLookedUp()
        {
            var d = Img.dir();
            var info = TiffTests.cal(256);
            // Replaces the table that cal(256) built with a RODBARD fit through four steps at
            // intensities 30, 90, 150 and 210.
            info.lookupTable = GEN.lookupTable(new StepWedge { steps = new[] { 0.1, 0.6, 1.4, 2.5 } }, new[] { 30.0, 90, 150, 210 }, CurveType.RODBARD, 256);
            File.WriteAllBytes(d + "/w.cal", CalIO.serializeCalibrationInfo(info));
            // The .cal is read back through XElement.Load. Curve type, hash, unit symbol and every
            // table entry must survive the trip.
            var loaded = CalIO.calibrationInfo(XElement.Load(d + "/w.cal"));
            Assert.Equal((info.curveType, info.imageHash, info.wedge.unitSymbol), (loaded.curveType, loaded.imageHash, loaded.wedge.unitSymbol));
            Assert.Equal(info.lookupTable, loaded.lookupTable);

            File.WriteAllBytes(d + "/scan.tif", Img.tiff(false, 16, 16));
            // A plain 16×16 little-endian TIFF is read through ImageIO, then written back over
            // itself with one extra GenericTag 50500 carrying the reloaded calibration's bytes.
            File.WriteAllBytes(d + "/scan.tif", ImageIO.write(ImageIO.read(d + "/scan.tif"), new GenericTag { tagID = 50500, content = CalIO.serializeCalibrationInfo(loaded) }));
            // IsType requires exactly TLTiffCalibration, not a subclass.
            var cal = Assert.IsType<TLTiffCalibration>((await L.TIFF.IO.read(d + "/scan.tif")).page[0].calibration);
            // lookup(150) must equal table entry 150 and max the table's largest entry. The unit
            // is the wedge's unitName set in TiffTests.cal, and "curve type" is the enum member's
            // name.
            Assert.Equal((info.lookupTable[150], info.lookupTable.Max(), "Diffuse Density", "RODBARD"), (cal.lookup(150), cal.max, cal.unit, cal.metadata["curve type"]));
        }

        [Fact] // rule: an unreadable .cal file (not XML, or no wedge) fails to load; a TIFF carrying one fails to read
        public async Task unreadableCalFileFails()
        {
            var d = Img.dir();
            var bad = d + "/bad.cal";
            File.WriteAllText(bad, "this is not a calibration");
            // Plain text is not XML, so XElement.Load itself throws before calibrationInfo runs.
            Assert.Throws<XmlException>(() => CalIO.calibrationInfo(XElement.Load(bad)));
            // Well-formed XML with a curve and a table but no wedge element.
            File.WriteAllText(bad, "<CAL curve=\"RODBARD\"><table n=\"1\"><v>1</v></table></CAL>");
            // ThrowsAny also accepts exception types derived from NullReferenceException.
            Assert.ThrowsAny<NullReferenceException>(() => CalIO.calibrationInfo(XElement.Load(bad)));
            var tif = d + "/t.tif";
            // A big-endian TIFF whose tag 50500 holds cut-off XML. The failure must surface when
            // the file is opened, before any pixel is read.
            File.WriteAllBytes(tif, Img.tiff(true, 4, 4, extra: (50500, System.Text.Encoding.UTF8.GetBytes("<CAL>broken"))));
            await Assert.ThrowsAsync<TiffReadException>(() => L.TIFF.IO.read(tif));
        }
    }
}
