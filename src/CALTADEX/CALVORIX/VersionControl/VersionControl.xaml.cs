/*
 * A user control that lets a signed-in user pick, save, import, export, delete and restore filters
 * for the ProjectsDisplay it hosts. The filter list and the active filter live in a TLDict that
 * serves as the DataContext. A PropertyChanged handler on it passes each new active filter to the
 * projects display, refreshes the list and stores the filter's name in the user's defs. Each
 * method that changes the list then writes savableFilters back to defs, so the search-results
 * entry is not persisted. The constructor creates _dc and loads filters before setting
 * activeFilter, because both setters write into _dc.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using CALTADEX.CALVORIX.VersionControl.Comms;
using CALTADEX.Kit;
using CALTADEX.f;
using vc;

namespace CALTADEX.CALVORIX.VersionControl {
  public partial class VersionControl: UserControl {
    /// <summary>
    /// Reserved display name for the unsaved search filter, which is kept at index 0 of filters and
    /// excluded from saving and export.
    /// </summary>
    static readonly string searchResultsFilterName = "SEARCH RESULTS";
    readonly TLDict _dc;
    readonly ProjectsDisplay _projects;
    readonly UserDefs defs;
    public event EventHandler SignOut;
    public CALVORIXUser User { get; private set; }
    public ClientAPI CALVORIX { get; private set; }

    public IEnumerable<Filter> savableFilters => filters.Where(df => df.displayName != searchResultsFilterName);

    /// <summary>
    /// Changing the list means assigning a new immutable list, which raises a change for bindings
    /// on the "filters" key.
    /// </summary>
    public ImmutableList<Filter> filters {
      get => _dc.objectForKey<ImmutableList<Filter>>(nameof(filters));
      set => _dc[nameof(filters)] = value;
    }

    public VersionControl(ClientAPI calvorix, CALVORIXUser user, CALVORIXUser emergencyAlternateUser1, CALVORIXUser emergencyAlternateUser2) {
      this.CALVORIX = calvorix;
      User = user;
      defs = DefVC.user(user.name);
      _projects = new ProjectsDisplay(this.CALVORIX, User, emergencyAlternateUser1, emergencyAlternateUser2) {
        requestFilterChange = (save, q) => {
          activeFilter = q;
          if(save) {
            var savedFilters = filters;
            int cnt = 1;
            string baseName = q.displayName;
            while(savedFilters.Any(x => x.displayName == q.displayName)) {
              q.displayName = baseName + " " + cnt++;
            }
            filters = savedFilters.Add(q);
          } else {
            // An unsaved search replaces any earlier search entry at index 0, so at most one
            // search-results filter sits in front.
            q.displayName = searchResultsFilterName;
            var fs = filters;
            if(fs.Count > 0 && fs[0].displayName == searchResultsFilterName) {
              fs = fs.RemoveAt(0);
            }
            fs = fs.Insert(0, q);
            filters = fs;
          }
          // Called on both branches, so a saved filter is persisted immediately while a search
          // entry is filtered out again.
          defs.user_setFilters(savableFilters);
        }
      };
      _dc = new TLDict();
      _dc["appver"] = vc.App.version();
      _dc["user"] = user;
      // Falls back to the built-in set when defs has no saved filters for this user.
      filters = (defs.user_filters() ?? Filters.filters()).ToImmutableList();
      // The handler is async, so the active filter name is stored in defs only after refreshList
      // finishes.
      _dc.PropertyChanged += async (_, e) => {
        if(e.PropertyName == "activeFilter") {
          _projects.filter = this.activeFilter;
          await _projects.refreshList();
          if(activeFilter.displayName != null)
            defs.setActiveFilter(activeFilter.displayName);
        }
      };
      string saved = defs.activeFilter() ?? Filters.defaultFilter.displayName;
      // A stored name that no longer matches any filter falls back to Filters.defaultFilter.
      activeFilter = filters.FirstOrDefault(df => df.displayName == saved) ?? Filters.defaultFilter;
      this.Resources.Add("visibleInIQTL", OEM.isMimera() ? Visibility.Visible : Visibility.Collapsed);
      DataContext = _dc;
      InitializeComponent();
      _content.Child = _projects;
    }

    public Filter activeFilter {
      get => (Filter)_dc["activeFilter"];
      set => _dc["activeFilter"] = value;
    }

    void onSignOut(object sender, RoutedEventArgs e) {
      SignOut?.Invoke(this, new EventArgs());
    }

    void onPickFilter(object sender, SelectionChangedEventArgs e) {
      // Only a pick of another saved filter changes the list; the selection clearing while the
      // filter list is replaced changes nothing.
      if(((ComboBox)sender).SelectedItem is Filter f && f != activeFilter)
        activeFilter = f;
    }

    void onFilterMenu(object sender, RoutedEventArgs e) {
      ui.showMenu(new MenuItem[] {
        ui.menuItem("Restore Default Filters", onRestoreDefaultFilters),
        ui.menuItem("Delete Active Filter", onDeleteActiveFilter),
        ui.menuItem("Export Filters", onExportFilters),
        ui.menuItem("Import Filters", onImportFilters)
      });
    }

    void onImportFilters() {
      // Newness is judged by display name against the list current at the time of the call.
      bool isNew(Filter df) => !filters.Any(x => x.displayName == df.displayName);
      var ofd = new OpenFileDialog { Title = "Import Filters", Filter = "Filter XML|*.xml", RestoreDirectory = true };
      if(ofd.ShowDialog() == true) {
        try {
          var xml = XElement.Load(ofd.FileName);
          var savedFilters = filters;
          var w = new ImportFiltersWindow(xml.Elements("filter").Select(Filters.filter).ToArray(), isNew);
          if (w.ShowDialog() == true) {
            // isNew is re-applied here because the dialog may allow selecting filters that already
            // exist; of several picked filters sharing a new name only the first is added.
            foreach (var f in w.selectedFilters.Where(isNew).DistinctBy(df => df.displayName)) {
              savedFilters = savedFilters.Add(f);
            }
            filters = savedFilters;
            defs.user_setFilters(savableFilters);
          }
        } catch(Exception e) {
          // Load, parse and dialog errors end here; filters is only reassigned after the dialog
          // succeeds, so a failure leaves the list unchanged.
          MessageBox.Show("Import error:\r\n" + e.Message, "Import Filters", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
      }
    }

    void onExportFilters() {
      var sfd = new SaveFileDialog { Title = "Export Filters", Filter = "Filter XML|*.xml", RestoreDirectory = true };
      if(sfd.ShowDialog() == true) {
        // The search-results entry is left out, so the exported file holds only savable filters.
        var fs = filters.Where(df => df.displayName != searchResultsFilterName).Select(Filters.xml);
        var xml = new XElement("filters", fs);
        xml.Save(sfd.FileName);
      }
    }

    void onDeleteActiveFilter() {
      var ufilters = filters;
      if(activeFilter != null && filters.Contains(activeFilter)) {
        ufilters = ufilters.Remove(activeFilter);
      }
      // Deleting the last filter leaves the default filter as the sole entry, so ufilters[0] below
      // always exists.
      if(ufilters.Count == 0) {
        ufilters = ufilters.Add(Filters.defaultFilter);
      }
      // The first remaining filter becomes active, which triggers a list refresh before the new
      // list is assigned.
      this.activeFilter = ufilters[0];
      filters = ufilters;
      defs.user_setFilters(savableFilters);
    }

    void onRestoreDefaultFilters() {
      var defFilters = Filters.filters();
      var uFilters = this.filters;
      // Only defaults whose names are missing are appended; a user filter with the same name as a
      // default is kept unchanged.
      foreach(Filter df in defFilters) {
        if(!uFilters.Any(x => x.displayName == df.displayName)) {
          uFilters = uFilters.Add(df);
        }
      }
      filters = uFilters;
      defs.user_setFilters(savableFilters);
    }

    private void onSettings(object sender, RoutedEventArgs e) {
      ui.showWindow(new SettingsWindow(User) { Owner = ui.findParent<Window>(this) });
    }

    private void onHelp(object sender, RoutedEventArgs e) {
      UserManual.openUserManual();
    }

  }
}
