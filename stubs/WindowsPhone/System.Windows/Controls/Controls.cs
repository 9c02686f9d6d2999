// Stand-in of Silverlight's base controls: Control, ContentControl, UserControl, Page, Frame,
// ItemsControl, Panel and the layout panels. Layout values are only kept; nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    public class Control : FrameworkElement
    {
        private static Control _focused;

        public Brush Foreground { get { return Get<Brush>(); } set { Set(value); } }
        public Brush Background { get { return Get<Brush>(); } set { Set(value); } }
        public FontFamily FontFamily { get { return Get<FontFamily>(); } set { Set(value); } }
        public double FontSize { get { return Get(20.0); } set { Set(value); } }
        public bool IsEnabled { get { return Get(true); } set { Set(value); } }
        public bool IsTabStop { get { return Get(true); } set { Set(value); } }
        /// <summary>
        /// This property only stores the template. Silverlight's Control expands its
        /// ControlTemplate into a visual tree and calls OnApplyTemplate.
        /// </summary>
        public ControlTemplate Template { get { return Get<ControlTemplate>(); } set { Set(value); } }

        /// <summary>
        /// This always moves focus and returns true. Silverlight returns false and keeps focus
        /// where it is when the control cannot take focus, for example when it is disabled or not a
        /// tab stop.
        /// </summary>
        public bool Focus()
        {
            if (_focused == this) return true;
            Control old = _focused;
            _focused = this;
            if (old != null) old.RaiseLostFocus();
            RaiseGotFocus();
            return true;
        }

        internal static Control Focused { get { return _focused; } }
    }

    public sealed class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }

    // A control that shows one piece of content: an element as it is, else the ContentTemplate
    // made with the content as its DataContext, else the content's text in a TextBlock.
    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private DependencyObject _presented;

        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), new PropertyMetadata(null));

        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        public DataTemplate ContentTemplate { get { return Get<DataTemplate>(); } set { Set(value); } }

        internal override void OnValueChanged(string name, object old, object value)
        {
            base.OnValueChanged(name, old, value);
            if (name == "Content") OnContentChanged(old, value);
            if (name == "Content" || name == "ContentTemplate") Present();
        }

        protected virtual void OnContentChanged(object oldContent, object newContent) { }

        // The element that shows the content (host-only tree walks use it).
        internal DependencyObject Presented { get { return _presented; } }

        private void Present()
        {
            if (_presented != null) Orphan(this, _presented);
            object c = Content;
            _presented = null;
            if (c is UIElement) {
                _presented = (UIElement)c;
            } else if (ContentTemplate != null) {
                _presented = ContentTemplate.LoadContent();
                var fe = _presented as FrameworkElement;
                if (fe != null) fe.DataContext = c;
            } else if (c != null) {
                _presented = new TextBlock { Text = c.ToString() };
            }
            if (_presented != null) Adopt(this, _presented);
        }

        internal override IEnumerable<DependencyObject> LogicalChildren
        {
            get { if (_presented != null) yield return _presented; }
        }
    }

    public class ContentPresenter : FrameworkElement
    {
        private readonly ContentControl _inner = new ContentControl();
        public object Content { get { return _inner.Content; } set { _inner.Content = value; } }
        public DataTemplate ContentTemplate { get { return _inner.ContentTemplate; } set { _inner.ContentTemplate = value; } }

        internal override IEnumerable<DependencyObject> LogicalChildren { get { yield return _inner; } }

        public ContentPresenter() { _inner.SetParent(this); }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        public UIElement Content
        {
            get { return Get<UIElement>(); }
            set { Orphan(this, Content); Set(value); Adopt(this, value); }
        }

        internal override IEnumerable<DependencyObject> LogicalChildren
        {
            get { if (Content != null) yield return Content; }
        }
    }

    public class Page : UserControl
    {
        public string Title { get { return Get<string>(); } set { Set(value); } }
    }

    // Navigation itself is the phone frame's (PhoneApplicationFrame); this only holds the content.
    public class Frame : ContentControl
    {
    }

    public class HeaderedContentControl : ContentControl
    {
        public object Header { get { return Get<object>(); } set { Set(value); } }
        public DataTemplate HeaderTemplate { get { return Get<DataTemplate>(); } set { Set(value); } }
    }

    public sealed class ItemCollection : Collection<object>
    {
        internal Action Changed;

        protected override void InsertItem(int index, object item) { base.InsertItem(index, item); if (Changed != null) Changed(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); if (Changed != null) Changed(); }
        protected override void SetItem(int index, object item) { base.SetItem(index, item); if (Changed != null) Changed(); }
        protected override void ClearItems() { base.ClearItems(); if (Changed != null) Changed(); }

        internal void Reset(IEnumerable source)
        {
            Action c = Changed;
            Changed = null;
            Clear();
            if (source != null) foreach (object o in source) Add(o);
            Changed = c;
            if (Changed != null) Changed();
        }
    }

    public sealed class ItemContainerGenerator
    {
        private readonly ItemsControl _owner;
        internal ItemContainerGenerator(ItemsControl owner) { _owner = owner; }
        /// <summary>
        /// Only ContainerFromIndex exists here. Silverlight's ItemContainerGenerator also maps the
        /// other ways (ContainerFromItem, ItemFromContainer, IndexFromContainer).
        /// </summary>
        public DependencyObject ContainerFromIndex(int index) { return _owner.ContainerAt(index); }
    }

    // Items (or ItemsSource) shown through item containers, each made from ItemTemplate with the
    // item as its DataContext unless the item is its own container.
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        private readonly ItemCollection _items = new ItemCollection();
        private readonly List<DependencyObject> _containers = new List<DependencyObject>();
        private bool _fresh; // containers are made again (the item template changed)
        private ItemContainerGenerator _generator;

        public ItemsControl()
        {
            _items.Changed = ItemsChanged;
        }

        /// <summary>
        /// Items stays writable here even while ItemsSource is set; a later change to the source
        /// resets it. Silverlight throws InvalidOperationException when Items is changed while
        /// ItemsSource is in use.
        /// </summary>
        public ItemCollection Items { get { return _items; } }
        public DataTemplate ItemTemplate { get { return Get<DataTemplate>(); } set { Set(value); _fresh = true; Build(); } }
        public ItemContainerGenerator ItemContainerGenerator { get { return _generator ?? (_generator = new ItemContainerGenerator(this)); } }

        public IEnumerable ItemsSource
        {
            get { return Get<IEnumerable>(); }
            set {
                var old = ItemsSource as INotifyCollectionChanged;
                if (old != null) old.CollectionChanged -= SourceChanged;
                Set(value);
                var now = value as INotifyCollectionChanged;
                if (now != null) now.CollectionChanged += SourceChanged;
                _items.Reset(value);
            }
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e) { _items.Reset(ItemsSource); }

        private void ItemsChanged()
        {
            Build();
            // OnItemsChanged is always called with null here. Silverlight passes
            // NotifyCollectionChangedEventArgs that describe the change, so an override that reads
            // its argument gets null in this stub.
            OnItemsChanged(null);
        }

        protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e) { }

        protected virtual bool IsItemItsOwnContainerOverride(object item) { return item is UIElement; }
        protected virtual DependencyObject GetContainerForItemOverride() { return new ContentPresenter(); }

        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            if (element == item) return;
            var cc = element as ContentControl;
            if (cc != null) {
                cc.DataContext = item;
                if (cc.ContentTemplate == null) cc.ContentTemplate = ItemTemplate;
                cc.Content = item;
            }
            var cp = element as ContentPresenter;
            if (cp != null) {
                cp.DataContext = item;
                cp.ContentTemplate = ItemTemplate;
                cp.Content = item;
            }
        }

        private void Build()
        {
            var old = new List<DependencyObject>(_containers);
            var reuse = _fresh ? new List<DependencyObject>() : old;
            _fresh = false;
            _containers.Clear();
            foreach (object item in _items) {
                DependencyObject c = null;
                if (IsItemItsOwnContainerOverride(item)) {
                    c = (DependencyObject)item;
                } else {
                    foreach (DependencyObject o in reuse)
                        if (o is FrameworkElement && ((FrameworkElement)o).DataContext == item && !_containers.Contains(o)) { c = o; break; }
                    if (c == null) {
                        c = GetContainerForItemOverride();
                        PrepareContainerForItemOverride(c, item);
                    }
                }
                _containers.Add(c);
            }
            foreach (DependencyObject o in old) if (!_containers.Contains(o)) Orphan(this, o);
            foreach (DependencyObject c in _containers) Adopt(this, c);
        }

        internal DependencyObject ContainerAt(int index)
        {
            return index >= 0 && index < _containers.Count ? _containers[index] : null;
        }

        internal int IndexOfContainer(DependencyObject container)
        {
            return _containers.IndexOf(container);
        }

        internal IList<DependencyObject> Containers { get { return _containers; } }

        internal override IEnumerable<DependencyObject> LogicalChildren { get { return new List<DependencyObject>(Containers); } }
    }

    public class HeaderedItemsControl : ItemsControl
    {
        public object Header { get { return Get<object>(); } set { Set(value); } }
        public DataTemplate HeaderTemplate { get { return Get<DataTemplate>(); } set { Set(value); } }
    }

    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly DependencyObject _owner;
        internal UIElementCollection(DependencyObject owner) { _owner = owner; }

        protected override void InsertItem(int index, UIElement item) { base.InsertItem(index, item); FrameworkElement.Adopt(_owner, item); }
        protected override void RemoveItem(int index) { UIElement e = this[index]; base.RemoveItem(index); FrameworkElement.Orphan(_owner, e); }
        protected override void SetItem(int index, UIElement item) { FrameworkElement.Orphan(_owner, this[index]); base.SetItem(index, item); FrameworkElement.Adopt(_owner, item); }
        protected override void ClearItems() { var all = new List<UIElement>(this); base.ClearItems(); foreach (UIElement e in all) FrameworkElement.Orphan(_owner, e); }
    }

    [ContentProperty("Children")]
    public abstract class Panel : FrameworkElement
    {
        private readonly UIElementCollection _children;
        protected Panel() { _children = new UIElementCollection(this); }
        public UIElementCollection Children { get { return _children; } }
        public Brush Background { get { return Get<Brush>(); } set { Set(value); } }

        internal override IEnumerable<DependencyObject> LogicalChildren { get { return new List<DependencyObject>(_children); } }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get { return Get(Orientation.Vertical); } set { Set(value); } }
    }

    public sealed class RowDefinition : DependencyObject
    {
        public GridLength Height { get { return Get(new GridLength(1, GridUnitType.Star)); } set { Set(value); } }
    }

    public sealed class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get { return Get(new GridLength(1, GridUnitType.Star)); } set { Set(value); } }
    }

    public sealed class RowDefinitionCollection : Collection<RowDefinition> { }
    public sealed class ColumnDefinitionCollection : Collection<ColumnDefinition> { }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), new PropertyMetadata(0));
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), new PropertyMetadata(0));

        private readonly RowDefinitionCollection _rows = new RowDefinitionCollection();
        private readonly ColumnDefinitionCollection _columns = new ColumnDefinitionCollection();

        public RowDefinitionCollection RowDefinitions { get { return _rows; } }
        public ColumnDefinitionCollection ColumnDefinitions { get { return _columns; } }

        public static int GetRow(FrameworkElement element) { return (int)element.GetValue(RowProperty); }
        public static void SetRow(FrameworkElement element, int value) { element.SetValue(RowProperty, value); }
        public static int GetColumn(FrameworkElement element) { return (int)element.GetValue(ColumnProperty); }
        public static void SetColumn(FrameworkElement element, int value) { element.SetValue(ColumnProperty, value); }
    }

    /// <summary>
    /// This class is empty. Silverlight's ScrollViewer also has offsets, extents, scroll bar
    /// visibility and ScrollToVerticalOffset and ScrollToHorizontalOffset, none of which exist in
    /// this stub.
    /// </summary>
    public class ScrollViewer : ContentControl { }
}
