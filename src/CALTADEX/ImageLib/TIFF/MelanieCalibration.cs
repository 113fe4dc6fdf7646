using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CALTADEX.ImageLib.TIFF.Internal;

namespace CALTADEX.ImageLib.TIFF {
    /*
     * <?xml version="1.0" encoding="utf-16"?>
        <Curve>
            <CurveXholderVersion>1.5.0</CurveXholderVersion>
            <TimeCreated>11-16-2010 09:29:17:453</TimeCreated>
            <MaxGreyLevel>255</MaxGreyLevel>
            <Parameters>
                <Title>Radioluminescent_Video_175LF_220504050612155-04-2011-07-13_08-07</Title>
                <CenterX>0</CenterX>
                <CenterY>0</CenterY>
                <RegionWidth>0</RegionWidth>
                <RegionHeight>0</RegionHeight>
                <Version>2.3.1</Version>
                <Fit>4</Fit>
                <Coef1>0.015063</Coef1>
                <Coef2>0.396818</Coef2>
                <Coef3>-0.032198</Coef3>
            </Parameters>
            <StepWedge>
                <Name>Unknown</Name>
                <Description>Unknown</Description>
                <DateTime>11/10/2016 12:38:41 PM</DateTime>
                <UnitName>OD</UnitName>
                <UnitSymbol>OD</UnitSymbol>
                <NumSteps>91</NumSteps>
                <Values>
                    <double>7.9928889083862305</double>
                    <double>7.9428000450134277</double>
                    <double>7.8894109725952148</double>
                    <double>7.8914489746093751</double>
                    <double>7.841049194335937</double>
                    <double>7.7971129417419434</double>
                    <double>7.7584242820739746</double>
                    <double>7.7424559593200684</double>
                    <double>6.6021795272827148</double>
                    <double>6.5463781356811523</double>
                    <double>6.4981446266174316</double>
                    <double>6.4446372985839844</double>
                    <double>6.4017267227172852</double>
                    <double>6.3796572685241699</double>
                    <double>6.3326058387756348</double>
                    <double>5.1920433044433594</double>
                    <double>5.115147590637207</double>
                    <double>5.0627994537353516</double>
                    <double>5.0099010467529297</double>
                    <double>4.9549903869628906</double>
                    <double>4.9174270629882813</double>
                    <double>4.8698925971984863</double>
                    <double>4.3939385414123535</double>
                    <double>4.0009279251098633</double>
                    <double>4.0960435867309570</double>
                    <double>4.0523843765258789</double>
                    <double>3.9885265827178960</double>
                    <double>3.9461197853088379</double>
                    <double>3.9009976387023926</double>
                    <double>3.8234357833862305</double>
                    <double>3.8372507095336914</double>
                    <double>3.8104324340820313</double>
                    <double>3.7911062240600586</double>
                    <double>3.7295210361480713</double>
                    <double>3.7607305049896240</double>
                    <double>3.7603135108947754</double>
                    <double>3.7062606811523438</double>
                    <double>3.6838839054107666</double>
                    <double>3.6652672290802002</double>
                    <double>3.6441361904144287</double>
                    <double>3.5959839820861816</double>
                    <double>3.5806856155395508</double>
                    <double>3.5623476505279541</double>
                    <double>3.5381362438201904</double>
                    <double>3.5112063884735107</double>
                    <double>3.4893155097961426</double>
                    <double>3.4688177108764648</double>
                    <double>3.4532954692840576</double>
                    <double>3.4287767410278320</double>
                    <double>3.3876690864562988</double>
                    <double>3.3649268150329590</double>
                    <double>3.3549907207489014</double>
                    <double>3.3230338096618652</double>
                    <double>3.2883636951446533</double>
                    <double>3.2698955535888672</double>
                    <double>3.2567205429077148</double>
                    <double>3.2174949645996094</double>
                    <double>3.1850061416625977</double>
                    <double>3.1614658832550049</double>
                    <double>3.1267685890197754</double>
                    <double>3.1027200222015381</double>
                    <double>2.8298075199127202</double>
                    <double>2.5642347335815430</double>
                    <double>2.2212109565734859</double>
                    <double>1.9420728683471680</double>
                    <double>1.6516994237899780</double>
                    <double>1.4665930271148682</double>
                    <double>1.2418583631515503</double>
                    <double>0.9229007363319397</double>
                    <double>0.8498253226280212</double>
                    <double>0.8261987566947937</double>
                    <double>0.7081221342086791</double>
                    <double>0.6654450297355652</double>
                    <double>0.6305962800979614</double>
                    <double>0.5582058429718018</double>
                    <double>0.4993367791175842</double>
                    <double>0.4565665125846863</double>
                    <double>0.4211854636669159</double>
                    <double>0.3811115026473999</double>
                    <double>0.3502121865749359</double>
                    <double>0.3373996019363403</double>
                    <double>0.2949114441871643</double>
                    <double>0.2776932418346405</double>
                    <double>0.2459359914064407</double>
                    <double>0.2266185283660889</double>
                    <double>0.2118507921695709</double>
                    <double>0.1885203421115875</double>
                    <double>0.1831042915582657</double>
                    <double>0.1557843536138535</double>
                    <double>0.1476632803678513</double>
                    <double>0.1410649418830872</double>
                    <double>0.1237372159957886</double>
                    <double>0.1136532202363014</double>
                    <double>0.0994959026575089</double>
                    <double>0.0894169881939888</double>
                    <double>0.0842136815190315</double>
                    <double>0.0767506584525108</double>
                    <double>0.0689761638641357</double>
                    <double>0.0618113316595554</double>
                    <double>0.0622251890599728</double>
                    <double>0.0482223182916641</double>
                    <double>0.0415661707520485</double>
                    <double>0.0470270290970802</double>
                    <double>0.0375483781099319</double>
                    <double>0.0358098335564137</double>
                    <double>0.0373832471668720</double>
                    <double>0.0264741312712431</double>
                </Values>
            </StepWedge>
        </Curve>
     */
    public class MelanieCalibration : ICalibration {
        private readonly double maxGrayLevel;
        private readonly double ca;
        private readonly double cb;
        private readonly double cc;

        internal static ICalibration fromBytes(byte[] tagbytes, IByteConversion byteOrder) {
            // Byte 4 holds a type code; when it is 7 the length is a 16-bit value at byte 6,
            // otherwise a 32-bit value at byte 6.
            uint l = byteOrder.ToUInt16(tagbytes, 4) == 7 ? byteOrder.ToUInt16(tagbytes, 6) : byteOrder.ToUInt32(tagbytes, 6);
            // The whole tag is decoded as UTF-8, binary header included, and the XML is then found
            // by searching for its "<?" start.
            var s = System.Text.Encoding.UTF8.GetString(tagbytes);
            var xidx = s.IndexOf("<?");
            // Substring throws when the XML declaration is absent (index -1) or when the stated
            // length runs past the decoded text.
            return new MelanieCalibration(XElement.Parse(s.Substring(xidx, (int)l)));
        }

        /// <summary>
        /// Every lookup path starts at the root, the Curve element, so a document whose structure
        /// differs from that shape throws NullReferenceException here.
        /// </summary>
        private MelanieCalibration(XElement xml) {
            maxGrayLevel = XmlConvert.ToInt32(xml.Element("MaxGreyLevel").Value);
            ca = XmlConvert.ToDouble(xml.Element("Parameters").Element("Coef1").Value);
            cb = XmlConvert.ToDouble(xml.Element("Parameters").Element("Coef2").Value);
            cc = XmlConvert.ToDouble(xml.Element("Parameters").Element("Coef3").Value);
            var md = new Dictionary<string, string>();
            // An empty starting path keeps the top-level keys free of a leading dot.
            traverse(xml, md, "");
            this.metadata = md;
        }

        // can't use XmlNode.DescendantNodes axis on this horrible horrible mess, hence this horrible recursive mess to pick elements for
        // metadata
        private void traverse(XElement xml, Dictionary<string, string> md, string path) {
            if (xml.HasElements) {
                foreach (XElement sub in xml.Elements()) {
                    // Keys are dot-joined element names below the root, e.g. "Parameters.Coef1".
                    traverse(sub, md, path + (path.Length < 1 ? "" : ".") + sub.Name);
                }

            }
            // A parent's Value joins all its descendant text, so parents with text inside also get
            // an entry beside their children.
            if (xml.Value?.Length > 0) {
                var newname = path;
                int counter = 1;
                // Repeated paths get a numeric suffix starting at 1, e.g. the wedge values become
                // "StepWedge.Values.double", "...double1", "...double2".
                while (md.ContainsKey(newname))
                    newname = path + (counter++);
                md.Add(newname, xml.Value);
            }
        }

        public string unit => "OD";
        /// <summary>
        /// Min and max are just the curve evaluated at the two ends of the grey range, so they are
        /// not sorted and min can exceed max.
        /// </summary>
        public double min => lookup(0);
        public double max => lookup((int)maxGrayLevel);
        public IDictionary<string, string> metadata { get; private set; }

        /// <summary>
        /// Grey level i becomes od = log10(1 - i/maxGrayLevel), then the quadratic ca*od^2 + cb*od
        /// + cc. For example, with max 255 and i 0, od is 0 and the result is cc.
        /// </summary>
        public double lookup(int i) {
            // At or above the maximum level, 1/maxGrayLevel is used in place of zero to keep the
            // logarithm finite.
            var od = maxGrayLevel > 1 ? (i >= maxGrayLevel ? Math.Log10(1d / maxGrayLevel) : Math.Log10(1d - (i / maxGrayLevel)))
                            : (i >= maxGrayLevel ? Math.Log10(0d) : Math.Log10((65535 - i) / 65535));
            return (ca * (od * od)) + (cb * od) + cc;

        }

    }
}
