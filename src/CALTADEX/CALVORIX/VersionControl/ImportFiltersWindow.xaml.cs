using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// A checklist of the filters in an export file; the new ones come checked.
    /// </summary>
    public partial class ImportFiltersWindow : Window
    {
        public ImportFiltersWindow(Filter[] filters, Func<Filter, bool> isNew)
        {
            InitializeComponent();
            _filters.ItemsSource = filters;
            foreach (var f in filters.Where(isNew))
            {
                _filters.SelectedItems.Add(f);
            }
        }

        public IEnumerable<Filter> selectedFilters => _filters.SelectedItems.Cast<Filter>().ToArray();

        void onOK(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
