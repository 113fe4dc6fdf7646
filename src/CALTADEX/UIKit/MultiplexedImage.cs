/*
 * Models a multi-channel image and its regions of interest for WPF data binding. Each class raises
 * PropertyChanged for its own properties and for the derived properties read through them, so
 * bound views refresh when a backing field is replaced. MultiplexedImage holds the channel array
 * and derives its size from each channel's image memory. ROIRect keeps an integer rectangle and
 * exposes its edges as editable strings. It also converts groups of ROIs to and from one line of
 * text per ROI, for copy and paste.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using CALTADEX.ImageKit;
using CALTADEX.Kit;

namespace CALTADEX.UIKit {
    // Represents the channel of a MultiplexedImage.
    //
    // It contains the image data for the channel, as well as information
    // about how it should be displayed (e.g. color, display range)
    public sealed class MultiplexedImageComponent : INotifyPropertyChanged {

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises one event per name, in the order given, and does nothing when no handler is
        /// attached.
        /// </summary>
        private void emit(params string[] ps) {
            foreach (var p in ps) {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            }
        }

        public imageComponent_t imageComponent {
            get => _image;
            // Also raises imageMemory, displayColor and name, because all are read through the
            // image component.
            set { _image = value; emit("imageComponent", "imageMemory", "displayColor", "name"); }
        }

        public bool active {
            get => _active;
            set { _active = value; emit("active"); }
        }

        public ImageSource thumbnail {
            get=> _thumbnail;
            set { _thumbnail = value; emit("thumbnail"); }
        }

        public ImageMemory imageMemory => _image.imageMemory;
        public string name => _image.name;

        public Color displayColor {
            get {
                var notches = imageComponent.colorSpectrum.notches;
                // Takes the color of the last notch in the spectrum, or white when the spectrum
                // has no notch array; alpha is always fully opaque.
                Colori c = notches?.ElementAt(notches.Length - 1).c ?? Coloris.white;
                return Color.FromArgb(255, c.r, c.g, c.b);
            }
        }

        private bool _active = true;
        private ImageSource _thumbnail;
        private imageComponent_t _image;
    }

    // Represents a multiplexed image
    public sealed class MultiplexedImage : INotifyPropertyChanged {

        public MultiplexedImageComponent[] components {
            get => _channels;
            // A null assignment becomes an empty array, so width, height and ismultiplexed never
            // read a null array; notifyAll then raises every property that derives from the
            // channels.
            set { _channels = value ?? new MultiplexedImageComponent[0]; notifyAll(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void emit(params string[] ps) {
            foreach (var p in ps) {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            }
        }

        public bool ismultiplexed => components.Length > 1;

        public MultiplexedImageComponent channelZero => components.FirstOrDefault();

        public int width {
            get {
                if (_channels.Length > 0) {
                    // Channels may differ in size, and the widest one wins: channels 512 and 1024
                    // pixels wide give 1024. With no channels the result is -1.
                    return _channels.Max(c => c.imageMemory.Width);
                }
                return -1;
            }
        }

        public int height {
            get {
                if (_channels.Length > 0) {
                    return _channels.Max(c => c.imageMemory.Height);
                }
                return -1;
            }
        }

        /// <summary>
        /// Lists each property that derives from _channels, so replacing the array refreshes all of
        /// them at once.
        /// </summary>
        void notifyAll() { emit("components", "width", "height", "ismultiplexed", "channelZero"); }

        private MultiplexedImageComponent[] _channels = new MultiplexedImageComponent[0];
    }

    // Represents an individual ROI, 1 or many of these may exist per MultiplexedImageComponent.
    public sealed class ROIRect : INotifyPropertyChanged {
        
        /// <summary>
        /// Gives the same single-line text that roiRectStr writes, for example "ROI Ellipse: 5,6
        /// 7x8".
        /// </summary>
        public override string ToString()=> roiRectStr(new [] { this });

        public event PropertyChangedEventHandler PropertyChanged;

        private void emit(params string[] ps) {
            foreach (var p in ps) {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            }
        }

        public Recti position {
            get => _pos;
            // The four edge strings are computed from position, so they are raised with it.
            set { _pos = value; emit("position", "posLeftStr", "posHeightStr", "posTopStr", "posWidthStr"); }
        }

        public bool valid { get=> _valid;  set { _valid = value;  emit("valid"); } }
        public bool is_ellipse { get => _ellipse; set { _ellipse = value; emit("is_ellipse"); } }
        public bool selected  { get => _selected; set { _selected = value;  emit("selected", "zindex"); } }
        /// <summary>
        /// A selected ROI gets 99 and any other gets 1, so the selected one is drawn above the
        /// rest; the selected setter raises zindex for that reason.
        /// </summary>
        public int zindex => selected ? 99 : 1;
        public string posLeftStr {
            get=> position.left.ToString();
            // Text that is not an integer is ignored. The rectangle is rebuilt from its extremes
            // with only the left edge replaced, so the right edge stays put and the width changes
            // instead.
            set { if (int.TryParse(value, out int v)) position = Recti.rectWithExtremes(v, position.top, position.right, position.bottom); }
        }

        public string posTopStr {
            get=> position.top.ToString();
            set { if (int.TryParse(value, out int v)) position = Recti.rectWithExtremes(position.left, v, position.right, position.bottom); }
        }

        public string posWidthStr {
            get=> position.width.ToString();
            // A new width moves the right edge to left + v and keeps the left edge fixed: with
            // left 10, setting "30" puts the right edge at 40.
            set { if (int.TryParse(value, out int v)) position = Recti.rectWithExtremes(position.left, position.top, position.left + v, position.bottom); }
        }

        public string posHeightStr {
            get=> position.height.ToString();
            set { if (int.TryParse(value, out int v)) position = Recti.rectWithExtremes(position.left, position.top, position.right, position.top + v); }
        }

        // finds the bounding Rect of a group of ROIs
        public static Recti bounds(ROIRect[] rois) {
            // The smallest rectangle enclosing every ROI. Min and Max need at least one element,
            // so rois must not be empty.
            return Recti.rectWithExtremes(
                rois.Min(x => x.position.left),
                rois.Min(x => x.position.top),
                rois.Max(x => x.position.right),
                rois.Max(x => x.position.bottom));
        }

        /// <summary>
        /// Copies only the shape and size to the new origin; valid and selected start at their
        /// defaults in the copy.
        /// </summary>
        internal ROIRect roiAtXY(int newx, int newy) {
            return new ROIRect() {
                is_ellipse = this.is_ellipse,
                position = new Recti(newx, newy, position.width, position.height),
            };
        }

        // gives a string descriptions of a set of ROIs, useful to copy/paste between MultiplexedImages
        public static string roiRectStr(IEnumerable<ROIRect> rects) {
            string ret = "";
            foreach (var rect in rects) {
                // One line per ROI, for example "ROI Rectangle: 10,20 30x40". parseLine reads this format
                // back.
                ret += $"ROI {(rect.is_ellipse ? "Ellipse" : "Rectangle")}: {rect.posLeftStr},{rect.posTopStr} {rect.posWidthStr}x{rect.posHeightStr}\n";
            }
            // Trim drops the final newline, and an empty sequence gives an empty string.
            return ret.Trim();
        }

        // parses a string into 1 or more ROIs, useful to copy/paste between MultiplexedImages
        public static ROIRect[] parse(string s)=> s?.Split('\n')?.Where(x => x.Length > 0)?.Select(x => parseLine(x))?.Where(x => x != null)?.ToArray() ?? new ROIRect[0];

        // parses a single line produced by roiRectStr, or null if it is malformed
        internal static ROIRect parseLine(string line) {
            // A well-formed line contains exactly one colon. Any prefix other than exactly "ROI
            // Ellipse" is read as a rectangle.
            var parts = line.Split(':');
            if (parts.Length != 2) return null;
            bool ellipse = parts[0] == "ROI Ellipse";
            // "10,20 30x40" splits on comma, space and 'x' into four numbers; doubled separators
            // produce empty items and fail the count check.
            var nums = parts[1].Trim().Split(',', ' ', 'x');
            if (nums.Length != 4) return null;
            if (!int.TryParse(nums[0], out int x) || !int.TryParse(nums[1], out int y)
                || !int.TryParse(nums[2], out int w) || !int.TryParse(nums[3], out int h)) return null;
            // The third and fourth numbers are the width and height, matching what roiRectStr
            // writes.
            return new ROIRect() {
                is_ellipse = ellipse,
                position = new Recti(x, y, w, h),
            };
        }

        /// <summary>
        /// A new ROI starts as a zero rectangle that is valid, unselected and not an ellipse.
        /// </summary>
        private Recti _pos = Recti.zero;
        private bool _valid = true;
        private bool _ellipse;
        private bool _selected;
    }
}
