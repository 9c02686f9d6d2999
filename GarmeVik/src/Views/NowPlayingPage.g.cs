// Generated part of NowPlayingPage (NowPlayingPage.xaml), in the form the phone build generates.
namespace GarmeVik.Views {
    
    
    public partial class NowPlayingPage : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Grid panoNowPlaying;
        
        internal System.Windows.Controls.ContentControl HeaderNowPlaying;
        
        internal Microsoft.Phone.Controls.Pivot PivotNowPlaying;
        
        internal Microsoft.Phone.Controls.PivotItem NowPlayingContainer;
        
        internal System.Windows.Controls.TextBlock StatusText;
        
        internal System.Windows.Controls.TextBlock Bitrate;
        
        internal System.Windows.Controls.Slider PlaybackSlider;
        
        internal System.Windows.Controls.StackPanel SongArtistPanel;
        
        internal System.Windows.Controls.Image SongArtistPanelImage;
        
        internal System.Windows.Controls.TextBlock refreshNotice;
        
        internal System.Windows.Controls.StackPanel radioPanel;
        
        internal Microsoft.Phone.Controls.PivotItem OnNowContainer;
        
        internal System.Windows.Controls.StackPanel OnNowPanel;
        
        internal System.Windows.Controls.TextBlock OnNowTitle;
        
        internal System.Windows.Controls.TextBlock OnNowAirTime;
        
        internal System.Windows.Controls.TextBlock Description;
        
        internal Microsoft.Phone.Controls.PivotItem OptionsContainer;
        
        internal System.Windows.Controls.ListBox Options;
        
        internal System.Windows.Controls.StackPanel LandscapeLayout;
        
        internal System.Windows.Controls.Grid LoadingScreen;
        
        internal System.Windows.Controls.ProgressBar LoadingScreenIndicator;
        
        internal GarmeVik.Views.NoticePanel NoticePanel;
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/GarmeVik;component/Views/NowPlayingPage.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.panoNowPlaying = ((System.Windows.Controls.Grid)(this.FindName("panoNowPlaying")));
            this.HeaderNowPlaying = ((System.Windows.Controls.ContentControl)(this.FindName("HeaderNowPlaying")));
            this.PivotNowPlaying = ((Microsoft.Phone.Controls.Pivot)(this.FindName("PivotNowPlaying")));
            this.NowPlayingContainer = ((Microsoft.Phone.Controls.PivotItem)(this.FindName("NowPlayingContainer")));
            this.StatusText = ((System.Windows.Controls.TextBlock)(this.FindName("StatusText")));
            this.Bitrate = ((System.Windows.Controls.TextBlock)(this.FindName("Bitrate")));
            this.PlaybackSlider = ((System.Windows.Controls.Slider)(this.FindName("PlaybackSlider")));
            this.SongArtistPanel = ((System.Windows.Controls.StackPanel)(this.FindName("SongArtistPanel")));
            this.SongArtistPanelImage = ((System.Windows.Controls.Image)(this.FindName("SongArtistPanelImage")));
            this.refreshNotice = ((System.Windows.Controls.TextBlock)(this.FindName("refreshNotice")));
            this.radioPanel = ((System.Windows.Controls.StackPanel)(this.FindName("radioPanel")));
            this.OnNowContainer = ((Microsoft.Phone.Controls.PivotItem)(this.FindName("OnNowContainer")));
            this.OnNowPanel = ((System.Windows.Controls.StackPanel)(this.FindName("OnNowPanel")));
            this.OnNowTitle = ((System.Windows.Controls.TextBlock)(this.FindName("OnNowTitle")));
            this.OnNowAirTime = ((System.Windows.Controls.TextBlock)(this.FindName("OnNowAirTime")));
            this.Description = ((System.Windows.Controls.TextBlock)(this.FindName("Description")));
            this.OptionsContainer = ((Microsoft.Phone.Controls.PivotItem)(this.FindName("OptionsContainer")));
            this.Options = ((System.Windows.Controls.ListBox)(this.FindName("Options")));
            this.LandscapeLayout = ((System.Windows.Controls.StackPanel)(this.FindName("LandscapeLayout")));
            this.LoadingScreen = ((System.Windows.Controls.Grid)(this.FindName("LoadingScreen")));
            this.LoadingScreenIndicator = ((System.Windows.Controls.ProgressBar)(this.FindName("LoadingScreenIndicator")));
            this.NoticePanel = ((GarmeVik.Views.NoticePanel)(this.FindName("NoticePanel")));
        }
    }
}
