// Stand-in of System.Windows.Navigation (Silverlight for Windows Phone): uri mapping, the
// navigation context with its unescaped query string, the navigation service and event data.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Microsoft.Phone.Controls;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object content, Uri uri, NavigationMode mode)
        {
            Content = content;
            Uri = uri;
            NavigationMode = mode;
        }

        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        internal NavigatingCancelEventArgs(Uri uri, NavigationMode mode)
        {
            Uri = uri;
            NavigationMode = mode;
        }

        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception e)
        {
            Uri = uri;
            Exception = e;
        }

        public Uri Uri { get; private set; }
        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> query) { QueryString = query; }

        public IDictionary<string, string> QueryString { get; private set; }

        // "?a=1&b=x%20y" into a=1, b="x y" (values unescaped as the phone does).
        internal static NavigationContext FromUri(Uri uri)
        {
            var q = new Dictionary<string, string>();
            string s = uri.OriginalString;
            int i = s.IndexOf('?');
            if (i >= 0) {
                foreach (string pair in s.Substring(i + 1).Split('&')) {
                    if (pair.Length == 0) continue;
                    int eq = pair.IndexOf('=');
                    string k = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                    q[k] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }
            return new NavigationContext(q);
        }
    }

    public sealed class JournalEntry
    {
        internal JournalEntry(Uri source, PhoneApplicationPage page) { Source = source; Page = page; }

        public Uri Source { get; private set; }
        internal PhoneApplicationPage Page;       // null once tombstoned: made again on return
        internal IDictionary<string, object> State;
    }

    /// <summary>The page's and the frame's way to navigate; the frame does the work.</summary>
    public sealed class NavigationService
    {
        private readonly PhoneApplicationFrame _frame;

        internal NavigationService(PhoneApplicationFrame frame) { _frame = frame; }

        /// <summary>
        /// Only Navigate, GoBack and CanGoBack are passed on to the frame here. The phone's
        /// NavigationService also has GoForward, RemoveBackEntry, BackStack and the Source and
        /// CurrentSource properties, and this stub has none of them.
        /// </summary>
        public bool Navigate(Uri source) { return _frame.Navigate(source); }
        public void GoBack() { _frame.GoBack(); }
        public bool CanGoBack { get { return _frame.CanGoBack; } }
    }

    public abstract class UriMapperBase : DependencyObject
    {
        public abstract Uri MapUri(Uri uri);
    }

    [Markup.ContentProperty("UriMappings")]
    public class UriMapper : UriMapperBase
    {
        private readonly Collection<UriMapping> _mappings = new Collection<UriMapping>();

        public Collection<UriMapping> UriMappings { get { return _mappings; } }

        /// <summary>The first mapping that matches, else the uri as it is.</summary>
        public override Uri MapUri(Uri uri)
        {
            foreach (UriMapping m in _mappings) {
                Uri mapped = m.MapUri(uri);
                if (mapped != null) return mapped;
            }
            return uri;
        }
    }

    public sealed class UriMapping : DependencyObject
    {
        public Uri Uri { get; set; }
        public Uri MappedUri { get; set; }

        /// <summary>
        /// Matches the uri's path against Uri ("/Play/id/{id}": each {name} takes any text, even
        /// none) and puts the values into MappedUri; the uri's own query is added. Null: no match.
        /// </summary>
        public Uri MapUri(Uri uri)
        {
            if (Uri == null || MappedUri == null) return null;
            string s = uri.OriginalString;
            int q = s.IndexOf('?');
            string path = q < 0 ? s : s.Substring(0, q), query = q < 0 ? "" : s.Substring(q + 1);
            var names = new List<string>();
            string pattern = "^" + Regex.Replace(Regex.Escape(Uri.OriginalString), @"\\\{(\w+)}", m => {
                names.Add(m.Groups[1].Value);
                return "(.*?)";
            }) + "$";
            Match match = Regex.Match(path, pattern, RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            string result = MappedUri.OriginalString;
            for (int i = 0; i < names.Count; i++) result = result.Replace("{" + names[i] + "}", match.Groups[i + 1].Value);
            if (query.Length > 0) result += (result.Contains("?") ? "&" : "?") + query;
            return new Uri(result, UriKind.Relative);
        }
    }
}
