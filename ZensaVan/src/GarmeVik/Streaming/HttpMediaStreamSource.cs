/*
 * Downloads an audio stream over HTTP into a circular buffer and feeds it to the platform's
 * MediaStreamSource as frame-sized samples, leaving format parsing to subclasses through
 * ReadAudioFrame, GuessBitrate and InitPlayback. OpenMediaAsync resets the state and starts the
 * loader. The HeadersReceived handler then reads the body chunk by chunk into DataChunkReceived,
 * which calls InitPlayback once enough data is buffered. Each GetSampleAsync call then sends one
 * frame from the buffer's OutputStream, advancing a position and a timestamp and parsing the next
 * header to follow format changes. ICY metadata titles are recorded by stream position on the
 * download side and reported when playback reaches them, and failed requests are resumed at the
 * offset where the download stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Media;
using GarmeVik.Utils;
using ZensaVan.Utils;

namespace GarmeVik.Streaming
{
    public abstract class HttpMediaStreamSource : MediaStreamSource
    {
        #region Fields

        /// <summary>
        /// Number of matching header pairs a subclass needs before it accepts a format, as in the
        /// AAC scanner.
        /// </summary>
        protected static readonly int FRAMES_TO_DETECT_FORMAT = 9;
        /// <summary>
        /// Resume attempts allowed in _loader_RequestFailed.
        /// </summary>
        protected static readonly int MAX_FAILURES = 5;
        protected static readonly int BUFFER_SIZE = 8192;
        protected static readonly int CHUNK_SIZE = 8192;
        private static readonly string WMP_USER_AGENT = "WMPlayer/10.0.0.364 guid/3300AD50-2C39-46C0-AE0A-AC7B8159E203";

        private static readonly string CHROME_USER_AGENT =
            "Mozilla/5.0 (Windows; U; Windows NT 6.1; en-US) AppleWebKit/534.7 (KHTML, like Gecko) Chrome/7.0.517.44 Safari/534.7";

        /// <summary>
        /// One shared empty attribute dictionary, passed with every sample.
        /// </summary>
        protected static Dictionary<MediaSampleAttributeKeys, string> EMPTY_DICT =
            new Dictionary<MediaSampleAttributeKeys, string>();

        /// <summary>
        /// Longest time the buffer may go unread before DataChunkReceived ends the download; it
        /// also sizes the buffer capacity.
        /// </summary>
        private TimeSpan _pauseTimeout = TimeSpan.FromMinutes(1);

        protected IEncodedAudioFrame _lastFrame;
        protected MediaStreamDescription _streamDescription;
        protected HttpLoader _loader;
        protected Url _url;
        protected CircularByteBuffer _buffer;

        protected int _initialBufferSize;

        protected bool _initialBufferingCompleted;
        protected bool _stopped;

        protected bool _endOfMedia;

        protected int _networkFailuresCount;

        protected bool _hasMetadata;

        /// <summary>
        /// The next sample's byte position in the buffer's OutputStream and its timestamp, then its
        /// length in bytes and its duration in 100-nanosecond ticks.
        /// </summary>
        protected long _currentFrameStartPosition;
        protected long _currentFrameTimeStamp;
        protected int _currentFrameSize;
        protected int _currentFrameDuration;

        protected int _bitrate;

        private object _asyncGetSampleLock = new object();
        private Stopwatch _sinceLastChunk = Stopwatch.StartNew();

        /// <summary>
        /// Titles keyed by the stream position reported with the ICY metadata; written on the
        /// download side and read on the player side, both under a lock on this dictionary.
        /// </summary>
        private Dictionary<long, string> _streamTitles;

        /// <summary>
        /// Byte offset the first request starts at; ContentLength and resumed requests count from
        /// it.
        /// </summary>
        protected long _startOffset;

        #endregion

        #region Events

        public event StreamTitleHandler StreamTitleAvailable;

        public double BufferLevel
        {
            // Fraction of the initial buffer filled, e.g. 40000 of 80000 bytes gives 0.5; it goes
            // above 1 once more than that is buffered.
            get { return _buffer.Available / (double)_initialBufferSize; }
        }

        public event EventHandler BufferLevelChanged;

        public event EventHandler StreamFormatDetected;

        #endregion

        #region Properties

        public TimeSpan BufferBeforePlaying { get; set; }

        public int Bitrate
        {
            get { return _bitrate; }
        }

        public long ContentLength { get; set; }
        public long BytesPlayed
        {
            get { return _buffer.ReadPosition; }
        }

        public long BytesDownloaded { get { return _buffer.WritePosition; } }

        public bool IsFile
        {
            // ContentLength is -1 when the response had no length, so only responses with a known
            // length count as files and get a duration.
            get { return ContentLength > 0; }
        }

        public bool CanSeek { get; protected set; }

        #endregion

        /// <summary>
        /// Sets up the loader but starts no request; that waits for OpenMediaAsync.
        /// </summary>
        public HttpMediaStreamSource(Url url, long offset = 0)
        {
            _url = url;
            _startOffset = offset;
            _loader = new HttpLoader(false);
            // fix response from 101.ru
            if (url.HttpValue.Contains("101.ru"))
            {
                _loader.UserAgent = CHROME_USER_AGENT;
            }
            else
            {
                _loader.UserAgent = WMP_USER_AGENT;
            }

            // Asks the server to interleave ICY metadata, which _loader_HeadersReceived handles.
            _loader.Headers["Icy-MetaData"] = "1";
            _loader.Timeout = -1;
            _loader.HeadersReceived += new EventHandler(_loader_HeadersReceived);
            _loader.RequestFailed += new HttpErrorHandler(_loader_RequestFailed);
            _buffer = new CircularByteBuffer(BUFFER_SIZE);

            UdpLogger.WriteLine("AudioBufferLength: {0}", AudioBufferLength);
            // AudioBufferLength is in milliseconds.
            AudioBufferLength = 100;
            // Must be set before UpdateInitialBufferSize, which multiplies it by the bitrate taken
            // from the url.
            BufferBeforePlaying = TimeSpan.FromSeconds(5);
            _bitrate = url.Bitrate;
            UpdateInitialBufferSize();
            _networkFailuresCount = 0;
            _streamTitles = new Dictionary<long, string>();
            BufferingStateWrapper.Buffering = 0;
        }

        #region Overrides MediaStream members

        /// <summary>
        /// Returns before the media is open; ReportOpenMediaCompleted is called later from
        /// InitPlayback on the download side.
        /// </summary>
        protected override void OpenMediaAsync()
        {
            if (_url.Protocol != StreamingProtocol.HTTP)
                throw new InvalidOperationException("Protocol is not supported (must be HTTP)");

            UpdateInitialBufferSize();

            _endOfMedia = false;
            _stopped = false;
            _hasMetadata = false;

            _buffer.Reset();
            _initialBufferingCompleted = false;

            _currentFrameStartPosition = 0;
            _currentFrameSize = 0;
            _currentFrameTimeStamp = 0;
            _currentFrameDuration = 0;

            StartDownloadAt(_startOffset);
        }

        protected override void GetSampleAsync(MediaStreamType mediaStreamType)
        {
            // Fast path answers on the calling thread; otherwise a pool thread waits for data so
            // the player thread is not blocked. The lock keeps the fast path from running while a
            // pool thread that has just reported a sample still advances the frame position.
            lock (_asyncGetSampleLock)
            {
                if (!DoGetSampleSync())
                {
                    if (_endOfMedia)
                    {
                        ReportEmptySample();
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(DoGetSample);
                }
            }
        }

        protected override void CloseMedia()
        {
            UdpLogger.WriteLine("HttpMediaStreamSource.CloseMedia");

            StopDownload();
        }

        protected override void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind)
        {
            UdpLogger.WriteLine("HttpMediaStreamSource.GetDiagnosticAsync");

            if (MediaStreamSourceDiagnosticKind.BufferLevelInBytes == diagnosticKind)
                ReportGetDiagnosticCompleted(diagnosticKind, _buffer.Available);
            else if (MediaStreamSourceDiagnosticKind.BufferLevelInMilliseconds == diagnosticKind)
            {
                // Bytes times 8000 over bits per second gives milliseconds, e.g. 16000 bytes at
                // 128000 bps is 1000 ms.
                long milliseconds = 8000 * _buffer.Available / _bitrate;
                ReportGetDiagnosticCompleted(diagnosticKind, milliseconds);
            }
            else
                throw new NotSupportedException();
        }

        protected override void SeekAsync(long seekToTime)
        {
            UdpLogger.WriteLine("SeekAsync {0}, {1}", seekToTime, TimeSpan.FromTicks(seekToTime));

            // Reports the requested time as reached without moving the buffer position or the
            // frame timestamps.
            ReportSeekCompleted(seekToTime);
        }

        protected override void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription)
        {
            UdpLogger.WriteLine("HttpMediaStreamSource.SwitchMediaStreamAsync");

            throw new NotSupportedException();
        }

        #endregion

        #region Methods

        public void StartDownloadAt(long offset)
        {
            UdpLogger.WriteLine("StartDownloadAt {0}", offset);

            // With no offset no Range header is added, so the request starts at the beginning of
            // the resource.
            if (offset > 0)
            {
                _loader.Headers["Range"] = string.Format("bytes={0}-", offset);
            }

            // Set again from the response headers in _loader_HeadersReceived.
            CanSeek = false;

            _loader.Open(_url.Value);
        }

        public void StopDownload()
        {
            UdpLogger.WriteLine("StopDownload");

            // The flag ends the read loop in _loader_HeadersReceived and the wait in DoGetSample.
            _stopped = true;
            _buffer.ForceUnlock();
        }

        /// <summary>
        /// Recomputes the playback threshold and the buffer capacity from the current bitrate: five
        /// seconds at 128000 bps is 80000 bytes, and the capacity is 60 × 16000 × 2 = 1,920,000
        /// bytes, twice one _pauseTimeout of data, with the bitrate divided by 8 as an integer.
        /// </summary>
        protected void UpdateInitialBufferSize()
        {
            // Initial amount of data to accumulate before playback can begin
            _initialBufferSize = (int)(BufferBeforePlaying.TotalSeconds * _bitrate / 8);

            UdpLogger.WriteLine("BufferBeforePlaying: {0} ms / {1} bytes / bitrate: {2}", BufferBeforePlaying, _initialBufferSize,
                _bitrate);
            UdpLogger.WriteLine("AudioBufferLength: {0}", AudioBufferLength);

            _buffer.SetCapacity((int)(_pauseTimeout.TotalSeconds * (_bitrate / 8) * 2));
        }

        protected void DoGetSample(Object stateInfo)
        {
            // Serializes requests with each other and with the fast path, so two samples cannot
            // advance the frame position at once.
            lock (_asyncGetSampleLock)
            {
                UdpLogger.WriteLine("HttpMediaStreamSource.DoGetSample");

                // Below two frame lengths the sample cannot be sent, so the thread waits for the
                // full initial buffer, not just two frames, before going on.
                if (_buffer.Available < 2 * _currentFrameSize)
                {
                    // Wait for buffering to complete
                    UdpLogger.WriteLine("HttpMediaStreamSource.DoGetSample - Wait for buffer ({0}, {1})", _buffer.Available, 2 * _currentFrameSize);

                    var swUp = Stopwatch.StartNew();

                    int available;
                    while ((available = _buffer.Available) < _initialBufferSize && !_stopped && !_endOfMedia)
                    {
                        // The percentage is published only after three seconds of waiting, e.g.
                        // 40000 of 80000 bytes shows 50.
                        if (swUp.Elapsed > TimeSpan.FromSeconds(3))
                        {
                            BufferingStateWrapper.Buffering = (int)(((double)available / _initialBufferSize) * 100);
                        }

                        Thread.Sleep(100);                        
                    }

                    BufferingStateWrapper.Buffering = null;
                }
                // A stopped or ended source gets an empty sample instead of a sample request that
                // is never answered.
                if (_endOfMedia || _stopped)
                {
                    ReportEmptySample();
                    return;
                }
                DoGetSampleSync();
            }
        }

        /// <summary>
        /// Sends one sample if enough data is buffered and returns false when the caller must wait;
        /// on success it moves to the next frame and parses its header to pick up changes in
        /// bitrate or frame size.
        /// </summary>
        protected bool DoGetSampleSync()
        {
            // Two frame lengths are required: the frame being sent and room after it for the next
            // header read below.
            if (_buffer.Available < _currentFrameSize * 2)
            {
                return false;
            }

            // Create a MediaStreamSample and asynchronously send it to MediaStreamSource by using ReportGetSampleCompleted
            MediaStreamSample msSamples = new MediaStreamSample(
                _streamDescription,
                _buffer.OutputStream,
                _currentFrameStartPosition,
                _currentFrameSize,
                _currentFrameTimeStamp,
                EMPTY_DICT);
            ReportGetSampleCompleted(msSamples);
            msSamples = null;

            // Position and time move by the size and duration of the frame just sent, before the
            // next header can change them.
            _currentFrameStartPosition += _currentFrameSize;
            _currentFrameTimeStamp += _currentFrameDuration;

            IEncodedAudioFrame frame = ReadAudioFrame(_buffer.OutputStream);
            if (frame.IsValid)
            {
                UpdateFormat(frame);
                // Steps back over the header just parsed so the stream position stays at that
                // frame's start.
                _buffer.OutputStream.Position -= frame.HeaderSize;
            }
            else
            {
                UdpLogger.WriteLine("Invalid frame at {0}! Try to resync", _buffer.OutputStream.Position);
                // Try to find the next valuable frame
                int i = 0;
                // Scans forward one byte at a time for up to 1024 bytes, stopping at the first
                // valid header whose channels and sampling rate match _lastFrame.
                do
                {
                    _buffer.OutputStream.Position += 1;
                    frame = null;
                    frame = ReadAudioFrame(_buffer.OutputStream);
                    i++;
                } while (i < 1024 && (!frame.IsValid
                    || frame.Channels != _lastFrame.Channels || frame.SamplingRate != _lastFrame.SamplingRate));

                // If the scan runs out without a valid header, the start position stays at the
                // value advanced above.
                if (frame.IsValid)
                {
                    UdpLogger.WriteLine("Resynced in {0} steps at {1}", i, _buffer.OutputStream.Position);

                    UpdateFormat(frame);
                    _buffer.OutputStream.Position -= frame.HeaderSize;
                    // The next sample starts at the header found.
                    _currentFrameStartPosition = _buffer.OutputStream.Position;
                }
            }
            frame = null;

            if (_hasMetadata)
            {
                // Looks up the title for the data just consumed, one frame length behind the
                // buffer's read position.
                ReportStreamTitle(_buffer.ReadPosition - _currentFrameSize, _currentFrameTimeStamp);
            }

            return true;
        }

        /// <summary>
        /// A sample with no stream, which the MediaStreamSource takes as the end of the stream.
        /// </summary>
        protected void ReportEmptySample()
        {
            MediaStreamSample msSamples = new MediaStreamSample(_streamDescription,
                                                                null,
                                                                0,
                                                                0,
                                                                0,
                                                                EMPTY_DICT);
            ReportGetSampleCompleted(msSamples);
            msSamples = null;
        }

        /// <summary>
        /// An invalid frame changes nothing; a valid one resets the bitrate, frame size and
        /// duration and becomes _lastFrame, the reference used when resyncing.
        /// </summary>
        protected void UpdateFormat(IEncodedAudioFrame frame)
        {
            if (frame.IsValid)
            {
                _bitrate = frame.Bitrate;
                _currentFrameSize = frame.FrameSize;
                _currentFrameDuration = (int)TimeSpan.FromSeconds(8.0 * _currentFrameSize / frame.Bitrate).Ticks;
                _lastFrame = frame;
                frame = null;
            }
        }

        protected abstract IEncodedAudioFrame ReadAudioFrame(Stream stream);

        protected void DataChunkReceived(byte[] data, int length)
        {
            UdpLogger.WriteLine("{0} DataChunkReceived({1})", _sinceLastChunk.Elapsed, length);

            // Restarts the timer that measures the gap between chunks for the log line above.
            _sinceLastChunk = Stopwatch.StartNew();

            // If more than _pauseTimeout has passed since the buffer's LastReadTimeStamp, the
            // download is ended instead of filling the buffer.
            if (DateTime.UtcNow - _buffer.LastReadTimeStamp > _pauseTimeout)
            {
                // Stopped, the download loop ends after this chunk and no retry follows.
                _stopped = true;
                ErrorOccurred(string.Format("The stream was not used for {0}.", _pauseTimeout));
                if (_loader != null)
                {
                    _loader.Cancel();
                    _loader = null;

                    return;
                }
            }

            _buffer.Write(data, 0, length);
            if (!_initialBufferingCompleted)
            {
                // Lets a subclass refine the bitrate, and so the initial buffer size checked next,
                // from the data seen so far.
                GuessBitrate();

                // E.g. at 128000 bps InitPlayback is first tried once 80000 bytes are buffered, or
                // earlier if the stream has ended.
                if (_buffer.Available >= _initialBufferSize || _endOfMedia)
                {
                    try
                    {
                        InitPlayback();
                        var streamFormatDetected = StreamFormatDetected;
                        if (streamFormatDetected != null)
                            streamFormatDetected(this, null);

                        BufferingStateWrapper.Buffering = null;
                        _initialBufferingCompleted = true;
                    }
                    catch (Exception ex)
                    {
                        // Before the end of the stream a failed InitPlayback is only logged, and
                        // the next chunk tries again with more data.
                        if (_endOfMedia)
                            ErrorOccurred("error_codec_cant_open");
                        UdpLogger.WriteLine("initPlayback() error: {0}", ex.Message);
                    }
                }
                else
                {
                    // E.g. 20000 of 80000 bytes gives 25.
                    BufferingStateWrapper.Buffering = (int)(((double)_buffer.Available / _initialBufferSize) * 100);
                    var bufferLevelChanged = BufferLevelChanged;
                    if (bufferLevelChanged != null)
                        bufferLevelChanged(this, null);
                }
            }
        }

        protected virtual void GuessBitrate()
        {
        }

        protected void ReportStreamTitle(long pos, long timestamp)
        {
            // The download thread adds titles while this runs on the player thread, so both lock.
            lock (_streamTitles)
            {
                // locate prev position
                long prevKey = 0;
                // Takes the largest key below pos; a key of 0 never matches because prevKey starts
                // at 0. E.g. keys 1000, 50000 and 90000 with pos 60000 give 50000.
                foreach (long key in _streamTitles.Keys)
                {
                    if (key < pos && prevKey < key)
                    {
                        prevKey = key;
                    }
                }

                var streamTitleAvailable = StreamTitleAvailable;
                // Fires only when the title differs from the last one reported, so repeated
                // metadata blocks do not repeat the event.
                if (prevKey > 0 && streamTitleAvailable != null && _streamTitles[prevKey] != _lastStreamTitle)
                {
                    UdpLogger.WriteLine("maxKey: {0}, last Title: {1}, pos: {2}", prevKey, _lastStreamTitle, pos);

                    _lastStreamTitle = _streamTitles[prevKey];
                    streamTitleAvailable(_streamTitles[prevKey], timestamp);
                }
            }
        }

        #endregion

        #region Event handling

        private void _loader_RequestFailed(object sender, Exception e)
        {
            // Resumes only when data has already arrived, the source is neither stopped nor ended,
            // and fewer than MAX_FAILURES resumes have been made; a request that fails before any
            // data arrives is reported as an error.
            if (!_stopped && _networkFailuresCount < MAX_FAILURES && !_endOfMedia && BytesDownloaded > 0)
            {
                _networkFailuresCount++;
                Thread.Sleep(500);

                UdpLogger.WriteLine("Try to resume download");

                // The buffer write position counts from the first request's start offset, so the
                // download resumes at that offset plus BytesDownloaded.
                StartDownloadAt(_startOffset + BytesDownloaded);
            }
            else
            {
                _stopped = true;
                ErrorOccurred("error_codec_cant_open");
            }
        }

        private string _lastStreamTitle;

        private void _loader_HeadersReceived(object sender, EventArgs e)
        {
            HttpLoader loader = sender as HttpLoader;
            Stream respStream = null;

            string icyMetaint = null;

            // Handle SHOUTcast and Icecast separately
            if (loader.Response.Headers.Count == 0)
            {
                // Shoutcast
                respStream = loader.Response.GetResponseStream();
                // The ICY header lines are parsed from the start of the body stream, which then
                // carries on as the audio data.
                WebHeaderCollection header = HttpLoader.ParseICYHeaders(respStream);
                icyMetaint = header["icy-metaint"];
                _url.ContentType = header["content-type"];
            }
            else
            {
                icyMetaint = loader.Response.Headers["icy-metaint"];
                // Status 206 means the Range request was honoured; an Accept-Ranges header
                // containing bytes also allows seeking.
                CanSeek = (int)loader.Response.StatusCode == 206;

                if (loader.Response.Headers["Accept-Ranges"] != null &&
                    loader.Response.Headers["Accept-Ranges"].Contains("bytes"))
                {
                    CanSeek = true;
                }
            }



            int metaInt = 0;
            // A missing or non-numeric icy-metaint leaves the plain stream in use and _hasMetadata
            // false.
            if (!String.IsNullOrEmpty(icyMetaint) && int.TryParse(icyMetaint, out metaInt))
            {
                _hasMetadata = true;
                // Wrapped with the metadata interval so titles arrive through MetadataAvailable
                // together with their stream position.
                respStream = new IcyStream(loader.Response.GetResponseStream(), metaInt);
                (respStream as IcyStream).MetadataAvailable += HttpMediaStreamSource_MetadataAvailable;
            }

            ContentLength = loader.Response.ContentLength;
            // This means that Content-Length header was absent
            if (ContentLength == UInt32.MaxValue)
            {
                ContentLength = -1;
            }
            if (ContentLength > 0)
            {
                // Adds the start offset so ContentLength is the full length, e.g. 3,000,000 bytes
                // remaining from offset 1,000,000 gives 4,000,000.
                ContentLength += _startOffset;
            }
            if (respStream == null)
            {
                respStream = loader.Response.GetResponseStream();
            }

            long total = 0;
            int bytesRead = 1;
            byte[] buffer = new byte[CHUNK_SIZE];

            // Runs on the thread that raised HeadersReceived until the body ends or StopDownload
            // is called; every chunk goes through DataChunkReceived.
            while (bytesRead != 0 && !_stopped)
            {
                bytesRead = respStream.Read(buffer, 0, CHUNK_SIZE);
                total += bytesRead;
                if (bytesRead != 0)
                {
                    DataChunkReceived(buffer, bytesRead);
                }
            }
            UdpLogger.WriteLine("Len: {0}, Stopped: {1}", bytesRead, _stopped);

            loader.Cancel();
            // From here GetSampleAsync answers with empty samples once less than two frame lengths
            // remain.
            _endOfMedia = true;

            // Initialize playback in case if the whole media stream is shorter than the initial buffer size
            if (!_initialBufferingCompleted && !_stopped)
            {
                try
                {
                    InitPlayback();
                    // Unlike the path in DataChunkReceived, this one does not raise
                    // StreamFormatDetected.
                    _initialBufferingCompleted = true;
                }
                catch (Exception ex)
                {
                    if (_endOfMedia)
                        ErrorOccurred("error_codec_cant_open");
                    UdpLogger.WriteLine("initPlayback() error: {0}", ex.Message);
                }
            }
        }

        protected abstract void InitPlayback();

        private void HttpMediaStreamSource_MetadataAvailable(string name, string value, long streamPos)
        {
            // Only the exact name streamtitle is kept; other metadata fields are ignored.
            if (name != "streamtitle") return;

            // The player thread looks titles up in ReportStreamTitle under the same lock.
            lock (_streamTitles)
            {
                // A later title at the same position replaces the earlier one.
                _streamTitles[streamPos] = value;
            }
        }

        #endregion
    }
}
