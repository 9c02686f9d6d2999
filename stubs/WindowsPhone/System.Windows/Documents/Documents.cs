// Stand-in of System.Windows.Documents: text runs of a TextBlock.
using System.Collections.ObjectModel;
using System.Windows.Markup;

namespace System.Windows.Documents
{
    public abstract class Inline : DependencyObject
    {
        internal virtual string PlainText { get { return ""; } }
    }

    [ContentProperty("Text")]
    public sealed class Run : Inline
    {
        public string Text { get { return Get(""); } set { Set(value); } }
        internal override string PlainText { get { return Text; } }
    }

    public sealed class InlineCollection : Collection<Inline> { }
}
