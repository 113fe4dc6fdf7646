/*
 * Hosts the calibration control in a window and acts as its settings source, keeping every setting
 * as a child element of one XML document in the local application data folder. Each property
 * getter reads its element and falls back to a default when the element is missing or malformed.
 * Each setter replaces that element and saves the whole file at once through set. Wedges are
 * stored as wedge elements with semicolon-joined steps, and saveCalibrationFile writes a finished
 * CalibrationInfo to a file the user picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

using CALTADEX;
using CALTADEX.Helpers;
using CALTADEX.UIKit;
using CALTADEX.CalibrationKit.UI;

namespace CALTADEX.CalibrationKit
{
    using System.Windows.Interop;
    using System.Xml.Linq;
    using static System.Windows.Forms.LinkLabel;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, CalibrationKitControl.CalibrationSettings
    {
        static readonly string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "tl-cal.cfg");
        
        readonly XElement settings;
        public MainWindow()
        {
            // Any load failure, such as a missing or malformed file, starts from an empty settings
            // root. settings is assigned here, before the hosted control is given this window.
            try { settings = XElement.Load(settingsFile); }
            catch { settings = new XElement("settings"); }

            InitializeComponent();
            host.Child = new CalibrationKitControl(this);

            Loaded += (_, __) => CALTADEX.UIKit.WPFWindow.SizeToScreen(this, 0.75);
        }

        /// <summary>
        /// Removes any existing element with the same name first, so each setting appears only
        /// once, then saves immediately. Returning this lets setWedges chain a second call, which
        /// saves the file again.
        /// </summary>
        private MainWindow set(XElement val)
        {
            settings.Element(val.Name)?.Remove();
            settings.Add(val);
            settings.Save(settingsFile);
            return this;
        }

        /// <summary>
        /// Each child of wedges becomes a wedge, named by its 1-based position when it has no name.
        /// Steps are split on semicolons and any entry that fails to parse becomes -1.0, so
        /// "0.05;0.5;x" gives [0.05, 0.5, -1.0]. A missing wedges element gives an empty array.
        /// </summary>
        StepWedge[] CalibrationKitControl.CalibrationSettings.wedges => 
            settings.Element("wedges").let(wedgesNode => wedgesNode?.Elements().Select((node, ni) => new StepWedge
            {
                name = node.Attribute("name")?.Value ?? "unnamed wedge " + (ni + 1) ,
                unitName = node.Attribute("unit")?.Value ?? "Not Set",
                unitSymbol = node.Attribute("symbol")?.Value ?? "Not Set",
                steps = node.Attribute("steps").Value.Split(';').Select(v => parse.real64(v, -1.0)).ToArray()
            }).ToArray() ?? new StepWedge[0]);

        public int activeWedge
        {
            // Returns -1 when the element is missing or is not an integer.
            get
                => parse.ParseInt32OrDefault(settings.Element("activeWedge")?.Value, -1);
            set => set(
                new XElement("activeWedge", value)
            );
        }
        public CurveType curveType
        {
            get
            {
                // An unknown name makes Enum.Parse throw, which the catch below handles, so a bad
                // value yields RODBARD just as a missing one does.
                try { return (CurveType)Enum.Parse(typeof(CurveType), settings.Element("curveType")?.Value ?? CurveType.RODBARD.ToString()); }
                catch { return CurveType.RODBARD; }
            }
            set => set(
                new XElement("curveType", value)
            );
        }

        public bool wedgesEditable => true;

        public string displaySpectrum { 
            // Returns null when this setting has never been set.
            get => settings.Element("displaySpectrum")?.Value;
            set => set (
                new XElement("displaySpectrum", value)
            );
        }

        public bool invert
        {
            get => parse.boolean(settings.Element("invert")?.Value, false);
            set => set(
                new XElement("invert", value)
            );
        }

        /// <summary>
        /// Steps are joined using the current culture's number format and read back with
        /// double.TryParse in that same culture, so the round trip stays consistent on one machine.
        /// </summary>
        public void setWedges(IEnumerable<StepWedge> newWedges, int newActive) => set(
            new XElement("wedges",
                newWedges.Select(w =>
                    new XElement("wedge",
                        new XAttribute("name", w.name),
                        new XAttribute("unit", w.unitName),
                        new XAttribute("symbol", w.unitSymbol),
                        new XAttribute("steps", string.Join(";", w.steps))
                    )
                )
            )
        ).set(new XElement("activeWedge", newActive));

        public static StepWedge dbgWedge() => new StepWedge {
            name = "unnamed", unitName = "Diffuse Density", unitSymbol = "", steps = new[] { 0.05, 0.5, 0.95 }
        };

        public void saveCalibrationFile(CalibrationInfo calibrationFileContent)
        {
            Microsoft.Win32.SaveFileDialog saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Calibration File",
                RestoreDirectory = true,
                Filter = "Calibration Files|*.cal|All Files|*.*",
                OverwritePrompt = true
            };
            // The file is written only when the dialog returns true. A write failure shows the
            // exception message instead of propagating, and cancelling does nothing.
            UiHelpers.showDialog(saveDialog,
                dlg => Functional.@try( 
                    () => File.WriteAllBytes(dlg.FileName, IO.serializeCalibrationInfo(calibrationFileContent)),
                    ex => MessageBox.Show("Failed to save Calibration file\r\n\r\n"+ex.Message, "Calibration File", MessageBoxButton.OK, MessageBoxImage.Error)
                )
            );
        }
    }
}
