/*
 * Shows a radio station or program, starts it playing, and keeps the header, song/artist panel,
 * status text, app bar and pinned Start tile in step with the app-wide player. On load, the query
 * string gives a guide id that LoadForId resolves from an in-memory cache or isolated storage
 * settings; it may start playback and then calls Describe, whose asynchronous callback replaces
 * CurrentElement, sets Schedule and inserts lineup, twitter and related pivot items. Player
 * events, attached in OnNavigatedTo and detached in OnNavigatedFrom, are queued to the dispatcher
 * and drive UpdatePlayerStatusDisplay and UpdateProgressDisplay. UpdatePage and UpdateMeta form
 * the shared refresh path after localization, schedule, song or preset changes, and UpdateMeta
 * also redraws the pinned tile. The constructor must run InitAppBar before any refresh, because
 * UpdatePage, UpdatePreset and UpdatePlayStop write to its buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

using GarmeVik.Services;
using GarmeVik.Controllers;
using GarmeVik.Streaming;
using GarmeVik.Utils;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;

using Microsoft.Phone.Reactive;

namespace GarmeVik.Views
{
    /// <summary>
    /// Page showing the details and playback status of a station or program.
    /// </summary>
    public partial class NowPlayingPage : PhoneApplicationPage
    {
        /// <summary>
        /// App-wide player shared with other pages; this page reads its state to decide whether the
        /// listing shown is the one playing, and listens to its events only while the page is
        /// active.
        /// </summary>
        Player _player;
        GarmeVikSettings _settings;
        Localization _L;
        /// <summary>
        /// Guide node resolved by LoadForId from the cache or storage; it stays null when neither
        /// has the id, and then the play button can only act when IsNowPlaying is already true.
        /// </summary>
        RadioGuideNode _playable;
        ApplicationBarIconButton AppBarPlayButton;
        ApplicationBarIconButton AppBarPresetsButton;
        /// <summary>
        /// Created only by LoadForId when the node has an FM frequency above 1.0, so it stays null
        /// for other listings, and UpdateFMButton checks for that.
        /// </summary>
        ApplicationBarIconButton AppBarStreamFMButton;
        ApplicationBarIconButton AppBarPinToStartButton;
        /// <summary>
        /// True when the query string carries an IsLineup key with any value; the app bar is then
        /// hidden and UpdatePage always shows the stop icon.
        /// </summary>
        bool IsLineUp;

        /// <summary>
        /// Wrapper that gives the twitter pivot's data template a Data property to bind the search
        /// results to.
        /// </summary>
        public class DataContent
        {
            public IEnumerable<Twit> Data
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Set to true by UpdatePlayerStatusDisplay only while the player is buffering, fetching a
        /// playlist or opening; every other path sets it back to false.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register("IsLoading", typeof(bool), typeof(NowPlayingPage), new PropertyMetadata(false));

        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        /// <summary>
        /// Null until LoadForId runs, so UpdateMeta and UpdatePage return early before then;
        /// LoadForId first sets a bare node holding only the guide id, and Describe later swaps in
        /// the full listing from the service.
        /// </summary>
        public static readonly DependencyProperty CurrentElementProperty =
            DependencyProperty.Register("CurrentElement", typeof(RadioListingNode), typeof(NowPlayingPage), new PropertyMetadata(null));

        public RadioListingNode CurrentElement
        {
            get { return (RadioListingNode)GetValue(CurrentElementProperty); }
            set { SetValue(CurrentElementProperty, value); }
        }

        /// <summary>
        /// Set by Describe to a new Schedule when the station has one, or to null otherwise; each
        /// change of value triggers OnScheduleChanged.
        /// </summary>
        public static readonly DependencyProperty ScheduleProperty =
            DependencyProperty.Register("Schedule", typeof(Schedule), 
            typeof(NowPlayingPage), 
            new PropertyMetadata(null, OnScheduleChanged));
        
        public Schedule Schedule
        {
            get { return (Schedule)GetValue(ScheduleProperty); }
            set { SetValue(ScheduleProperty, value); }
        }

        /// <summary>
        /// Runs on each change of the Schedule value, including a change to null, so the meta shown
        /// follows both a new schedule and its removal.
        /// </summary>
        private static void OnScheduleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Log.WriteLine("OnScheduleChanged");
            NowPlayingPage nowPlayingPage = obj as NowPlayingPage;
            nowPlayingPage.UpdateMeta();
        }

        /// <summary>
        /// Copy of Schedule.IsCurrent, recomputed at the start of every UpdateMeta; false while no
        /// schedule is set.
        /// </summary>
        public static readonly DependencyProperty IsCurrentProperty =
            DependencyProperty.Register("IsCurrent", typeof(bool), typeof(NowPlayingPage), new PropertyMetadata(false));

        public bool IsCurrent
        {
            get { return (bool)GetValue(IsCurrentProperty); }
            set { SetValue(IsCurrentProperty, value); }
        }

        /// <summary>
        /// True only when a schedule with a non-empty Lineup is set; recomputed in UpdateMeta.
        /// </summary>
        public static readonly DependencyProperty HasLineupProperty =
            DependencyProperty.Register("HasLineup", typeof(bool), typeof(NowPlayingPage), new PropertyMetadata(false));

        public bool HasLineup
        {
            get { return (bool)GetValue(HasLineupProperty); }
            set { SetValue(HasLineupProperty, value); }
        }

        /// <summary>
        /// MetaImageUrl, MetaTitle and MetaSubtitle are the three values UpdateMeta writes, taken
        /// from the playing song, the on-now schedule entry or the listing itself.
        /// </summary>
        public static readonly DependencyProperty MetaImageUrlProperty =
            DependencyProperty.Register("MetaImageUrl", typeof(string), typeof(NowPlayingPage), new PropertyMetadata(""));

        public string MetaImageUrl
        {
            get { return (string)GetValue(MetaImageUrlProperty); }
            set { SetValue(MetaImageUrlProperty, value); }
        }

        public static readonly DependencyProperty MetaTitleProperty =
            DependencyProperty.Register("MetaTitle", typeof(string), typeof(NowPlayingPage), new PropertyMetadata(""));

        public string MetaTitle
        {
            get { return (string)GetValue(MetaTitleProperty); }
            set { SetValue(MetaTitleProperty, value); }
        }

        public static readonly DependencyProperty MetaSubtitleProperty =
            DependencyProperty.Register("MetaSubtitle", typeof(string), typeof(NowPlayingPage), new PropertyMetadata(""));

        public string MetaSubtitle
        {
            get { return (string)GetValue(MetaSubtitleProperty); }
            set { SetValue(MetaSubtitleProperty, value); }
        }

        /// <summary>
        /// Builds the app bar with play, preset and pin buttons; the FM/stream button is added
        /// later by LoadForId. The preset button starts with the "AddIconUrl" page resource and a
        /// plain label, and UpdatePreset later replaces both.
        /// </summary>
        private void InitAppBar()
        {
            
            ApplicationBar appBar = new ApplicationBar();
            appBar.BackgroundColor = Colors.Black;
            appBar.ForegroundColor = Colors.White;

            AppBarPlayButton = new ApplicationBarIconButton(new Uri("/Assets/Icons/appbar.transport.play.rest.png", UriKind.Relative));
            AppBarPlayButton.Click += ApplicationBarIconButtonPlay_Click;
            AppBarPlayButton.Text = _L["appbar_play"].ToLower();
            appBar.Buttons.Add(AppBarPlayButton);

            AppBarPresetsButton = new ApplicationBarIconButton(new Uri(Resources["AddIconUrl"] as string, UriKind.RelativeOrAbsolute));
            AppBarPresetsButton.Click += ApplicationBarIconButtonPreset_Click;
            AppBarPresetsButton.Text = "Preset";
            appBar.Buttons.Add(AppBarPresetsButton);

            AppBarPinToStartButton = new ApplicationBarIconButton(new Uri("/Assets/Icons/appbar.pin.png", UriKind.Relative));
            AppBarPinToStartButton.Click += ApplicationBarIconButtonPinToStart_Click;
            AppBarPinToStartButton.Text = _L["appbar_pin_to_start"].ToLower();
            appBar.Buttons.Add(AppBarPinToStartButton);

            this.ApplicationBar = appBar;
        }

        /// <summary>
        /// _L is read before InitAppBar because the button labels come from it. The localization
        /// and song subscriptions made here are removed only when the page is left by going back.
        /// </summary>
        public NowPlayingPage()
        {
            InitializeComponent();
            _L = Application.Current.Resources["L"] as Localization;
            _L.PropertyChanged += LocalizationUpdated;
            _player = (Application.Current as App).Player;
            _settings = (Application.Current as App).Settings;

            // Cleared here; LoadForId binds it to the player's live song or to an empty Song,
            // depending on whether this listing is the one playing.
            SongArtistPanel.DataContext = null;

            Loaded += new RoutedEventHandler(NowPlayingPage_Loaded);

            _player.NowPlayingSong.PropertyChanged += NowPlayingSong_PropertyChanged;

            InitAppBar();
        }

        void NowPlayingSong_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateMeta();
        }

        void Schedule_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateMeta();
        }

        void LocalizationUpdated(object sender, PropertyChangedEventArgs e)
        {
            UpdatePage();
        }

        /// <summary>
        /// Compares the player's ContentGuideId with the listing's GuideId; for example, a player
        /// on content "s123" and a page showing "s123" give true, while no listing or no media
        /// gives false.
        /// </summary>
        public bool IsNowPlaying
        {
            get { return CurrentElement != null && _player.HasMedia && _player.NowPlaying.ContentGuideId == CurrentElement.GuideId; }
        }

        /// <summary>
        /// True when the listing is a RadioShowListingNode; programs get no status text, an "about"
        /// header and no options pivot.
        /// </summary>
        public bool IsProgram
        {
            get { return CurrentElement is RadioShowListingNode; }
        }

        /// <summary>
        /// True only when the PhoneBackgroundColor resource prints as opaque white, "#FFFFFFFF".
        /// </summary>
        private bool IsWhiteTheme
        {
            get { return Resources["PhoneBackgroundColor"].ToString() == "#FFFFFFFF"; }
        }

        /// <summary>
        /// Picks the image, title and subtitle in priority order: the player's song when this
        /// listing is playing, then the on-now schedule entry, then the listing itself. It then
        /// refreshes the pinned tile, composing a two-image tile when a back image URL was chosen
        /// and setting the title and image directly otherwise.
        /// </summary>
        public void UpdateMeta()
        {
            // These two flags are set before the null check so bindings on them are right even
            // while no listing is loaded.
            HasLineup = Schedule != null && Schedule.Lineup != null && Schedule.Lineup.Count > 0;
            IsCurrent = Schedule != null && Schedule.IsCurrent;

            // Nothing to show until a listing is loaded.
            if (CurrentElement == null)
            {
                return;
            }

            Uri tileBackUrl = null;

            // The song branch applies only when the player has song data and is playing this
            // listing; with no album art the image falls back to the listing's square image and
            // tileBackUrl stays null, so the tile gets the simple update.
            if (_player.NowPlayingSong.IsNotEmpty && IsNowPlaying)
            {
                if (_player.NowPlayingSong.AlbumArtUrl != "")
                {
                    MetaImageUrl = _player.NowPlayingSong.AlbumArtUrl;
                    tileBackUrl = new Uri(_player.NowPlayingSong.AlbumArtUrl);
                }
                else
                {
                    MetaImageUrl = CurrentElement.SquareImageUrl;
                }

                MetaTitle = _player.NowPlayingSong.Name;
                MetaSubtitle = _player.NowPlayingSong.Artist;
            }
            else if (IsCurrent)
			{
                // IsCurrent was computed from Schedule a few lines above, so reaching this branch
                // means Schedule is not null.
                MetaImageUrl = Schedule.OnNow.SquareImageUrl;
                MetaTitle = Schedule.OnNow.Title;
                MetaSubtitle = Schedule.OnNow.AirTime;
                // The tile back reuses the on-now image, so the same URL feeds both the page and
                // the tile; an entry without an image leaves the tile back as it is.
                if (!string.IsNullOrEmpty(MetaImageUrl))
                {
                    tileBackUrl = new Uri(MetaImageUrl);
                }
            }
            else
            {
                // Fallback branch: the listing's own fields are shown and no tile back image is
                // chosen.
                MetaImageUrl = CurrentElement.SquareImageUrl;
                MetaTitle = CurrentElement.Title;
                MetaSubtitle = CurrentElement.Subtitle;
            }

            // Null when this listing has no pinned tile, in which case only the page values above
            // change.
            ShellTile tile = GetShellTile();
            if (tile != null)
            {
                if (tileBackUrl != null && !string.IsNullOrEmpty(tileBackUrl.ToString()))
                {                    
                    // With CreateOptions set to None, the bitmap starts loading as soon as
                    // UriSource is set instead of waiting to be shown on screen; without that,
                    // ImageOpened would not fire for these off-screen bitmaps.
                    BitmapImage tileFrontBmp = new BitmapImage();
                    tileFrontBmp.CreateOptions = BitmapCreateOptions.None;
                    BitmapImage tileBackBmp = new BitmapImage();
                    tileBackBmp.CreateOptions = BitmapCreateOptions.None;

                    // Zip pairs the first ImageOpened of each bitmap, so the tile is built only
                    // once both images have loaded; if either never opens, the subscription below
                    // never runs.
                    var frontImageOpened = Observable.FromEvent<RoutedEventArgs>(tileFrontBmp, "ImageOpened");
                    var backImageOpened = Observable.FromEvent<RoutedEventArgs>(tileBackBmp, "ImageOpened");

                    Observable.Zip(frontImageOpened, backImageOpened, (front, back) => { return new
                    {
                        front = front,
                        back = back
                    }; })
                        .ObserveOnDispatcher().Subscribe(e =>
                            {
                                // ObserveOnDispatcher puts this handler on the UI thread, where
                                // WriteableBitmap and rendering a control must run.
                                BitmapImage front = e.front.Sender as BitmapImage;
                                BitmapImage back = e.back.Sender as BitmapImage;

                                WriteableBitmap backWritableBmp = new WriteableBitmap(back);
                                string tileFrontPath = "Shared/ShellContent/" + CurrentElement.SquareImageUrl.Substring(CurrentElement.SquareImageUrl.LastIndexOf("/"), CurrentElement.SquareImageUrl.Length - CurrentElement.SquareImageUrl.LastIndexOf("/"));
                                // The back file name is cut from tileBackUrl in the same way, so
                                // two images with the same file name from different hosts map to
                                // the same file.
                                string tileBackPath = "Shared/ShellContent/" + tileBackUrl.ToString().Substring(tileBackUrl.ToString().LastIndexOf("/"), tileBackUrl.ToString().Length - tileBackUrl.ToString().LastIndexOf("/"));
                                WriteableBitmap frontWritableBmp;
                                GarmeVik.Helpers.TileControl.TileFront tileControl;

                                using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
                                {
                                    // The front is a 173 by 173 render of the TileFront control,
                                    // built from the front image and the title cut to 14
                                    // characters plus "..." (a 20-character title becomes 17
                                    // characters), saved as a JPEG at quality 100.
                                    using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(tileFrontPath, FileMode.Create, FileAccess.Write, iso))
                                    {
                                        // Need to write the text first
                                        frontWritableBmp = new WriteableBitmap(173, 173);
                                        tileControl = new GarmeVik.Helpers.TileControl.TileFront();
                                        tileControl.Initialize(front, CurrentElement.Title.Length > 14 ? CurrentElement.Title.Substring(0, 14) + "..." : CurrentElement.Title);
                                        frontWritableBmp.Render(tileControl, null);
                                        // Invalidate after Render makes the rendered control show
                                        // up in the bitmap's pixels before SaveJpeg reads them.
                                        frontWritableBmp.Invalidate();
                                        frontWritableBmp.SaveJpeg(fileStream, 173, 173, 0, 100);
                                    }
                                    // The back image is saved as it was downloaded, at the same
                                    // 173 by 173 size.
                                    using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(tileBackPath, FileMode.Create, FileAccess.Write, iso))
                                    {
                                        backWritableBmp.SaveJpeg(fileStream, 173, 173, 0, 100);
                                    }                                    
                                }

                                // Only the background image is set, pointing at the rendered front
                                // file through the isostore scheme; tile fields left null keep
                                // their current values.
                                StandardTileData NewTileData = new StandardTileData
                                {
                                    BackgroundImage = new Uri("isostore:/" + tileFrontPath)
                                };
                                tile.Update(NewTileData);                            
                        });

                    // The sources are assigned only after the Zip subscription is in place, so
                    // neither ImageOpened event can fire before it is observed.
                    tileFrontBmp.UriSource = new Uri(CurrentElement.SquareImageUrl); 
                    tileBackBmp.UriSource = tileBackUrl;
                }
                else
                {
                    // This branch runs only when both the title and the image URL are set.
                    if (!string.IsNullOrEmpty(CurrentElement.Title) && !string.IsNullOrEmpty(CurrentElement.SquareImageUrl))
                    {
                        // Simple tile update, with the title cut to 14 characters plus "..." as on
                        // the composed tile and the listing's image used as an absolute URI.
                        StandardTileData newTileData = new StandardTileData
                        {
                            Title = CurrentElement.Title.Length > 14 ? CurrentElement.Title.Substring(0, 14) + "..." : CurrentElement.Title,
                            BackgroundImage = new Uri(CurrentElement.SquareImageUrl, UriKind.Absolute)
                        };

                        GarmeVik.Helpers.TilesHelper.UpdateTile(newTileData, tile);
                    }
                }
            }            
        }

        /// <summary>
        /// For a program, or when something else is playing, it clears the status and the loading
        /// flag and leaves the play button alone. Otherwise it maps the player state to the
        /// play/stop icon, a localized status label and the loading flag, then refreshes the FM
        /// button.
        /// </summary>
        void UpdatePlayerStatusDisplay()
        {
            
            if (IsProgram)
            {
                StatusText.Text = "";
                IsLoading = false;
                return;
            }

            if (_player.HasMedia && !IsNowPlaying)
            {
                Log.WriteLine("Something different is playing");
                StatusText.Text = "";
                IsLoading = false;
                return;
            }
            
            // Stopped and Closed show the play icon; Tuning and unlisted states leave the icon as
            // it is; every other state listed here shows the stop icon.
            switch (_player.State)
            {
                case PlayerState.Buffering:
                    UpdatePlayStop(true);
                    StatusText.Text = _L["buffering"].ToLower();
                    IsLoading = true;
                    break;

                case PlayerState.Closed:
                case PlayerState.Stopped:
                    UpdatePlayStop(false);
                    StatusText.Text = _L["stopped"].ToLower();
                    IsLoading = false;
                    break;

                case PlayerState.FetchingPlaylist:
                    UpdatePlayStop(true);
                    StatusText.Text = _L["fetching_playlist"].ToLower();
                    IsLoading = true;
                    break;

                case PlayerState.Opening:
                    UpdatePlayStop(true);
                    StatusText.Text = _L["connecting"].ToLower();
                    IsLoading = true;
                    break;

                case PlayerState.Paused:
                    UpdatePlayStop(true);
                    StatusText.Text = _L["paused"].ToLower();
                    IsLoading = false;
                    break;

                case PlayerState.Playing:
                    StatusText.Text = _L["playing"].ToLower();
                    UpdatePlayStop(true);
                    IsLoading = false;
                    break;
                case PlayerState.Tuning:
                    StatusText.Text = _L["tuning_fm"].ToLower();
                    IsLoading = false;
                    break;

                default:
                    StatusText.Text = "";
                    IsLoading = false;
                    break;
            }

            UpdateFMButton();
        }

        /// <summary>
        /// Called for each player progress report. When this listing is not the one playing, it
        /// clears the status and hides the slider; otherwise it dims stale song info and writes
        /// "position / total".
        /// </summary>
        void UpdateProgressDisplay(TimeSpan position, TimeSpan duration)
        {
            if (!IsNowPlaying)
            {
                StatusText.Text = "";
                PlaybackSlider.Visibility = Visibility.Collapsed;
                return;
            }

            if (_player.NowPlayingSong.IsExpired)
            {
                DimSongArtist(true);
            }

            // A zero duration is treated as a live stream, so the status reads, for example,
            // "00:05:30 / " followed by the localized live label.
            string total;
            if (duration.Ticks == 0)
            {
                total = _L["status_live"];
            }
            else
            {
                total = FormatTimeSpan(duration);
            }
            StatusText.Text = FormatTimeSpan(position) + " / " + total;

            // If size of duration is good enough for slider, set it on
            if (_player.CanSeek && duration.Ticks > 0)
            {
                // Slider value as a percentage: 30 minutes into a 2-hour item gives 100 × 30/120 =
                // 25.0. The duration above zero test keeps the division meaningful.
                PlaybackSlider.Visibility = Visibility.Visible;
                PlaybackSlider.Value = 100.0 * position.Ticks / duration.Ticks;
            
            }
            else
            {
                PlaybackSlider.Visibility = Visibility.Collapsed;
            }
        }

        string FormatTimeSpan(TimeSpan ts)
        {
            // Hours come from TotalHours so spans over a day do not wrap: 26 h 3 min 5 s prints as
            // "26:03:05".
            return string.Format("{0:00}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
        }

        //====================================================================================================

        void NowPlayingPage_Loaded(object sender, RoutedEventArgs e)
        {                     
            // Shows the player state at once, before the listing is resolved.
            UpdatePlayerStatusDisplay();

            // Now load page for ID specified in the querystring
            if (NavigationContext.QueryString.Count > 0)
            {
                string guide_id;
                // TryGetValue leaves guide_id null when the key is absent, and LoadForId then
                // falls back to whatever the player is playing.
                NavigationContext.QueryString.TryGetValue("GuideId", out guide_id);

                string isLineup = "";

                // Only the presence of the key matters; TryGetValue gives null when it is missing,
                // and any value, even an empty one, sets lineup mode.
                NavigationContext.QueryString.TryGetValue("IsLineup", out isLineup);

                if (isLineup == null)
                {
                    IsLineUp = false;
                }
                else
                {
                    IsLineUp = true;
                    ApplicationBar.IsVisible = false;
                }

                LoadForId(guide_id);
            }          
        }

        /// <summary>
        /// Resolves the guide id to a node, may start playback, binds the song panel and header,
        /// then starts the asynchronous Describe; nothing happens when no id can be found.
        /// </summary>
        void LoadForId(string guide_id)
        {
            /*
             * If the user is currently playing something and navigated here without specifying a guide id, we have to discover what's his playing id in order to:
             * - display the right metadata
             * - and present the right presets state (added/removed)
             */
            if (_player.HasMedia)
            {
                // An empty id, or the player's own GuideId, is replaced by ContentGuideId, the id
                // IsNowPlaying compares against, so the page matches the playing item.
                if (string.IsNullOrEmpty(guide_id) || guide_id == _player.NowPlaying.GuideId)
                {
                    guide_id = _player.NowPlaying.ContentGuideId;
                }
            }

            if (!string.IsNullOrEmpty(guide_id))
            {
                Log.WriteLine("Display details page for {0}", guide_id);

                // Placeholder listing holding only the id, so CurrentElement is set and
                // IsNowPlaying works before Describe returns the full listing.
                CurrentElement = new RadioListingNode();
                CurrentElement.GuideId = guide_id;

                // Try to check local cache before using an intermediate object
                _playable = DataPocket.Get<RadioGuideNode>(guide_id);

                // If we don't find it in cache, we try to load it from storage
                if (_playable == null)
                    IsolatedStorageSettings.ApplicationSettings.TryGetValue<RadioGuideNode>("Guide." + guide_id, out _playable);
                // Each time the node is found, it is written back under "Guide." plus the id, so a
                // later load still finds it in storage when the in-memory cache no longer has it.
                if (_playable != null)
                {
                	// We need to store it in order to brings it back if we're losing playback and the user didn't close the app
                	IsolatedStorageSettings.ApplicationSettings["Guide." + guide_id] = _playable;
                	IsolatedStorageSettings.ApplicationSettings.Save();
                }

                CurrentElement.InitWithGuideNode(_playable);

                if (_playable != null)
                {
                    // Playback starts when the player has no media, when the node is a stream, or
                    // when the player is not busy; it is skipped only when non-stream media is
                    // loaded and the player is busy.
                    if (!_player.HasMedia || _playable.IsStream || !_player.IsBusy)
                    {
                        _player.Play(_playable);
                    }
                }

                // Display Button to toggle FM mode
                if (_playable != null && _playable.FmFrequency > 1.0 && AppBarStreamFMButton == null)
                {
                    // The null test above keeps a second FM button from being added if LoadForId
                    // runs again on this page.
                    AppBarStreamFMButton = new ApplicationBarIconButton(new Uri("/Assets/Icons/appbar.stream.rest.png", UriKind.Relative));
                    AppBarStreamFMButton.Click += new EventHandler(StreamButton_Click);
                    AppBarStreamFMButton.Text = _L["status_stream"].ToLower();
                    ApplicationBar.Buttons.Add(AppBarStreamFMButton);
                }

                if (IsNowPlaying)
                {
                    // The live song is bound only when this listing is the one playing; otherwise
                    // an empty Song keeps another station's track off this page.
                    SongArtistPanel.DataContext = _player.NowPlayingSong;
                }
                else
                {
                    SongArtistPanel.DataContext = new Song();
                }

                UpdatePage();

                UpdatePlayerStatusDisplay();

                // For streams, the description and options are fetched for the station id rather
                // than the guide id used so far.
                if (_playable != null && _playable.IsStream)
                {
                    guide_id = _playable.StationId;
                }

                // Describe returns at once; ManageEmptyResult runs now with the data already at
                // hand and runs again in Describe's callback once the schedule is known.
                Describe(guide_id);
                RenderOptions(guide_id);
                ManageEmptyResult();
            }
        }

        /// <summary>
        /// Tapping the song panel leads here: it first un-dims the panel, then, for stations whose
        /// song info has expired, asks the service for the current listing and copies the artist
        /// and song only if this listing is still playing and both values are non-empty.
        /// </summary>
        void RefreshServiceSong()
        {     
            DimSongArtist(false);

            if (CurrentElement is RadioStationListingNode)
            {
                RadioStationListingNode station = CurrentElement as RadioStationListingNode;

                if (_player.NowPlayingSong.IsExpired)
                {
                    // LastUpdated is stamped before the request, so it changes even when the
                    // response brings no new song.
                    _player.NowPlayingSong.LastUpdated = DateTime.Now;
                    RenlaLixService.DescribeComposite(station.GuideId, "listing", (response) =>
                        {
                            // The response handler is queued to the dispatcher because it touches
                            // page controls and the bound song.
                            Dispatcher.BeginInvoke(() =>
                            {
                                if (response.Listing is RadioStationListingNode)
                                {
                                    RadioStationListingNode updatedStation = response.Listing as RadioStationListingNode;
                                    if (IsNowPlaying && !string.IsNullOrEmpty(updatedStation.Artist) && !string.IsNullOrEmpty(updatedStation.Song))
                                    {
                                        _player.NowPlayingSong.Artist = updatedStation.Artist;
                                        _player.NowPlayingSong.Name = updatedStation.Song;
                                        _player.NowPlayingSong.GetAlbumArt();
                                        _player.NowPlayingSong.LastUpdated = DateTime.Now;
                                        DimSongArtist(false);
                                    }
                                }
                            });
                        }, null);
                }
            }
        }
        
        /// <summary>
        /// The visibility of refreshNotice acts as the dimmed flag, so repeated calls with the same
        /// value do nothing; dimming sets the image to 0.3 and the panel to 0.8 opacity.
        /// </summary>
        void DimSongArtist(bool on)
        {            
            if (on && refreshNotice.Visibility != Visibility.Visible)
            {
                refreshNotice.Visibility = Visibility.Visible;
                SongArtistPanelImage.Opacity = 0.3;
                SongArtistPanel.Opacity = 0.8;
            }
            else if (!on && refreshNotice.Visibility == Visibility.Visible)
            {
                refreshNotice.Visibility = Visibility.Collapsed;
                SongArtistPanelImage.Opacity = 1;
                SongArtistPanel.Opacity = 1;
            }
        }

        /// <summary>
        /// Fetches the full listing for the id. The success path, run on the dispatcher, replaces
        /// CurrentElement, syncs the player, fills song info, sets the schedule and lineup or the
        /// description, labels the pivots, starts the twitter search, adds related items, then
        /// reveals the page. The error path shows an error header and reveals the page.
        /// </summary>
        void Describe(string guide_id)
        {
            RenlaLixService.DescribeComposite(guide_id,
                null,
                // get_current_listing
                (response) =>
                {
                    Dispatcher.BeginInvoke(() =>
                    {

                        // Check for no description
                        if (response.Listing == null)
                        {
                            // No station details available
                            Log.WriteLine("Empty listing for this source");
                            // Hopefully the streamingURLS are still available
                        }
                        else
                        {
                            // An empty title from the service is replaced by the title already
                            // shown, so a listing reached from a folder keeps the name it was
                            // opened under.
                            if (string.IsNullOrEmpty(response.Listing.Title) && CurrentElement != null && !string.IsNullOrEmpty(CurrentElement.Title))
                            {
                                // CurrentElement has precedence over response.Listing for the title 
                                // (case where we have a shortstationTitle. correct title, shortstation for folder view)
                                response.Listing.Title = CurrentElement.Title;
                            }
                            // From here on UpdatePage and UpdateMeta work with the full listing
                            // instead of the placeholder.
                            CurrentElement = response.Listing;
                            if (IsNowPlaying)
                            {
                                // Synchronize the listing with what's playing
                                _player.NowPlaying.ImageUrl = CurrentElement.ImageUrl;
                                _player.NowPlaying.Title = CurrentElement.Title;
                                _player.MediaHub.SetNowPlaying(_player.NowPlaying);
                                Bitrate.Text = _player.SourceDescription;
                            }
                            UpdatePage();
                        }

                        // Check for song/artist info from listing service call, then do a song/artist service call only if we didn't get any
                        if (response.Listing is RadioStationListingNode)
                        {
                            RadioStationListingNode station = response.Listing as RadioStationListingNode;

                            // Song info from the listing is used only when the player has none; an
                            // existing song is left for RefreshServiceSong to update on a tap.
                            if (IsNowPlaying && _player.NowPlayingSong.IsEmpty() && !string.IsNullOrEmpty(station.Artist) && !string.IsNullOrEmpty(station.Song))
                            {
                                _player.NowPlayingSong.Artist = station.Artist;
                                _player.NowPlayingSong.Name = station.Song;
                                _player.NowPlayingSong.GetAlbumArt();
                                _player.NowPlayingSong.LastUpdated = DateTime.Now;
                                // else RefreshServiceSong() will be called if the user taps on the artist/song panel
                            }
                        }

                        // Check for a schedule and lineup in response.
                        if (
                            (response.Listing is RadioStationListingNode)
                            &&
                            (response.Listing as RadioStationListingNode).HasSchedule
                            )
                        {
                            // Setting Schedule triggers OnScheduleChanged and so UpdateMeta; the
                            // PropertyChanged subscription then keeps the meta in step with later
                            // changes inside the schedule.
                            Schedule = new Schedule(guide_id, response.Schedule);
                            Schedule.PropertyChanged += new PropertyChangedEventHandler(Schedule_PropertyChanged);
                            OnNowPanel.DataContext = Schedule;


                            // The lineup pivot is inserted at position 1, only once per page
                            // (checked by its "lineup" tag), and only when the lineup has entries;
                            // every pivot item must carry a Tag, since the check calls ToString on
                            // it.
                            if (!PivotNowPlaying.Items.Any(x => ((x as PivotItem).Tag).ToString().Equals("lineup")))
                            {
                                int lineupPivotPosition = 1;

                                if (Schedule.Lineup.Count > 0)
                                {
                                    PivotItem lineupPivot = new PivotItem
                                    {
                                        Header = _L["lineup_wp7"].ToLower(),
                                        Foreground = new SolidColorBrush { Color = Colors.White },
                                        Tag = "lineup",
                                        Content = Schedule,
                                        ContentTemplate = this.Resources["LineUpContainerDataTemplate"] as DataTemplate
                                    };
                                    PivotNowPlaying.Items.Insert(lineupPivotPosition, lineupPivot);
                                }
                            }
                        }
                        else
                        {
                            // With no schedule, the listing's description fills the on-now area
                            // when there is one, and is hidden otherwise.
                            Schedule = null;

                            if (response.Listing != null && !string.IsNullOrEmpty(response.Listing.Description))
                            {
                                Description.Visibility = Visibility.Visible;
                                Description.Text = response.Listing.Description;
                            }
                            else
                            {
                                Description.Visibility = Visibility.Collapsed;
                            }
                        }

                        // Populate the description pivot header / label with the appropriate label
                        if (IsProgram)
                        {
                            // Programs get an "about" header and no options; stations get the
                            // on-now header and a visible options pivot.
                            OnNowContainer.Header = _L["about"].ToLower();
                            OptionsContainer.Visibility = Visibility.Collapsed;
                            OptionsContainer.Tag = "options";
                        }
                        else
                        {
                            OnNowContainer.Header = _L["on_now_wp7"].ToLower();
                            OnNowContainer.Tag = "on_now";
                            OptionsContainer.Visibility = Visibility.Visible;
                            OptionsContainer.Tag = "options";
                        }

                        // Render Twitter
                        if (!String.IsNullOrEmpty(CurrentElement.TwitterId))
                        {
                            // Only the first of a comma-separated list of ids is searched; for
                            // "abc,def" the query is "from:abc OR @abc".
                            var twitterIds = CurrentElement.TwitterId.Split(',');
                            string twitterQuery = String.Format("from:{0} OR @{0}", twitterIds[0]);

                            TwitterService.Search(
                                twitterQuery,
                                (twits) =>
                                {
                                    RenderTwits(twits);
                                }, null, null);
                        }
                        
                        // Render Related
                        RenderRelated(response.Related);

                        // ManageEmptyResult runs again now that the schedule and song are known,
                        // and UnhideUI then reveals the page.
                        ManageEmptyResult();
                        UnhideUI();
                    }); // dispatcher
                },
            (e) =>
            {
                Log.WriteLine("Describe error: {0}", e.Message);
                Dispatcher.BeginInvoke(() =>
                {
                    // The error text depends on whether a network is available: one message when
                    // it is and another when it is not.
                    string description = "";

                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        description = _L["error_network_error"];
                    }
                    else
                    {
                        description = _L["guide_connection_error"];
                    }

                    // The header switches from the listing to an error entry with a local error
                    // image.
                    HeaderNowPlaying.Content = new ErrorHeaderData
                    {
                        Title = _L["error"],
                        Subtitle = description,
                        SquareImageUrl = "/Assets/Images/error.png"
                    };

                    UnhideUI();
                });
            }
            );
        }

        /// <summary>
        /// Adds a twitter pivot item showing the given twits.
        /// </summary>
        /// <param name="twits">
        /// TwitterService search result
        /// </param>
        void RenderTwits(IEnumerable<Twit> twits)
        {
            // Adds the twitter pivot once per page, right after the lineup pivot when the item at
            // position 1 is the lineup, and at position 1 otherwise; the pivot must hold at least
            // two tagged items for the lookup of item 1.
            if (twits != null && twits.Count() > 0)
            {
                String nextPivotItem = ((PivotNowPlaying.Items[1] as FrameworkElement).Tag.Equals("lineup")) ? "lineup" : "on_now";

                int twitterPivotPosition = nextPivotItem == "on_now" ? 1 : 2;

                if (!PivotNowPlaying.Items.Any(x => ((x as PivotItem).Tag).ToString().Equals("tweet")))
                {
                    PivotItem twitterPivot = new PivotItem
                    {
                        Header = _L["twitter"].ToLower(),
                        Foreground = new SolidColorBrush { Color = Colors.White },
                        Tag = "tweet",
                        Content = new DataContent() { Data = twits },
                        ContentTemplate = this.Resources["TwitsContainerDataTemplate"] as DataTemplate
                    };
                    PivotNowPlaying.Items.Insert(twitterPivotPosition, twitterPivot);
                }
            }
        }

        /// <summary>
        /// Flattens the related nodes, skips any with the key "settings", and picks a template per
        /// node: image nodes first, then group titles, then the simple template. The list goes in a
        /// "related" pivot inserted just before the last pivot item, once per page.
        /// </summary>
        void RenderRelated(List<RadioGuideNode> related)
        {
            if (related != null && related.Count > 0)
            {
                ListBox relatedList = new ListBox();
                relatedList.SelectionChanged += new SelectionChangedEventHandler(Related_SelectionChanged);
                foreach (RadioGuideNode subnode in RadioGuideNode.Flatten(related))
                {
                    if (subnode.Key == "settings")
                    {
                        continue;
                    }
                    string nodeTemplateName;

                    if (subnode.HasImage)
                    {
                        nodeTemplateName = "ImageNodeTemplate";
                    }
                    else
                        if (subnode.Type == RadioGuideNodeType.Group)
                        {
                            nodeTemplateName = "GroupTitleNodeTemplate";
                        }
                        else
                        {
                            nodeTemplateName = "SimpleNodeTemplate";
                        }

                    DataTemplate listboxTemplate = Application.Current.Resources[nodeTemplateName] as DataTemplate;

                    ListBoxItem listBoxItem = new ListBoxItem();
                    listBoxItem.ContentTemplate = listboxTemplate;
                    listBoxItem.Content = subnode;
                    relatedList.Items.Add(listBoxItem);
                }

                // With four pivot items the related pivot goes to position 3, so the item that was
                // last stays last.
                int relatedPivotPosition = PivotNowPlaying.Items.Count - 1;

                // If no original related pivot item inserted, it's the first one.
                if (!PivotNowPlaying.Items.Any(x => ((x as PivotItem).Tag).ToString().Equals("related")))
                {
                    PivotItem relatedPivot = new PivotItem
                    {
                        Header = _L["related_wp7"].ToLower(),
                        Foreground = new SolidColorBrush { Color = Colors.White },
                        Tag = "related",
                        Content = relatedList
                    };
                    PivotNowPlaying.Items.Insert(relatedPivotPosition, relatedPivot);
                }
            }
        }

        /// <summary>
        /// Two fixed entries whose URLs come from the service for this id; choosing one leads to
        /// the Browse page through Options_SelectionChanged.
        /// </summary>
        void RenderOptions(string guide_id)
        {
            List<BaseNode> options_list = new List<BaseNode>(2);

            BaseNode chooseStreamNode = new BaseNode();
            chooseStreamNode.Title = _L["choose_stream"].ToLower();
            chooseStreamNode.Url = RenlaLixService.GetChooseStreamUrl(guide_id);
            options_list.Add(chooseStreamNode);

            BaseNode reportProblemNode = new BaseNode();
            reportProblemNode.Title = _L["report_problem"].ToLower();
            reportProblemNode.Url = RenlaLixService.GetReportProblemUrl(guide_id);
            options_list.Add(reportProblemNode);

            Options.ItemsSource = options_list;
        }

        /// <summary>
        /// The radio panel is shown only when there is no current on-now entry (no schedule, no
        /// OnNow, empty on-now texts, or a schedule that is not current) and the song panel has no
        /// name, artist or album art.
        /// </summary>
        void ManageEmptyResult()
        {
            if (Schedule == null || (Schedule != null && Schedule.OnNow == null) || (Schedule != null && Schedule.OnNow != null && string.IsNullOrEmpty(OnNowTitle.Text) && string.IsNullOrEmpty(OnNowAirTime.Text)) || (Schedule != null && !Schedule.IsCurrent))
            {
                Song s = SongArtistPanel.DataContext as Song;
                if (s == null || (s != null && string.IsNullOrEmpty(s.Name) && string.IsNullOrEmpty(s.Artist) && string.IsNullOrEmpty(s.AlbumArtUrl)))
                {
                    radioPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    radioPanel.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                radioPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Common refresh: it sets the header content, preset button and pin button state, and the
        /// play icon in lineup mode, then recomputes the meta and tile. It returns early while no
        /// listing is loaded.
        /// </summary>
        void UpdatePage()
        {
            if (CurrentElement == null)
                return;

            // AppBar Button State
            HeaderNowPlaying.Content = CurrentElement;
            // The pin button is disabled once a tile for this listing exists; the test reruns only
            // when UpdatePage is called again.
            UpdatePreset();

            // Tile Pinned State
            if (GetShellTile() != null)
                AppBarPinToStartButton.IsEnabled = false;
            else
                AppBarPinToStartButton.IsEnabled = true;

            // If lineup is requested, it always starts playing (if not playing)
            if (IsLineUp)
            {
                // Lineup pages always show the stop icon, whatever the player state.
                UpdatePlayStop(true);
            }

            UpdateMeta();
        }

        /// <summary>
        /// Preset button: disabled when the listing cannot be a preset; otherwise its icon and
        /// label offer removal or addition, depending on IsPreset.
        /// </summary>
        void UpdatePreset()
        {
            if (!CurrentElement.CanBePreset)
            {
                AppBarPresetsButton.IsEnabled = false;
                return;
            }

            AppBarPresetsButton.IsEnabled = true;
            if (CurrentElement.IsPreset)
            {
                AppBarPresetsButton.IconUri = new Uri(Resources["MinusIconUrl"] as string, UriKind.RelativeOrAbsolute);
                AppBarPresetsButton.Text = _L["presets_remove"].ToLower();
            }
            else
            {
                AppBarPresetsButton.IconUri = new Uri(Resources["AddIconUrl"] as string, UriKind.RelativeOrAbsolute);
                AppBarPresetsButton.Text = _L["presets_add"].ToLower();
            }
        }

        /// <summary>
        /// Passing true shows the stop icon and label, false the play icon and label.
        /// </summary>
        void UpdatePlayStop(bool playing)
        {
            if (playing)
            {
                AppBarPlayButton.IconUri = new Uri("/Assets/Icons/appbar.transport.stop.rest.png", UriKind.Relative);
                AppBarPlayButton.Text = _L["appbar_stop"].ToLower();
            }
            else
            {
                AppBarPlayButton.IconUri = new Uri("/Assets/Icons/appbar.transport.play.rest.png", UriKind.Relative);
                AppBarPlayButton.Text = _L["appbar_play"].ToLower();
            }
        }

        //====================================================================================================
        // Windows phone callbacks
        
        Uri _lastNavigationFrom;

        /// <summary>
        /// Player events are kept attached when leaving for an external destination, and
        /// OnNavigatedTo skips re-attaching after such a trip, so the handlers are never added
        /// twice. For any other destination they are detached.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            Log.WriteLine("NavigatedFrom NowPlayingPage");

            _lastNavigationFrom = e.Uri;

            // Do not unsubscribe if it's an external navigation
            if (!_lastNavigationFrom.ToString().Contains("app://external"))
            {

                _player.StateChanged -= _player_StatusChanged;
                _player.BufferingProgressChanged -= _player_BufferingProgressChanged;
                _player.PlaybackProgress -= _player_PlaybackProgress;
                _player.StreamTitleAvailable -= _player_StreamTitleAvailable;
                _player.InformativeEventOccured -= _player_InformativeEventOccured;
                _player.SourceChanged -= _player_SourceChanged;
            }

            // Going back leaves the page for good: the app-wide objects let go of it.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                // The localization, song and schedule handlers are removed only on a back
                // navigation; on forward navigation the page stays on the back stack and keeps
                // them.
                _L.PropertyChanged -= LocalizationUpdated;
                _player.NowPlayingSong.PropertyChanged -= NowPlayingSong_PropertyChanged;
                if (Schedule != null)
                {
                    Schedule.PropertyChanged -= Schedule_PropertyChanged;
                }
            }

            // Idle detection is turned back on when leaving; OnNavigatedTo sets it again from the
            // DisableAutolock setting.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            Log.WriteLine("NavigatedTo NowPlayingPage");

            // Handlers are attached on the first arrival and after any in-app navigation, but not
            // after an external one, when OnNavigatedFrom left them attached.
            if (_lastNavigationFrom == null || !_lastNavigationFrom.ToString().Contains("app://external"))
            {

                _player.StateChanged += _player_StatusChanged;
                _player.BufferingProgressChanged += _player_BufferingProgressChanged;
                _player.PlaybackProgress += _player_PlaybackProgress;
                _player.StreamTitleAvailable += _player_StreamTitleAvailable;
                _player.InformativeEventOccured += _player_InformativeEventOccured;
                _player.SourceChanged += _player_SourceChanged;
            }

            PhoneApplicationService.Current.UserIdleDetectionMode = _settings.DisableAutolock ? IdleDetectionMode.Disabled : IdleDetectionMode.Enabled;
            Log.WriteLine("Autolock: {0}", PhoneApplicationService.Current.UserIdleDetectionMode);
        }

        private void _player_BufferingProgressChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The localized template marks the number with "%(percent)%", which is turned into
                // a format slot; a template "buffering %(percent)%" with progress 40 gives
                // "buffering 40".
                string text = _L["buffered_percent"];

                text = text.Replace("%(percent)%", "{0}");

                StatusText.Text = string.Format(text, _player.BufferingProgress);
            });
        }

        private void _player_StatusChanged(object sender, EventArgs e)
        {
            // Player events are handled through the dispatcher, since each one updates page
            // controls.
            Dispatcher.BeginInvoke(() =>
                {
                    Log.WriteLine("Status changed");
                    UpdatePlayerStatusDisplay();
                });
        }

        private void _player_PlaybackProgress(object sender, TimeSpan position, TimeSpan duration)
        {
            Dispatcher.BeginInvoke(() =>
                {
                    UpdateProgressDisplay(position, duration);
                });
        }

        private void _player_StreamTitleAvailable(string title, long timestamp)
        {
        }

        private void _player_InformativeEventOccured(object sender, InfoEvent e)
        {
            Dispatcher.BeginInvoke(() =>
                {
                    ShowNotice(e);
                });
        }

        private void _player_SourceChanged(object sender, EventArgs e)
        {
            // Source changes while another item is playing are ignored, so the bitrate line only
            // ever describes this listing.
            Dispatcher.BeginInvoke(() =>
                {
                    // Discard if it's not our song
                    if (_player.HasMedia && !IsNowPlaying)
                    {
                        return;
                    }

                    Bitrate.Text = _player.SourceDescription;
                });
        }

        /// <summary>
        /// Opens the lineup page for the selected schedule entry, and only when the entry has a
        /// URL; a navigation failure is logged, not thrown.
        /// </summary>
        void Lineup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox selectionBox = sender as ListBox;
            if (selectionBox != null)
            {
                if (selectionBox.SelectedItem != null)
                {
                    RadioScheduleNode node = selectionBox.SelectedItem as RadioScheduleNode;

                    if (node != null && node.Url != null)
                    {
                        string url = "/LineUp/id/" + node.GuideId;

                        try
                        {
                            this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
                        }
                        catch (Exception E)
                        {
                            Log.WriteLine("Navigation failed. Target: {0}, Error: {1}", url, E);
                        }
                    }
                }
                // As selected item gets cached in the control, we have to reset its state if the user wants to select the same node twice in a row.
                selectionBox.SelectedIndex = -1;
            }
        }

        void Related_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox selectionBox = sender as ListBox;
            if (selectionBox != null)
            {
                if (selectionBox.SelectedItem != null)
                {
                    // Each related entry is a ListBoxItem wrapping its node, as built in
                    // RenderRelated, so the node is read from Content.
                    RadioGuideNode node = ((selectionBox.SelectedItem as ListBoxItem).Content as RadioGuideNode);

                    if (node != null && node.Url != null)
                    {
                        string url;

                        if (node.Type == RadioGuideNodeType.Audio)
                        {
                            // Audio nodes are put in DataPocket under their guide id, so LoadForId
                            // on the play page can find the node there without fetching it.
                            DataPocket.Put(node.GuideId, node);
                            url = "/Play/id/" + node.GuideId;
                        }
                        else
                        {
                            // Title and URL are escaped so characters such as "/" do not split the
                            // route; "a/b" becomes "a%2Fb".
                            url = "/Browse/title/" + Uri.EscapeDataString(node.Title) + "/url/" + Uri.EscapeDataString(node.Url);
                        }

                        try
                        {
                            this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
                        }
                        catch (Exception E)
                        {
                            Log.WriteLine("Navigation failed. Target: {0}, Error: {1}", url, E);
                        }
                    }
                }

                // As selected item gets cached in the control, we have to reset its state if the user wants to select the same node twice in a row.
                selectionBox.SelectedIndex = -1;
            }
        }

        void Options_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Options.SelectedItem != null)
            {
                // The tapped row is animated before navigating; clearing SelectedIndex at the end
                // raises this handler again with no selection, which the null test skips.
                PageExtensions.AnimateListItem(this, Options.ItemContainerGenerator.ContainerFromIndex(Options.SelectedIndex) as ListBoxItem);

                BaseNode node = Options.SelectedItem as BaseNode;
                if (node != null && node.Url != null)
                {
                    string url = "/Browse/title/" + Uri.EscapeDataString(node.Title) + "/url/" + Uri.EscapeDataString(node.Url);

                    this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
                }
            }

            // As selected item gets cached in the control, we have to reset its state if the user wants to select the same node twice in a row.
            Options.SelectedIndex = -1;
        }

        void PlaybackSlider_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        void PlaybackSlider_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void PlaybackSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        void StreamButton_Click(object sender, EventArgs e)
        {
            // FM mode is toggled only when the player reports FM as available; Restart lets the
            // new mode take effect, and the button label follows.
            if (_player.IsFMAvailable)
            {
                _player.IsFM = !_player.IsFM;
                _player.Restart();
                UpdateFMButton();
            }
        }

        void UpdateFMButton()
        {
            if (AppBarStreamFMButton != null)
            {
                // The label names the mode the button switches to: in FM mode it offers the
                // stream, otherwise FM.
                if (_player.IsFM)
                {
                    // Display Button to toggle FM mode
                    AppBarStreamFMButton.Text = _L["status_stream"].ToLower();
                    AppBarStreamFMButton.IconUri = new Uri("/Assets/Icons/appbar.stream.rest.png", UriKind.Relative);
                }
                else
                {
                    // Display Button to toggle FM mode
                    AppBarStreamFMButton.Text = _L["fm"].ToLower();
                    AppBarStreamFMButton.IconUri = new Uri("/Assets/Icons/appbar.fm.rest.png", UriKind.Relative);
                }
            }
        }

        void ShowNotice(InfoEvent e)
        {
            // Only the headphones and weak-signal events show a notice; any other event is
            // ignored.
            switch (e)
            {
                case InfoEvent.FmNoHeadphones:
                    NoticePanel.Title = _L["warning_headphones_title"];
                    NoticePanel.Text = _L["warning_headphones"];
                    NoticePanel.Show(13);
                    break;

                case InfoEvent.FmWeakSignal:
                    NoticePanel.Title = _L["warning_signal_title"];
                    NoticePanel.Text = _L["warning_signal_text"];
                    NoticePanel.Show(8);
                    break;
            }
        }

        /// <summary>
        /// Reverses the loading state at the end of both Describe callbacks: the indicator stops
        /// and hides, and the pivot and panorama become fully opaque.
        /// </summary>
        void UnhideUI()
        {
            LoadingScreenIndicator.IsIndeterminate = false;
            LoadingScreenIndicator.Visibility = Visibility.Collapsed;
            LoadingScreen.Visibility = Visibility.Collapsed;
            panoNowPlaying.Opacity = 1;
            PivotNowPlaying.Opacity = 1;
        }           

        private void SongArtistPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            RefreshServiceSong();
        }


        //====================================================================================================
        // To manage better rendering if the screen orientation change

        private void PhoneApplicationPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            // Orientation is a flags value, so any landscape variant switches to the landscape
            // layout and any other value shows the panorama.
            if ((e.Orientation & PageOrientation.Landscape) == PageOrientation.Landscape)
            {
                panoNowPlaying.Visibility = Visibility.Collapsed;
                LandscapeLayout.Visibility = Visibility.Visible;
            }
            else
            {
                LandscapeLayout.Visibility = Visibility.Collapsed;
                panoNowPlaying.Visibility = Visibility.Visible;
            }
        }

        private void ApplicationBarIconButtonPlay_Click(object sender, EventArgs e)
        {
            // When this listing is playing the button toggles playback; otherwise it starts the
            // resolved node, pushes the listing's image and title to the media hub and binds the
            // live song; with no resolved node it does nothing.
            if (IsNowPlaying)
            {
                _player.PlayOrStop();
            }
            else if (_playable != null)
            {
                _player.Play(_playable);

                _player.NowPlaying.ImageUrl = CurrentElement.ImageUrl;
                _player.NowPlaying.Title = CurrentElement.Title;
                _player.MediaHub.SetNowPlaying(_player.NowPlaying);

                SongArtistPanel.DataContext = _player.NowPlayingSong;
            }
        }

        private void ApplicationBarIconButtonPreset_Click(object sender, EventArgs e)
        {
            // IsPreset is flipped only inside the success callback, on the dispatcher, followed by
            // UpdatePage so the button shows the new state; with no callback the state stays as it
            // was.
            if (CurrentElement.IsPreset)
            {
                RenlaLixService.RemovePreset(CurrentElement.GuideId,
                    () =>
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            CurrentElement.IsPreset = !CurrentElement.IsPreset;
                            UpdatePage();
                        }
                        );
                    }, null);
            }
            else
            {
                RenlaLixService.AddPreset(CurrentElement.GuideId,
                    () =>
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            CurrentElement.IsPreset = !CurrentElement.IsPreset;
                            UpdatePage();
                        }
                        );
                    }, null);
            }
        }

        private void ApplicationBarIconButtonPinToStart_Click(object sender, EventArgs e)
        {
            // The pin button state is not changed here; UpdatePage disables it on its next run,
            // once the tile exists.
            GarmeVik.Helpers.TilesHelper.CreateTile(CurrentElement);
        }

        /// <summary>
        /// Returns null when no pinned tile matches, which callers treat as not pinned;
        /// CurrentElement must be set before this is called.
        /// </summary>
        private ShellTile GetShellTile()
        {
            // Finds a pinned tile by the "GuideId=" that ends its URI, so an id that starts with
            // the current one is not taken for it.
            return ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().EndsWith("GuideId=" + CurrentElement.GuideId));
        }
    }
}
