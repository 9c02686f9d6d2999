// Stand-in of Microsoft.Phone.Controls.PhoneApplicationPage: the page life cycle the frame drives
// (OnNavigatedTo/From, OnBackKeyPress, orientation), its navigation context, State and app bar.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    [Flags]
    public enum PageOrientation
    {
        None = 0, Portrait = 1, Landscape = 2,
        PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34
    }

    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation) { Orientation = orientation; }
        public PageOrientation Orientation { get; private set; }
    }

    public class PhoneApplicationPage : Page
    {
        public PhoneApplicationPage()
        {
            State = new Dictionary<string, object>();
            SupportedOrientations = SupportedPageOrientation.Portrait;
            Orientation = PageOrientation.PortraitUp;
        }

        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public IDictionary<string, object> State { get; internal set; }
        public IApplicationBar ApplicationBar { get; set; }
        public PageOrientation Orientation { get; set; }
        public SupportedPageOrientation SupportedOrientations { get; set; }

        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }

        /// <summary>
        /// This stub has no BackKeyPress event and this method is empty, so only an override can
        /// cancel the back key. The phone's page raises its BackKeyPress event from here, so
        /// handlers attached to that event would also be called there.
        /// </summary>
        protected virtual void OnBackKeyPress(CancelEventArgs e) { }

        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            if (OrientationChanged != null) OrientationChanged(this, e);
        }

        // Host-only: the frame calls these.
        internal void RaiseNavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void RaiseNavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void RaiseNavigatingFrom(NavigatingCancelEventArgs e) { OnNavigatingFrom(e); }

        internal bool RaiseBackKeyPress()
        {
            var e = new CancelEventArgs();
            OnBackKeyPress(e);
            return e.Cancel;
        }

        internal void RaiseOrientationChanged(PageOrientation o)
        {
            Orientation = o;
            OnOrientationChanged(new OrientationChangedEventArgs(o));
        }
    }
}
