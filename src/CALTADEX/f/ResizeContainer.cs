using System.Windows.Controls;

namespace CALTADEX.f {
/// <summary>
/// Shrinks its content to the room it is given, never enlarging it.
/// </summary>
public class ResizeContainer : Viewbox {
	public ResizeContainer() {
		StretchDirection = StretchDirection.DownOnly;
		}
	}
}
