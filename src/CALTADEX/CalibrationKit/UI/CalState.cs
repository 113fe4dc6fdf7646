using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using CALTADEX.ImageKit;
using CALTADEX.UIKit;
using CALTADEX.f;
using static CALTADEX.f.fp;

namespace CALTADEX.CalibrationKit.UI
{
    /// <summary>
    /// 2 XY pixel positions on a Wedge specify where the wedge's steps start and end.
    /// The vector which points from a to b is called v. Along this vector, the full length
    /// of the wedge is mapped evenly over the steps defined in a StepWedge.
    /// The path curve data along the wedge is extracted by sampling one pixel at each step along v.
    /// </summary>
    public class WedgeApplication
    {
        public Vec2 a { get; set; }
        public Vec2 b { get; set; }
        /// <summary>
        /// Spreads the steps evenly from a to b, e.g. a=(0,0), b=(100,0), 5 steps gives dx 25 and x
        /// = 0, 25, 50, 75, 100 after the +0.5 and Floor. Division is integer, so a span shorter
        /// than steps-1 gives zero spacing; steps must be at least 2.
        /// </summary>
        public static Vec2[] samplePoints(WedgeApplication application, int steps) => let((application.b.x - application.a.x) / (steps - 1), (application.b.y - application.a.y) / (steps - 1), (dx, dy) => Enumerable.Range(0, steps).Select(step => let((int)Math.Floor(application.a.x + dx * step + 0.5), (int)Math.Floor(application.a.y + dy * step + 0.5), (x, y) => new Vec2 { x = x, y = y })).ToArray());
    }

    /// <summary>
    /// The contents of the page, know as State in flux architectures.
    /// It is immutable. Any time something updates it, it is copied.
    /// </summary>
    internal struct CalState
    {
        // carried out by changes of wedgeImage
        public bool       invert             { get; set; }
        // drives the views
        public ImmutableList<StepWedge> wedges { get; set; }
        public StepWedge  activeWedge        { get; set; }
        // user settings
        public WedgeApplication wedgeApplication { get; set; }
        public ImageMemory wedgeImage              { get; set; }
        public string      wedgeImageFilename      { get; set; }
        public CurveType   curveType               { get; set; }
        // display
        public colorSpectrum_t displaySpectrum { get; set; }
        public int sampleSize                  { get; set; }
    }

    /// <summary>
    /// Changes to the App State, centrally managed by CalibrationKitControl.
    /// </summary>
    internal class CalAction
    {
        /// <summary>
        /// Every action must be built with a name and a perform function.
        /// </summary>
        CalAction() => throw new NotSupportedException();
        public CalAction(string name, Func<CalState, CalState> perform) { this.name = name; this.perform = perform; }
        public string name { get; private set; }
        public Func<CalState, CalState> perform { get; private set; }

        public static CalAction addWedge(StepWedge wedge) => new CalAction(nameof(addWedge), state =>
        {
            state.wedges = state.wedges.Add(wedge);
            return state;
        });
        public static CalAction setWedge(int index, StepWedge wedge) => new CalAction(nameof(setWedge), state =>
        {
            // Checked by reference before the replace, so the active wedge follows its edit.
            if (state.activeWedge == state.wedges[index])
                state.activeWedge = wedge;
            state.wedges = state.wedges.SetItem(index, wedge);
            return state;
        });
        public static CalAction deleteWedge(int index) => new CalAction(nameof(deleteWedge), state =>
        {
            // The index is read before removal; if the active wedge is deleted, the first
            // remaining wedge becomes active, or null when none is left.
            bool wasActive = state.wedges.IndexOf(state.activeWedge) == index;
            state.wedges = state.wedges.RemoveAt(index);
            if (wasActive)
                state.activeWedge = state.wedges.FirstOrDefault();
            return state;
        });
        public static CalAction setActiveWedge(StepWedge wedge) => new CalAction(nameof(setActiveWedge), state =>
        {
            state.activeWedge = wedge;
            return state;
        });
        public static CalAction setWedgeImage(string filename, ImageMemory image) => new CalAction(nameof(setWedgeImage), state =>
        {
            // A new image is inverted when the invert setting is on, so image and flag stay in step.
            state.wedgeImage = state.invert && image != null ? Nipl.CopyTags(image, Nipl.Invert(image)) : image;
            state.wedgeImageFilename = filename;
            // A placement belongs to one image, so it is cleared when the image changes.
            state.wedgeApplication = null;
            return state;
        });
        public static CalAction setWedgeApplication(WedgeApplication application) => new CalAction(nameof(setWedgeApplication), state =>
        {
            state.wedgeApplication = application;
            return state;
        });
        public static CalAction setCurveType(CurveType curveType) => new CalAction(nameof(setCurveType), state =>
        {
            state.curveType = curveType;
            return state;
        });
        public static CalAction invert() => new CalAction(nameof(invert), state =>
        {
            // The image pixels are inverted along with the flag, keeping the two in step.
            state.wedgeImage = state.wedgeImage == null ? null : Nipl.CopyTags(state.wedgeImage, Nipl.Invert(state.wedgeImage));
            state.invert = !state.invert;
            return state;
        });
        public static CalAction setDisplaySpectrum(colorSpectrum_t spectrum) => new CalAction(nameof(setDisplaySpectrum), s => { s.displaySpectrum = spectrum; return s; });
    }
}
