using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CALTADEX.f {
static class ui {
	/// <summary>This helper will extract the `Tag` value from almost any UI element and cast it to `T`. If the context is not supported
	/// or if there is no tag, then null instead.</summary>
	public static void withTag<T>(this object sender, Action<T> f) where T : class {
		T tag = null;

		if (sender is FrameworkElement fe)
			tag = (T)fe.Tag;
		else if (sender is FrameworkContentElement fce)
			tag = (T)fce.Tag;
		
		f(tag);
		}



	/// <summary>This helper will extract the `Tag` value from almost any UI element and cast it to `T`. If the context is not supported
	/// or if there is no tag, then null instead.</summary>
	public static U withTag<T, U>(this object sender, Func<T, U> f) where T : class {
		T tag = null;

		if (sender is FrameworkElement fe)
			tag = (T)fe.Tag;
		else if (sender is FrameworkContentElement fce)
			tag = (T)fce.Tag;

		return f(tag);
		}



	/// <summary>This helper will extract the `Tag` value from almost any UI element and cast it to `T`. If the context is not supported,
	/// a NotSupportedException is thrown.</summary>
	public static void withTagValue<T>(this object sender, Action<T> f) where T : struct {
		if (sender is FrameworkElement fe)
			f((T)fe.Tag);
		else if (sender is FrameworkContentElement fce)
			f((T)fce.Tag);
		else
			throw new NotSupportedException("Cannot deduce tag from sender");
		}



	/// <summary>This helper will extract the `Tag` value from almost any UI element and cast it to `T`. If the context is not supported,
	/// a NotSupportedException is thrown.</summary>
	public static U withTagValue<T, U>(this object sender, Func<T, U> f) where T : struct {
		if (sender is FrameworkElement fe)
			return f((T)fe.Tag);
		else if (sender is FrameworkContentElement fce)
			return f((T)fce.Tag);
		else
			throw new NotSupportedException("Cannot deduce tag from sender");
		}



	/// <summary>A shortcut for instantiating a MenuItem instance.</summary>
	public static MenuItem menuItem(object header, Action click) {
		var r = new MenuItem {
			Header = header,
			};

		if (click != null)
			 r.Click += (_, __) => click();

		return r;
		}



	/// <returns>The ContextMenu instance that was used to display the content. Also available, `ContextMenu#Parent`</returns>
	public static ContextMenu showMenu(IEnumerable<Control> items) => new ContextMenu {
		IsOpen = true,
		ItemsSource = items.Where((x) => x != null)
		};



	/// <summary>Find a parent container from any UI element within the chain.</summary>
	public static T findParent<T>(this DependencyObject src) where T : DependencyObject
		=> findParent<T>(src, (_) => true);



	/// <summary>Find a parent container from any UI element within the chain.</summary>
	public static T findParent<T>(DependencyObject src, Func<DependencyObject, bool> test) where T : DependencyObject {
		if (src is T t && test(src))
			return t;

		// Walks the visual tree only; content elements that are not Visuals throw in
		// VisualTreeHelper.
		var p = VisualTreeHelper.GetParent(src);
		if (p != null)
			return findParent<T>(p, test);

		return null;
		}



	public static Window findParentWindow(this DependencyObject src) => findParent<Window>(src);



	public static T findChild<T>(DependencyObject parent) where T : DependencyObject
		=> findChild<T>(parent, (_) => true);



	public static T findChild<T>(DependencyObject parent, string name) where T : DependencyObject
		=> findChild<T>(parent, (obj) => obj is FrameworkElement fe && fe.Name == name);



	/// <summary>
	/// Depth-first: each child's whole subtree is searched before its next sibling.
	/// </summary>
	public static T findChild<T>(DependencyObject parent, Func<DependencyObject, bool> test) where T : DependencyObject {
		if (parent == null) return null;

		var childCount = VisualTreeHelper.GetChildrenCount(parent);
		for (var i = 0; i < childCount; ++i) {
			var child = VisualTreeHelper.GetChild(parent, i);
			if (child is T t && test(t))
				return t;

			var found = findChild<T>(child, test);
			if (found != null)
				return found;
			}

		return null;
		}



	/// <summary>
	/// The completion callback decides the final result after the modal dialog closes.
	/// </summary>
	public static System.Windows.Forms.DialogResult showWindow <T>(T w, Func<T, System.Windows.Forms.DialogResult, System.Windows.Forms.DialogResult> completion) where T : System.Windows.Forms.CommonDialog {
		var r = w.ShowDialog();
		return completion(w, r);
		}



	public static bool? showWindow <T>(this T w, Action<T, bool?> completion) where T : Window {
		var r = w.ShowDialog();
		completion(w, r);
		return r;
		}



	public static R showWindow <T, R>(this T w, Func<T, bool?, R> completion) where T : Window {
		var r = w.ShowDialog();
		return completion(w, r);
		}



	public static void showWindow <T>(T w) where T : Window => w.ShowDialog();


	/// <summary>
	/// Cancel runs for both false and null results.
	/// </summary>
	public static void showDialog<T>(T dlg, Action<T> completion, Action<T> cancel = null) where T : Microsoft.Win32.CommonDialog {
		if (dlg.ShowDialog() == true)
			completion(dlg);
		else
			cancel?.Invoke(dlg);
		}
	}
}
