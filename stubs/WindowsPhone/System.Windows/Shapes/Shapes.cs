// Stand-in of System.Windows.Shapes: shapes whose values are only kept.
using System.Windows.Media;

namespace System.Windows.Shapes
{
    public abstract class Shape : FrameworkElement
    {
        public Brush Fill { get { return Get<Brush>(); } set { Set(value); } }
        public Brush Stroke { get { return Get<Brush>(); } set { Set(value); } }
        public double StrokeThickness { get { return Get(1.0); } set { Set(value); } }
        public Stretch Stretch { get { return Get(Stretch.Fill); } set { Set(value); } }
    }

    public sealed class Rectangle : Shape
    {
        public double RadiusX { get { return Get(0.0); } set { Set(value); } }
        public double RadiusY { get { return Get(0.0); } set { Set(value); } }
    }

    public sealed class Ellipse : Shape { }

    public sealed class Line : Shape
    {
        public double X1 { get { return Get(0.0); } set { Set(value); } }
        public double Y1 { get { return Get(0.0); } set { Set(value); } }
        public double X2 { get { return Get(0.0); } set { Set(value); } }
        public double Y2 { get { return Get(0.0); } set { Set(value); } }
    }
}
