/*
 * Runs the background audio agent end to end against the phone services from PhoneCollection, and
 * also feeds the MP3 and AAC media sources from raw bytes. Play builds a track whose Tag holds a
 * Url serialized with its content type. It hooks the player's state changes and every sample a
 * media source reads, then gives the track to the player. Each streaming test pumps the dispatcher
 * until a condition holds or a timeout passes, then checks the recorded states, titles and sample
 * bytes. Dispose removes the handlers so the static events stop writing into this instance's
 * lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GarmeVik.Streaming;
using Microsoft.Phone.BackgroundAudio;
using Xunit;

namespace GarmeVik.Tests.Streaming
{
    /// <summary>The job: the phone starts the agent for an HTTP track, as Player.Play(Url) makes it.</summary>
    [Collection("Phone")]
    public class AgentStreamingTests : IDisposable
    {
        /// <summary>
        /// Station titles in the order they are expected to follow one another; the test finds the
        /// first title it sees here and expects the entry after it, wrapping from the last entry to
        /// the first.
        /// </summary>
        private static readonly string[] Titles =
        {
            "Nova Lane - Paper Planes", "The Harbour Lights - Northern Summer", "Mira Okafor - Slow Parade", "Åsa Nord - Vinterljus"
        };

        /// <summary>
        /// Player states in the order PlayStateChanged reported them, counted from the moment Play
        /// clears the list.
        /// </summary>
        private readonly List<PlayState> _states = new List<PlayState>();
        /// <summary>
        /// Offset, timestamp and bytes of every sample a media source reads, in read order; it is
        /// filled from the sample-reading side, so every access takes a lock on the list.
        /// </summary>
        private readonly List<Tuple<long, long, byte[]>> _samples = new List<Tuple<long, long, byte[]>>();

        private void OnPlayStateChanged(object sender, EventArgs e)
        {
            _states.Add(BackgroundAudioPlayer.Instance.PlayerState);
        }

        private void OnSampleRead(MediaStreamSample sample, byte[] data)
        {
            lock (_samples)
                _samples.Add(Tuple.Create(sample.Offset, sample.Timestamp, data));
        }

        public void Dispose()
        {
            // Both events are static, so a handler left attached would keep recording into this
            // instance's lists during later tests.
            BackgroundAudioPlayer.Instance.PlayStateChanged -= OnPlayStateChanged;
            MediaStreamSource.SampleRead -= OnSampleRead;
        }

        /// <summary>
        /// Returns the track that the player was given, so a test can watch its Artist change as
        /// metadata arrives.
        /// </summary>
        private AudioTrack Play(string address, string contentType)
        {
            PhoneCollection.Services();
            BackgroundAudioPlayer.AgentType = typeof(ZensaVan.AudioTrackStreamer);
            BackgroundAudioPlayer player = BackgroundAudioPlayer.Instance;
            player.PlayStateChanged += OnPlayStateChanged;
            MediaStreamSource.SampleRead += OnSampleRead;

            var url = new Url(address) { ContentType = contentType };
            var track = new AudioTrack(null, "Radio One Test", "Pop", "", null);
            track.BeginEdit();
            // The Tag carries Url.ToString(), which keeps the content type; Url.FromString can
            // rebuild both from it.
            track.Tag = url.ToString();
            track.PlayerControls = EnabledPlayerControls.Pause;
            track.EndEdit();
            // Closing first and running the pending dispatcher work before the clear drops any
            // states raised by an earlier track, so the list starts with this track's first state.
            player.Close();
            Deployment.Current.Dispatcher.RunPending();
            _states.Clear();
            player.Track = track;
            return track;
        }

        [Theory]
        [InlineData("http://radio-one.stream.test/live.mp3", "audio/mpeg")]
        [InlineData("http://radio-one.stream.test/live.aac", "audio/aacp")]
        public void AgentStreamsStationFramesAndTitles(string address, string contentType)
        {
            AudioTrack track = Play(address, contentType);
            var artists = new List<string>();
            // The artist starts as "Pop", the value given to the AudioTrack constructor; a value
            // is recorded only when it differs from the last one recorded, so a repeated title is
            // not counted twice.
            bool twoTitles = Deployment.Current.Dispatcher.RunUntil(() =>
            {
                if (track.Artist != (artists.Count > 0 ? artists.Last() : "Pop"))
                    artists.Add(track.Artist);
                return artists.Count >= 2;
            }, TimeSpan.FromSeconds(40));
            // Stopping and running pending work lets the Stopped state reach the list before the
            // asserts read it.
            BackgroundAudioPlayer.Instance.Stop();
            Deployment.Current.Dispatcher.RunPending();

            Assert.True(twoTitles, "titles seen: " + string.Join(", ", artists));
            // Exactly these three states, with no second buffering round or error in between.
            Assert.Equal(new[] { PlayState.BufferingStarted, PlayState.Playing, PlayState.Stopped }, _states);
            // Each new StreamTitle in turn, as the station's programme runs.
            int first = Array.IndexOf(Titles, artists[0]);
            Assert.True(first >= 0, artists[0]);
            // With four titles, a first title at index 3 expects index (3 + 1) % 4 = 0 next.
            Assert.Equal(Titles[(first + 1) % Titles.Length], artists[1]);

            // The samples are whole frames, one after another, with no metadata bytes in them.
            Tuple<long, long, byte[]>[] samples;
            // The copy is taken under the lock because the sample-reading side writes to the same
            // list.
            lock (_samples)
                samples = _samples.ToArray();
            Assert.True(samples.Length > 50, samples.Length + " samples");
            for (int i = 0; i < samples.Length; i++)
            {
                byte[] data = samples[i].Item3;
                var stream = new MemoryStream(data);
                IEncodedAudioFrame frame = contentType == "audio/aacp" ? new AdtsFrame(stream) : new MpegFrame(stream);
                Assert.True(frame.IsValid, "sample " + i);
                // A sample must be exactly one frame, and every byte after the header must be
                // zero, so ICY metadata text left inside a frame makes this fail.
                Assert.Equal(frame.FrameSize, data.Length);
                Assert.All(data.Skip(frame.HeaderSize), b => Assert.Equal(0, b));
                if (i > 0)
                {
                    // Offsets are contiguous: a sample at offset 0 that is 417 bytes long must be
                    // followed by one at offset 417.
                    Assert.Equal(samples[i - 1].Item1 + samples[i - 1].Item3.Length, samples[i].Item1);
                    Assert.True(samples[i].Item2 > samples[i - 1].Item2);
                }
            }
        }

        /// <summary>Sources fed from given bytes instead of a download.</summary>
        private class Mp3Source : Mp3MediaStreamSource
        {
            public Mp3Source() : base(new Url("http://radio.test/a.mp3")) { }
            /// <summary>
            /// Writes the bytes into the source's buffer, then runs InitPlayback over them as the
            /// source does once data has arrived.
            /// </summary>
            public void Open(byte[] data) { _buffer.Write(data); InitPlayback(); }
            /// <summary>
            /// Reads one sample synchronously and returns where the frame it used starts in the
            /// buffered bytes.
            /// </summary>
            public long NextSampleAt() { DoGetSampleSync(); return _currentFrameStartPosition; }
        }

        private class AacSource : AacMediaStreamSource
        {
            public AacSource() : base(new Url("http://radio.test/a.aac")) { }
            public void Open(byte[] data) { _buffer.Write(data); InitPlayback(); }
        }

        [Fact]
        public void SourcesFindFramesInBufferedBytes()
        {
            // One ADTS header and nothing after it is not AAC.
            Assert.Throws<InvalidOperationException>(() => new AacSource().Open(StreamingRulesTests.Hex("FF F1 50 80 17 5F FC")));

            // Ten MP3 frames (playing starts at the tenth), five stray bytes, then frames again.
            byte[] frame = new byte[417];
            StreamingRulesTests.Hex("FF FB 90 64").CopyTo(frame, 0);
            var source = new Mp3Source();
            source.Open(Enumerable.Repeat(frame, 10).SelectMany(f => f).Concat(new byte[5]).Concat(frame).Concat(frame).ToArray());
            // Ten frames of 417 bytes take 4170 bytes and the stray bytes 5 more, so the next
            // sample starting at 4175 shows the source skipped the stray bytes to reach the next
            // header.
            Assert.Equal(10 * 417 + 5, source.NextSampleAt());
        }

        [Fact]
        public void HostThatDoesNotAnswerEndsInError()
        {
            // An empty content type is passed, and the host never answers.
            Play("http://dead.stream.test/live.mp3", "");
            Assert.True(Deployment.Current.Dispatcher.RunUntil(
                () => _states.Contains(PlayState.Error), TimeSpan.FromSeconds(30)));
            Assert.Equal(new[] { PlayState.BufferingStarted, PlayState.Error }, _states);
            // Only BufferingStarted and then Error, with this message, and no Playing in between.
            Assert.Equal("error_codec_cant_open", BackgroundAudioPlayer.Instance.Error.Message);
        }
    }
}
