// Stand-in of Silverlight's small value types, resources, styles and templates.
using System.Collections;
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

    public struct CornerRadius
    {
        public CornerRadius(double uniformRadius) : this() { TopLeft = TopRight = BottomRight = BottomLeft = uniformRadius; }
        public double TopLeft { get; set; }
        public double TopRight { get; set; }
        public double BottomRight { get; set; }
        public double BottomLeft { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public enum GridUnitType { Auto, Pixel, Star }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
        public bool IsAuto { get { return GridUnitType == GridUnitType.Auto; } }
        public bool IsStar { get { return GridUnitType == GridUnitType.Star; } }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; HasTimeSpan = true; }
        public static Duration Automatic { get { return new Duration(); } }
        public static implicit operator Duration(TimeSpan timeSpan) { return new Duration(timeSpan); }
        public bool HasTimeSpan { get; private set; }
        public TimeSpan TimeSpan { get; private set; }
    }

    public class PropertyPath
    {
        public PropertyPath(string path, params object[] pathParameters) { Path = path; }
        public PropertyPath(object parameter) { Path = (parameter as DependencyProperty)?.Name ?? parameter?.ToString(); }
        public string Path { get; private set; }
    }

    // Keyed objects of an element, a page or the application.
    public class ResourceDictionary : DependencyObject, IEnumerable
    {
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();
        private List<ResourceDictionary> _merged;

        public Uri Source { get; set; }
        public IList<ResourceDictionary> MergedDictionaries { get { return _merged ?? (_merged = new List<ResourceDictionary>()); } }

        public object this[object key]
        {
            get {
                object v;
                if (_items.TryGetValue(key, out v)) return v;
                if (_merged != null)
                    foreach (ResourceDictionary d in _merged) if (d.Contains(key)) return d[key];
                return null;
            }
            set { _items[key] = value; }
        }

        public void Add(object key, object value) { _items.Add(key, value); }
        public bool Contains(object key)
        {
            if (_items.ContainsKey(key)) return true;
            if (_merged != null) foreach (ResourceDictionary d in _merged) if (d.Contains(key)) return true;
            return false;
        }
        public void Remove(object key) { _items.Remove(key); }
        public void Clear() { _items.Clear(); }
        public int Count { get { return _items.Count; } }
        public ICollection<object> Keys { get { return _items.Keys; } }
        public ICollection<object> Values { get { return _items.Values; } }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class Style : DependencyObject
    {
        private readonly SetterBaseCollection _setters = new SetterBaseCollection();
        public Style() { }
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; set; }
        public Style BasedOn { get; set; }
        public SetterBaseCollection Setters { get { return _setters; } }

        internal void ApplyTo(FrameworkElement fe)
        {
            if (BasedOn != null) BasedOn.ApplyTo(fe);
            foreach (SetterBase sb in _setters) {
                var s = sb as Setter;
                if (s != null && s.PropertyName != null) Markup.XamlReader.SetProperty(fe, s.PropertyName, s.Value, null);
            }
        }
    }

    public class SetterBaseCollection : List<SetterBase> { }

    public abstract class SetterBase : DependencyObject { }

    public class Setter : SetterBase
    {
        public Setter() { }
        public Setter(DependencyProperty property, object value) { Property = property; Value = value; }
        public DependencyProperty Property { get; set; }
        public object Value { get; set; }
        // The XAML form names the property ("Foreground", "Grid.Row").
        internal string PropertyName { get { return _name ?? Property?.Name; } set { _name = value; } }
        private string _name;
    }

    // A template keeps its XAML and makes new content from it on demand.
    public abstract class FrameworkTemplate : DependencyObject
    {
        internal Markup.XamlTemplate Xaml;

        internal DependencyObject Make()
        {
            return Xaml == null ? null : Xaml.Create();
        }
    }

    public class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent() { return Make(); }
    }
}
