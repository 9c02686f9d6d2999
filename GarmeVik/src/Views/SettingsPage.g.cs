// Generated part of SettingsPage (SettingsPage.xaml), in the form the phone build generates.
namespace GarmeVik.Views {
    
    
    public partial class SettingsPage : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.TextBlock ApplicationTitle;
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal System.Windows.Controls.TextBlock playWhenLockedTb;
        
        internal System.Windows.Controls.CheckBox playWhenLockedCheckbox;
        
        internal System.Windows.Controls.TextBlock disableAutolockTb;
        
        internal System.Windows.Controls.CheckBox disableAutolockCheckbox;
        
        internal System.Windows.Controls.TextBlock useFmTunerTb;
        
        internal System.Windows.Controls.CheckBox useFmTunerCheckbox;
        
        internal System.Windows.Controls.TextBlock useGPSTb;
        
        internal System.Windows.Controls.CheckBox useGPSCheckbox;
        
        internal System.Windows.Controls.TextBlock enableDebugLogTb;
        
        internal System.Windows.Controls.CheckBox enableDebugLogCheckbox;
        
        internal System.Windows.Controls.Button SendLogLink;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/GarmeVik;component/Views/SettingsPage.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.ApplicationTitle = ((System.Windows.Controls.TextBlock)(this.FindName("ApplicationTitle")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.playWhenLockedTb = ((System.Windows.Controls.TextBlock)(this.FindName("playWhenLockedTb")));
            this.playWhenLockedCheckbox = ((System.Windows.Controls.CheckBox)(this.FindName("playWhenLockedCheckbox")));
            this.disableAutolockTb = ((System.Windows.Controls.TextBlock)(this.FindName("disableAutolockTb")));
            this.disableAutolockCheckbox = ((System.Windows.Controls.CheckBox)(this.FindName("disableAutolockCheckbox")));
            this.useFmTunerTb = ((System.Windows.Controls.TextBlock)(this.FindName("useFmTunerTb")));
            this.useFmTunerCheckbox = ((System.Windows.Controls.CheckBox)(this.FindName("useFmTunerCheckbox")));
            this.useGPSTb = ((System.Windows.Controls.TextBlock)(this.FindName("useGPSTb")));
            this.useGPSCheckbox = ((System.Windows.Controls.CheckBox)(this.FindName("useGPSCheckbox")));
            this.enableDebugLogTb = ((System.Windows.Controls.TextBlock)(this.FindName("enableDebugLogTb")));
            this.enableDebugLogCheckbox = ((System.Windows.Controls.CheckBox)(this.FindName("enableDebugLogCheckbox")));
            this.SendLogLink = ((System.Windows.Controls.Button)(this.FindName("SendLogLink")));
        }
    }
}
