// Stand-in of Silverlight's one-way data binding: a path (with indexers) read from the
// DataContext, a Source or an ElementName, through an optional converter,
// refreshed when INotifyPropertyChanged or a dependency property says the value changed.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace System.Windows.Data
{

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    /// <summary>
    /// Only one-way here: this Binding has no Mode, FallbackValue or UpdateSourceTrigger, and
    /// ConvertBack is never called. The library's Binding can also write target changes back to the
    /// source in TwoWay mode.
    /// </summary>
    public class Binding
    {
        public Binding() { }
        public Binding(string path) { Path = new PropertyPath(path); }

        public PropertyPath Path { get; set; }
        public object Source { get; set; }
        public string ElementName { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
    }

    internal sealed class BindingExpression
    {
        private readonly DependencyObject _target;
        private readonly FrameworkElement _context;
        private readonly string _property;
        private readonly DependencyProperty _dp;
        private readonly List<Action> _unhook = new List<Action>();

        internal Binding ParentBinding { get; private set; }

        private BindingExpression(DependencyObject target, FrameworkElement context, string property, Binding b, DependencyProperty dp)
        {
            _target = target;
            _context = context;
            _property = property;
            _dp = dp;
            ParentBinding = b;
        }

        // Binds target.property; context is the element whose DataContext and names count (the
        // target itself, or for a non-element such as a Run or a brush, the element holding it).
        internal static BindingExpression Attach(DependencyObject target, string property, Binding b, DependencyProperty dp, FrameworkElement context = null)
        {
            var e = new BindingExpression(target, context ?? target as FrameworkElement, property, b, dp);
            if (e._context != null) e._context.Bindings.Add(e);
            e.Refresh();
            return e;
        }

        internal void Refresh()
        {
            // A refresh that comes from another thread is posted to the dispatcher in this stub.
            // In Silverlight, a bound source that raises PropertyChanged off the UI thread fails
            // with a cross-thread access error instead.
            if (!_target.Dispatcher.CheckAccess()) { _target.Dispatcher.BeginInvoke(new Action(Refresh)); return; }
            foreach (Action a in _unhook) a();
            _unhook.Clear();
            Binding b = ParentBinding;
            object src;
            if (b.Source != null) src = b.Source;
            else if (b.ElementName != null) src = _context == null ? null : _context.FindName(b.ElementName);
            else src = _context == null ? null : _context.DataContext;
            bool ok = src != null || (b.Path == null && b.Source == null && b.ElementName == null);
            object v = src;
            string path = b.Path == null ? null : b.Path.Path;
            if (ok && !string.IsNullOrEmpty(path) && path != ".") {
                foreach (string step in Steps(path)) {
                    if (v == null) { ok = false; break; }
                    Hook(v, step);
                    if (!TryStep(v, step, out v)) { ok = false; break; }
                }
            }
            if (!ok) v = null;
            else if (b.Converter != null) v = b.Converter.Convert(v, TargetType(), b.ConverterParameter, CultureInfo.CurrentCulture);
            Markup.XamlReader.SetProperty(_target, _property, v, null, _dp);
        }

        private Type TargetType()
        {
            if (_dp != null) return _dp.PropertyType;
            PropertyInfo p = _target.GetType().GetProperty(_property);
            return p == null ? typeof(object) : p.PropertyType;
        }

        // "A.B[key].C" -> "A", "B", "[key]", "C"
        private static IEnumerable<string> Steps(string path)
        {
            int i = 0;
            while (i < path.Length) {
                if (path[i] == '.') { i++; continue; }
                int end;
                if (path[i] == '[') end = path.IndexOf(']', i) + 1;
                else {
                    end = path.IndexOfAny(new[] { '.', '[' }, i);
                    if (end < 0) end = path.Length;
                }
                if (end <= i) end = path.Length;
                yield return path.Substring(i, end - i).Trim();
                i = end;
            }
        }

        private void Hook(object o, string step)
        {
            string name = step.StartsWith("[") ? null : step;
            var npc = o as INotifyPropertyChanged;
            if (npc != null) {
                PropertyChangedEventHandler h = (s, e) => {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name || (name == null && e.PropertyName.StartsWith("Item"))) Refresh();
                };
                npc.PropertyChanged += h;
                _unhook.Add(() => npc.PropertyChanged -= h);
            }
            var d = o as DependencyObject;
            if (d != null && name != null) {
                Action<DependencyObject, string> h = (s, n) => { if (n == name) Refresh(); };
                d.ValueChanged += h;
                _unhook.Add(() => d.ValueChanged -= h);
            }
        }

        private static bool TryStep(object o, string step, out object value)
        {
            value = null;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            if (step.StartsWith("[")) {
                string key = step.Substring(1, step.Length - 2);
                var list = o as System.Collections.IList;
                int n;
                foreach (PropertyInfo p in o.GetType().GetProperties(flags)) {
                    ParameterInfo[] ps = p.GetIndexParameters();
                    if (ps.Length != 1) continue;
                    if (ps[0].ParameterType == typeof(string)) { value = p.GetValue(o, new object[] { key }); return true; }
                    if (ps[0].ParameterType == typeof(int) && int.TryParse(key, out n)) { value = p.GetValue(o, new object[] { n }); return true; }
                    if (ps[0].ParameterType == typeof(object)) { value = p.GetValue(o, new object[] { key }); return true; }
                }
                return false;
            }
            PropertyInfo pi = o.GetType().GetProperty(step, flags);
            if (pi != null && pi.GetIndexParameters().Length == 0) { value = pi.GetValue(o); return true; }
            FieldInfo fi = o.GetType().GetField(step, flags);
            if (fi != null) { value = fi.GetValue(o); return true; }
            var d = o as DependencyObject;
            DependencyProperty dp = d == null ? null : DependencyProperty.Find(o.GetType(), step);
            if (dp != null) { value = d.GetValue(dp); return true; }
            return false;
        }
    }
}
