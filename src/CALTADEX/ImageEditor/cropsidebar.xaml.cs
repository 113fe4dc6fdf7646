/*
 * Sidebar for crop mode. Its controller reads the first rectangle from the mode's shared ROI view,
 * and its view decides whether crop apply is allowed and passes execution on to the mode's apply.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// Interaction logic for CropSidebarView.xaml
    /// </summary>
    public sealed class CropSidebarViewController : TLViewController {
        public CropSidebarViewController(CropMode cropMode) {
            this.mode = cropMode;
        }

        public override FrameworkElement loadView() {
            return new CropSidebarView(this);
        }

        public CropMode mode { get; private set; }

        public CALTADEX.UIKit.ROIRect roi {
            get {
                // Returns null when no rectangle exists; reading this property also forces the
                // mode to create its ROI view.
                return mode.roiViewController.rois.FirstOrDefault();
            }
        }
    }

    public partial class CropSidebarView :UserControl {
        public CropSidebarView(CropSidebarViewController c) {
            this.c = c;
            InitializeComponent();
        }

        public CropSidebarViewController c { get; private set; }

        void canApplyExecute(object sender, CanExecuteRoutedEventArgs e) {
            // With no image, CanExecute keeps its default of false; with an image, at least one
            // active component is required.
            if(c.mode.image != null)
                e.CanExecute = c.mode.image.components.Count(x => x.active) > 0;
        }

        void applyExecuted(object sender, ExecutedRoutedEventArgs e) {
            c.mode.apply();
        }
    }
}
