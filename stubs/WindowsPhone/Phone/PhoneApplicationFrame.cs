// Stand-in of Microsoft.Phone.Controls.PhoneApplicationFrame (and the toolkit's TransitionFrame):
// navigation through the UriMapper to pages made from the app's XAML (x:Class), the back stack,
// the page life cycle, obscuring by the lock screen and orientation changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml;
using WindowsPhone.Host;

namespace Microsoft.Phone.Controls
{
    public class ObscuredEventArgs : EventArgs
    {
        internal ObscuredEventArgs(bool locked) { IsLocked = locked; }
        public bool IsLocked { get; private set; }
    }

    public class PhoneApplicationFrame : Frame
    {
        internal static readonly Uri External = new Uri("app://external/");
        internal static PhoneApplicationFrame Last;   // the frame the host drives

        private readonly List<JournalEntry> _back = new List<JournalEntry>();
        private readonly NavigationService _service;
        private bool _loadAgain;

        public PhoneApplicationFrame()
        {
            _service = new NavigationService(this);
            Last = this;
        }

        public UriMapperBase UriMapper { get; set; }
        public Uri Source { get; private set; }
        public Uri CurrentSource { get; private set; }
        public bool CanGoBack { get { return _back.Count > 0; } }
        public PageOrientation Orientation { get { return Page != null ? Page.Orientation : PageOrientation.PortraitUp; } }

        /// <summary>Most recent first, as the phone lists it.</summary>
        public IEnumerable<JournalEntry> BackStack { get { return Enumerable.Reverse(_back).ToArray(); } }

        public event NavigatedEventHandler Navigated;
        public event NavigatingCancelEventHandler Navigating;
        public event NavigationFailedEventHandler NavigationFailed;
        public event EventHandler<ObscuredEventArgs> Obscured;
        public event EventHandler Unobscured;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        internal PhoneApplicationPage Page { get { return Content as PhoneApplicationPage; } }

        /// <summary>Queued on the UI thread, as the phone navigates asynchronously.</summary>
        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => Go(source, NavigationMode.New, null));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("Cannot go back when CanGoBack is false.");
            Dispatcher.BeginInvoke(GoBackNow);
        }

        internal void GoBackNow()
        {
            if (!CanGoBack) return;
            JournalEntry e = _back[_back.Count - 1];
            _back.RemoveAt(_back.Count - 1);
            Go(e.Source, NavigationMode.Back, e);
        }

        private void Go(Uri uri, NavigationMode mode, JournalEntry entry)
        {
            PhoneApplicationPage old = Page;
            var navigating = new NavigatingCancelEventArgs(uri, mode);
            if (Navigating != null) Navigating(this, navigating);
            if (old != null && !navigating.Cancel) old.RaiseNavigatingFrom(navigating);
            if (navigating.Cancel) {
                if (mode == NavigationMode.Back) _back.Add(entry);
                HostLog.Print("navigation cancelled: {0}", uri);
                return;
            }
            PhoneApplicationPage page;
            try {
                page = entry != null && entry.Page != null ? entry.Page : MakePage(uri, entry != null ? entry.State : null);
            } catch (Exception e) {
                HostLog.Print("navigation failed: {0} ({1})", uri, e.Message);
                var failed = new NavigationFailedEventArgs(uri, e);
                if (NavigationFailed != null) NavigationFailed(this, failed);
                return;
            }
            var args = new NavigationEventArgs(page, uri, mode);
            if (old != null) {
                old.RaiseNavigatedFrom(args);
                if (mode == NavigationMode.New) _back.Add(new JournalEntry(CurrentSource, old));
            }
            Source = CurrentSource = uri;
            Content = page;
            HostLog.Print("navigated{0}: {1} ({2})", mode == NavigationMode.Back ? " back" : "", uri, page.GetType().Name);
            if (Navigated != null) Navigated(this, args);
            page.RaiseNavigatedTo(args);
            if (_loadAgain) { _loadAgain = false; Dispatcher.BeginInvoke(RaiseLoaded); }
        }

        // The page that the mapped uri's XAML names by its x:Class, from the app's assembly.
        private PhoneApplicationPage MakePage(Uri uri, IDictionary<string, object> state)
        {
            Uri mapped = UriMapper != null ? UriMapper.MapUri(uri) : uri;
            string path = mapped.OriginalString.Split('?', '#')[0];
            int c = path.IndexOf(";component/");
            if (c >= 0) path = path.Substring(c + ";component".Length);
            Assembly asm = Application.Current.GetType().Assembly;
            string cls = null;
            using (Stream s = asm.GetManifestResourceStream(path.TrimStart('/'))) {
                if (s == null) throw new InvalidOperationException("No XAML was found at the location '" + path + "'.");
                using (XmlReader r = XmlReader.Create(s)) {
                    r.MoveToContent();
                    cls = r.GetAttribute("Class", "http://schemas.microsoft.com/winfx/2006/xaml");
                }
            }
            Type t = cls == null ? null : asm.GetType(cls);
            if (t == null || !typeof(PhoneApplicationPage).IsAssignableFrom(t))
                throw new InvalidOperationException("The XAML at '" + path + "' names no page class (" + cls + ").");
            PhoneApplicationPage page = null;
            try {
                page = (PhoneApplicationPage)Activator.CreateInstance(t);
            } catch (TargetInvocationException e) {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            page.NavigationService = _service;
            page.NavigationContext = NavigationContext.FromUri(mapped);
            if (state != null) page.State = state;
            return page;
        }

        // Host-only: what the phone does around the page.

        /// <summary>The back key: the page may cancel; else back, or false when the app closes.</summary>
        internal bool PressBack()
        {
            PhoneApplicationPage page = Page;
            if (page != null && page.RaiseBackKeyPress()) {
                HostLog.Print("back: cancelled by the page");
                return true;
            }
            if (!CanGoBack) return false;
            GoBackNow();
            return true;
        }

        /// <summary>The app leaves the screen (Start, a launcher, the lock screen).</summary>
        internal void LeaveForExternal()
        {
            if (Page != null) Page.RaiseNavigatedFrom(new NavigationEventArgs(null, External, NavigationMode.New));
        }

        /// <summary>
        /// The app comes back. Tombstoned: each page is made again from its uri with its State
        /// (the current one now, the others when the back key reaches them).
        /// </summary>
        internal void ReturnFromExternal(bool tombstoned)
        {
            PhoneApplicationPage page = Page;
            if (page == null) return;
            if (tombstoned) {
                foreach (JournalEntry e in _back) {
                    if (e.Page != null) e.State = e.Page.State;
                    e.Page = null;
                }
                try {
                    page = MakePage(CurrentSource, page.State);
                } catch (Exception e) {
                    HostLog.Print("navigation failed: {0} ({1})", CurrentSource, e.Message);
                    return;
                }
                Content = page;
            }
            HostLog.Print("returned: {0} ({1})", CurrentSource, page.GetType().Name);
            var args = new NavigationEventArgs(page, CurrentSource, NavigationMode.Back);
            if (Navigated != null) Navigated(this, args);
            page.RaiseNavigatedTo(args);
            if (tombstoned) Dispatcher.BeginInvoke(RaiseLoaded);   // the new process's frame loads
        }

        /// <summary>The app starts again in this process: no pages; the frame loads again after the first.</summary>
        internal void Restart()
        {
            _back.Clear();
            Content = null;
            Source = CurrentSource = null;
            _loadAgain = true;
        }

        internal void RaiseObscured(bool locked) { if (Obscured != null) Obscured(this, new ObscuredEventArgs(locked)); }
        internal void RaiseUnobscured() { if (Unobscured != null) Unobscured(this, EventArgs.Empty); }

        /// <summary>Turns the phone; the page follows if it supports landscape. Returns the page's orientation.</summary>
        internal PageOrientation Rotate()
        {
            PhoneApplicationPage page = Page;
            if (page == null || page.SupportedOrientations == SupportedPageOrientation.Portrait) return Orientation;
            PageOrientation o = (page.Orientation & PageOrientation.Landscape) != 0 ? PageOrientation.PortraitUp : PageOrientation.LandscapeLeft;
            page.RaiseOrientationChanged(o);
            if (OrientationChanged != null) OrientationChanged(this, new OrientationChangedEventArgs(o));
            return o;
        }
    }

    /// <summary>
    /// The body is empty, so this frame navigates exactly as PhoneApplicationFrame does. The
    /// toolkit's TransitionFrame plays page transition animations between navigations, and this
    /// stub plays none.
    /// </summary>
    public class TransitionFrame : PhoneApplicationFrame
    {
    }
}
