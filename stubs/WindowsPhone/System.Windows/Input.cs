// Stand-in of System.Windows.Input: pointer, gesture and key event data.
namespace System.Windows.Input
{
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class MouseEventArgs : RoutedEventArgs
    {
        public Point GetPosition(UIElement relativeTo) { return new Point(0, 0); }
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }

    public class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        public Point GetPosition(UIElement relativeTo) { return new Point(0, 0); }
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key) { Key = key; }
        public Key Key { get; private set; }
        public int PlatformKeyCode { get { return (int)Key; } }
        public bool Handled { get; set; }
    }

    public enum Key
    {
        None = 0, Back = 1, Tab = 2, Enter = 3, Shift = 4, Ctrl = 5, Alt = 6, Escape = 8, Space = 9,
        Unknown = 255
    }

    public enum InputScopeNameValue { Default = 0, Url = 1, Number = 29, Search = 50, Text = 49 }

    public class InputScope : DependencyObject
    {
        private readonly System.Collections.Generic.List<InputScopeName> _names = new System.Collections.Generic.List<InputScopeName>();
        public System.Collections.IList Names { get { return _names; } }
    }

    public class InputScopeName : DependencyObject
    {
        public InputScopeNameValue NameValue { get; set; }
    }
}
