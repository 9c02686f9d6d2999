namespace GarmeVik.Streaming
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Media;
    using ZensaVan.Utils;

    // Sources.
    // http://wiki.multimedia.cx/index.php?title=MP3
    // http://lame.cvs.sourceforge.net/viewvc/lame/lame/libmp3lame/VbrTag.c?revision=1.80 
    // http://www.codeproject.com/KB/audio-video/mpegaudioinfo.aspx
    // http://www.datavoyage.com/mpgscript/mpeghdr.htm

    /// <summary>
    /// Streams and plays an MP3 as streamed over HTTP, using the
    /// dynamic MSS approach. 
    /// </summary>
    /// <remarks>
    /// There are several key requirements to be able to play an MP3 source
    /// with dynamic MSS:
    /// 1) We can only feed MediaStreamSource8192 bytes at any given call
    /// to AppendToStream. Even with that, we must only pass in 418 byte chunks 
    /// at once, otherwise sound will not play. 
    /// 2) AppendToStream must not be called too often. We use a timer
    /// to control the frequency of this.
    /// 3) The ReportXXX methods are vital to get things right: there's a very specific
    /// (undocumented?) order in which they must be called. 
    /// 4) The bitrate needs to be right for MP3s. We calibrate it during Initial buffering
    /// 5) The duration needs to be set in the MediaElement else playback ends at the length of the buffer size
    /// </remarks>
    public class Mp3MediaStreamSource : HttpMediaStreamSource
    {
        public Mp3MediaStreamSource(Url url) : base(url, 0) { }

        public override string ToString()
        {
            // _bitrate is in bits per second; e.g. 128000 gives "128k mp3".
            return string.Concat(_bitrate / 1000, "k mp3");
        }

        /// <summary>
        /// Guess a more accurate bitrate from the received stream, since the 
        /// Shoutcast estimates often are off. 
        /// </summary>
        protected override void GuessBitrate()
        {
            // Create a copy of the buffer we've got so far
            byte[] mp3Buffer = new byte[_buffer.OutputStream.Length];
            // Copies the bytes rather than reading them, so this code does not move OutputStream's
            // position.
            Buffer.BlockCopy(_buffer.InternalBuffer, 0, mp3Buffer, 0, (int)_buffer.OutputStream.Length);

            using (var stream = new MemoryStream(mp3Buffer))
            {
                // Locate the first valid frame by searching for the syncword
                var mpegStart = 0;
                MpegFrame firstFrame = null;
                MpegFrame lastFrame = null;
                var frameCount = 0;

                // 0xFF 0xE0 covers the 11 sync bits that start an MPEG audio frame header.
                mpegStart = BitTools.FindBitPattern(mp3Buffer, 
                    new byte[] {0xFF, 0xE0},
                    new byte[] {0xFF, 0xE0},
                    mpegStart);

                // Stops when there is no candidate left or only one byte remains.
                while (mpegStart != -1 && mpegStart < mp3Buffer.Length - 1)
                {
                    // Try read an MPEG frame at this point
                    stream.Position = mpegStart;
                    firstFrame = new MpegFrame(stream);
                    if (firstFrame.IsValid)
                    {
                        // A frame counts only if its channels, bitrate and sampling rate match the
                        // previous valid frame; a mismatch does not reset frameCount.
                        if (lastFrame != null && 
                            lastFrame.Channels == firstFrame.Channels &&
                            lastFrame.Bitrate == firstFrame.Bitrate &&
                            lastFrame.SamplingRate == firstFrame.SamplingRate)
                        {
                            // A valid frame that has consistent properties
                            frameCount += 1;
                            // frameCount counts matching pairs, so reaching
                            // FRAMES_TO_DETECT_FORMAT needs one more valid frame than that.
                            if (frameCount > FRAMES_TO_DETECT_FORMAT - 1)
                            {
                                // We've read enough frames so we assume the bitrate is ok
                                if (_bitrate != lastFrame.Bitrate)
                                {
                                    // Update initial buffer size since bitrate has changed
                                    _bitrate = lastFrame.Bitrate;
                                    UpdateInitialBufferSize();
                                }
                                break;
                            }
                        }

                        lastFrame = firstFrame;
                        // Advances by one byte, not by frame size, so false sync words inside
                        // audio data are also tested.
                        mpegStart += 1;
                    }
                    else
                    {
                        mpegStart += 1;
                    }

                    mpegStart = BitTools.FindBitPattern(mp3Buffer, 
                        new byte[] {0xFF, 0xE0},
                        new byte[] {0xFF, 0xE0},
                        mpegStart);
                }
            }
        }

        /// <summary>
        /// Calculates the stream bitrate and sets up the detected properties.
        /// </summary>
        protected override void InitPlayback()
        {
            var mediaSourceAttributes = new Dictionary<MediaSourceAttributesKeys, string>();
            var mediaStreamAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
            var availableStreams = new List<MediaStreamDescription>();

            var mp3Buffer = new byte[_buffer.OutputStream.Length];
            // The full read also leaves OutputStream just past these bytes, which the
            // start-position arithmetic below relies on.
            if (mp3Buffer.Length == 0 ||
                mp3Buffer.Length != _buffer.OutputStream.Read(mp3Buffer, 0, mp3Buffer.Length))
            {
                throw new IOException("Could not read in the AudioStream");
            }

            UdpLogger.WriteLine("Analyzing {0} bytes of the stream", mp3Buffer.Length);

            var stream = new MemoryStream(mp3Buffer);
            var mpegStart = 0;
            MpegFrame firstFrame = null;
            MpegFrame lastFrame = null;
            var frameCount = 0;

            // Locate the first valid frame by searching for the Frame Header's sync bits
            mpegStart = BitTools.FindBitPattern(mp3Buffer, 
                new byte[] {0xFF, 0xE0}, 
                new byte[] {0xFF, 0xE0},
                mpegStart);

            while (mpegStart != -1 && mpegStart < mp3Buffer.Length - 1)
            {
                // Try read an MPEG frame at this point
                stream.Position = mpegStart;
                firstFrame = new MpegFrame(stream);
                if (firstFrame.IsValid)
                {
                    if (lastFrame != null && 
                        lastFrame.Channels == firstFrame.Channels &&
                        lastFrame.Bitrate == firstFrame.Bitrate &&
                        lastFrame.SamplingRate == firstFrame.SamplingRate)
                    {
                        // A valid frame that has consistent properties
                        frameCount += 1;
                        if (frameCount > FRAMES_TO_DETECT_FORMAT - 1)
                        {
                            // We've read enough frames so we assume the bitrate is ok
                            break;
                        }
                    }

                    lastFrame = firstFrame;
                    mpegStart += 1;
                }
                else
                {
                    mpegStart += 1;
                }

                mpegStart = BitTools.FindBitPattern(mp3Buffer, 
                    new byte[] {0xFF, 0xE0}, 
                    new byte[] {0xFF, 0xE0},
                    mpegStart);
            }

            stream.Dispose();

            // Too few consistent frames means the data is not treated as MP3.
            if (frameCount < FRAMES_TO_DETECT_FORMAT)
            {
                throw new IOException("Not an MP3");
            }

            UdpLogger.WriteLine(firstFrame.ToString());

            // The position where the MP3 frames actually begin
            var startFramesPosition = _buffer.OutputStream.Position - mp3Buffer.Length + mpegStart;

            // Last frame is used to paint the basics of the MfStreamSources bootstrap
            _lastFrame = firstFrame;

            // Construct the wave format the WP7 media platform uses to decode the MP3 data
            var waveFormatExtensible = new WaveFormatExtensible();
            // Built from the frame where detection stopped, which is also the frame playback
            // starts at.
            var wfx = new MpegLayer3WaveFormat();
            wfx.WaveFormatExtensible = waveFormatExtensible;
            wfx.WaveFormatExtensible.FormatTag = 0x0055;    // 85 -> WAVE_FORMAT_MPEGLAYER3
            wfx.WaveFormatExtensible.Channels = (short)firstFrame.Channels;
            wfx.WaveFormatExtensible.SamplesPerSec = firstFrame.SamplingRate;
            // Bits to bytes; e.g. 128000 bps gives 16000 bytes per second.
            wfx.WaveFormatExtensible.AverageBytesPerSecond = firstFrame.Bitrate / 8;
            wfx.WaveFormatExtensible.BlockAlign = 1;
            wfx.WaveFormatExtensible.BitsPerSample = 0; // Must be 0
            wfx.WaveFormatExtensible.Size = 12;         // MPEGLAYER3_WFX_EXTRA_BYTES;
            wfx.Id = 1;                                 // MPEGLAYER3_ID_MPEG; 
            wfx.BitratePaddingMode = 0;                 // MPEGLAYER3_FLAG_PADDING_OFF
            wfx.FramesPerBlock = 1;
            wfx.BlockSize = (short)firstFrame.FrameSize;
            wfx.CodecDelay = 0x0571;

            // The serialized format is passed to the platform as hex-encoded codec private data.
            mediaStreamAttributes[MediaStreamAttributeKeys.CodecPrivateData] = wfx.ToHexString();
            _streamDescription = new MediaStreamDescription(MediaStreamType.Audio, mediaStreamAttributes);
            availableStreams.Add(_streamDescription);

            // Calculate the duration of the recording.
            var duration = TimeSpan.FromSeconds(IsFile
                          ? (8.0 * (ContentLength - startFramesPosition)) / firstFrame.Bitrate
                          : 0);

            // Important to set the duration to TimeSpan.Zero if it's a stream else the MediaElement thinks
            // playback ended when it reaches the end of the buffer
            mediaSourceAttributes[MediaSourceAttributesKeys.Duration] = duration.Ticks.ToString(CultureInfo.InvariantCulture);
            mediaSourceAttributes[MediaSourceAttributesKeys.CanSeek] = CanSeek.ToString();

            // For a file, e.g. 4800000 bytes after the start at 128000 bps gives 8*4800000/128000
            // = 300 seconds.
            UdpLogger.WriteLine("Duration: " + duration);

            // Rewinds to the detected frame; e.g. reading 5000 bytes from position 0 ends at 5000,
            // so an mpegStart of 2100 gives 5000 - 5000 + 2100 = 2100.
            _buffer.OutputStream.Position = startFramesPosition;
            // Set before UpdateInitialBufferSize is called, the same order GuessBitrate uses.
            _bitrate = firstFrame.Bitrate;

            UpdateInitialBufferSize();

            _currentFrameStartPosition = startFramesPosition;
            _currentFrameSize = firstFrame.FrameSize;
            _currentFrameTimeStamp = 0;
            // Frame duration in ticks; e.g. 418 bytes at 128000 bps is 0.026125 s, or 261250
            // ticks.
            _currentFrameDuration = (int)TimeSpan.FromSeconds(8.0 * _currentFrameSize / firstFrame.Bitrate).Ticks;

            // Reported last, after the stream position and frame state are in place.
            ReportOpenMediaCompleted(mediaSourceAttributes, availableStreams);
        }

        protected override IEncodedAudioFrame ReadAudioFrame(Stream stream)
        {
            return new MpegFrame(stream);
        }
    }
}
