// Stand-in of Silverlight's small value types, resources, styles and templates.
using System.Collections.Generic;
using System.Globalization;

namespace System.Windows
{
    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", Left, Top, Right, Bottom); }
    }

    public enum GridUnitType { Auto, Pixel, Star }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; }
        public static implicit operator Duration(TimeSpan timeSpan) { return new Duration(timeSpan); }
        public TimeSpan TimeSpan { get; private set; }
    }

    public class PropertyPath
    {
        /// <summary>
        /// pathParameters is ignored here; Silverlight's PropertyPath uses them to fill indexed
        /// references such as (0) in the path.
        /// </summary>
        public PropertyPath(string path, params object[] pathParameters) { Path = path; }
        public PropertyPath(object parameter) { Path = (parameter as DependencyProperty)?.Name ?? parameter?.ToString(); }
        public string Path { get; private set; }
    }

    // Keyed objects of an element, a page or the application (whose lookups fall back to the theme).
    public class ResourceDictionary : DependencyObject
    {
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();
        internal ResourceDictionary Fallback;

        public object this[object key]
        {
            get {
                object v;
                if (_items.TryGetValue(key, out v)) return v;
                return Fallback != null ? Fallback[key] : null;
            }
            set { _items[key] = value; }
        }

        public void Add(object key, object value) { _items.Add(key, value); }
        public bool Contains(object key) { return _items.ContainsKey(key) || (Fallback != null && Fallback.Contains(key)); }
    }

    public class Style : DependencyObject
    {
        private readonly List<Setter> _setters = new List<Setter>();
        public Style() { }
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; set; }
        public IList<Setter> Setters { get { return _setters; } }

        internal void ApplyTo(FrameworkElement fe)
        {
            foreach (Setter s in _setters) {
                if (s.Property == null) continue;
                int dot = s.Property.IndexOf('.');
                if (dot < 0) { Markup.XamlReader.SetProperty(fe, s.Property, s.Value, null); continue; }
                Type owner = Markup.XamlReader.ResolveType(System.Xml.Linq.XName.Get(s.Property.Substring(0, dot), Markup.XamlReader.Presentation));
                var set = owner == null ? null : owner.GetMethod("Set" + s.Property.Substring(dot + 1));
                if (set != null) set.Invoke(null, new[] { fe, Markup.XamlReader.ConvertTo(s.Value, set.GetParameters()[1].ParameterType) });
            }
        }
    }

    // The XAML form names the property ("Foreground", "Grid.Row").
    public class Setter : DependencyObject
    {
        /// <summary>
        /// Property is a name string here, whereas Silverlight's Setter.Property is a
        /// DependencyProperty.
        /// </summary>
        public string Property { get; set; }
        public object Value { get; set; }
    }

    // A template keeps its XAML and makes new content from it on demand.
    public abstract class FrameworkTemplate : DependencyObject
    {
        internal Markup.XamlTemplate Xaml;
    }

    public class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent() { return Xaml == null ? null : Xaml.Create(); }
    }
}
