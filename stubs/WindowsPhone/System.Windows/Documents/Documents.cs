// Stand-in of System.Windows.Documents: text runs of a TextBlock.
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
        public Brush Foreground { get { return Get<Brush>(); } set { Set(value); } }
        public FontFamily FontFamily { get { return Get<FontFamily>(); } set { Set(value); } }
        public double FontSize { get { return Get(20.0); } set { Set(value); } }
        public FontWeight FontWeight { get { return Get(FontWeights.Normal); } set { Set(value); } }
        public FontStyle FontStyle { get { return Get<FontStyle>(); } set { Set(value); } }
    }

    public abstract class Inline : TextElement
    {
        internal virtual string PlainText { get { return ""; } }
    }

    [ContentProperty("Text")]
    public sealed class Run : Inline
    {
        public string Text { get { return Get(""); } set { Set(value); } }
        internal override string PlainText { get { return Text; } }
    }

    public sealed class LineBreak : Inline
    {
        internal override string PlainText { get { return "\n"; } }
    }

    [ContentProperty("Inlines")]
    public class Span : Inline
    {
        private readonly InlineCollection _inlines = new InlineCollection();
        public InlineCollection Inlines { get { return _inlines; } }
        internal override string PlainText { get { return string.Concat(_inlines.Select(i => i.PlainText)); } }
    }

    public sealed class Bold : Span { }
    public sealed class Italic : Span { }

    public sealed class Hyperlink : Span
    {
        public event RoutedEventHandler Click;
        public Uri NavigateUri { get { return Get<Uri>(); } set { Set(value); } }
        public string TargetName { get { return Get<string>(); } set { Set(value); } }
        internal void RaiseClick() { if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this }); }
    }

    public sealed class InlineCollection : Collection<Inline> { }
}
