// Generated part of AdControl (AdControl.xaml), in the form the phone build generates.
namespace Ads {
    
    
    public partial class AdControl : System.Windows.Controls.UserControl {
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal Microsoft.Phone.Controls.WebBrowser wb;
        
        internal System.Windows.Controls.Image AdImage;
        
        internal System.Windows.Controls.TextBlock AdText;
        
        internal ImageTools.Controls.AnimatedImage AdGifImage;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/GarmeVik;component/Ads/AdControl.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.wb = ((Microsoft.Phone.Controls.WebBrowser)(this.FindName("wb")));
            this.AdImage = ((System.Windows.Controls.Image)(this.FindName("AdImage")));
            this.AdText = ((System.Windows.Controls.TextBlock)(this.FindName("AdText")));
            this.AdGifImage = ((ImageTools.Controls.AnimatedImage)(this.FindName("AdGifImage")));
        }
    }
}
