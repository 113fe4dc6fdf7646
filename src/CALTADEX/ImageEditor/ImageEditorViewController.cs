/*
 * Keeps a multi-channel image, a recipe of edits made to it, an undo stack and a set of
 * interaction modes, and exposes them as observable properties for an editor window. Edits come
 * from the modes' delegate callbacks or the mod_ commands. They are added to the recipe as
 * undoable steps. When the recipe changes, bakeNewDisplayImage applies the whole recipe again to
 * the original channels, renders a composite bitmap, and passes the processed image and its size
 * to the active mode. Guide images are prepared on a background queue and published on the main
 * queue. On dismissal, changes made since the last markMilestone lead to a save prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

using CALTADEX.Kit;
using CALTADEX.ImageKit;
using CALTADEX.ImageKit.Internal;
using CALTADEX.Kit.Deprecated;
using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor
{
  /// <summary>
  /// Serves as delegate for the recipe and for the rotate, translate, crop and calibrate modes, so
  /// every change a mode applies comes back through the callbacks below.
  /// </summary>
  public sealed class ImageEditorViewController : TLViewController, ImageModRecipe.Delegate, RotateMode.Delegate, TranslateMode.Delegate, CropMode.Delegate, CalibrateMode.Delegate
  {
    /// <summary>
    /// The unmodified source channels; processImage always bakes the recipe from these, never from
    /// processedImage.
    /// </summary>
    MultiplexedImage _image;
    BitmapSource _displayImg;
    String _error;
    bool _busy;
    UIMode _activeMode;
    ImageModRecipe _mods;
    TLUndoStack _undo;
    TLDict _defaults;
    /// <summary>
    /// Mode list in display order; the calibrate mode is present only when the defaults enable it.
    /// </summary>
    UIMode[] _modeContainers;
    ImageEditorDataSource _dataSource;
    BitmapSource _guideImage;
    String _guideImagePath;


    const double defaultGuideImageOpacity = 0.5;

    /// <summary>
    /// Set by the calibrate mode and applied to the output channels each time processImage runs.
    /// </summary>
    LabScanCalibration _calibration;
    Transform _viewxf;

    /// <summary>
    /// The undo step that was on top at the last markMilestone; comparing it with _undo.last shows
    /// whether there are unsaved edits.
    /// </summary>
    TLUndoStep _savedStep;

    public ImageEditorViewController(TLDict defaults)
    {
      header = "Image Editor";

      _defaults = defaults;

      selectMode = new UIMode("Select", Key.M, new SelectMode());
      zoomMode = new UIMode("Zoom", Key.Z, new ZoomMode());
      cropMode = new UIMode("Crop", Key.C, new CropMode());
      translateMode = new UIMode("Translate", Key.T, new TranslateMode(defaults));
      rotateMode = new UIMode("Rotate", Key.R, new RotateMode());
      _activeMode = selectMode;
      _modeContainers = new UIMode[] { selectMode, zoomMode, cropMode, translateMode, rotateMode };

      ((TranslateMode)translateMode.mode).@delegate = this;
      ((RotateMode)rotateMode.mode).@delegate = this;
      ((CropMode)cropMode.mode).@delegate = this;

      // Otherwise calibrateMode stays null and the five-mode array above is kept.
      if (_defaults["include_calibrate"] == true)
      {
        calibrateMode = new UIMode("Calibrate", Key.I, new CalibrateMode(defaults));
        _modeContainers = new UIMode[] { selectMode, zoomMode, cropMode, translateMode, rotateMode, calibrateMode };

        ((CalibrateMode)calibrateMode.mode).@delegate = this;
      }

      _undo = new TLUndoStack();
    }

    // ---------------------------------------------------------------------

    public ImageEditorDataSource dataSource
    {
      get { return _dataSource; }
      set
      {
        _dataSource = value;

        // The feature flags are read once, when the data source is assigned; any feature missing
        // from the dictionary counts as unsupported.
        var supportedFeatures = _dataSource.imageBillDataSource_supportedFeatures(this);
        supportsMultiplex = supportedFeatures.valueForKeyOrDefault(ImageEditorFeatures.featureMultiplex, false);
        supportsOpenImage = supportedFeatures.valueForKeyOrDefault(ImageEditorFeatures.featureOpenImage, false);
        supportsGuideImage = supportedFeatures.valueForKeyOrDefault(ImageEditorFeatures.featureGuideImage, false);
      }
    }

    /// <summary>
    /// Stored through the key-value indexer so that bindings observe changes; reads false while
    /// unset.
    /// </summary>
    public bool supportsOpenImage
    {
      get { return valueForKey<bool>("supportsOpenImage") ?? false; }
      private set { this["supportsOpenImage"] = value; }
    }

    public bool supportsMultiplex
    {
      get { return valueForKey<bool>("supportsMultiplex") ?? false; }
      private set { this["supportsMultiplex"] = value; }
    }

    public bool supportsGuideImage
    {
      get { return valueForKey<bool>("supportsGuideImage") ?? false; }
      private set { this["supportsGuideImage"] = value; }
    }

    // ---------------------------------------------------------------------

    public override FrameworkElement loadView()
    {
      return new ImageEditorWindow(this);
    }


    public TLUndoStack undo
    {
      get { return _undo; }
    }


    public bool showSidebar
    {
      // Persisted in the shared defaults dictionary; shown by default when no value is stored yet.
      get { return _defaults["showSidebar"] ?? true; }
      set
      {
        _defaults["showSidebar"] = value;
        emit("showSidebar", "showSidebarIndicator");
      }
    }


    public bool showSidebarIndicator
    {
      // The indicator appears only when the active mode has a sidebar and that sidebar is
      // currently hidden.
      get { return modeHasSidebar && !showSidebar; }
    }


    public UIMode mode
    {
      get { return _activeMode; }
      set
      {
        if (_activeMode != null)
          _activeMode.active = false;

        _activeMode = value;
        // The new mode receives the processed image once a bake has produced one, otherwise the
        // raw image.
        _activeMode.mode.image = processedImage ?? image;
        _activeMode.active = true;

        // sendImageSizeToActiveMode reads processedImage, which bake sets together with
        // displayImage, so a non-null displayImage means a bake has already happened.
        if (displayImage != null)
          sendImageSizeToActiveMode();

        emit("mode", "modeHasSidebar", "showSidebarIndicator");
      }
    }


    void sendImageSizeToActiveMode()
    {
      // Reports the largest width and largest height over the active channels, e.g. 1024x768 and
      // 800x900 give 1024x900. At least one channel must be active, because Max over an empty
      // sequence throws.
      int maxw = processedImage.components.Where(x => x.active).Max(x => x.imageComponent.imageMemory.Width);
      int maxh = processedImage.components.Where(x => x.active).Max(x => x.imageComponent.imageMemory.Height);
      _activeMode.mode.mainImageDidResize(maxw, maxh);
    }


    public IEnumerable<UIMode> modes
    {
      get { return _modeContainers; }
    }


    public bool modeHasSidebar
    {
      get { return (_activeMode != null && _activeMode.mode.sidebarViewController != null); }
    }


    public UIMode selectMode { get; private set; }
    public UIMode zoomMode { get; private set; }
    public UIMode cropMode { get; private set; }
    public UIMode calibrateMode { get; private set; }
    public UIMode translateMode { get; private set; }
    public UIMode rotateMode { get; private set; }

    public ImageModRecipe recipe
    {
      get { return _mods; }
    }


    public MultiplexedImage image
    {
      get { return _image; }
      set
      {
        // The recipe and undo stack are reset before baking so that the new image is not processed
        // with edits made to the previous one.
        _image = value;
        _mods = new ImageModRecipe() { @delegate = this };
        _undo = new TLUndoStack();
        _busy = false;
        _error = null;

        bakeNewDisplayImage();

        emit("image", "displayImage", "empty", "recipe", "undo", "busy", "error");

        _activeMode.mode.image = value;
      }
    }


    private MultiplexedImageComponent[] activeImageChannels
    {
      // Mods added through addMod target only the channels that are flagged active.
      get { return _image.components.Where(c => c.active).ToArray(); }
    }


    public BitmapSource displayImage
    {
      get { return _displayImg; }
      private set
      {
        _displayImg = value;
        emit("displayImage");
      }
    }


    public MultiplexedImage processedImage
    {
      get;
      private set;
    }


    public String error
    {
      get { return _error; }
      private set
      {
        _error = value;
        emit("error");
      }
    }


    public Boolean empty
    {
      get { return _image == null; }
    }


    public Boolean busy
    {
      get { return _busy; }
      private set
      {
        _busy = value;
        emit("busy");
      }
    }


    /// <summary>
    /// The old and new arrays are captured up front, so do and undo each swap in a whole array
    /// instead of editing the recipe in place.
    /// </summary>
    private void setRecipe(IEnumerable<ImageModRecipe.ImageMod> mods)
    {
      var oldrecipe = _mods.recipe;
      var newrecipe = mods.ToArray();

      _undo.performStep(TLUndoStepAction.Make("set recipe",
                          (action) => { _mods.recipe = newrecipe; },
                          (undo) => { _mods.recipe = oldrecipe; },
                          null));
    }


    private void addMod(ImageModRecipe.ImageMod modfunc)
    {
      // The target channels are fixed when the mod is added, so changing which channels are active
      // later does not retarget it.
      modfunc.targetChannels = activeImageChannels;
      setRecipe(_mods.recipe.concat(modfunc));
    }


    /// <summary>
    /// Recipe callback; it rebakes on every recipe change, including changes made by undo and redo.
    /// </summary>
    public void imageMod_didUpdateRecipe(ImageModRecipe mods)
    {
      bakeNewDisplayImage();
    }


    public BitmapSource guideImage
    {
      get { return _guideImage; }
      private set
      {
        _guideImage = value;
        emit("guideImage", "showGuideImageCropWarning");
      }
    }


    public String guideImageName
    {
      get { return Path.GetFileNameWithoutExtension(_guideImagePath); }
    }


    public String guideImagePath
    {
      get { return _guideImagePath; }
      private set
      {
        _guideImagePath = value;
        emit("guideImageName", "guideImagePath");
      }
    }


    public Double guideImageOpacity
    {
      // Persisted in defaults; falls back to 0.5 when nothing is stored.
      get { return _defaults["guideImageOpacity"] ?? defaultGuideImageOpacity; }
      set
      {
        _defaults["guideImageOpacity"] = value;
        emit("guideImageOpacity");
      }
    }


    public Boolean showGuideImageCropWarning
    {
      // True when the guide is smaller than the image in either dimension; e.g. an 800x600 guide
      // over a 1024x600 image gives true.
      get { return _guideImage != null && (_guideImage.PixelWidth < _image.width || _guideImage.PixelHeight < _image.height); }
    }


    public void loadGuideImage(String name, ImageMemory mem, Action completion)
    {
      // Auto-levelling and rendering run on the background queue. The property assignments go back
      // to the main queue because they emit change notifications.
      TLDispatch.DefaultQueue.DispatchAsync(delegate
      {
        Histogram hist = new Histogram(mem);
        histogramRange_t range = HistogramAnalysis.autoLevels(mem);
        var bmp = ImageMemoryRenderer.bitmapSource(new[] { new imageComponent_t { imageMemory = mem, range = range, colorSpectrum = colorSpectrum_t.def } });

        TLDispatch.MainQueue.DispatchAsync(delegate
        {
          guideImagePath = name;
          guideImage = bmp;

          // An opacity this close to zero would leave the new guide invisible, so it is reset to
          // 0.5.
          if (this.guideImageOpacity < 0.05)
            this.guideImageOpacity = defaultGuideImageOpacity;

          completion?.Invoke();
        });
      });
    }


    public void clearGuideImage()
    {
      guideImage = null;
      guideImagePath = null;
    }


    public void toggleGuideImageOpacity()
    {
      // Any value below 0.2 becomes fully opaque and anything else becomes 0.1; e.g. 0.5 goes to
      // 0.1, and 0.1 goes to 1.0.
      guideImageOpacity = guideImageOpacity < 0.2 ? 1.0 : 0.1;
    }


    public MultiplexedImage processImage(Boolean makeSameSizeAsGuide)
    {
      // The result maps each source component (Key) to its baked pixel memory (Value). A 64-pixel
      // thumbnail is rendered from each baked channel and stored on the source component.
      var res = _mods.bake(_image.components);
      foreach (var x in res)
      {
        var thumb = CALTADEX.ImageKit.Nipl.Thumbnail(x.Value, 64);
        x.Key.thumbnail = ImageMemoryRenderer.bitmapSource(new[] { new imageComponent_t { imageMemory = thumb, range = x.Key.imageComponent.range, colorSpectrum = x.Key.imageComponent.colorSpectrum } });
      }

      imageComponent_t[] components = null;

      if (makeSameSizeAsGuide)
      {
        // By default the output region is the bounding size of the baked channels; a loaded guide
        // image replaces it with the guide's size.
        Rect roi = new Rect(0, 0, res.Max(x => x.Value.Width), res.Max(x => x.Value.Height));
        if (guideImage != null)
          roi = new Rect(0, 0, guideImage.Width, guideImage.Height);

        // Every channel is resized to the same region, so saved channels share one size.
        components = res.Select(c => new imageComponent_t
        {
          imageMemory = c.Value.Resize(Conv.SDRect(roi)),
          colorSpectrum = c.Key.imageComponent.colorSpectrum,
          range = c.Key.imageComponent.range,
          name = c.Key.name
        }).ToArray();
      }
      else
      {
        components = res.Select(c => new imageComponent_t
        {
          imageMemory = c.Value,
          colorSpectrum = c.Key.imageComponent.colorSpectrum,
          range = c.Key.imageComponent.range,
          name = c.Key.name
        }).ToArray();
      }

      MultiplexedImage newImage = new MultiplexedImage
      {
        components = components.Select(i => new MultiplexedImageComponent { imageComponent = i }).ToArray()
      };

      // Clears both the calibration table and the calibration tag, so no stale calibration is
      // carried on the output.
      void nullCalibration()
      {
        foreach (var c in newImage.components)
        {
          c.imageMemory.Calibration = null;
          c.imageMemory.Tags.AddOrReplace<ICalibrateLikeLabScan>(CustomTags.LabScanCalibrationInformation, null);
        }
      }

      if (_calibration == null)
        nullCalibration();
      else
      {
        try
        {
          // The table has one entry for every possible raw value of channel zero; e.g. a 16-bit
          // maximum of 65535 gives 65536 entries. That table is shared by all channels.
          var calib = _calibration.CreateCalibrationTable(newImage.channelZero.imageMemory.MaximumPossiblePixelValue + 1);
          foreach (var c in newImage.components)
          {
            c.imageMemory.Calibration = calib;
          }

          _calibration.CreateTagCurveParams();
          _calibration.CreateTagCurvePoints();

          foreach (var c in newImage.components)
          {
            c.imageMemory.Tags.AddOrReplace<ICalibrateLikeLabScan>(CustomTags.LabScanCalibrationInformation, _calibration);
          }
        }
        catch { nullCalibration(); }
      }

      return newImage;
    }


    // ---------------------------------------------------------------------

    private void bakeNewDisplayImage()
    {
      // Display bakes keep each channel's natural size; only saving asks for guide-sized output.
      bake(false);
      sendImageSizeToActiveMode();
    }

    private void bake(Boolean makeSameSizeAsGuide)
    {
      processedImage = processImage(makeSameSizeAsGuide);
      var allComponents = processedImage.components.Select(i => i.imageComponent);
      // The canvas is sized from all components here, not just the active ones as in
      // sendImageSizeToActiveMode.
      int maxw = allComponents.Max(x => x.imageMemory.Width);
      int maxh = allComponents.Max(x => x.imageMemory.Height);

      displayImage = ImageMemoryRenderer.bitmapSource(maxw, maxh, allComponents);

      _activeMode.mode.image = processedImage;
    }


    public void displayError(String message)
    {
      error = message;
      busy = false;
    }


    public static MultiplexedImageComponent componentFromImageMemory(ImageMemory mem, Int32 colorindex, String name)
    {
      // A null memory gives a null component instead of an exception.
      if (mem == null)
        return null;

      return new MultiplexedImageComponent
      {
        imageComponent = new imageComponent_t
        {
          imageMemory = mem,
          colorSpectrum = CALTADEX.ImageKit.colorSpectrum_t.simple(Coloris.black, MultiplexedImageLoader.defCols[colorindex % 3]),
          name = name,
          range = HistogramAnalysis.autoLevels(mem)
        },
        active = true
      };
    }


    public void incoporateImageComponents(MultiplexedImageComponent[] components)
    {
      // With no image loaded, a new one is built. The first time the action runs it is installed
      // through the image setter, which also resets the recipe, undo stack, busy flag and error.
      MultiplexedImage img = image ?? new MultiplexedImage();
      var oldChannels = img.components;
      var channels = oldChannels.concat(components).ToArray();

      _undo.performStep(TLUndoStepAction.Make("add channel", (action) => {
        img.components = channels;
        if (image != img) image = img;

        bakeNewDisplayImage();
      }, (undo) => {
        img.components = oldChannels;
        bakeNewDisplayImage();
      }, null));
    }


    public void removeChannel(MultiplexedImageComponent channel)
    {
      // Both arrays are captured before the step, so undo restores the exact earlier channel list,
      // order included.
      var oldChannels = image.components;
      var newChannels = image.components.except(channel).ToArray();

      _undo.performStep(TLUndoStepAction.Make("remove channel", (action) =>
      {
        image.components = newChannels;
        bakeNewDisplayImage();
      }, (undo) =>
      {
        image.components = oldChannels;
        bakeNewDisplayImage();
      }, null));
    }


    #region CalibrateMode.Delegate

    /// <summary>
    /// Samples channel zero of the processed image, so points match what is shown on screen; it
    /// falls back to the raw image before any bake.
    /// </summary>
    public double calibMode_getRawValue(Point point) => (processedImage ?? image).channelZero.imageMemory.GetPixelValueS((int)point.X, (int)point.Y);

    /// <summary>
    /// Only stored here; it takes effect at the next processImage.
    /// </summary>
    public void calibMode_setCalibration(LabScanCalibration calibrationinfo)
    {
      _calibration = calibrationinfo;
    }

    public ICalibrateLikeLabScan calibMode_getCalibration()
    {
      // Reads any calibration already tagged on the source image's channel zero.
      return image.channelZero.imageMemory.Tags.Get<ICalibrateLikeLabScan>(CustomTags.LabScanCalibrationInformation);
    }

    /// <summary>
    /// Calibration is offered only for a loaded image that has exactly one channel.
    /// </summary>
    bool CalibrateMode.Delegate.Invalid()
    {
      if (empty)
        return true;

      if (image.components.Length > 1)
        return true;

      return false;
    }

    #endregion


    #region RotateMode.Delegate

    public void rotateMode_didApplyRotation(RotateMode rotateMode, double rotation)
    {
      // After the rotation is recorded the editor returns to the select mode; the crop callback
      // does the same.
      addMod(new BasicImageMods.ImageModRotate { angleDegrees = rotation });
      mode = selectMode;
    }

    #endregion


    #region TranslateMode.Delegate

    public void translateMode_didApplyTranslation(TranslateMode mode, Sizei delta)
    {
      addMod(new BasicImageMods.ImageModTranslate { delta = new Pointi(delta.width, delta.height) });

      // The preview transform is cleared because the translation now lives in the recipe and is
      // included in the bake.
      viewTransform = new TranslateTransform(0, 0);
      mode.image = processedImage;
    }

    public void translateMode_didApplyScale(TranslateMode mode, double scale)
    {
      addMod(new BasicImageMods.ImageModScale { scale = scale });

      mode.image = processedImage;
    }

    public void translateMode_didResetTranform(TranslateMode mode)
    {
      // Removes every translate mod by assigning the recipe directly instead of through setRecipe,
      // so this change is not recorded on the undo stack.
      _mods.recipe = _mods.recipe.Where(x => !(x is BasicImageMods.ImageModTranslate)).ToArray();
      viewTransform = new TranslateTransform(0, 0);
    }

    public void translateMode_didVisualiseTransform(TranslateMode mode, Sizei delta, double scale)
    {
      // Children of a TransformGroup apply in order, so the preview is scaled first and then
      // shifted, and the shift itself is not scaled.
      TransformGroup tg = new TransformGroup();
      tg.Children.Add(new ScaleTransform(scale, scale));
      tg.Children.Add(new TranslateTransform(delta.width, delta.height));

      viewTransform = tg;
    }


    public void translageMode_matchImageToGuideImage(TranslateMode mode)
    {
      var srcimg = mode.image;
      double aspectratio_src = (double)srcimg.width / srcimg.height;

      // calculate target image size
      if (guideImage == null)
        return;

      // Fits the source inside the guide while keeping its aspect ratio. E.g. a 2000x1000 source
      // in an 800x600 guide gives 800x400 and a scale of 0.4. In an 800x300 guide the height 400
      // is too tall, so it becomes 600x300 and a scale of 0.3.
      int wTarget = guideImage.PixelWidth;
      int hTarget = (int)(wTarget / aspectratio_src);
      if (hTarget > guideImage.PixelHeight)
      {
        hTarget = guideImage.PixelHeight;
        wTarget = (int)(hTarget * aspectratio_src);
      }

      double scale = (double)wTarget / srcimg.width;
      // A scale within 0.0001 of 1 is treated as no change and is not added.
      if (Math.Abs(scale - 1) > 0.0001)
        addMod(new BasicImageMods.ImageModScale { scale = scale });
    }
    #endregion


    #region CropMode.Delegate

    public void cropMode_didApplyCrop(CropMode cropMode, Recti roi)
    {
      addMod(new BasicImageMods.ImageModCrop { roi = roi });
      mode = selectMode;
    }

    #endregion


    #region ContrastView.Delegate

    public void contrastView_didApplyNewValues(ContrastViewController contrast)
    {
      foreach (var resultComponent in contrast.imageComponents)
      {
        // Channels are matched by name and unmatched results are skipped. The component is read,
        // its range replaced, and written back; these changes do not go through the undo stack.
        MultiplexedImageComponent channel = image.components.first_obj(x => x.name == resultComponent.name);
        if (channel != null)
        {
          var ic = channel.imageComponent;
          ic.range = resultComponent.range;
          channel.imageComponent = ic;
        }
      }

      bakeNewDisplayImage();
    }

    #endregion


    private ImageModRecipe.ImageMod findModTyped<T>(MultiplexedImageComponent[] targetChannels)
    {
      // Finds the first mod of type T whose targets are exactly the given channel set: the same
      // count, with every given channel present.
      return _mods.recipe.first_obj(x => x is T && x.targetChannels.Length == targetChannels.Length && x.targetChannels.contains_all_objects(targetChannels));
    }


    /// <summary>
    /// A matching mod is removed and a missing one is added, both as undoable recipe steps, so a
    /// second call cancels the first.
    /// </summary>
    private void toggleMod<T>(MultiplexedImageComponent[] targetChannels, Func<T> generator) where T : ImageModRecipe.ImageMod
    {
      var mod = findModTyped<T>(targetChannels);
      if (mod != null)
        setRecipe(_mods.recipe.except(mod));
      else
        addMod(generator());
    }


    #region High-level Mod interface (invert and flip)

    public void mod_toggleInvert()
    {
      toggleMod(activeImageChannels, () => new BasicImageMods.ImageModInvertIntensities());
    }

    public void mod_toggleFlipX()
    {
      toggleMod(activeImageChannels, () => new BasicImageMods.ImageModFlipH());
    }

    public void mod_toggleFlipY()
    {
      toggleMod(activeImageChannels, () => new BasicImageMods.ImageModFlipV());
    }

    #endregion

    public void mod_rotateClockwise()
    {
      // Clockwise is expressed as a negative angle and anticlockwise as a positive one.
      addMod(new BasicImageMods.ImageModRotate { angleDegrees = -90 });
    }

    public void mod_rotateAnticlockwise()
    {
      addMod(new BasicImageMods.ImageModRotate { angleDegrees = 90 });
    }

    public void mod_translate(int dx, int dy)
    {
      addMod(new BasicImageMods.ImageModTranslate { delta = new Pointi(dx, dy) });
    }


    public void setDisplayColor(MultiplexedImageComponent comp, Color col)
    {
      // Both copies start from the current component. Only the new one gets the single-colour
      // spectrum, so undo puts back the previous spectrum unchanged.
      var oldCol = comp.imageComponent;
      var newCol = comp.imageComponent;
      newCol.colorSpectrum = CALTADEX.ImageKit.colorSpectrum_t.simple(_conv.Colori(col));
      undo.performStep(TLUndoStepAction.Make("displaycol", (action) => {
        comp.imageComponent = newCol;
      }, (onundo) => {
        comp.imageComponent = oldCol;
      }, (after) => {
        // The rebake is passed as the step's third callback instead of being done inside the
        // action.
        bakeNewDisplayImage();
      }));
    }


    public TLDict defaults
    {
      get { return _defaults; }
    }


    public Transform viewTransform
    {
      get
      {
        return _viewxf;
      }
      private set
      {
        _viewxf = value;
        emit("viewTransform");
      }
    }


    public void markMilestone()
    {
      // Whatever step is on top of the undo stack now counts as the saved state.
      _savedStep = _undo.last;
    }


    public override void viewController_willDismiss(CancelEventArgs e)
    {
      // Prompts if the undo stack has moved since the milestone or the active mode holds changes
      // it has not applied yet. Cancel keeps the editor open. Yes applies those changes first so
      // they reach the recipe, then saves guide-sized output. No closes without saving.
      if (_undo.last != _savedStep || mode.mode.gotInFlightChanges)
      {
        var res = MessageBox.Show("Do you want to Save changes?", "Image Editor", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (res == MessageBoxResult.Cancel)
        {
          e.Cancel = true;
        }
        else if (res == MessageBoxResult.Yes)
        {
          if (mode.mode.gotInFlightChanges)
            mode.mode.applyInflightChanges();

          dataSource.imageBillDataSource_saveImage(this, processImage(true));
        }
      }
      else
        base.viewController_willDismiss(e);
    }
  }
}
