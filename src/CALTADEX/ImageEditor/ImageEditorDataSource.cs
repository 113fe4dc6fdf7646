using System;
using System.Collections.Generic;
using CALTADEX.ImageKit;
using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// What the editor asks of its host: images to open or add, where to save, and which of these
    /// features the host offers (keys in ImageEditorFeatures).
    /// </summary>
    public interface ImageEditorDataSource {
        void imageBillDataSource_createMultiplexImage(ImageEditorViewController c, Action<string, MultiplexedImage, MultiplexedImageComponent[]> completion);
        void imageBillDataSource_saveImage(ImageEditorViewController c, MultiplexedImage image);
        void imageBillDataSource_selectComponentImages(ImageEditorViewController c, Action<MultiplexedImageComponent[]> completion);
        void imageBillDataSource_selectGuideImage(ImageEditorViewController c, Action<string, ImageMemory> completion);
        void imageBillDataSource_selectMainImage(ImageEditorViewController c, Action<string, MultiplexedImage> completion);
        void imageBillDataSource_spawnNew(ImageEditorViewController c, ImageEditorViewController newEditor);
        IDictionary<string, bool> imageBillDataSource_supportedFeatures(ImageEditorViewController c);
    }
}
