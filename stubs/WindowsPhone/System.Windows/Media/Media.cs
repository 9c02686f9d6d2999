// Stand-in of System.Windows.Media: colours, brushes, fonts, transforms. Values are only kept.
using System.Globalization;
using System.Reflection;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }

        // "#AARRGGBB", "#RRGGBB" or a name of Colors.
        internal static Color Parse(string s)
        {
            s = s.Trim();
            if (s.StartsWith("#")) {
                uint v = uint.Parse(s.Substring(1), NumberStyles.HexNumber);
                if (s.Length <= 7) v |= 0xFF000000;
                return FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            }
            PropertyInfo p = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (p == null) throw new FormatException("Unknown colour " + s);
            return (Color)p.GetValue(null);
        }

        public static bool operator ==(Color a, Color b) { return a.A == b.A && a.R == b.R && a.G == b.G && a.B == b.B; }
        public static bool operator !=(Color a, Color b) { return !(a == b); }
        public override bool Equals(object o) { return o is Color && (Color)o == this; }
        public override int GetHashCode() { return A << 24 | R << 16 | G << 8 | B; }
        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }

    /// <summary>
    /// Only Black, White and Transparent exist here, so Parse throws FormatException for names such
    /// as Red or Blue, which Silverlight's Colors does provide.
    /// </summary>
    public sealed class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
    }

    public abstract class Brush : DependencyObject { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get { return Get<Color>(); } set { Set(value); } }
        public override string ToString() { return Color.ToString(); }
    }

    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
        public override string ToString() { return Source; }
    }

    public abstract class ImageSource : DependencyObject { }

    public abstract class GeneralTransform : DependencyObject { }

    public abstract class Transform : GeneralTransform { }

    public sealed class TranslateTransform : Transform
    {
        public static readonly DependencyProperty XProperty = DependencyProperty.Register("X", typeof(double), typeof(TranslateTransform), new PropertyMetadata(0.0));
        public static readonly DependencyProperty YProperty = DependencyProperty.Register("Y", typeof(double), typeof(TranslateTransform), new PropertyMetadata(0.0));
        public double X { get { return (double)GetValue(XProperty); } set { SetValue(XProperty, value); } }
        public double Y { get { return (double)GetValue(YProperty); } set { SetValue(YProperty, value); } }
    }
}
