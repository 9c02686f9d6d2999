/*
 * Detects the AAC ADTS format at the start of an HTTP audio stream and describes it to the media
 * pipeline, while the base class does the downloading, buffering and sample delivery. GuessBitrate
 * and InitPlayback scan the buffered bytes the same way: they search for the sync pattern one byte
 * at a time, parse an AdtsFrame there, and count valid frames whose channel count and sampling
 * rate equal those of the valid frame before them. GuessBitrate runs on each chunk before playback
 * starts and only adjusts the bitrate and buffer threshold. InitPlayback then finds the first
 * sample position, builds the HE-AAC codec header and reports the opened media. ReadAudioFrame
 * lets the base class parse each later frame header as ADTS.
 */
using System;
using System.Globalization;
using GarmeVik.Utils;
using ZensaVan.Utils;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;

namespace GarmeVik.Streaming
{
    public class AacMediaStreamSource : HttpMediaStreamSource
    {
        public AacMediaStreamSource(Url url)
            : base(url)
        {
        }

        public override string ToString()
        {
            // Bitrate is in bits per second, so 128000 gives "128k aac".
            return (_bitrate / 1000) + "k aac";
        }

        protected override void GuessBitrate()
        {
            byte[] bytes = new byte[_buffer.OutputStream.Length];
            // Copies from the buffer's internal array instead of reading OutputStream, so the
            // stream position that InitPlayback later reads from is left where it was.
            Buffer.BlockCopy(_buffer.InternalBuffer, 0, bytes, 0, (int)_buffer.OutputStream.Length);
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                int pos = 0;
                AdtsFrame frame = null;
                AdtsFrame prevFrame = null;
                int ccount = 0;
                while (pos != -1)
                {
                    // Mpeg4 AAC syncword (12 bits)
                    pos = BitTools.FindBitPattern(bytes, new byte[] { 0xFF, 0xF0 }, new byte[] { 0xFF, 0xF0 }, pos);
                    // A match on the last byte leaves no room for a header, so the scan ends there
                    // just as it does when nothing is found.
                    if (pos == -1 || pos >= bytes.Length - 1)
                        break;
                    stream.Position = pos;
                    frame = new AdtsFrame(stream);
                    if (!frame.IsValid)
                    {
                        // Only one byte is skipped after a failed parse, so a real header just
                        // after a false match is still found.
                        pos++;
                        continue;
                    }
                    // ccount is not reset on a mismatch, so it totals matching pairs over the
                    // whole scan rather than an unbroken run.
                    if (prevFrame != null && prevFrame.Channels == frame.Channels &&
                        prevFrame.SamplingRate == frame.SamplingRate)
                    {
                        // Got the frame with the same parameters as the previous one
                        ccount++;
                        // With FRAMES_TO_DETECT_FORMAT at 9 this fires on the ninth matching pair,
                        // so at least ten valid frames are needed.
                        if (ccount > FRAMES_TO_DETECT_FORMAT - 1)
                        {
                            // Enough for detection of the format.
                            if (_bitrate != prevFrame.Bitrate)
                            {
                                // Only a changed bitrate recomputes the initial buffer size; e.g.
                                // 128000 bps at the default five seconds needs 80000 bytes before
                                // InitPlayback is tried.
                                _bitrate = prevFrame.Bitrate;
                                UpdateInitialBufferSize();
                            }
                            break;
                        }
                    }
                    prevFrame = frame;
                    pos++;
                }
            }
        }

        /// <summary>
        /// Throws when too few matching frames are found; DataChunkReceived catches that and tries
        /// again with the next chunk until the stream ends.
        /// </summary>
        protected override void InitPlayback()
        {
            Dictionary<MediaSourceAttributesKeys, string> mediaSourceAttributes = new Dictionary<MediaSourceAttributesKeys, string>();
            Dictionary<MediaStreamAttributeKeys, string> mediaStreamAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
            List<MediaStreamDescription> mediaStreamDescriptions = new List<MediaStreamDescription>();

            byte[] bytes = new byte[_buffer.OutputStream.Length];
            // Unlike GuessBitrate this reads the stream and advances OutputStream.Position by
            // bytes.Length, which the startPos arithmetic below undoes.
            if (bytes.Length != _buffer.OutputStream.Read(bytes, 0, bytes.Length))
                throw new IOException("Could not read in the AudioStream");

            UdpLogger.WriteLine("Analyzing {0} bytes of the stream", bytes.Length);

            MemoryStream stream = new MemoryStream(bytes);
            int pos = 0;
            AdtsFrame frame = null;
            AdtsFrame prevFrame = null;
            int ccount = 0;
            while (pos != -1)
            {
                // Mpeg4 AAC syncword (12 bits)
                pos = BitTools.FindBitPattern(bytes, new byte[] { 0xFF, 0xF0 }, new byte[] { 0xFF, 0xF0 }, pos);
                if (pos == -1 || pos >= bytes.Length - 1)
                    break;

                UdpLogger.WriteLine("Get frame at pos: {0}", pos);

                stream.Position = pos;
                frame = new AdtsFrame(stream);
                if (!frame.IsValid)
                {
                    pos++;
                    continue;
                }
                if (prevFrame != null && prevFrame.Channels == frame.Channels &&
                    prevFrame.SamplingRate == frame.SamplingRate)
                {
                    // Got the frame with the same parameters as the previous one
                    ccount++;
                    if (ccount > FRAMES_TO_DETECT_FORMAT - 1)
                    {
                        // Enough for detection of the format.
                        break;
                    }
                }
                prevFrame = frame;
                pos++;
            }
            stream.Dispose();

            // A scan that ends without reaching the break leaves ccount below 9.
            if (ccount < FRAMES_TO_DETECT_FORMAT)
                throw new InvalidOperationException("Not an AAC");

            UdpLogger.WriteLine(frame.ToString());

            // Position minus bytes.Length is where the read began; adding pos gives the last
            // detected header, and AACDataOffset is added to that. E.g. 80000 bytes read from 0,
            // pos 3500 and an offset of 7 give 3507.
            var startPos = _buffer.OutputStream.Position - bytes.Length + pos + frame.AACDataOffset;

            _lastFrame = frame;

            // Setup AAC heder
            HeAacWaveFormat hwfx = new HeAacWaveFormat();
            WaveFormatExtensible wfx = new WaveFormatExtensible();
            hwfx.WaveFormatExtensible = wfx;

            hwfx.WaveFormatExtensible.FormatTag = 5648;
            hwfx.WaveFormatExtensible.Channels = (short)frame.Channels;
            hwfx.WaveFormatExtensible.SamplesPerSec = frame.SamplingRate;
            // E.g. 128000 bps gives 16000 bytes per second.
            hwfx.WaveFormatExtensible.AverageBytesPerSecond = frame.Bitrate / 8;
            hwfx.WaveFormatExtensible.BlockAlign = 1;
            hwfx.WaveFormatExtensible.BitsPerSample = 0;
            hwfx.WaveFormatExtensible.Size = 12;

            hwfx.wPayloadType = 1;                  // 0: RAW, 1: ADTS
            hwfx.wAudioProfileLevelIndication = 0xFE; // see Table 6 of 14496-10 if needed
            hwfx.wStructType = 0;

            mediaStreamAttributes[MediaStreamAttributeKeys.CodecPrivateData] = hwfx.ToHexString();
            _streamDescription = new MediaStreamDescription(MediaStreamType.Audio, mediaStreamAttributes);
            mediaStreamDescriptions.Add(_streamDescription);
            // Live streams report zero; a 4,000,000-byte file with startPos 3507 at 128000 bps
            // gives 8 × 3,996,493 / 128000, about 249.8 seconds.
            TimeSpan duration = TimeSpan.FromSeconds(IsFile ? (8.0 * (ContentLength - startPos)) / frame.Bitrate : 0);

            mediaSourceAttributes[MediaSourceAttributesKeys.Duration]
                = duration.Ticks.ToString(CultureInfo.InvariantCulture);
            mediaSourceAttributes[MediaSourceAttributesKeys.CanSeek]
                = CanSeek.ToString();

            UdpLogger.WriteLine("Duration: " + duration);

            // Rewinds the stream to the first sample so DoGetSampleSync starts delivering from
            // there.
            _buffer.OutputStream.Position = startPos;

            _bitrate = frame.Bitrate;
            UpdateInitialBufferSize();

            _currentFrameStartPosition = startPos;
            _currentFrameSize = frame.FrameSize;
            _currentFrameTimeStamp = 0;
            // E.g. a 384-byte frame at 128000 bps lasts 0.024 s, which is 240000 ticks.
            _currentFrameDuration = (int)TimeSpan.FromSeconds(8.0 * _currentFrameSize / frame.Bitrate).Ticks;

            // Comes last, after the stream position and the first frame's fields are set, because
            // sample requests can follow once the media is reported open.
            ReportOpenMediaCompleted(mediaSourceAttributes, mediaStreamDescriptions);
        }

        protected override IEncodedAudioFrame ReadAudioFrame(Stream stream)
        {
            return new AdtsFrame(stream);
        }
    }
}
