// Stand-in of the phone's audio streaming agent and the streamer it hands its MediaStreamSource to.
using System.Windows.Media;

namespace Microsoft.Phone.BackgroundAudio
{
    public class AudioStreamingAgent
    {
        private BackgroundAudioPlayer _player;

        protected virtual void OnBeginStreaming(AudioTrack track, AudioStreamer streamer)
        {
        }

        protected virtual void OnCancel()
        {
        }

        /// <summary>The agent is done; a track it gave no source to stops.</summary>
        protected void NotifyComplete()
        {
            if (_player != null)
                _player.AgentCompleted(this);
        }

        internal void BeginStreaming(AudioTrack track, AudioStreamer streamer)
        {
            _player = streamer.Player;
            OnBeginStreaming(track, streamer);
        }

        internal void Cancel()
        {
            OnCancel();
        }
    }

    public sealed class AudioStreamer
    {
        private readonly AudioStreamingAgent _agent;

        internal AudioStreamer(BackgroundAudioPlayer player, AudioStreamingAgent agent)
        {
            Player = player;
            _agent = agent;
        }

        internal BackgroundAudioPlayer Player { get; private set; }

        public void SetSource(MediaStreamSource source)
        {
            Player.SetSource(_agent, source);
        }
    }
}
