// Stand-in of the phone's background audio player (Microsoft.Phone.BackgroundAudio). A track with a
// Source is the phone's own player (it reports buffering, then playing); a track without one starts
// the app's streaming agent, whose MediaStreamSource the pipeline runs. States are printed and
// PlayStateChanged is raised on the UI thread.
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using WindowsPhone.Host;

namespace Microsoft.Phone.BackgroundAudio
{
    /// <summary>
    /// One shared player keeps the track, agent and source under its _sync lock. Setting Track or
    /// calling Play ends any current playback and starts the track. For a streaming track, the
    /// agent runs on a background thread until it gives a MediaStreamSource to SetSource, and that
    /// pipeline then drives the state through Report. Reports from an agent or source that is no
    /// longer current are dropped.
    /// </summary>
    public enum PlayState
    {
        Unknown,
        Stopped,
        Paused,
        Playing,
        BufferingStarted,
        TrackEnded,
        Error
    }

    [Flags]
    public enum EnabledPlayerControls
    {
        Pause = 16
    }

    public sealed class BackgroundAudioPlayer
    {
        /// <summary>Host-only: the streaming agent type that the app's manifest names.</summary>
        public static Type AgentType;

        private static readonly BackgroundAudioPlayer _instance = new BackgroundAudioPlayer();
        private readonly object _sync = new object();
        private AudioTrack _track;
        private AudioStreamingAgent _agent;
        private MediaStreamSource _source;
        private double _volume = 1;

        private BackgroundAudioPlayer()
        {
        }

        public static BackgroundAudioPlayer Instance
        {
            get { return _instance; }
        }

        public event EventHandler PlayStateChanged;

        public PlayState PlayerState { get; private set; }

        public Exception Error { get; private set; }

        /// <summary>Setting a track ends the current one and starts it.</summary>
        public AudioTrack Track
        {
            get { return _track; }
            set
            {
                lock (_sync) {
                    End();
                    _track = value;
                    if (value != null)
                        Start();
                }
            }
        }

        public double Volume
        {
            get { return _volume; }
            set { _volume = Math.Max(0, Math.Min(1, value)); }
        }

        public TimeSpan Position
        {
            get { MediaStreamSource s = _source; return s != null ? s.Position : TimeSpan.Zero; }
            set { MediaStreamSource s = _source; if (s != null) s.Seek(value); }
        }

        public void Play()
        {
            lock (_sync) {
                if (_track == null || PlayerState == PlayState.Playing || PlayerState == PlayState.BufferingStarted)
                    return;
                if (PlayerState == PlayState.Paused) {
                    if (_source != null)
                        _source.Pause(false);
                    SetState(PlayState.Playing);
                } else {
                    End();
                    Start();
                }
            }
        }

        public void Pause()
        {
            lock (_sync) {
                if (PlayerState != PlayState.Playing)
                    return;
                if (_source != null)
                    _source.Pause(true);
                SetState(PlayState.Paused);
            }
        }

        public void Stop()
        {
            lock (_sync) {
                End();
                SetState(PlayState.Stopped);
            }
        }

        public void Close()
        {
            lock (_sync) {
                End();
                _track = null;
            }
        }

        private void Start()
        {
            Error = null;
            SetState(PlayState.BufferingStarted);
            // A track with a Source only changes state here: no audio plays, and Position stays
            // zero because no MediaStreamSource is made for it.
            if (_track.Source != null) {
                SetState(PlayState.Playing);
                return;
            }
            if (AgentType == null) {
                Fail("No audio streaming agent");
                return;
            }
            AudioStreamingAgent agent = (AudioStreamingAgent)Activator.CreateInstance(AgentType);
            var streamer = new AudioStreamer(this, agent);
            AudioTrack track = _track;
            _agent = agent;
            // The agent runs on a thread of this process, whereas on the phone a background audio
            // agent runs in a process of its own.
            new Thread(() => {
                try {
                    agent.BeginStreaming(track, streamer);
                } catch (Exception e) {
                    Report(agent, PlayState.Error, e.Message);
                }
            }) { IsBackground = true, Name = "AudioStreamingAgent" }.Start();
        }

        /// <summary>Closes the media and cancels the agent of the current track.</summary>
        private void End()
        {
            MediaStreamSource source = _source;
            AudioStreamingAgent agent = _agent;
            _source = null;
            _agent = null;
            if (source != null)
                source.Close();
            if (agent != null)
                agent.Cancel();
        }

        private void Fail(string message)
        {
            Error = new Exception(message);
            End();
            SetState(PlayState.Error);
        }

        private void SetState(PlayState state)
        {
            // Each start buffers anew; other states are raised when they change.
            if (PlayerState == state && state != PlayState.BufferingStarted)
                return;
            PlayerState = state;
            HostLog.Print("audio: {0}", state);
            Deployment.Current.Dispatcher.BeginInvoke(() => {
                EventHandler handler = PlayStateChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            });
        }

        internal void SetSource(AudioStreamingAgent agent, MediaStreamSource source)
        {
            lock (_sync) {
                if (agent != _agent || _source != null)
                    return;
                _source = source;
            }
            new Thread(() => source.Run(this)) { IsBackground = true, Name = "MediaPipeline" }.Start();
        }

        internal void AgentCompleted(AudioStreamingAgent agent)
        {
            lock (_sync) {
                if (agent == _agent && _source == null) {
                    _agent = null;
                    SetState(PlayState.Stopped);
                }
            }
        }

        internal void Opened(MediaStreamSource source, TimeSpan duration)
        {
            lock (_sync) {
                if (source == _source)
                    _track.Duration = duration;
            }
        }

        /// <summary>A state from the current track's pipeline (or agent); stale ones are dropped.</summary>
        internal void Report(object from, PlayState state, string error)
        {
            lock (_sync) {
                if (from != _source && from != _agent)
                    return;
                if (state == PlayState.Error)
                    Fail(error);
                else if (state == PlayState.TrackEnded) {
                    End();
                    SetState(state);
                } else
                    SetState(state);
            }
        }
    }
}
