// Stand-in of the phone's AudioTrack: properties change only between BeginEdit and EndEdit. The agent
// is given the app's own track object, so its edits are what the app's Track shows.
using System;

namespace Microsoft.Phone.BackgroundAudio
{
    public class AudioTrack
    {
        private bool _editing;
        private string _artist;
        private string _tag;
        private EnabledPlayerControls _playerControls;

        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt)
        {
            Source = source;
            _artist = artist;
        }

        public Uri Source { get; private set; }

        public TimeSpan Duration { get; internal set; }

        public string Artist
        {
            get { return _artist; }
            set { CheckEdit(); _artist = value; }
        }

        public string Tag
        {
            get { return _tag; }
            set { CheckEdit(); _tag = value; }
        }

        public EnabledPlayerControls PlayerControls
        {
            get { return _playerControls; }
            set { CheckEdit(); _playerControls = value; }
        }

        public void BeginEdit()
        {
            _editing = true;
        }

        public void EndEdit()
        {
            _editing = false;
        }

        private void CheckEdit()
        {
            if (!_editing)
                throw new InvalidOperationException("The track is not being edited: call BeginEdit first.");
        }
    }
}
