// Stand-in internet radio stream: one listener's live ICY stream of silent MPEG-1 Layer III or ADTS AAC
// frames, with StreamTitle metadata every icy-metaint bytes, paced at the bitrate after a short burst.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace GarmeVik.Stubs.Services.Streams
{
    class LiveStream
    {
        private static readonly int[] Mp3Bitrates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        private static readonly int[] Mp3SampleRates = { 44100, 48000, 32000 };
        private static readonly int[] AacSampleRates = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

        private readonly Station _station;
        private readonly StreamFormat _format;
        private readonly StreamData _data;
        private readonly int _firstTitle;
        private readonly bool _mp3;
        private readonly int _byteRate;
        private long _frameRemainder;
        private long _audioBytes;
        private int _untilMetadata;
        private string _lastTitle;

        public LiveStream(Station station, StreamFormat format, StreamData data, int firstTitle)
        {
            _station = station;
            _format = format;
            _data = data;
            _firstTitle = firstTitle;
            _mp3 = format.Codec != "aac";
            _byteRate = format.Bitrate * 1000 / 8;
        }

        public void Run(StubRequest request, StubResponse response)
        {
            string value;
            bool metadata = request.Headers.TryGetValue("icy-metadata", out value) && value.Trim() == "1" && _format.Metaint > 0;
            response.Headers["Content-Type"] = _format.ContentType ?? (_mp3 ? "audio/mpeg" : "audio/aacp");
            response.Headers["icy-name"] = _station.Name;
            response.Headers["icy-genre"] = _station.Genre;
            response.Headers["icy-url"] = _station.Url;
            response.Headers["icy-br"] = _format.Bitrate.ToString();
            response.Headers["icy-pub"] = "1";
            response.Headers["Cache-Control"] = "no-cache";
            if (metadata)
                response.Headers["icy-metaint"] = _format.Metaint.ToString();
            _untilMetadata = metadata ? _format.Metaint : -1;

            Stream output = response.Begin();
            if (request.Method == "HEAD")
                return;
            var chunk = new MemoryStream();
            var clock = Stopwatch.StartNew();
            long burst = (long)(_data.BurstSeconds * _byteRate);
            while (!response.Closed)
            {
                long due = burst + (long)(clock.Elapsed.TotalSeconds * _byteRate);
                if (_audioBytes >= due)
                {
                    Thread.Sleep(20);
                    continue;
                }
                chunk.SetLength(0);
                while (_audioBytes < due)
                    WriteAudio(chunk, NextFrame());
                output.Write(chunk.GetBuffer(), 0, (int)chunk.Length);
                output.Flush();
            }
        }

        /// <summary>Audio bytes with a metadata block after every metaint of them.</summary>
        private void WriteAudio(Stream output, byte[] audio)
        {
            int offset = 0;
            while (offset < audio.Length)
            {
                if (_untilMetadata == 0)
                {
                    WriteMetadata(output);
                    _untilMetadata = _format.Metaint;
                }
                int n = _untilMetadata < 0 ? audio.Length - offset : Math.Min(audio.Length - offset, _untilMetadata);
                output.Write(audio, offset, n);
                offset += n;
                _audioBytes += n;
                if (_untilMetadata > 0)
                    _untilMetadata -= n;
            }
        }

        /// <summary>Length byte (16-byte units) and the padded text, or a lone zero when the title is unchanged.</summary>
        private void WriteMetadata(Stream output)
        {
            double seconds = (double)_audioBytes / _byteRate;
            // Unlike a real station, whose titles follow what it is actually playing, the titles
            // here loop through a fixed list and advance one step per TitleSeconds of audio sent,
            // counted from the index the listener joined at.
            string title = _station.Titles[(_firstTitle + (int)(seconds / _data.TitleSeconds)) % _station.Titles.Count];
            if (title == _lastTitle)
            {
                output.WriteByte(0);
                return;
            }
            _lastTitle = title;
            byte[] text = Encoding.UTF8.GetBytes("StreamTitle='" + title + "';");
            int blocks = Math.Min(255, (text.Length + 15) / 16);
            byte[] block = new byte[blocks * 16];
            Array.Copy(text, block, Math.Min(text.Length, block.Length));
            output.WriteByte((byte)blocks);
            output.Write(block, 0, block.Length);
        }

        /// <summary>One frame: a valid header and a zero payload; frame sizes vary so the average is the bitrate.</summary>
        private byte[] NextFrame()
        {
            int rate = _format.SampleRate;
            if (_mp3)
            {
                // MPEG-1 Layer III: 1152 samples, 144 * bitrate / rate bytes, one padding byte when the remainder runs over.
                int bitrate = _format.Bitrate * 1000;
                int size = AddRemainder(144L * bitrate, rate);
                int padding = size - 144 * bitrate / rate;
                byte[] frame = new byte[size];
                frame[0] = 0xFF;
                frame[1] = 0xFB;    // MPEG-1, layer III, no CRC
                frame[2] = (byte)((Array.IndexOf(Mp3Bitrates, _format.Bitrate) << 4) | (Array.IndexOf(Mp3SampleRates, rate) << 2) | (padding << 1));
                frame[3] = (byte)((_format.Channels == 1 ? 0xC0 : 0x00) | 0x04);    // stereo or mono, original
                return frame;
            }
            else
            {
                // ADTS, MPEG-4 AAC LC: 1024 samples a frame, 7-byte header without CRC.
                int size = AddRemainder((long)_byteRate * 1024, rate);
                byte[] frame = new byte[size];
                int index = Array.IndexOf(AacSampleRates, rate);
                frame[0] = 0xFF;
                frame[1] = 0xF1;
                frame[2] = (byte)((1 << 6) | (index << 2) | (_format.Channels >> 2));
                frame[3] = (byte)(((_format.Channels & 3) << 6) | (size >> 11));
                frame[4] = (byte)(size >> 3);
                frame[5] = (byte)(((size & 7) << 5) | 0x1F);
                frame[6] = 0xFC;
                return frame;
            }
        }

        private int AddRemainder(long bytesTimesRate, int rate)
        {
            _frameRemainder += bytesTimesRate;
            int size = (int)(_frameRemainder / rate);
            _frameRemainder -= (long)size * rate;
            return size;
        }
    }
}
