// Stand-in of Silverlight's UIElement and FrameworkElement: the element tree (logical parent and
// children), names, resources, inherited DataContext, Loaded/Unloaded. Nothing is drawn.
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        internal ExceptionRoutedEventArgs(Exception e) { ErrorException = e; }
        public Exception ErrorException { get; private set; }
    }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue) { OldValue = oldValue; NewValue = newValue; }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }

    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextWrapping { NoWrap = 1, Wrap = 2 }

    public class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));

        public Visibility Visibility { get { return (Visibility)GetValue(VisibilityProperty); } set { SetValue(VisibilityProperty, value); } }
        public double Opacity { get { return (double)GetValue(OpacityProperty); } set { SetValue(OpacityProperty, value); } }
        public Transform RenderTransform { get { return Get<Transform>(); } set { Set(value); } }

        public event MouseEventHandler MouseEnter;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> Hold;
        public event KeyEventHandler KeyUp;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        /// <summary>
        /// Does nothing here; Silverlight's UpdateLayout measures and arranges the element.
        /// </summary>
        public void UpdateLayout() { }

        // Host-only: the shell raises these as a finger or the keyboard would.
        internal bool HasTapHandlers { get { return Tap != null || MouseLeftButtonDown != null || MouseEnter != null; } }

        /// <summary>
        /// These events reach only this element and do not bubble to its parents, as Silverlight's
        /// routed Tap, MouseLeftButtonDown, KeyUp, GotFocus and LostFocus do.
        /// </summary>
        internal virtual void HostTap()
        {
            if (MouseEnter != null) MouseEnter(this, new MouseEventArgs { OriginalSource = this });
            if (MouseLeftButtonDown != null) MouseLeftButtonDown(this, new MouseButtonEventArgs { OriginalSource = this });
            if (Tap != null) Tap(this, new GestureEventArgs { OriginalSource = this });
        }

        internal void RaiseHold() { if (Hold != null) Hold(this, new GestureEventArgs { OriginalSource = this }); }
        internal void RaiseKeyUp(Key key) { if (KeyUp != null) KeyUp(this, new KeyEventArgs(key) { OriginalSource = this }); }

        internal virtual void RaiseGotFocus() { if (GotFocus != null) GotFocus(this, new RoutedEventArgs { OriginalSource = this }); }
        internal virtual void RaiseLostFocus() { if (LostFocus != null) LostFocus(this, new RoutedEventArgs { OriginalSource = this }); }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null));
        public static readonly DependencyProperty TagProperty = DependencyProperty.Register("Tag", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null));

        private ResourceDictionary _resources;
        private bool _live;          // in the tree under the root visual
        private bool _loadedRaised;  // Loaded raised and no Unloaded since
        internal Dictionary<string, object> NameScope; // set on the root of a XAML file or template
        internal readonly List<BindingExpression> Bindings = new List<BindingExpression>();

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;

        public string Name { get { return Get<string>(); } set { Set(value); } }
        public object Tag { get { return GetValue(TagProperty); } set { SetValue(TagProperty, value); } }
        public DependencyObject Parent { get; private set; }
        public double Width { get { return Get(double.NaN); } set { Set(value); } }
        public double Height { get { return Get(double.NaN); } set { Set(value); } }
        public Thickness Margin { get { return Get<Thickness>(); } set { Set(value); } }
        public HorizontalAlignment HorizontalAlignment { get { return Get(HorizontalAlignment.Stretch); } set { Set(value); } }
        public VerticalAlignment VerticalAlignment { get { return Get(VerticalAlignment.Stretch); } set { Set(value); } }
        /// <summary>
        /// Setting Style copies each setter onto the element at once. Values set earlier are
        /// overwritten, and setting null or another style leaves the old ones in place. In
        /// Silverlight, a local value outranks a style setter, and replacing a style drops its
        /// values.
        /// </summary>
        public Style Style { get { return Get<Style>(); } set { Set(value); if (value != null) value.ApplyTo(this); } }

        public ResourceDictionary Resources
        {
            get { return _resources ?? (_resources = new ResourceDictionary()); }
            set { _resources = value; }
        }

        internal bool HasResources { get { return _resources != null; } }

        // Inherited: the nearest DataContext set on this element or its parents.
        public object DataContext
        {
            get {
                for (DependencyObject d = this; d != null; d = (d as FrameworkElement)?.Parent) {
                    var fe = d as FrameworkElement;
                    if (fe == null) break;
                    object v = fe.ReadLocalValue(DataContextProperty);
                    if (v != DependencyProperty.UnsetValue) return v;
                }
                return null;
            }
            set { SetValue(DataContextProperty, value); }
        }

        internal override void OnValueChanged(string name, object old, object value)
        {
            if (name == "DataContext") DataContextChanged();
        }

        internal void DataContextChanged()
        {
            foreach (BindingExpression b in Bindings.ToArray()) b.Refresh();
            foreach (DependencyObject c in LogicalChildren) {
                var fe = c as FrameworkElement;
                if (fe != null && fe.ReadLocalValue(DataContextProperty) == DependencyProperty.UnsetValue) fe.DataContextChanged();
            }
        }

        /// <summary>
        /// When no name scope up the parents holds the name, this falls back to searching the whole
        /// subtree by Name. Silverlight's FindName looks only in the name scope.
        /// </summary>
        public object FindName(string name)
        {
            for (FrameworkElement fe = this; fe != null; fe = fe.Parent as FrameworkElement) {
                object o;
                if (fe.NameScope != null && fe.NameScope.TryGetValue(name, out o)) return o;
            }
            return FindInTree(this, name);
        }

        private static object FindInTree(DependencyObject d, string name)
        {
            var fe = d as FrameworkElement;
            if (fe != null && fe.Name == name) return fe;
            foreach (DependencyObject c in WindowsPhone.Host.Tree.Children(d)) {
                object o = FindInTree(c, name);
                if (o != null) return o;
            }
            return null;
        }

        // The children the tree walk sees (panels, content, items, borders); subclasses add theirs.
        internal virtual IEnumerable<DependencyObject> LogicalChildren { get { yield break; } }

        // Called by a parent when it takes or lets go of a child.
        internal void SetParent(DependencyObject parent)
        {
            if (Parent == parent) return;
            Parent = parent;
            var p = parent as FrameworkElement;
            if (ReadLocalValue(DataContextProperty) == DependencyProperty.UnsetValue) DataContextChanged();
            SetLive(p != null && p._live);
        }

        internal static void Adopt(DependencyObject parent, object child)
        {
            var fe = child as FrameworkElement;
            if (fe != null) fe.SetParent(parent);
        }

        internal static void Orphan(DependencyObject parent, object child)
        {
            var fe = child as FrameworkElement;
            if (fe != null && fe.Parent == parent) fe.SetParent(null);
        }

        // The root visual is live; so is what hangs under it. Loaded/Unloaded follow on the UI queue.
        internal void SetLive(bool live)
        {
            if (_live == live) return;
            _live = live;
            Dispatcher.BeginInvoke(new Action(SyncLoaded));
            foreach (DependencyObject c in LogicalChildren) {
                var fe = c as FrameworkElement;
                if (fe != null) fe.SetLive(live);
            }
        }

        internal bool IsLive { get { return _live; } }

        private void SyncLoaded()
        {
            if (_live && !_loadedRaised) RaiseLoaded();
            else if (!_live && _loadedRaised) RaiseUnloaded();
        }

        // Host-only (nav): raise Loaded / Unloaded on this element now.
        internal void RaiseLoaded()
        {
            _loadedRaised = true;
            if (Loaded != null) Loaded(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal void RaiseUnloaded()
        {
            _loadedRaised = false;
            if (Unloaded != null) Unloaded(this, new RoutedEventArgs { OriginalSource = this });
        }

        // Resource lookup up the tree, then the application and the theme.
        internal object FindResource(object key)
        {
            for (FrameworkElement fe = this; fe != null; fe = fe.Parent as FrameworkElement)
                if (fe.HasResources && fe.Resources.Contains(key)) return fe.Resources[key];
            return Application.FindAppResource(key);
        }
    }
}
