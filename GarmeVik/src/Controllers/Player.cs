/*
 * Drives radio playback, either through the FM tuner or by streaming through the phone's
 * BackgroundAudioPlayer. Play(RadioGuideNode) tunes FM, plays the node's own URL directly, or asks
 * RenlaLixService.Tune for audio elements, which the Playlist fetches and resolves. Its UrlReady
 * and Completed events then call Play() to open the current URL. States from the background player
 * and the tuner all pass through UpdateState, which raises StateChanged and SourceChanged. A 500
 * ms DispatcherTimer watchdog reports progress and stream titles while playing; when playback
 * stalls, it tries the next URL, restarts, or gives up. The _userStop flag, shared by every path,
 * separates deliberate stops from failures that should trigger a retry.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Threading;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Controls;
using GarmeVik.Services;
using GarmeVik.Streaming;
using System.Windows;
using ZensaVan.Utils;
using GarmeVik.Utils;

namespace GarmeVik.Controllers
{
    public class Player
    {
        /// <summary>
        /// Milliseconds a non-playing state may last before the watchdog raises an alert;
        /// StartWatchDog resets _watchDogTimeout to this value.
        /// </summary>
        private static readonly int WATCHDOG_DEFAULT_TIMEOUT = 45000;
        private static readonly int WATCHDOG_MIN_TIMEOUT = 10000;

        /// <summary>
        /// Set before every deliberate stop (user action, restart, fatal error) so that the
        /// watchdog, OnException and playlist handlers don't start another attempt. Each new play
        /// attempt clears it.
        /// </summary>
        private bool _userStop = false;
        /// <summary>
        /// True once the background player reports Playing for the current URL; Play(Url) resets
        /// it. On an alert, the watchdog uses it to choose between trying the next URL and
        /// restarting.
        /// </summary>
        private bool _wasPlaying = false;
        /// <summary>
        /// True once any URL of the current station has played; Play(RadioGuideNode) resets it.
        /// When the playlist runs out, TryNext then re-tunes the station instead of reporting an
        /// error.
        /// </summary>
        private bool _wasEverPlaying = false;
        /// <summary>
        /// Limits Play() to one re-tune of the current station when the playlist is empty;
        /// assigning NowPlaying clears it.
        /// </summary>
        private bool _playlistFailed = false;
        /// <summary>
        /// Set on TrackEnded so that Play() does not try to resume an ended track from the Paused
        /// state.
        /// </summary>
        private bool _mediaEnded = false;

        private Playlist _playlist;

        public event PlayerErrorHandler PlaybackFailed;
        public event EventHandler StateChanged;
        public event EventHandler BufferingProgressChanged;
        public event StreamTitleHandler StreamTitleAvailable;
        public event PlaybackProgressHandler PlaybackProgress;
        public event InformativeEventHandler InformativeEventOccured;
        public event EventHandler SourceChanged;

        /// <summary>
        /// Most recent failure, which TryNext reports once every URL has failed.
        /// </summary>
        private Exception _lastException = null;
        private int _lastReportTime = 0;

        private Localization _L;

        public PlayerState State { get; private set; }
        public bool EnableFM { get; set; }
        public bool IsFM { get; set; }
        /// <summary>
        /// FM is used only when enabled and the station has a frequency above 1.0. A station with
        /// FmFrequency 0 always streams.
        /// </summary>
        public bool IsFMAvailable
        {
            get
            {
                return EnableFM && _nowPlaying != null && _nowPlaying.FmFrequency > 1.0;
            }
        }
        private RadioGuideNode _nowPlaying;
        public RadioGuideNode NowPlaying
        {
            get
            {
                return _nowPlaying;
            }
            // Switching stations resets the one-shot re-tune flag and clears the song info. It
            // also cancels and empties any playlist fetch, so URLs of the previous station are
            // never played.
            set
            {
                _playlistFailed = false;
                _nowPlaying = value;
                if (NowPlayingSong != null) NowPlayingSong.Reset();
                if (_playlist != null)
                {
                    _playlist.Cancel();
                    _playlist.Empty();
                }
            }
        }

        public Song NowPlayingSong { get; private set; }

        private MediaHub _mediaHub;
        public MediaHub MediaHub
        {
            get { return _mediaHub; }
        }

        public double Volume
        {
            get { return BackgroundAudioPlayer.Instance.Volume; }
            set { BackgroundAudioPlayer.Instance.Volume = value; }
        }

        /// <summary>
        /// Covers every active or in-progress state, so PlayOrStop stops even while tuning or
        /// fetching. Paused, Stopped and Closed count as idle.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return State == PlayerState.Buffering 
                    || State == PlayerState.FetchingPlaylist 
                    || State == PlayerState.Opening 
                    || State == PlayerState.Playing
                    || State == PlayerState.Tuning;
            }
        }

        /// <summary>
        /// Play() and FullRestart need a GuideId to re-tune the station through RenlaLixService.
        /// </summary>
        public bool HasMedia
        {
            get
            {
                return _nowPlaying != null && !string.IsNullOrEmpty(_nowPlaying.GuideId);
            }
        }

        private int _bufferingProgress;
        public int BufferingProgress { get { return _bufferingProgress; } }

        /// <summary>
        /// While the tuner is powered, shows the frequency plus the signal strength times 100,
        /// truncated (0.734 gives 73). Otherwise it shows the localized stream label.
        /// </summary>
        public string SourceDescription
        {
            get
            {
                if (_fm.PoweredOn)
                    return this._fm.Frequency.ToString() + " FM ↑↓" 
                        + (Int32)(100 * this._fm.SignalStrength);
                else
                    return _L["status_stream"];
            }
        }

        public bool CanSeek
        {
            get
            {
                return false; // radio is never seekable
            }
        }

        public TimeSpan Position
        {
            get { return BackgroundAudioPlayer.Instance.Position; }
            set { BackgroundAudioPlayer.Instance.Position = value; }
        }
        public TimeSpan Duration
        {
            get 
            { 
                return (BackgroundAudioPlayer.Instance.Track != null)
                    ? BackgroundAudioPlayer.Instance.Track.Duration 
                    : TimeSpan.FromTicks(0); 
            }
        }

        private int _watchDogTimeout = Player.WATCHDOG_DEFAULT_TIMEOUT;
        /// <summary>
        /// Tick count of the last moment the watchdog saw Playing, a state change, or a fresh
        /// start; stall times are measured from it.
        /// </summary>
        private int _lastHealthyTime; // not thread-safe
        /// <summary>
        /// Last stream title taken from the track's Artist field, kept so that each new title is
        /// announced once.
        /// </summary>
        private string _nextTitle;
        /// <summary>
        /// Sent with StreamTitleAvailable and reset to -1 right after.
        /// </summary>
        private long _nextTitleTimestamp = -1;

        /// <summary>
        /// False while the root frame is obscured; the watchdog then skips progress, title and FM
        /// display updates.
        /// </summary>
        bool _isVisible = true;
        /// <summary>
        /// Last known network availability, so that only real transitions call OnConnected or
        /// OnDisconnected.
        /// </summary>
        bool _isNetworkConnected = true;
        
        /// <summary>
        /// Starts in Closed and wires the tuner, background player, playlist, frame visibility and
        /// network events. The watchdog timer is created but not started, and the casts require
        /// Application.Current to be App and the "L" resource to be a Localization.
        /// </summary>
        public Player()
        {
            this.UpdateState(PlayerState.Closed);

            NowPlayingSong = new Song();
            _mediaHub = new MediaHub();
            IsFM = false;
            EnableFM = false;

            _fm = new FM();
            _fm.StateChanged += new FMStateEventHandler(_fm_StateChanged);

            BackgroundAudioPlayer.Instance.PlayStateChanged += new EventHandler(Instance_PlayStateChanged);

            this._playlist = new Playlist();
            this._playlist.Completed += new PlaylistCompletedHandler(_playlist_Completed);
            this._playlist.UrlReady += new PlaylistUrlReadyHandler(_playlist_UrlReady);

            (Application.Current as App).RootFrame.Obscured += new EventHandler<ObscuredEventArgs>(OnObscured);
            (Application.Current as App).RootFrame.Unobscured += new EventHandler(OnUnobscured);

            this._L = Application.Current.Resources["L"] as Localization;

            _watchDogTimer = new DispatcherTimer();
            _watchDogTimer.Interval = TimeSpan.FromMilliseconds(500);
            _watchDogTimer.Tick += new EventHandler(_watchDogTimer_Tick);

            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);

            _networkDetector = NetworkDetector.Instance;
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            bool online = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            // Address changes that leave availability unchanged are ignored.
            if (online != _isNetworkConnected)
            {
                _isNetworkConnected = online;
                
                if (online)
                    OnConnected();
                else
                    OnDisconnected();
            }
        }

        private void OnConnected()
        {
            Log.WriteLine("Network connected");
        }

        private void OnDisconnected()
        {
            Log.WriteLine("Network disconnected");

            // Losing the network stops playback as a user stop, so the watchdog does not start
            // cycling through URLs that cannot connect.
            if (this.IsBusy)
            {
                _userStop = true;
                this.Stop();
            }
        }

        private void OnUnobscured(object sender, EventArgs e)
        {
            _isVisible = true;
        }

        /// <remarks>
        /// Re-reads the background audio player state when the app activates,
        /// in case the state changed while the app was tombstoned
        /// </remarks>
        internal void ApplicationActivated()
        {
            // Null arguments are fine because the handler reads only
            // BackgroundAudioPlayer.Instance.
            this.Instance_PlayStateChanged(null, null);
        }

        private void OnObscured(object sender, ObscuredEventArgs e)
        {
            _isVisible = false;
        }

        private DispatcherTimer _watchDogTimer;

        void _watchDogTimer_Tick(object sender, EventArgs e)
        {
            // A deliberate stop ends the watchdog on its next tick.
            if (_userStop)
            {
                StopWatchDog();
                return;
            }

            int timestamp = Environment.TickCount;

            // Playing counts as healthy on every tick; the display updates below run only while
            // the frame is visible.
            if (this.State == PlayerState.Playing)
            {
                _lastHealthyTime = timestamp;

                if (!_isVisible)
                    return;

                if (IsFM)
                {
                    // If the tuner is neither tuning nor tuned, the signal is gone, so playback is
                    // reported as stopped.
                    if (!_fm.IsBusy && !_fm.IsTuned)
                    {
                        this.UpdateState(PlayerState.Stopped);
                        StopWatchDog();
                        return;
                    }

                    // Otherwise SourceChanged is raised on each tick so the frequency and signal
                    // strength in SourceDescription are redrawn.
                    this.NotifySourceChanged();
                    return;
                }
                else
                {
                    if (this.PlaybackProgress != null)
                        this.PlaybackProgress(this, this.Position, this.Duration);

                    // The track's Artist field carries the stream title. It is announced only when
                    // it differs from both the station subtitle and the last announced title.
                    if (BackgroundAudioPlayer.Instance.Track != null
                        && BackgroundAudioPlayer.Instance.Track.Artist != null
                        && BackgroundAudioPlayer.Instance.Track.Artist != this.NowPlaying.Subtitle
                        && BackgroundAudioPlayer.Instance.Track.Artist != _nextTitle)
                    {
                        _nextTitle = BackgroundAudioPlayer.Instance.Track.Artist;

                        this.NowPlayingSong.Reset();
                        this.NowPlayingSong.FromStreamTitle(_nextTitle);

                        if (this.StreamTitleAvailable != null)
                            this.StreamTitleAvailable(_nextTitle, _nextTitleTimestamp);

                        _nextTitleTimestamp = -1;
                    }
                }
            }
            else if (
                   (_lastHealthyTime != 0 && timestamp - _lastHealthyTime > _watchDogTimeout) 
                || (this.State == PlayerState.Stopped && !_userStop && timestamp - _lastHealthyTime > 2000))
            {
                // An alert fires when a non-playing state lasts past the timeout, or when stopped
                // without a user stop for over 2 s. Example: last healthy at tick 100000,
                // Buffering until tick 145001, gives a margin of 45001 > 45000.
                Log.WriteLine("WatchDog alert");
                _lastException = new Exception(_L["connecting_server_error"]);
                // The URL never played, so the next one is tried. If paused or stopped, something
                // outside stopped playback, so watching ends. Otherwise playback was lost
                // mid-stream and the same source is restarted.
                if (!_wasPlaying)
                {
                    Log.WriteLine("Try next source");
                    this.TryNext();
                }
                else if (this.State == PlayerState.Stopped ||
                    this.State == PlayerState.Paused)
                {
                    Log.WriteLine("Probably stopped externally");
                    StopWatchDog();
                }
                else
                {
                    Log.WriteLine("It was playing, try to restart");
                    this.Restart();
                }
                // Resetting the mark gives the new attempt a full timeout before the next alert.
                _lastHealthyTime = timestamp;
            }
            else
            {
                Log.WriteLine("WatchDog margin: {0} ms", timestamp - _lastHealthyTime);
            }

            // Buffering progress is polled on every tick. The event is raised on each tick while a
            // value exists, even if the value is unchanged; without a value the progress drops to
            // 0.
            if (ZensaVan.Utils.BufferingStateWrapper.Buffering != null)
            {
                var newProgress = ZensaVan.Utils.BufferingStateWrapper.Buffering.Value;
                if (_bufferingProgress != newProgress) _lastPlayerProgress = _bufferingProgress = newProgress;
                if (this.BufferingProgressChanged != null) this.BufferingProgressChanged(this, null);
            }
            else
            {
                _bufferingProgress = 0;
            }
        }

        private void StartWatchDog()
        {
            // Restarting the timer and resetting the healthy mark give each new attempt the full
            // default timeout.
            lock (_watchDogTimer)
            {
                Log.WriteLine("Start WatchDog timer");
                _watchDogTimeout = Player.WATCHDOG_DEFAULT_TIMEOUT;
                _lastHealthyTime = Environment.TickCount;
                if (_watchDogTimer.IsEnabled)
                    _watchDogTimer.Stop();
                _watchDogTimer.Start();
            }
        }

        private void StopWatchDog()
        {
            lock (_watchDogTimer)
            {
                Log.WriteLine("Stop WatchDog timer");
                if (_watchDogTimer.IsEnabled)
                    _watchDogTimer.Stop();
            }
        }

        public void PlayOrStop()
        {
            // CanSeek is always false, so a busy player is always stopped, not paused. _userStop
            // is set first so the resulting Stopped state is not treated as a failure.
            if (this.IsBusy)
            {
                _userStop = true;
                if (this.CanSeek)
                {
                    this.Pause();
                }
                else
                {
                    this.Stop();
                }
            }
            else
            {
                _userStop = false;
                this.Play();
            }
        }

        public void Play(RadioGuideNode node)
        {
            // Choosing the station that is already playing or loading does nothing.
            if (IsBusy && HasMedia && NowPlaying.GuideId == node.GuideId)
            {
                return;
            }

            this._wasEverPlaying = false;
            // The stop below is marked deliberate, so the old station's Stopped state does not
            // trigger retries.
            this._userStop = true;

            // "demagic" stream
            BackgroundAudioPlayer.Instance.Track = null;
            Stop();

            // update now playing
            NowPlaying = node;
            // Sets the first active tile's background to a bundled relative image; First() throws
            // if there are no active tiles.
            ShellTile TileToFind = ShellTile.ActiveTiles.First();
            if (TileToFind != null)
            {
                StandardTileData NewTileData = new StandardTileData
                {
                    BackgroundImage = new Uri("173-icon.png", UriKind.Relative)
                };

                TileToFind.Update(NewTileData);
            }
            // FM takes precedence over streaming whenever IsFMAvailable holds.
            if (IsFMAvailable)
            {
                PlayFM(node.FmFrequency);
                return;
            }

            this.IsFM = false;

            this.UpdateState(PlayerState.FetchingPlaylist);

            // A node with an empty GuideId, or one starting with "u", plays its own Url as a
            // one-element direct list. Any other GuideId is resolved by RenlaLixService.Tune,
            // which calls back Play(list) or ProcessException.
            if (string.IsNullOrEmpty(node.GuideId) || node.GuideId.StartsWith("u"))
            {
                var element = new RadioAudioElement
                {
                    Url = node.Url,
                    IsDirect = true
                };
                var newList = new List<RadioAudioElement>(1);
                newList.Add(element);
                Play(newList);
            }
            else
            {
                RenlaLixService.Tune(node.GuideId, new Action<IList<RadioAudioElement>>(Play), new Action<Exception>(ProcessException));
            }
        }

        #region fm
        private void PlayFM(double freq)
        {
            Log.WriteLine("Tuning FM {0}", freq);
            this.IsFM = true;
            // Clears the stop flag and starts the watchdog, so if Tuned does not arrive within the
            // timeout, the alert path takes over.
            this._userStop = false;

            this.UpdateState(PlayerState.Tuning);

            _fm.PoweredOn = true;
            _fm.Frequency = freq;

            this.StartWatchDog();
        }

        void _fm_StateChanged(object sender, FMTunerState state)
        {
            // Tuner states map onto player states; only Tuned, PoweredOff and Error are handled.
            switch (state)
            {
                case FMTunerState.Tuned:
                    this.UpdateState(PlayerState.Playing);
                    break;
                case FMTunerState.PoweredOff:
                    // Only in FM mode: after a switch to the stream, the stream sets the state.
                    if (this.IsFM)
                        this.UpdateState(PlayerState.Stopped);
                    break;
                case FMTunerState.Error:
                    // Leaving FM mode first makes Restart fall back to streaming. Restart's Stop
                    // powers the tuner off, whose PoweredOff event is then ignored, and Play()
                    // re-tunes the emptied playlist through RenlaLixService. Only a Zune
                    // connection ends playback with an error.
                    this.IsFM = false;
                    switch (this._fm.Error)
                    {
                        case FMTunerError.ZuneConnected:
                            this._userStop = true;
                            this.ProcessException(new Exception(this._L["error_zune_connected"]));
                            break;
                        case FMTunerError.NoHeadset:
                            this.NotifyInformative(InfoEvent.FmNoHeadphones);
                            Restart();
                            break;
                        case FMTunerError.WeakSignal:
                            this.NotifyInformative(InfoEvent.FmWeakSignal);
                            Restart();
                            break;
                        case FMTunerError.InvalidFrequency:
                        default:
                            this.Restart();
                            break;
                    }
                    break;
            }
        }
        #endregion

        private void Play(IList<RadioAudioElement> elements)
        {
            // A null or empty list is reported as a playback failure and nothing is fetched.
            if (elements == null || elements.Count == 0)
            {
                this.ProcessException(new Exception("error_empty_playlist"));
                return;
            }
           
            this._userStop = false;
            _mediaEnded = false;

            this.UpdateState(PlayerState.FetchingPlaylist);
            
            // The Playlist resolves the elements asynchronously; playback continues from its
            // UrlReady or Completed handler.
            this._playlist.Fetch(elements);
        }

        /// <summary>
        /// Order of choices: FM if active, resume after a pause, re-tune once if the playlist is
        /// empty, otherwise open the current URL.
        /// </summary>
        private void Play()
        {
            if (this.IsFMAvailable && this.IsFM)
            {
                this.PlayFM(NowPlaying.FmFrequency);
                return;
            }

            // Only a pause that did not come from a track end is resumed in place.
            if (this.State == PlayerState.Paused && !_mediaEnded)
            {
                Log.WriteLine("Resume playback after pause");
                StartWatchDog();
                BackgroundAudioPlayer.Instance.Play();
                return;
            }

            if (this._playlist.Count < 1)
            {
                // The second empty playlist for the same station is reported as an error instead
                // of re-tuning again.
                if (this.HasMedia && !this._playlistFailed)
                {
                    this._playlistFailed = true;
                    RenlaLixService.Tune(NowPlaying.GuideId,
                        new Action<IList<RadioAudioElement>>(Play),
                        new Action<Exception>(ProcessException));
                }
                else
                {
                    this.ProcessException(new Exception("error_empty_playlist"));
                }
                return;
            }

            this.Play(this._playlist.CurrentUrl);
        }

        private void Play(Url url)
        {
            Log.WriteLine("Playing Url {0}", url);
            _userStop = false;
            // Per-URL flags are reset so the watchdog judges this URL on its own.
            _wasPlaying = false;
            _mediaEnded = false;
            _bufferingProgress = 0;

            this.UpdateState(PlayerState.Opening);

            lock (this)
            {
                if (url.IsMMSH)
                {
                    this.StartWatchDog();
                    Log.WriteLine("Feeding MediaElement with {0}", url.MmsValue);
                    // MMSH streams are handed to the background player directly as an absolute
                    // URI, using the plain MMS value.
                    var track = new AudioTrack(new Uri(url.PlainMmsValue, UriKind.Absolute), NowPlaying.Title, NowPlaying.Subtitle, "", null);
                    track.BeginEdit();
                    track.PlayerControls = EnabledPlayerControls.Pause;
                    track.EndEdit();
                    BackgroundAudioPlayer.Instance.Track = track;
                    BackgroundAudioPlayer.Instance.Volume = 1;

                }
                else if (url.Protocol == StreamingProtocol.HTTP)
                {
                    this.StartWatchDog();

                    // HTTP tracks get no source URI; the URL is carried only in the track's Tag.
                    // The player is closed first, before the new track is assigned.
                    var track = new AudioTrack(null, NowPlaying.Title, NowPlaying.Subtitle, "", null);
                    track.BeginEdit();
                    track.Tag = url.ToString();
                    track.PlayerControls = EnabledPlayerControls.Pause;
                    track.EndEdit();
                    BackgroundAudioPlayer.Instance.Close();
                    BackgroundAudioPlayer.Instance.Track = track;
                    BackgroundAudioPlayer.Instance.Volume = 1;
                }
                else
                {
                    // Unsupported protocols go through the normal failure path; the "error_"
                    // prefix keeps the message, and the next URL is tried.
                    this.OnMediaFailed(new Exception("error_stream_format_not_supported"));
                }
            }
        }

       
        /// <summary>
        /// Reopens the current source, FM or the current playlist URL, after a deliberate stop, so
        /// the stop itself triggers no retry.
        /// </summary>
        public void Restart()
        {
            Log.WriteLine("Restart");
            this._userStop = true;
            this.Stop();
            this.Play();
        }

        /// <summary>
        /// Unlike Restart, this discards the old source by re-tuning the station's GuideId for a
        /// fresh element list.
        /// </summary>
        public void FullRestart()
        {
            Log.WriteLine("FullRestart");
            this._userStop = true;
            this.Stop();
            RenlaLixService.Tune(NowPlaying.GuideId,
                new Action<IList<RadioAudioElement>>(Play),
                new Action<Exception>(ProcessException));
        }

        private void TryNext()
        {
            // If the playlist is still loading, nothing happens here; UrlReady or Completed will
            // call Play() when more URLs arrive.
            if (this._playlist.Next())
            {
                Log.WriteLine("Trying playlist element #{0}", this._playlist.CurrentIndex);
                this.Play();
            }
            else if (!this._playlist.FullyLoaded)
            {
                Log.WriteLine("Still loading the playlist...");
            }
            else
            {
                Log.WriteLine("No more items to try");

                // Once exhausted: if the station ever played, the station is re-tuned; otherwise
                // playback stops and the last failure, or a generic connecting error, is reported.
                if (this._wasEverPlaying)
                {
                    Log.WriteLine("It was playing, try full restart now");
                    this.FullRestart();
                }
                else
                {
                    this._userStop = true;
                    this.Stop();
                    if (this._lastException == null)
                        this._lastException = new Exception(_L["connecting_server_error"]);
                    this.ProcessException(this._lastException);
                }
            }
        }
        
        public void Stop()
        {
            // With the tuner powered, only the tuner is switched off, and its PoweredOff event
            // sets Stopped. Otherwise the background player is stopped, and Stopped is set unless
            // in FM mode.
            if (this._fm.PoweredOn)
            {
                this._fm.PoweredOn = false;
            }
            else
            {
                BackgroundAudioPlayer.Instance.Stop();
                if (!this.IsFM)
                    this.UpdateState(PlayerState.Stopped);
            }
        }

        public void Pause()
        {
            BackgroundAudioPlayer.Instance.Pause();
        }
        
        private void UpdateState(PlayerState state)
        {
            // Repeating a state does nothing. Each real change resets _lastHealthyTime, so the
            // watchdog measures time spent in the current non-playing state: Opening at 10000,
            // then Buffering at 20000, starts the 45 s count again at 20000.
            if (this.State != state)
            {
                Log.WriteLine("-> {0} (from {1})", state, this.State);
                _lastHealthyTime = Environment.TickCount;

                State = state;
                if (this.StateChanged != null)
                    this.StateChanged(this, null);
                this.NotifySourceChanged();
            }
        }

        private void NotifySourceChanged()
        {
            if (this.SourceChanged != null)
                this.SourceChanged(this, null);
        }

        private void NotifyInformative(InfoEvent e)
        {
            if (this.InformativeEventOccured != null)
                this.InformativeEventOccured(this, e);
        }

        /// <summary>
        /// Recoverable failure: recorded for the final report, then the next URL is tried unless
        /// the stop was deliberate. The watchdog is stopped; StartWatchDog restarts it when the
        /// next URL opens.
        /// </summary>
        private void OnException(Exception e)
        {
            Log.WriteLine("Player.MediaFailed: {0}", e);
            _lastException = e;
            this.StopWatchDog();
            
            if (!this._userStop)
                this.TryNext();
        }

        private NetworkDetector _networkDetector;
        /// <summary>
        /// Terminal failure: subscribers are told, then playback stops. The caller decides whether
        /// to set _userStop.
        /// </summary>
        private void ProcessException(Exception e)
        {
            Log.WriteLine("Player Exception: {0}", e);

            if (this.PlaybackFailed != null)
                this.PlaybackFailed(this, e);

            this.Stop();
        }

        #region Audio Player events
        FM _fm;

        /// <summary>
        /// Exceptions from reading the player or from handlers are swallowed, so a failing
        /// subscriber cannot break event delivery.
        /// </summary>
        void Instance_PlayStateChanged(object sender, EventArgs e)
        {
            try
            {
                switch (BackgroundAudioPlayer.Instance.PlayerState)
                {
                    case PlayState.BufferingStarted:
                        UpdateState(PlayerState.Buffering);
                        break;
                    case PlayState.Paused:
                        UpdateState(PlayerState.Paused);
                        break;
                    case PlayState.Playing:
                        // Both flags are set only here: per URL and per station.
                        this._wasPlaying = true;
                        this._wasEverPlaying = true;
                        UpdateState(PlayerState.Playing);
                        break;
                    case PlayState.Stopped:
                        this.UpdateState(PlayerState.Stopped);
                        break;
                    case PlayState.Error:
                        this.OnMediaFailed(BackgroundAudioPlayer.Instance.Error);
                        break;
                    case PlayState.TrackEnded:
                        OnMediaEnded();
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnMediaFailed(Exception e)
        {
            // A connected Zune ends playback for good: the fetch is cancelled and retries are
            // blocked.
            if (_networkDetector.GetZuneStatus())
            {
                _playlist.Cancel();
                _userStop = true;
                ProcessException(new Exception(_L["error_zune_connected"]));
            }
            else
            if (e != null && e.Message != null && e.Message.StartsWith("error_"))
                OnException(new Exception(e.Message));
            else
                OnException(new Exception(_L["error_media_player_error"]));
        }

        private void OnMediaEnded()
        {
            Log.WriteLine("Player.MediaEnded");
            this.StopWatchDog();
            _mediaEnded = true;

            // After a track ends, the next URL is tried only if more remain and no stop was
            // requested; otherwise the player stays idle.
            if (!_userStop && _playlist.HasMoreUrls)
                TryNext();
        }

        void _playlist_UrlReady(Playlist sender, Url url)
        {
            Log.WriteLine("Playlist url received");
            // Playback starts only when idle or still fetching, so URLs arriving later do not
            // interrupt a stream that is already open.
            if (!this.IsBusy || this.State == PlayerState.FetchingPlaylist)
            {
                if (!_userStop)
                {
                    Log.WriteLine("Attempt playback");
                    Play();
                }
                else
                {
                    Log.WriteLine("Already stopped");
                }
            }
        }

        void _playlist_Completed(Playlist sender)
        {
            Log.WriteLine("Full playlist received ({0} urls):", _playlist.Count);
            for (int i = 0; i < _playlist.Count; i++)
                Log.WriteLine(_playlist[i]);
            Log.WriteLine("#########################");

            // Same guard as UrlReady, so a playlist that finishes loading only starts playback if
            // nothing else has started yet.
            if (!this.IsBusy || this.State == PlayerState.FetchingPlaylist)
            {
                if (!_userStop)
                {
                    Log.WriteLine("Attempt playback");
                    Play();
                }
                else
                {
                    Log.WriteLine("Already stopped");
                }
            }
        }

        private int _lastPlayerProgress;

        #endregion
    }
}
