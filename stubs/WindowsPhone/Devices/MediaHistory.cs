// Stand-in of the Music+Videos hub (Microsoft.Devices.MediaHistory): keeps the app's now-playing item
// and its recent plays, each with its PlayerContext, which the hub hands back as the query string of
// the app's start page when the item is tapped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WindowsPhone.Host;

namespace Microsoft.Devices
{
    public class MediaHistoryItem
    {
        public MediaHistoryItem()
        {
            PlayerContext = new Dictionary<string, string>();
        }

        public static int MaxImageSize { get { return 16 * 1024; } }

        public string Title { get; set; }
        public string Source { get; set; }
        public Stream ImageStream { get; set; }
        public IDictionary<string, string> PlayerContext { get; private set; }

        internal long ImageBytes;

        /// <summary>The uri the hub starts the app with when this item is tapped.</summary>
        internal string LaunchUri
        {
            get {
                return "/MainPage.xaml?" + string.Join("&", PlayerContext.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value ?? "")));
            }
        }

        public override string ToString()
        {
            return string.Format("'{0}' {1} ({2} image bytes)", Title, LaunchUri, ImageBytes);
        }
    }

    public sealed class MediaHistory
    {
        private static readonly MediaHistory _instance = new MediaHistory();
        private readonly List<MediaHistoryItem> _recent = new List<MediaHistoryItem>();
        private MediaHistoryItem _nowPlaying;

        private MediaHistory()
        {
        }

        public static MediaHistory Instance
        {
            get { return _instance; }
        }

        public MediaHistoryItem NowPlaying
        {
            get { return _nowPlaying; }
            set {
                Check(value);
                _nowPlaying = value;
                HostLog.Print("[hub] now playing {0}", value);
            }
        }

        public void WriteRecentPlay(MediaHistoryItem item)
        {
            Check(item);
            lock (_recent) {
                _recent.RemoveAll(i => i.Title == item.Title);
                _recent.Insert(0, item);
            }
            HostLog.Print("[hub] recent {0}", item);
        }

        /// <summary>The hub's rules for an item: a title, a Source (empty), a context and an image of at most MaxImageSize bytes.</summary>
        private static void Check(MediaHistoryItem item)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (string.IsNullOrEmpty(item.Title)) throw new ArgumentException("Title must be set.");
            if (item.Source == null) throw new ArgumentException("Source must be set.");
            if (item.PlayerContext.Count == 0) throw new ArgumentException("PlayerContext must not be empty.");
            if (item.ImageStream == null) throw new ArgumentNullException("ImageStream");
            long bytes = item.ImageStream.Length - item.ImageStream.Position;
            if (bytes > MediaHistoryItem.MaxImageSize) throw new ArgumentException("ImageStream is larger than MaxImageSize.");
            item.ImageBytes = bytes;
        }

        internal void Print()
        {
            HostLog.Print("[hub] now playing: {0}", (object)_nowPlaying ?? "none");
            lock (_recent) {
                foreach (MediaHistoryItem i in _recent) HostLog.Print("[hub] history: {0}", i);
            }
        }

        internal void Reset()
        {
            _nowPlaying = null;
            lock (_recent) { _recent.Clear(); }
        }
    }
}
