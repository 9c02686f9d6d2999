// Generated part of TileFront (TileFront.xaml), in the form the phone build generates.
namespace GarmeVik.Helpers.TileControl {
    
    
    public partial class TileFront : System.Windows.Controls.UserControl {
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Image TileImage;
        
        internal System.Windows.Controls.TextBlock TileTitle;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/GarmeVik;component/Helpers/TileControl/TileFront.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.TileImage = ((System.Windows.Controls.Image)(this.FindName("TileImage")));
            this.TileTitle = ((System.Windows.Controls.TextBlock)(this.FindName("TileTitle")));
        }
    }
}
