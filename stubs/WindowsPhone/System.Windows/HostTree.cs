// Stand-in host helper (not part of the phone's API): lets the shell and tests walk the element
// tree and act as a finger or keyboard would.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace WindowsPhone.Host
{
    public static class Tree
    {
        // Panel children, shown content (made from templates where set), item containers,
        // a border's child, and what other stand-in controls add.
        public static IEnumerable<DependencyObject> Children(DependencyObject d)
        {
            var fe = d as FrameworkElement;
            return fe == null ? new DependencyObject[0] : fe.LogicalChildren;
        }

        public static IEnumerable<DependencyObject> Descendants(DependencyObject d)
        {
            foreach (DependencyObject c in Children(d)) {
                yield return c;
                foreach (DependencyObject x in Descendants(c)) yield return x;
            }
        }

        // Raise Loaded / Unloaded on the element and everything under it now.
        public static void RaiseLoaded(FrameworkElement e) { e.RaiseLoaded(); foreach (DependencyObject c in Descendants(e)) (c as FrameworkElement)?.RaiseLoaded(); }
        public static void RaiseUnloaded(FrameworkElement e) { e.RaiseUnloaded(); foreach (DependencyObject c in Descendants(e)) (c as FrameworkElement)?.RaiseUnloaded(); }

        // A tap: a button or check box clicks, a list item is selected, other elements get their
        // pointer and Tap events.
        public static void Tap(UIElement e) { e.HostTap(); }
        public static void Hold(UIElement e) { e.RaiseHold(); }

        // Focus (GotFocus, and LostFocus on what had it), typing into a box, a key press.
        public static void Focus(Control c) { c.Focus(); }
        public static void Type(TextBox box, string text) { box.Focus(); box.Text = text; }
        public static void Key(UIElement e, Key key) { e.RaiseKeyUp(key); }
        public static Control Focused { get { return Control.Focused; } }
    }
}
