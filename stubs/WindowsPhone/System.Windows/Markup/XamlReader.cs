// Stand-in of Silverlight's XAML loader: builds objects from XAML (types by name, attribute
// values converted to the property type, property elements, content properties, x:Name, x:Key,
// events hooked to the file's root object, attached properties, StaticResource, Binding, styles,
// templates kept as XAML).
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// Unlike Silverlight's XamlParseException, this one has no LineNumber or LinePosition
    /// properties, so Error appends the line number to the message text instead.
    /// </summary>
    public class XamlParseException : Exception
    {
        public XamlParseException(string message, Exception inner = null) : base(message, inner) { }
    }

    internal static class XamlReader
    {
        internal const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        internal const string X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] DefaultNamespaces = {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Documents",
            "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Media.Imaging",
            "System.Windows.Data", "System.Windows.Input", "System.Windows.Navigation"
        };
        private static readonly Dictionary<XName, Type> Types = new Dictionary<XName, Type>();

        internal static void LoadComponent(object component, string xaml)
        {
            var loader = new XamlLoader(component, null);
            loader.Load(XElement.Parse(xaml, LoadOptions.SetLineInfo), component);
        }

        internal static Type ResolveType(XName name)
        {
            lock (Types) {
                Type t;
                if (Types.TryGetValue(name, out t)) return t;
                string ns = name.NamespaceName;
                if (ns == Presentation || ns == "") {
                    Assembly a = typeof(UIElement).Assembly;
                    foreach (string n in DefaultNamespaces) if ((t = a.GetType(n + "." + name.LocalName)) != null) break;
                } else if (ns == X) {
                    t = name.LocalName == "String" ? typeof(string) : name.LocalName == "Double" ? typeof(double) : name.LocalName == "Boolean" ? typeof(bool) : null;
                } else if (ns.StartsWith("clr-namespace:")) {
                    string clr = ns.Substring(14).Split(';')[0] + "." + name.LocalName;
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                        if ((t = a.GetType(clr)) != null) break;
                    if (t == null && clr.StartsWith("System.")) t = Type.GetType(clr);
                }
                if (t != null) Types[name] = t;
                return t;
            }
        }

        // Sets target.name = value, converting the value to the property's type. A Binding binds.
        internal static void SetProperty(object target, string name, object value, FrameworkElement context, DependencyProperty dp = null)
        {
            var d = target as DependencyObject;
            var binding = value as Binding;
            if (binding != null && d != null) {
                BindingExpression.Attach(d, name, binding, dp ?? DependencyProperty.Find(target.GetType(), name), context);
                return;
            }
            PropertyInfo p = FindProperty(target.GetType(), name);
            if (p != null && p.CanWrite && p.GetSetMethod() != null) { p.SetValue(target, ConvertTo(value, p.PropertyType)); return; }
            if (dp == null && d != null) dp = DependencyProperty.Find(target.GetType(), name);
            if (dp != null && d != null) { d.SetValue(dp, ConvertTo(value, dp.PropertyType)); return; }
            if (p != null && value is IEnumerable && !(value is string) && p.GetValue(target) is IList) {
                var list = (IList)p.GetValue(target);
                foreach (object o in (IEnumerable)value) list.Add(o);
                return;
            }
            throw new XamlParseException("No settable property " + name + " on " + target.GetType().Name);
        }

        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType) {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0) return p;
            }
            return null;
        }

        internal static object ConvertTo(object value, Type type)
        {
            if (type == typeof(object)) return value;
            Type under = Nullable.GetUnderlyingType(type);
            if (value == null) return type.IsValueType && under == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (under != null) return ConvertTo(value, under);
            if (type == typeof(string)) return value.ToString();
            if (value is Uri && typeof(ImageSource).IsAssignableFrom(type)) return new BitmapImage((Uri)value);
            if (value is Color && typeof(Brush).IsAssignableFrom(type)) return new SolidColorBrush((Color)value);
            var s = value as string;
            if (s == null) {
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && !type.IsEnum)
                    return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                return value;
            }
            s = s.Trim();
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (type.IsEnum) return Enum.Parse(type, s, true);
            if (type == typeof(double)) return s == "Auto" ? double.NaN : double.Parse(s, inv);
            if (type == typeof(bool)) return bool.Parse(s);
            if (type.IsPrimitive || type == typeof(decimal)) return System.Convert.ChangeType(s, type, inv);
            if (type == typeof(Thickness)) { double[] v = Numbers(s); return v.Length == 1 ? new Thickness(v[0]) : v.Length == 2 ? new Thickness(v[0], v[1], v[0], v[1]) : new Thickness(v[0], v[1], v[2], v[3]); }
            if (type == typeof(GridLength)) {
                if (s == "Auto") return GridLength.Auto;
                if (s.EndsWith("*")) return new GridLength(s == "*" ? 1 : double.Parse(s.TrimEnd('*'), inv), GridUnitType.Star);
                return new GridLength(double.Parse(s, inv));
            }
            if (type == typeof(Color)) return Color.Parse(s);
            if (typeof(Brush).IsAssignableFrom(type)) return new SolidColorBrush(Color.Parse(s));
            if (type == typeof(Uri)) return new Uri(s, UriKind.RelativeOrAbsolute);
            if (typeof(ImageSource).IsAssignableFrom(type)) return new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            if (type == typeof(FontFamily)) return new FontFamily(s);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(s, inv);
            if (type == typeof(Duration)) return new Duration(TimeSpan.Parse(s, inv));
            if (type == typeof(PropertyPath)) return new PropertyPath(s);
            TypeConverter tc = TypeDescriptor.GetConverter(type);
            if (tc != null && tc.CanConvertFrom(typeof(string))) return tc.ConvertFromInvariantString(s);
            throw new XamlParseException("Cannot convert '" + s + "' to " + type.Name);
        }

        private static double[] Numbers(string s)
        {
            return s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        }
    }

    // A template's XAML with what it needs later: the file's root object (events go there) and
    // the resource scopes around its definition.
    internal sealed class XamlTemplate
    {
        internal XElement Element;
        internal object Root;
        internal List<object> Scopes;

        internal DependencyObject Create()
        {
            var loader = new XamlLoader(Root, Scopes);
            var names = new Dictionary<string, object>();
            loader.Names = names;
            var o = loader.Load(Element, null) as DependencyObject;
            var fe = o as FrameworkElement;
            if (fe != null) fe.NameScope = names;
            return o;
        }
    }

    internal sealed class XamlLoader
    {
        private readonly object _root;
        private readonly List<object> _stack = new List<object>();
        private readonly List<FrameworkElement> _created = new List<FrameworkElement>();
        internal Dictionary<string, object> Names;

        internal XamlLoader(object root, List<object> scopes)
        {
            _root = root;
            if (scopes != null) _stack.AddRange(scopes);
            var fe = root as FrameworkElement;
            if (fe != null && scopes == null) Names = fe.NameScope = fe.NameScope ?? new Dictionary<string, object>();
        }

        internal object Load(XElement e, object instance)
        {
            object o = Create(e, instance);
            // Bindings by ElementName may name elements that came later in the file.
            foreach (FrameworkElement fe in _created)
                foreach (BindingExpression b in fe.Bindings.ToArray()) if (b.ParentBinding.ElementName != null) b.Refresh();
            return o;
        }

        private FrameworkElement Context
        {
            get {
                for (int i = _stack.Count - 1; i >= 0; i--) if (_stack[i] is FrameworkElement) return (FrameworkElement)_stack[i];
                return null;
            }
        }

        private object Create(XElement e, object instance)
        {
            Type type = instance != null ? instance.GetType() : XamlReader.ResolveType(e.Name);
            if (type == null) throw Error(e, "Unknown type " + e.Name);
            if (type == typeof(string)) return e.Value;
            if (type.IsPrimitive) return XamlReader.ConvertTo(e.Value, type);
            object o = instance ?? Activator.CreateInstance(type, true);
            var template = o as FrameworkTemplate;
            if (template != null) {
                XElement body = e.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains("."));
                if (body != null) template.Xaml = new XamlTemplate { Element = body, Root = _root, Scopes = new List<object>(_stack) };
                foreach (XAttribute a in e.Attributes()) if (a.Name.LocalName == "TargetType" && o is ControlTemplate) ((ControlTemplate)o).TargetType = TypeOf(e, a.Value);
                return o;
            }
            if (o is FrameworkElement) _created.Add((FrameworkElement)o);
            _stack.Add(o);
            try {
                // x:Name and Style first, so that other attributes override the style's setters.
                foreach (XAttribute a in e.Attributes().OrderBy(a => a.Name == XName.Get("Name", XamlReader.X) || a.Name.LocalName == "Name" ? 0 : a.Name.LocalName == "Style" ? 1 : 2))
                    Attribute(e, o, a);
                foreach (XNode n in e.Nodes()) {
                    var c = n as XElement;
                    if (c == null) {
                        var text = n as XText;
                        if (text == null || text.Value.Trim().Length == 0) continue;
                        string v = Regex.Replace(text.Value, @"\s+", " ");
                        if (n.PreviousNode == null) v = v.TrimStart();
                        if (n.NextNode == null) v = v.TrimEnd();
                        AddContent(e, o, v);
                        continue;
                    }
                    string local = c.Name.LocalName;
                    int dot = local.IndexOf('.');
                    if (dot > 0) PropertyElement(c, o, local.Substring(0, dot), local.Substring(dot + 1));
                    else AddContent(e, o, Child(c));
                }
            } finally {
                _stack.RemoveAt(_stack.Count - 1);
            }
            return o;
        }

        private object Child(XElement c)
        {
            object o = Create(c, null);
            return o;
        }

        private void Attribute(XElement e, object o, XAttribute a)
        {
            XName n = a.Name;
            if (a.IsNamespaceDeclaration) return;
            string ns = n.NamespaceName;
            if (ns == XamlReader.X) {
                if (n.LocalName == "Name") SetName(o, a.Value);
                return;
            }
            // Attributes in these designer namespaces are always dropped, whether or not
            // mc:Ignorable lists them, while Silverlight's parser skips only namespaces declared
            // ignorable.
            if (ns.StartsWith("http://schemas.microsoft.com/expression") || ns.StartsWith("http://schemas.openxmlformats.org")) return;
            string local = n.LocalName;
            if (o is Setter) {
                var s = (Setter)o;
                if (local == "Property") s.Property = a.Value;
                else if (local == "Value") s.Value = Value(e, a.Value);
                return;
            }
            int dot = local.IndexOf('.');
            if (dot > 0) {
                Type owner = XamlReader.ResolveType(XName.Get(local.Substring(0, dot), ns == "" ? e.GetDefaultNamespace().NamespaceName : ns));
                string prop = local.Substring(dot + 1);
                if (owner != null && owner.IsInstanceOfType(o) && XamlReader.FindProperty(o.GetType(), prop) != null) { Set(o, prop, Value(e, a.Value)); return; }
                Attached(owner, prop, o, Value(e, a.Value));
                return;
            }
            if (local == "Name") { SetName(o, a.Value); return; }
            if (local == "TargetType" && o is Style) { ((Style)o).TargetType = TypeOf(e, a.Value); return; }
            EventInfo ev = o.GetType().GetEvent(local, BindingFlags.Public | BindingFlags.Instance);
            if (ev != null) { Hook(o, ev, a.Value); return; }
            Set(o, local, Value(e, a.Value));
        }

        private void Set(object o, string prop, object value)
        {
            if (value is TemplateBindingMarker) return;
            try {
                XamlReader.SetProperty(o, prop, value, Context);
            } catch (Exception ex) when (!(ex is XamlParseException)) {
                throw new XamlParseException("Setting " + o.GetType().Name + "." + prop + ": " + ex.Message, ex);
            }
        }

        private static void Attached(Type owner, string prop, object target, object value)
        {
            // Here an attached property is skipped without error when its owner type or a matching
            // static Set method is not found, whereas Silverlight reports a parse error for an
            // unknown attached attribute.
            if (owner == null) return;
            MethodInfo m = owner.GetMethod("Set" + prop, BindingFlags.Public | BindingFlags.Static);
            if (m == null || m.GetParameters().Length != 2 || !m.GetParameters()[0].ParameterType.IsInstanceOfType(target)) return;
            // A Binding or TemplateBinding on an attached property is dropped here, so the
            // property keeps its default, whereas Silverlight binds it.
            if (value is Binding || value is TemplateBindingMarker) return;
            m.Invoke(null, new[] { target, XamlReader.ConvertTo(value, m.GetParameters()[1].ParameterType) });
        }

        private void SetName(object o, string name)
        {
            var fe = o as FrameworkElement;
            if (fe != null) fe.Name = name;
            if (Names != null) Names[name] = o;
        }

        private void Hook(object o, EventInfo ev, string method)
        {
            object root = _root;
            MethodInfo m = null;
            for (Type t = root == null ? null : root.GetType(); t != null && m == null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (m == null) throw new XamlParseException("No handler " + method + " on " + (root == null ? "(none)" : root.GetType().Name));
            Delegate d = Delegate.CreateDelegate(ev.EventHandlerType, root, m, false);
            if (d == null) throw new XamlParseException("Handler " + method + " does not fit " + ev.Name);
            ev.AddEventHandler(o, d);
        }

        private void PropertyElement(XElement c, object o, string ownerName, string prop)
        {
            Type owner = XamlReader.ResolveType(XName.Get(ownerName, c.Name.NamespaceName));
            var children = c.Elements().ToList();
            if (owner != null && !owner.IsInstanceOfType(o)) {
                if (children.Count > 0) Attached(owner, prop, o, Child(children[0]));
                return;
            }
            PropertyInfo p = XamlReader.FindProperty(o.GetType(), prop);
            object current = p != null ? p.GetValue(o) : null;
            if (current is ResourceDictionary) {
                _stack.Add(current);
                try {
                    foreach (XElement r in children) AddResource(r, (ResourceDictionary)current);
                } finally { _stack.RemoveAt(_stack.Count - 1); }
                return;
            }
            if (current is IList && !(current is Array)) {
                foreach (XElement r in children) ((IList)current).Add(Child(r));
                return;
            }
            if (children.Count == 0) { Set(o, prop, c.Value); return; }
            Set(o, prop, Child(children[0]));
        }

        private void AddResource(XElement r, ResourceDictionary dict)
        {
            if (r.Name.LocalName == "ResourceDictionary") {
                foreach (XElement x in r.Elements()) AddResource(x, dict);
                return;
            }
            object value = Child(r);
            XAttribute key = r.Attribute(XName.Get("Key", XamlReader.X)) ?? r.Attribute(XName.Get("Name", XamlReader.X));
            object k = key != null ? (object)key.Value : value is Style ? ((Style)value).TargetType : null;
            if (k == null) throw Error(r, "Resource without x:Key");
            dict[k] = value;
        }

        private void AddContent(XElement e, object o, object child)
        {
            if (o is ResourceDictionary) throw Error(e, "ResourceDictionary content needs keys");
            var attr = (ContentPropertyAttribute)System.Attribute.GetCustomAttribute(o.GetType(), typeof(ContentPropertyAttribute), true);
            if (attr == null) {
                if (o is IList) { ((IList)o).Add(child); return; }
                throw Error(e, o.GetType().Name + " takes no content");
            }
            PropertyInfo p = XamlReader.FindProperty(o.GetType(), attr.Name);
            object current = p.GetValue(o);
            if (current is IList && !(current is string)) {
                if (child is string && current is Documents.InlineCollection) { ((IList)current).Add(new Documents.Run { Text = (string)child }); return; }
                ((IList)current).Add(child);
                return;
            }
            Set(o, attr.Name, child);
        }

        private Type TypeOf(XElement e, string name)
        {
            int colon = name.IndexOf(':');
            XNamespace ns = colon < 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(name.Substring(0, colon));
            return XamlReader.ResolveType(ns + name.Substring(colon + 1));
        }

        // An attribute value: plain text, or a markup extension.
        private object Value(XElement e, string s)
        {
            if (!s.StartsWith("{")) return s;
            if (s.StartsWith("{}")) return s.Substring(2);
            string inner = s.Substring(1, s.LastIndexOf('}') - 1).Trim();
            int sp = inner.IndexOfAny(new[] { ' ', ',' });
            string name = sp < 0 ? inner : inner.Substring(0, sp);
            string rest = sp < 0 ? "" : inner.Substring(sp).Trim().TrimStart(',').Trim();
            var positional = new List<string>();
            var named = new List<KeyValuePair<string, string>>();
            foreach (string part in SplitArgs(rest)) {
                int eq = IndexAtDepth0(part, '=');
                if (eq < 0) positional.Add(Unquote(part));
                else named.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(), Unquote(part.Substring(eq + 1).Trim())));
            }
            switch (name) {
                case "StaticResource": return Resource(e, positional[0]);
                case "x:Null": return null;
                // TemplateBinding yields only a marker that Set and Attached discard, so the
                // property keeps its own value; in Silverlight it follows the matching property of
                // the templated parent.
                case "TemplateBinding": return new TemplateBindingMarker();
                case "Binding": {
                    var b = new Binding(positional.Count > 0 ? positional[0] : null);
                    foreach (var kv in named) {
                        object v = Value(e, kv.Value);
                        if (kv.Key == "Path") b.Path = new PropertyPath((string)v);
                        else XamlReader.SetProperty(b, kv.Key, v, null);
                    }
                    return b;
                }
                case "x:Static": {
                    string[] parts = positional[0].Split('.');
                    Type t = TypeOf(e, string.Join(".", parts.Take(parts.Length - 1)));
                    MemberInfo m = t.GetMember(parts[parts.Length - 1], BindingFlags.Public | BindingFlags.Static).First();
                    return m is PropertyInfo ? ((PropertyInfo)m).GetValue(null) : ((FieldInfo)m).GetValue(null);
                }
            }
            throw Error(e, "Unknown markup extension " + name);
        }

        private static string Unquote(string s)
        {
            s = s.Trim();
            return s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'' ? s.Substring(1, s.Length - 2) : s;
        }

        private static int IndexAtDepth0(string s, char ch)
        {
            int depth = 0;
            bool quote = false;
            for (int i = 0; i < s.Length; i++) {
                if (s[i] == '\'') quote = !quote;
                else if (quote) continue;
                else if (s[i] == '{') depth++;
                else if (s[i] == '}') depth--;
                else if (s[i] == ch && depth == 0) return i;
            }
            return -1;
        }

        private static IEnumerable<string> SplitArgs(string s)
        {
            while (s.Length > 0) {
                int i = IndexAtDepth0(s, ',');
                if (i < 0) { yield return s; yield break; }
                yield return s.Substring(0, i);
                s = s.Substring(i + 1);
            }
        }

        private object Resource(XElement e, string key)
        {
            for (int i = _stack.Count - 1; i >= 0; i--) {
                object o = _stack[i];
                var fe = o as FrameworkElement;
                ResourceDictionary d = o as ResourceDictionary ?? (fe != null && fe.HasResources ? fe.Resources : null);
                if (o is Application) d = ((Application)o).Resources;
                if (d != null && d.Contains(key)) return d[key];
            }
            var root = _root as FrameworkElement;
            if (root != null && root.HasResources && root.Resources.Contains(key)) return root.Resources[key];
            object r = Application.FindAppResource(key);
            if (r == null) throw Error(e, "StaticResource " + key + " not found");
            return r;
        }

        private static XamlParseException Error(XElement e, string message)
        {
            var li = (System.Xml.IXmlLineInfo)e;
            return new XamlParseException(message + (li.HasLineInfo() ? " (line " + li.LineNumber + ")" : ""));
        }

        private sealed class TemplateBindingMarker { }
    }
}
