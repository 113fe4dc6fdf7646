/*
 * Small WPF and dialog helpers for event handlers and windows. They read a sender's Tag as a typed
 * value, build menu items and context menus, search the visual tree up or down for an element of a
 * given type, and show modal windows or dialogs with a completion callback. The tree searches
 * recurse through VisualTreeHelper and return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Forms = System.Windows.Forms;
using microsoft = Microsoft.Win32;

namespace CALTADEX.Helpers
{
    internal static class UiHelpers
    {
        /// <summary>
        /// A sender that is neither a FrameworkElement nor a FrameworkContentElement passes null to
        /// f. A Tag of another type makes the cast throw InvalidCastException.
        /// </summary>
        public static void withTag<T>(object sender, Action<T> f) where T: class
        {
            T tag = null;
            if( sender is FrameworkElement fe )
                tag = (T)fe.Tag;
            else if(sender is FrameworkContentElement fce)
                tag = (T)fce.Tag;
            f(tag);
        }
        public static U withTag<T, U>(object sender, Func<T, U> f) where T : class
        {
            T tag = null;
            if (sender is FrameworkElement fe)
                tag = (T)fe.Tag;
            else if (sender is FrameworkContentElement fce)
                tag = (T)fce.Tag;
            return f(tag);
        }
        /// <summary>
        /// Unlike withTag, an unknown sender type throws NotSupportedException. A null Tag cannot
        /// be unboxed to a struct, so the cast throws NullReferenceException.
        /// </summary>
        public static void withTagValue<T>(object sender, Action<T> f) where T : struct
        {
            if (sender is FrameworkElement fe)
                f((T)fe.Tag);
            else if (sender is FrameworkContentElement fce)
                f((T)fce.Tag);
            else throw new NotSupportedException("Cannot deduce tag from sender");
        }
        public static U withTagValue<T, U>(object sender, Func<T, U> f) where T : struct
        {
            if (sender is FrameworkElement fe)
                return f((T)fe.Tag);
            else if (sender is FrameworkContentElement fce)
                return f((T)fce.Tag);
            throw new NotSupportedException("Cannot deduce tag from sender");
        }

        public static MenuItem menuItem(object header, Action click)
        {
            var result = new MenuItem() { Header = header };
            // A null click leaves the item with no Click handler.
            if (click != null) result.Click += (_, __) => click();
            return result;
        }

        /// <summary>
        /// The menu opens as soon as it is created. Null entries are filtered out, so callers may
        /// pass optional items as null.
        /// </summary>
        public static ContextMenu showMenu(IEnumerable<Control> items) 
            => new ContextMenu {  IsOpen = true, ItemsSource = items.Where(x => x != null) };

        public static T findParent<T>(DependencyObject src) where T: DependencyObject
            => findParent<T>(src, _ => true);
        /// <summary>
        /// The start element is tested first, so a matching src returns itself. Otherwise the
        /// search climbs one visual parent at a time and returns null at the root.
        /// </summary>
        public static T findParent<T>(DependencyObject src, Func<DependencyObject, bool> test) where T : DependencyObject
        {
            if (src is T result && test(src)) return result;
            var parent = VisualTreeHelper.GetParent(src);
            if (parent == null) return null;
            return findParent<T>(parent, test);
        }
        public static T findChild<T>(DependencyObject parent) where T: DependencyObject => findChild<T>(parent, _ => true);
        public static T findChild<T>(DependencyObject parent, string name) where T: DependencyObject => 
            findChild<T>(parent, obj => obj is FrameworkElement && ((FrameworkElement)obj).Name == name);
        /// <summary>
        /// Searches depth-first: each child is tested, then its whole subtree is searched before
        /// the next sibling, so the first match in that order wins. The parent itself is never
        /// tested.
        /// </summary>
        public static T findChild<T>(DependencyObject parent, Func<DependencyObject, bool> test) where T: DependencyObject
        {
            if (parent == null) return null;
            var childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T result && test(result)) return result;
                var childResult = findChild<T>(child, test);
                if (childResult != null) return childResult;
            }
            return null;
        }


        /// <summary>
        /// The completion receives the dialog and its result, and its return value replaces that
        /// result.
        /// </summary>
        public static Forms.DialogResult showWindow<T>(T w, Func<T, Forms.DialogResult, Forms.DialogResult> completion) where T: Forms.CommonDialog
        {
            var result = w.ShowDialog();
            return completion(w, result);
        }
        /// <summary>
        /// Returns ShowDialog's own result; the completion only observes it and cannot change it.
        /// </summary>
        public static bool? showWindow<T>(T w, Action<T, bool?> completion) where T: Window
        {
            var result = w.ShowDialog();
            completion(w, result);
            return result;
        }
        public static R showWindow<T,R>(T w, Func<T, bool?, R> completion) where T : Window
        {
            var result = w.ShowDialog();
            return completion(w, result);
        }
        public static void showWindow<T>(T w) where T : Window => w.ShowDialog();
        /// <summary>
        /// A ShowDialog result of false or null goes to cancel, which may be omitted.
        /// </summary>
        public static void showDialog<T>(T dlg, Action<T> completion, Action<T> cancel = null) where T : microsoft.CommonDialog
        {
            if (dlg.ShowDialog().GetValueOrDefault()) completion(dlg);
            else cancel?.Invoke(dlg);
        }
    }
}
