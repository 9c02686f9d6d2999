/*
 * Holds the track that is playing, parsed from a stream title, and raises change notifications on
 * the UI dispatcher. FromStreamTitle splits the title into name and artist. When both are
 * non-empty it asks LastFm for album art, and otherwise it clears AlbumArtUrl. Each text setter
 * also notifies IsNotEmpty, so bindings on it stay in step. IsExpired relies on callers setting
 * LastUpdated.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace GarmeVik.Services
{
    public class Song : INotifyPropertyChanged
    {
        private static readonly int TIMEOUT = 120;
        private string _name;
        private string _artist;
        private string _albumArtUrl;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (value != _name)
                {
                    _name = value;
                    NotifyPropertyChanged("Name");
                    NotifyPropertyChanged("IsNotEmpty");
                }
            }
        }

        public string Artist
        {
            get
            {
                return _artist;
            }
            set
            {
                if (value != _artist)
                {
                    _artist = value;
                    NotifyPropertyChanged("Artist");
                    NotifyPropertyChanged("IsNotEmpty");
                }
            }
        }

        public string AlbumArtUrl
        {
            get
            {
                return _albumArtUrl;
            }
            set
            {
                if (value != _albumArtUrl)
                {
                    _albumArtUrl = value;
                    NotifyPropertyChanged("AlbumArtUrl");
                    NotifyPropertyChanged("IsNotEmpty");
                }
            }
        }

        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// With LastUpdated at MinValue, as after Reset, the song never expires. Otherwise it is
        /// expired once more than 120 seconds have passed, so 121 seconds counts as expired.
        /// </summary>
        public bool IsExpired { get { return (DateTime.MinValue !=  LastUpdated) ? (DateTime.Now.Subtract(LastUpdated).TotalSeconds > TIMEOUT) : false; } }
        
        public Song()
        {
            Reset();
        }

        public void FromStreamTitle(string title)
        {
            // "X - Song|Band_" gives Name "Song" and Artist "Band". Text before " - " and after
            // '_' is ignored.
            Regex expr = new Regex(@" - ([^|]+)\|([^_]+)_");
            string newName, newArtist;
            if (expr.IsMatch(title))
            {
                Match m = expr.Match(title);
                newName = m.Groups[1].Value;
                newArtist = m.Groups[2].Value;
            }
            else if (title.IndexOf(" - ") > -1)
            {
                int i = title.IndexOf(" - ");
                // "Band - Song CD: 2 - Remix" becomes Artist "Band" and Name "Song". The cuts
                // below remove "CD:" and then any second " - " with the text after it.
                newArtist = title.Substring(0, i).Trim();
                newName = title.Substring(i + 3).Trim();

                if ((i = newArtist.IndexOf("CD:")) > -1)
                    newArtist = newArtist.Substring(0, i).Trim();
                if ((i = newName.IndexOf("CD:")) > -1)
                    newName = newName.Substring(0, i).Trim();
                if ((i = newName.IndexOf(" - ")) > -1)
                    newName = newName.Substring(0, i).Trim();
            }
            else if (title.IndexOf("|") > -1)
            {
                int i = title.IndexOf("|");
                // "Band|Song" puts the artist before the pipe, which is the reverse of the regex
                // case.
                newArtist = title.Substring(0, i).Trim();
                newName = title.Substring(i + 1).Trim();
            }
            else
            {
                newName = title;
                newArtist = "";
            }

            // An unchanged title returns here, so album art is not requested again for the same
            // track.
            if (newName == Name && newArtist == Artist)
                return;

            Name = newName;
            Artist = newArtist;

            if (!String.IsNullOrEmpty(Name) && !String.IsNullOrEmpty(Artist))
            {
                GetAlbumArt();
            } else
            {
                AlbumArtUrl = "";
            }
        }

        public bool IsNotEmpty { get { return !IsEmpty(); } }

        public bool IsEmpty()
        {
            // Both values must be exactly "", so null in either one counts as not empty.
            return Name == "" && Artist == "";
        }

        public void Reset()
        {
            LastUpdated = DateTime.MinValue;
            Name = "";
            Artist = "";
            AlbumArtUrl = "";
        }

        public void GetAlbumArt()
        {
            LastFm.GetTrackInfo(Artist, Name,
                url =>
                {
                    // The URL is "" when Last.fm returns no image list.
                    AlbumArtUrl = url;
                },
                e =>
                {
                    AlbumArtUrl = "";
                });
        }

        public override string ToString()
        {
            return Artist + " - " + Name;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (null != handler)
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => handler(this, new PropertyChangedEventArgs(propertyName)));
        }

        public event PropertyChangedEventHandler PropertyChanged = (d, e) => { };
    }
}
