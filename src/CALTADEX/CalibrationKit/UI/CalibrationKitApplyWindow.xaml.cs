/*
 * Lets the user pick a calibration file and a set of TIFF images, then rewrites each image with
 * the calibration embedded as a custom tag. Window state (calibration path, parsed calibration,
 * per-file status) sits in a store whose actions are functions from STATE to STATE; the reducer
 * just applies them, and the listener rebinds DataContext. The last calibration path is kept in an
 * XML settings file under local application data and reloaded at startup. Saving handles files one
 * at a time on a background task, skips those already marked CALIBRATED, and passes the bytes to
 * acceptCalibrated.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using CALTADEX.ImageKit;
using CALTADEX.ImageKit.Internal;
using CALTADEX.ImageKit.TiffOut;
using CALTADEX.StateKit;
using CALTADEX.UIKit;
using CALTADEX.f;

namespace CALTADEX.CalibrationKit.UI
{
  /// <summary>
  /// Each builder returns a function that changes and returns the state it receives; the files
  /// array is always replaced with a new array, not edited in place.
  /// </summary>
  class ACTION
  {
    public static Func<STATE, STATE> setCalibrationInfo(string file, CalibrationInfo info)
    {
      return (state) =>
      {
        state.calibrationFilename = file;
        state.calibrationInfo = info;
        // A new calibration resets every file to READY, so files already calibrated are processed
        // again on the next save.
        state.files = state.files.Select(f => new FILE { filename = f.filename, index = f.index, status = "READY" }).ToArray();
        return state;
      };
    }

    public static Func<STATE, STATE> removeFile(int index)
    {
      return (state) =>
      {
        // Renumbering keeps index equal to array position, which setStatus and onRemoveFile rely
        // on; removing index 1 from files 0,1,2 leaves files numbered 0,1.
        state.files = indexify(state.files.Where((_, i) => i != index));
        return state;
      };
    }

    public static Func<STATE, STATE> setStatus(int index, string status)
    {
      return (state) =>
      {
        state.files = state.files.Select((f, i) =>
        {
          if (i != index) return f;
          else return new FILE { filename = f.filename, index = f.index, status = status };
        }).ToArray();
        return state;
      };
    }

    public static Func<STATE, STATE> addFile(IEnumerable<string> files)
    {
      return (state) =>
      {
        // New files go after the existing ones and take the next indexes; duplicate names are not
        // filtered out.
        state.files = indexify(state.files.Concat(files.Select(f => new FILE { filename = f, status = "READY" })));
        return state;
      };
    }

    static FILE[] indexify(IEnumerable<FILE> files)
    {
      return files.Select((f, i) => new FILE { filename = f.filename, status = f.status, index = i }).ToArray();
    }
  }

  public partial class ApplyWindow : Window
  {
    readonly XElement settings;
    readonly GenericStore<STATE, Func<STATE, STATE>> store;
    readonly Action<string, byte[]> acceptCalibrated;
    static readonly string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "tl-cal-apply.cfg");

    static string decorate(string s)
    {
      // For C:\img\a.tif this gives C:\img\a.uncalibrated.<ticks>.tif, so repeated runs on one
      // file produce distinct names.
      return Path.Combine(Path.GetDirectoryName(s), Path.GetFileNameWithoutExtension(s) + ".uncalibrated." + DateTime.Now.Ticks.ToString() + Path.GetExtension(s));
    }
    
    /// <summary>
    /// Default behaviour: no preset files, and the original is renamed aside before the calibrated
    /// bytes are written under its old name; if the move throws, nothing is written.
    /// </summary>
    public ApplyWindow() : this(null, (f, b) =>
    {
      File.Move(f, decorate(f));
      File.WriteAllBytes(f, b);
    })
    {
    }

    public ApplyWindow(IEnumerable<string> inputFiles, Action<string, byte[]> acceptCalibrated)
    {
      this.acceptCalibrated = acceptCalibrated;

      try
      {
        // A missing or unreadable settings file falls back to an empty settings element.
        settings = XElement.Load(settingsFile);
      }
      catch
      {
        settings = new XElement("settings");
      }

      string calibrationFilename = settings.Element("file")?.Value;
      // If the remembered calibration fails to load, the path is cleared as well, so the state
      // never holds a path without its calibration.
      CalibrationInfo calibrationInfo = calibrationFilename == null ? null : loadCalibration(calibrationFilename);

      store = new GenericStore<STATE, Func<STATE, STATE>>
      {
        reducer = (action, state) => action(state),
        state = new STATE
        {
          calibrationFilename = calibrationInfo == null ? null : calibrationFilename,
          calibrationInfo = calibrationInfo,
          files = inputFiles == null ? new FILE[0] : inputFiles.Select((f, i) => new FILE { filename = f, index = i, status = "READY" }).ToArray(),
        },
        listener = state => DataContext = state
      };

      this.DataContext = store.state;

      InitializeComponent();

      // When the caller supplies the files, the user cannot add more.
      if (inputFiles != null)
      {
        _browseImagesButton.Visibility = Visibility.Collapsed;
      }

      Loaded += (_, __) => WPFWindow.SizeToScreen(this, 0.75);
    }

    /// <summary>
    /// Any parse or read failure is reported in a message box and turns into null.
    /// </summary>
    static CalibrationInfo loadCalibration(string file)
    {
      try
      {
        return IO.calibrationInfo(XElement.Load(file));
      }
      catch (Exception ex)
      {
        MessageBox.Show("Failed to load calibration file\r\n\r\n" + ex.Message,
          "Load Calibration File", MessageBoxButton.OK, MessageBoxImage.Error);
        return null;
      }
    }

    void set(string key, string value)
    {
      XElement element = settings.Element(key);
      if (element == null)
      {
        element = new XElement(key);
        settings.Add(element);
      }
      element.Value = value;
      // Every call rewrites the whole settings file.
      settings.Save(settingsFile);
    }

    void onLoadCal(object sender, RoutedEventArgs e)
    {
      ui.showDialog(new OpenFileDialog
      {
        Title = "Load Calibration File",
        Filter = "Calibration Files|*.cal|All Files|*.*"
      }, dlg =>
      {
        if (dlg.FileName != null)
        {
          CalibrationInfo calibrationInfo = loadCalibration(dlg.FileName);
          if (calibrationInfo != null)
          {
            // The path is remembered only after the calibration loaded successfully.
            store.dispatch(ACTION.setCalibrationInfo(dlg.FileName, calibrationInfo));
            set("file", dlg.FileName);
          }
        }
      });
    }

    void onBrowseImage(object sender, RoutedEventArgs e)
    {
      ui.showDialog(new OpenFileDialog
      {
        Title = "Open TIFF Image",
        RestoreDirectory = true,
        Filter = "Supported Images|*.tif|All Files|*.*",
        Multiselect = true
      }, dlg =>
      {
        if (dlg.FileNames != null)
        {
          store.dispatch(ACTION.addFile(dlg.FileNames));
        }
      });
    }

    /// <summary>
    /// Runs off the UI thread and returns a status string instead of throwing; each failure stage
    /// has its own message.
    /// </summary>
    Task<string> write(CalibrationInfo calibration, string filename)
    {
      return Task.Run(() =>
      {
        ImageMemory image;
        try
        {
          image = ImageIO.read(filename);
        }
        catch (Exception)
        {
          return "FAILED to load image";
        }

        // The lookup table needs one entry per possible pixel value, e.g. 2 bytes per pixel
        // requires 2^16 = 65536 entries.
        if (calibration.lookupTable.Length != (int)Math.Pow(2, 8 * image.BytesPerPixel))
        {
          return "FAILED incompatible bit depth";
        }

        try
        {
          if (calibration.manuallyInverted)
          {
            // Inverted pixels are copied with the original tags so metadata survives.
            image = Nipl.CopyTags(image, Nipl.Invert(image));
          }
        }
        catch
        {
          return "FAILED to process image";
        }

        if (image == null)
        {
          return "FAILED to load image";
        }

        try
        {
          // The serialized calibration travels inside the TIFF as a custom tag.
          byte[] calibrated = ImageIO.write(image, new[] { new GenericTag { tagID = CustomTags.TLCalibration, content = IO.serializeCalibrationInfo(calibration) } });
          acceptCalibrated(filename, calibrated);
        }
        catch (Exception)
        {
          return "FAILED to write calibrated TIFF";
        }

        return "CALIBRATED";
      });
    }

    async void onSave(object sender, RoutedEventArgs e)
    {
      // The window stays disabled for the whole run, so no files are added or removed while
      // indexes from this snapshot are in use.
      IsEnabled = false;

      STATE s = store.state;
      for (int i = 0; i < s.files.Length; i += 1)
      {
        if (s.files[i].status != "CALIBRATED")
        {
          var status = await write(s.calibrationInfo, s.files[i].filename);
          // Each file's status is updated as soon as its write finishes.
          store.dispatch(ACTION.setStatus(i, status));
        }
      }

      IsEnabled = true;
    }

    void onRemoveFile(object sender, RoutedEventArgs e)
    {
      // The FILE is read from the sender's tag, and its index picks the entry to remove.
      ui.withTagValue<FILE>(sender, f =>
      {
        store.dispatch(ACTION.removeFile(f.index));
      });
    }
  }
}
