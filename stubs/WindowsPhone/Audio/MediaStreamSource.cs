// Stand-in of Silverlight's MediaStreamSource, with the phone's media pipeline that runs it: open, then
// ask for samples again and again, read each sample's bytes as it is reported, keep time by the
// samples' timestamps (real time) and end on an empty sample.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Phone.BackgroundAudio;

namespace System.Windows.Media
{
    /// <summary>
    /// Run, on the pipeline thread, calls the subclass's async methods and blocks in Wait on
    /// _reported until a Report method or ErrorOccurred signals it. Close sets _closed and signals
    /// the same event, so a waiting pipeline returns. Pause stops the Stopwatch that paces samples
    /// against their timestamps.
    /// </summary>
    public abstract class MediaStreamSource
    {
        /// <summary>Host-only (tests): each sample and the bytes the pipeline read for it.</summary>
        public static event Action<MediaStreamSample, byte[]> SampleRead;

        private readonly AutoResetEvent _reported = new AutoResetEvent(false);
        private readonly Stopwatch _clock = new Stopwatch();
        private IDictionary<MediaSourceAttributesKeys, string> _attributes;
        private IEnumerable<MediaStreamDescription> _streams;
        private MediaStreamSample _sample;
        private volatile string _error;
        private volatile bool _closed;
        private volatile bool _paused;

        protected MediaStreamSource()
        {
            AudioBufferLength = 1000;
        }

        /// <summary>Milliseconds of audio the pipeline asks for ahead of the clock.</summary>
        protected int AudioBufferLength { get; set; }

        internal TimeSpan Position { get; private set; }

        protected abstract void OpenMediaAsync();
        protected abstract void GetSampleAsync(MediaStreamType mediaStreamType);
        protected abstract void SeekAsync(long seekToTime);
        protected abstract void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind);
        protected abstract void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription);
        protected abstract void CloseMedia();

        protected void ReportOpenMediaCompleted(IDictionary<MediaSourceAttributesKeys, string> mediaStreamAttributes,
            IEnumerable<MediaStreamDescription> availableMediaStreams)
        {
            _attributes = mediaStreamAttributes;
            _streams = availableMediaStreams;
            _reported.Set();
        }

        /// <summary>The sample's bytes are read before this returns, as the phone does.</summary>
        protected void ReportGetSampleCompleted(MediaStreamSample mediaStreamSample)
        {
            Stream stream = mediaStreamSample.Stream;
            if (!_closed && stream != null)
            {
                if (stream.Position != mediaStreamSample.Offset)
                    stream.Position = mediaStreamSample.Offset;
                byte[] data = new byte[mediaStreamSample.Count];
                int read = 0, n;
                while (read < data.Length && (n = stream.Read(data, read, data.Length - read)) > 0)
                    read += n;
                if (read < data.Length)
                    Array.Resize(ref data, read);
                Action<MediaStreamSample, byte[]> handler = SampleRead;
                if (handler != null)
                    handler(mediaStreamSample, data);
            }
            _sample = mediaStreamSample;
            _reported.Set();
        }

        protected void ReportSeekCompleted(long timeSeekedTo)
        {
            Position = TimeSpan.FromTicks(timeSeekedTo);
        }

        protected void ReportGetDiagnosticCompleted(MediaStreamSourceDiagnosticKind diagnosticKind, long diagnosticValue)
        {
        }

        protected void ErrorOccurred(string errorDescription)
        {
            _error = errorDescription;
            _reported.Set();
        }

        /// <summary>The pipeline, on its own thread; states go to the player.</summary>
        internal void Run(BackgroundAudioPlayer player)
        {
            try
            {
                OpenMediaAsync();
                if (!Wait(player))
                    return;
                bool audio = false;
                foreach (MediaStreamDescription d in _streams ?? new MediaStreamDescription[0])
                    audio |= d.Type == MediaStreamType.Audio && d.MediaAttributes.ContainsKey(MediaStreamAttributeKeys.CodecPrivateData);
                if (!audio)
                {
                    ErrorOccurred("No audio stream with codec data");
                    Wait(player);
                    return;
                }
                string duration;
                if (_attributes != null && _attributes.TryGetValue(MediaSourceAttributesKeys.Duration, out duration))
                    player.Opened(this, TimeSpan.FromTicks(long.Parse(duration)));
                _clock.Start();
                player.Report(this, PlayState.Playing, null);
                long lead = TimeSpan.FromMilliseconds(AudioBufferLength).Ticks;
                while (true)
                {
                    while (_paused && !_closed)
                        Thread.Sleep(20);
                    // Samples are asked for straight after opening, with no SeekAsync call first,
                    // whereas Silverlight's pipeline seeks to the start before its first sample
                    // request.
                    GetSampleAsync(MediaStreamType.Audio);
                    if (!Wait(player))
                        return;
                    if (_sample.Stream == null)
                    {
                        player.Report(this, PlayState.TrackEnded, null);
                        return;
                    }
                    while (!_closed && _error == null && _clock.Elapsed.Ticks + lead < _sample.Timestamp)
                        Thread.Sleep(10);
                    Position = TimeSpan.FromTicks(_sample.Timestamp);
                }
            }
            catch (Exception e)
            {
                ErrorOccurred(e.Message);
                Wait(player);
            }
        }

        /// <summary>Waits for the source's report; false when closed or failed.</summary>
        private bool Wait(BackgroundAudioPlayer player)
        {
            while (!_reported.WaitOne(100) && !_closed)
            {
            }
            if (_closed)
                return false;
            if (_error != null)
            {
                player.Report(this, PlayState.Error, _error);
                return false;
            }
            return true;
        }

        internal void Pause(bool paused)
        {
            _paused = paused;
            if (paused)
                _clock.Stop();
            else
                _clock.Start();
        }

        internal void Seek(TimeSpan position)
        {
            SeekAsync(position.Ticks);
        }

        /// <summary>Ends the pipeline and closes the media once.</summary>
        internal void Close()
        {
            lock (_reported)
            {
                if (_closed)
                    return;
                _closed = true;
            }
            _reported.Set();
            _clock.Stop();
            try
            {
                CloseMedia();
            }
            catch (Exception)
            {
            }
        }
    }
}
