// Generated part of AccountPage (AccountPage.xaml), in the form the phone build generates.
namespace GarmeVik.Views {
    
    
    public partial class AccountPage : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.StackPanel TitlePanel;
        
        internal System.Windows.Controls.Image Logo;
        
        internal System.Windows.Controls.TextBlock PageTitle;
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal System.Windows.Controls.TextBlock ErrorMessage;
        
        internal System.Windows.Controls.StackPanel NoAccount;
        
        internal System.Windows.Controls.TextBlock RenlaLixCode;
        
        internal System.Windows.Controls.StackPanel ConfiguredAccount;
        
        internal System.Windows.Controls.TextBlock RenlaLixUsername;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/GarmeVik;component/Views/AccountPage.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.TitlePanel = ((System.Windows.Controls.StackPanel)(this.FindName("TitlePanel")));
            this.Logo = ((System.Windows.Controls.Image)(this.FindName("Logo")));
            this.PageTitle = ((System.Windows.Controls.TextBlock)(this.FindName("PageTitle")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.ErrorMessage = ((System.Windows.Controls.TextBlock)(this.FindName("ErrorMessage")));
            this.NoAccount = ((System.Windows.Controls.StackPanel)(this.FindName("NoAccount")));
            this.RenlaLixCode = ((System.Windows.Controls.TextBlock)(this.FindName("RenlaLixCode")));
            this.ConfiguredAccount = ((System.Windows.Controls.StackPanel)(this.FindName("ConfiguredAccount")));
            this.RenlaLixUsername = ((System.Windows.Controls.TextBlock)(this.FindName("RenlaLixUsername")));
        }
    }
}
