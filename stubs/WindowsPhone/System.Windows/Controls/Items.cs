// Stand-in of Silverlight's text, button, list, image and range controls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    [ContentProperty("Inlines")]
    public sealed class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBlock), new PropertyMetadata(""));
        private readonly InlineCollection _inlines = new InlineCollection();

        // Text is the inlines' text once inlines are given; setting Text replaces them.
        public string Text
        {
            get { return _inlines.Count > 0 ? string.Concat(_inlines.Select(i => i.PlainText)) : (string)GetValue(TextProperty); }
            set { _inlines.Clear(); SetValue(TextProperty, value ?? ""); }
        }
        public InlineCollection Inlines { get { return _inlines; } }
        public Brush Foreground { get { return Get<Brush>(); } set { Set(value); } }
        public FontFamily FontFamily { get { return Get<FontFamily>(); } set { Set(value); } }
        public double FontSize { get { return Get(20.0); } set { Set(value); } }
        public TextWrapping TextWrapping { get { return Get(TextWrapping.NoWrap); } set { Set(value); } }
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata(""));

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value ?? ""); } }
    }

    public class Button : ButtonBase { }

    public class CheckBox : ToggleButton { }

    public class ListBox : Selector
    {
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is ListBoxItem; }
        protected override DependencyObject GetContainerForItemOverride() { return new ListBoxItem(); }
    }

    public class ListBoxItem : ContentControl
    {
        // Host-only: a tap selects the item in its list (after its own pointer events).
        internal override void HostTap()
        {
            base.HostTap();
            var list = Parent as Selector;
            if (list != null) list.SelectedIndex = list.IndexOfContainer(this);
        }
    }

    public sealed class Image : FrameworkElement
    {
        public Stretch Stretch { get { return Get(Stretch.Uniform); } set { Set(value); } }
        public ImageSource Source { get { return Get<ImageSource>(); } set { Set(value); } }
    }

    public class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get { return Get(false); } set { Set(value); } }
    }

    public class Slider : RangeBase { }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems) { RemovedItems = removedItems; AddedItems = addedItems; }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this });
        }

        // Host-only: a tap clicks an enabled button.
        internal override void HostTap()
        {
            base.HostTap();
            if (IsEnabled) OnClick();
        }
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false));

        public bool? IsChecked { get { return (bool?)GetValue(IsCheckedProperty); } set { SetValue(IsCheckedProperty, value); } }

        protected override void OnClick()
        {
            // Toggles only between true and false, so null becomes true here; the library's
            // ToggleButton turns null into false and, when IsThreeState is set, goes from true to
            // null. This stub has no IsThreeState.
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    // Single selection over the items: SelectedIndex and SelectedItem follow each other and a
    // change raises SelectionChanged.
    public abstract class Selector : ItemsControl
    {
        private int _index = -1;
        private object _item;

        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return _index; }
            set { Select(value >= 0 && value < Items.Count ? value : -1); }
        }

        public object SelectedItem
        {
            get { return _item; }
            set { Select(value == null ? -1 : Items.IndexOf(value)); }
        }

        private void Select(int index)
        {
            object item = index < 0 ? null : Items[index];
            if (index == _index && Equals(item, _item)) return;
            object old = _item;
            _index = index;
            _item = item;
            var removed = old == null ? new List<object>() : new List<object> { old };
            var added = item == null ? new List<object>() : new List<object> { item };
            if (SelectionChanged != null) SelectionChanged(this, new SelectionChangedEventArgs(removed, added) { OriginalSource = this });
        }

        protected override void OnItemsChanged(Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (_item != null && !Items.Contains(_item)) Select(-1);
            else if (_item != null) _index = Items.IndexOf(_item);
        }
    }

    public abstract class RangeBase : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(RangeBase), new PropertyMetadata(0.0));

        public event RoutedPropertyChangedEventHandler<double> ValueChanged;

        /// <summary>
        /// Minimum and Maximum are plain stored values in this stub. Changing them does not pull
        /// the current Value back into range or raise ValueChanged, and Maximum below Minimum is
        /// kept as given. The library's RangeBase coerces Maximum and Value when the bounds change.
        /// </summary>
        public double Minimum { get { return Get(0.0); } set { Set(value); } }
        public double Maximum { get { return Get(1.0); } set { Set(value); } }
        public double Value { get { return (double)GetValue(ValueProperty); } set { SetValue(ValueProperty, Math.Max(Minimum, Math.Min(Maximum, value))); } }

        internal override void OnValueChanged(string name, object old, object value)
        {
            base.OnValueChanged(name, old, value);
            if (name == "Value" && ValueChanged != null)
                ValueChanged(this, new RoutedPropertyChangedEventArgs<double>((double)old, (double)value) { OriginalSource = this });
        }
    }
}
