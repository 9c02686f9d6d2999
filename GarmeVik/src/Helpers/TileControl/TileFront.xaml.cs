using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GarmeVik.Helpers.TileControl
{
    /// <summary>
    /// Front of a start-screen tile: the station logo with its title over it, drawn into a
    /// WriteableBitmap by TilesHelper.
    /// </summary>
    public partial class TileFront : UserControl
    {
        public TileFront()
        {
            InitializeComponent();
        }

        public void Initialize(BitmapImage image, string title)
        {
            TileImage.Source = image;
            TileTitle.Text = title;
        }
    }
}
