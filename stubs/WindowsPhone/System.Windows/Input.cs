// Stand-in of System.Windows.Input: pointer, gesture and key event data.
namespace System.Windows.Input
{
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class MouseEventArgs : RoutedEventArgs { }

    public class MouseButtonEventArgs : MouseEventArgs { }

    public class GestureEventArgs : RoutedEventArgs { }

    public class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key) { Key = key; }
        public Key Key { get; private set; }
    }

    /// <summary>
    /// Only four keys here. The library's Key enum has many more members and gives these four the
    /// same values.
    /// </summary>
    public enum Key { None = 0, Back = 1, Enter = 3, Space = 9 }
}
