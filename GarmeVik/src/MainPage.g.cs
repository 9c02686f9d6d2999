// Generated part of MainPage (MainPage.xaml), in the form the phone build generates.
namespace GarmeVik {
    
    
    public partial class MainPage : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.StackPanel home;
        
        internal System.Windows.Controls.Image Logo;
        
        internal System.Windows.Controls.TextBox SearchQueryText;
        
        internal System.Windows.Controls.StackPanel lastPlayed;
        
        internal System.Windows.Controls.TextBlock lastPlayedText;
        
        internal System.Windows.Controls.Button lastPlayedContent;
        
        internal System.Windows.Controls.TextBlock presetsText;
        
        internal System.Windows.Controls.ListBox presetNodes;
        
        internal System.Windows.Controls.TextBlock browseText;
        
        internal System.Windows.Controls.StackPanel explorePanel;
        
        internal System.Windows.Controls.TextBlock PageTitle;
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal System.Windows.Controls.StackPanel BrowsePanel;
        
        internal Ads.AdControl Ad;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/GarmeVik;component/MainPage.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.home = ((System.Windows.Controls.StackPanel)(this.FindName("home")));
            this.Logo = ((System.Windows.Controls.Image)(this.FindName("Logo")));
            this.SearchQueryText = ((System.Windows.Controls.TextBox)(this.FindName("SearchQueryText")));
            this.lastPlayed = ((System.Windows.Controls.StackPanel)(this.FindName("lastPlayed")));
            this.lastPlayedText = ((System.Windows.Controls.TextBlock)(this.FindName("lastPlayedText")));
            this.lastPlayedContent = ((System.Windows.Controls.Button)(this.FindName("lastPlayedContent")));
            this.presetsText = ((System.Windows.Controls.TextBlock)(this.FindName("presetsText")));
            this.presetNodes = ((System.Windows.Controls.ListBox)(this.FindName("presetNodes")));
            this.browseText = ((System.Windows.Controls.TextBlock)(this.FindName("browseText")));
            this.explorePanel = ((System.Windows.Controls.StackPanel)(this.FindName("explorePanel")));
            this.PageTitle = ((System.Windows.Controls.TextBlock)(this.FindName("PageTitle")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.BrowsePanel = ((System.Windows.Controls.StackPanel)(this.FindName("BrowsePanel")));
            this.Ad = ((Ads.AdControl)(this.FindName("Ad")));
        }
    }
}
