/*
 * A WPF user control shows an icon for the project state of the log bound to its Log property.
 * Each time Log changes, the static callback maps the log's project state to a resource key. It
 * then assigns the resource found under that key as the ContentTemplate of _c.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace CALTADEX.CALVORIX.VersionControl {
    /// <summary>
    /// Interaction logic for StatusIcon.xaml
    /// </summary>
    public partial class StatusIcon : UserControl {
        public StatusIcon() {
            InitializeComponent();
        }
        /// <summary>
        /// The change callback runs only when the stored value actually differs, so re-setting the
        /// same log leaves the icon alone.
        /// </summary>
        public static DependencyProperty LogProperty = 
            DependencyProperty.Register(
                "Log",
                typeof(CALVORIXProjectLog),
                typeof(StatusIcon),
                new FrameworkPropertyMetadata(onOpChange));
        public CALVORIXProjectLog Log {
            get { return (CALVORIXProjectLog)GetValue(LogProperty); }
            set { SetValue(LogProperty, value); }
        }
        private static void onOpChange(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            StatusIcon icon = (StatusIcon)sender;
            var log = (CALVORIXProjectLog)e.NewValue;
            // The as-cast yields null for states with no icon or non-template resources, which
            // clears the displayed template.
            var data = icon.iconForOperation(log) as DataTemplate;
            icon._c.ContentTemplate = data;
        }
        /// <summary>
        /// FindResource throws when a key is absent, so every key here must exist in the control's
        /// resources; error states reuse the QC icon.
        /// </summary>
        private object iconForOperation(CALVORIXProjectLog log) {
            switch(log.project.state) {
                case CALVORIXProjectState.kStateAdding:
                    return FindResource("icon_add");
                case CALVORIXProjectState.kStateQC:
                    return FindResource("icon_qc");
                case CALVORIXProjectState.kStateCheckoutOut:
                case CALVORIXProjectState.kStateForceCheckoutOut:
                    return FindResource("icon_checkout");
                case CALVORIXProjectState.kStateCheckoutIn:
                case CALVORIXProjectState.kStateQCChecked:
                case CALVORIXProjectState.kStateDone:
                case CALVORIXProjectState.kStateOnDev:
                    return FindResource("icon_view");
                case CALVORIXProjectState.kStateError:
                    return FindResource("icon_qc");
                case CALVORIXProjectState.kStateApproving:
                    return FindResource("icon_approve");
                case CALVORIXProjectState.kStateNone:
                    return null;
                default:
                    return null;
            }
        }
    }
}
