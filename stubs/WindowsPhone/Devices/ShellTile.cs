// Stand-in of the phone's start-screen tiles (Microsoft.Phone.Shell.ShellTile and its data): the
// app's primary tile ("/") is always first; Create pins a secondary tile, Update changes the data
// that is set (null keeps the old value). The host prints them.
using System;
using System.Collections.Generic;
using System.Linq;
using WindowsPhone.Host;

namespace Microsoft.Phone.Shell
{
    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    /// <summary>
    /// The phone's StandardTileData also has Count, BackTitle and BackBackgroundImage, but this
    /// stub keeps only Title, BackgroundImage and BackContent.
    /// </summary>
    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }
        public string BackContent { get; set; }
    }

    /// <summary>
    /// Unlike the phone's ShellTile, this stub has no Delete. A pinned tile stays in the list until
    /// the host calls Reset.
    /// </summary>
    public sealed class ShellTile
    {
        private static readonly List<ShellTile> _tiles = new List<ShellTile>();
        private readonly StandardTileData _data = new StandardTileData();

        static ShellTile()
        {
            Reset();
        }

        private ShellTile(Uri uri)
        {
            NavigationUri = uri;
        }

        public Uri NavigationUri { get; private set; }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { lock (_tiles) { return _tiles.ToArray(); } }
        }

        /// <summary>Pins a secondary tile; the phone then shows the start screen, leaving the app.</summary>
        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            if (navigationUri == null || navigationUri.IsAbsoluteUri) {
                throw new ArgumentException("A tile's navigation uri must be relative.", "navigationUri");
            }
            if (!(initialData is StandardTileData)) {
                throw new ArgumentException("StandardTileData expected.", "initialData");
            }
            var tile = new ShellTile(navigationUri);
            lock (_tiles) {
                if (_tiles.Any(t => t.NavigationUri.ToString() == navigationUri.ToString())) {
                    throw new InvalidOperationException("Tiles can only be created once: " + navigationUri);
                }
                tile.Merge((StandardTileData)initialData);
                _tiles.Add(tile);
            }
            WindowsPhone.Host.Devices.ShowLauncher("[tile] pinned " + tile);
        }

        public void Update(ShellTileData data)
        {
            lock (_tiles) {
                Merge((StandardTileData)data);
            }
            HostLog.Print("[tile] updated {0}", this);
        }

        private void Merge(StandardTileData data)
        {
            _data.Title = data.Title ?? _data.Title;
            _data.BackgroundImage = data.BackgroundImage ?? _data.BackgroundImage;
            _data.BackContent = data.BackContent ?? _data.BackContent;
        }

        public override string ToString()
        {
            return string.Format("{0} title={1} image={2} back={3}", NavigationUri, _data.Title, _data.BackgroundImage, _data.BackContent);
        }

        internal static void Reset()
        {
            lock (_tiles) {
                _tiles.Clear();
                _tiles.Add(new ShellTile(new Uri("/", UriKind.Relative)));
            }
        }
    }
}
