// Stand-in of Silverlight's dependency property system: a plain property store per object with
// defaults, change callbacks and change notices (which bindings listen to).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace System.Windows
{
    public class DependencyObject
    {
        private readonly Dictionary<object, object> _values = new Dictionary<object, object>();

        // Raised with the property's name after any stored value changes (bindings listen here).
        internal event Action<DependencyObject, string> ValueChanged;

        public Dispatcher Dispatcher { get { return Dispatcher.Current; } }

        public bool CheckAccess() { return Dispatcher.CheckAccess(); }

        public object GetValue(DependencyProperty dp)
        {
            object v;
            if (_values.TryGetValue(dp, out v)) return v;
            return dp.DefaultFor(this);
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            if (value is Data.Binding) { Data.BindingExpression.Attach(this, dp.Name, (Data.Binding)value, dp); return; }
            object old = GetValue(dp);
            _values[dp] = value;
            // No type check here: a value of any type is stored. The library rejects a value that
            // is not assignable to the property's type with an ArgumentException.
            if (!Equals(old, value)) Changed(dp, dp.Name, old, value);
        }

        public void ClearValue(DependencyProperty dp)
        {
            object old = GetValue(dp);
            _values.Remove(dp);
            object now = GetValue(dp);
            if (!Equals(old, now)) Changed(dp, dp.Name, old, now);
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            object v;
            return _values.TryGetValue(dp, out v) ? v : DependencyProperty.UnsetValue;
        }

        // Plain properties of the stand-in's own types, stored by name.
        internal T Get<T>(T def = default(T), [CallerMemberName] string name = null)
        {
            object v;
            return _values.TryGetValue(name, out v) ? (T)v : def;
        }

        internal bool Has(string name) { return _values.ContainsKey(name); }

        internal void Set(object value, [CallerMemberName] string name = null)
        {
            object old;
            _values.TryGetValue(name, out old);
            _values[name] = value;
            if (!Equals(old, value)) Changed(null, name, old, value);
        }

        private void Changed(DependencyProperty dp, string name, object old, object value)
        {
            if (dp != null && dp.Metadata != null && dp.Metadata.PropertyChangedCallback != null)
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(dp, old, value));
            OnValueChanged(name, old, value);
            if (ValueChanged != null) ValueChanged(this, name);
        }

        internal virtual void OnValueChanged(string name, object old, object value) { }
    }

    public sealed class DependencyProperty
    {
        public static readonly object UnsetValue = new object();
        private static readonly List<DependencyProperty> All = new List<DependencyProperty>();

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public Type OwnerType { get; private set; }
        internal PropertyMetadata Metadata;
        internal bool IsAttached;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            var dp = new DependencyProperty { Name = name, PropertyType = propertyType, OwnerType = ownerType, Metadata = typeMetadata };
            lock (All) All.Add(dp);
            return dp;
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            var dp = Register(name, propertyType, ownerType, defaultMetadata);
            dp.IsAttached = true;
            return dp;
        }

        // The registered property of this name on the type or its bases (XAML and bindings).
        internal static DependencyProperty Find(Type type, string name)
        {
            lock (All) {
                for (Type t = type; t != null; t = t.BaseType)
                    foreach (DependencyProperty dp in All)
                        if (dp.OwnerType == t && dp.Name == name) return dp;
            }
            return null;
        }

        internal object DefaultFor(DependencyObject d)
        {
            if (Metadata != null && Metadata.DefaultValue != null) return Metadata.DefaultValue;
            return PropertyType.IsValueType ? Activator.CreateInstance(PropertyType) : null;
        }

        public override string ToString() { return Name; }
    }

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) { PropertyChangedCallback = propertyChangedCallback; }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }

        public object DefaultValue { get; set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty p, object oldValue, object newValue)
        {
            Property = p;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }
}
