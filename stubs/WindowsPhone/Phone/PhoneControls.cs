// Stand-in of Microsoft.Phone.Controls' Pivot, the toolkit's ContextMenu, and the
// phone's WebBrowser (headless: it runs only window.external.notify(...) calls of its pages).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Info;

namespace Microsoft.Phone.Controls
{
    public class PivotItem : HeaderedContentControl { }

    /// <summary>Items with headers (made from HeaderTemplate), one selected; the first by default.</summary>
    public class Pivot : ItemsControl
    {
        private object _selected;
        private readonly List<FrameworkElement> _headers = new List<FrameworkElement>();
        private bool _headersDirty = true;
        private List<object> _headerValues = new List<object>();

        public DataTemplate HeaderTemplate { get { return Get<DataTemplate>(); } set { Set(value); _headersDirty = true; } }

        public event SelectionChangedEventHandler SelectionChanged;

        public object SelectedItem
        {
            get { return _selected != null && Items.Contains(_selected) ? _selected : (Items.Count > 0 ? Items[0] : null); }
            set {
                object old = SelectedItem;
                _selected = value;
                if (old != value && SelectionChanged != null)
                    SelectionChanged(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }));
            }
        }

        public int SelectedIndex
        {
            get { return Items.IndexOf(SelectedItem); }
            set { SelectedItem = value >= 0 && value < Items.Count ? Items[value] : null; }
        }

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            _headersDirty = true;
        }

        internal static object HeaderOf(object item)
        {
            var h = item as HeaderedContentControl;
            return h != null ? h.Header : item;
        }

        // Host-only: the header element of each item, as shown on the header strip (made again
        // when the items, the template or a header value change).
        internal IList<FrameworkElement> Headers
        {
            get {
                var values = new List<object>();
                foreach (object item in Items) values.Add(HeaderOf(item));
                if (!_headersDirty && values.SequenceEqual(_headerValues)) return _headers;
                _headersDirty = false;
                _headerValues = values;
                foreach (FrameworkElement h in _headers) Orphan(this, h);
                _headers.Clear();
                foreach (object header in values) {
                    FrameworkElement e = header as FrameworkElement;
                    if (e == null && HeaderTemplate != null) {
                        e = HeaderTemplate.LoadContent() as FrameworkElement;
                        if (e != null) e.DataContext = header;
                    }
                    if (e == null) e = new TextBlock { Text = header == null ? "" : header.ToString() };
                    Adopt(this, e);
                    _headers.Add(e);
                }
                return _headers;
            }
        }

        internal override IEnumerable<DependencyObject> LogicalChildren
        {
            get {
                var all = new List<DependencyObject>(Headers);
                all.AddRange(base.LogicalChildren);
                return all;
            }
        }
    }

    /// <summary>The toolkit's context menu: its MenuItems, opened by a hold on its owner.</summary>
    public class ContextMenu : ItemsControl
    {
        public bool IsOpen
        {
            get { return Get(false); }
            set {
                if (IsOpen == value) return;
                Set(value);
                if (value) DataContextChanged();   // the owner's DataContext may have come after the menu
            }
        }

    }

    public class MenuItem : HeaderedItemsControl
    {
        public event RoutedEventHandler Click;

        // Host-only: a tap closes the menu and clicks the item.
        internal override void HostTap()
        {
            base.HostTap();
            var menu = Parent as ContextMenu;
            if (menu != null) menu.IsOpen = false;
            if (IsEnabled && Click != null) Click(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty =
            DependencyProperty.RegisterAttached("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), new PropertyMetadata(null));

        public static ContextMenu GetContextMenu(DependencyObject element) { return (ContextMenu)element.GetValue(ContextMenuProperty); }

        /// <summary>The menu hangs under its owner, so it sees the owner's DataContext and resources.</summary>
        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            element.SetValue(ContextMenuProperty, value);
            if (value != null) value.SetParent(element);
        }
    }

    public class NotifyEventArgs : EventArgs
    {
        internal NotifyEventArgs(string value) { Value = value; }
        public string Value { get; private set; }
    }

    /// <summary>
    /// Headless browser: it shows nothing and fetches nothing; with scripts enabled it runs the
    /// page's window.external.notify(...) calls (a string literal or navigator.userAgent).
    /// </summary>
    public class WebBrowser : Control
    {
        public bool IsScriptEnabled { get { return Get(false); } set { Set(value); } }

        public event EventHandler<NotifyEventArgs> ScriptNotify;

        internal static string UserAgent
        {
            get {
                return string.Format("Mozilla/5.0 (compatible; MSIE 9.0; Windows Phone OS 7.5; Trident/5.0; IEMobile/9.0; {0}; {1})",
                                     DeviceExtendedProperties.GetValue("DeviceManufacturer"),
                                     DeviceExtendedProperties.GetValue("DeviceName"));
            }
        }

        public void NavigateToString(string html)
        {
            if (!IsScriptEnabled || html == null) return;
            foreach (Match m in Regex.Matches(html, @"window\.external\.notify\(\s*(navigator\.userAgent|'([^']*)'|""([^""]*)"")\s*\)")) {
                string value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : UserAgent;
                Dispatcher.BeginInvoke(() => { if (ScriptNotify != null) ScriptNotify(this, new NotifyEventArgs(value)); });
            }
        }
    }
}
