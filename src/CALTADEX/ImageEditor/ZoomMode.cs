namespace CALTADEX.ImageEditor {
    /// <summary>
    /// Zooming is done by the editor's view on clicks while this mode is active; like SelectMode,
    /// the mode itself has no overlay, sidebar or pending edit.
    /// </summary>
    public sealed class ZoomMode : SelectMode {
    }
}
