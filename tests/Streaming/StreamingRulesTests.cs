/*
 * Unit tests of the streaming helpers that need no phone services: Url parsing and its round trip
 * through a string, IcyStream metadata stripping, MPEG and ADTS header parsing, masked bit-pattern
 * search, wave format bytes, the circular buffer, and ICY header parsing. Hex turns spaced hex
 * text into bytes and is shared with AgentStreamingTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GarmeVik.Streaming;
using GarmeVik.Utils;
using Xunit;

namespace GarmeVik.Tests.Streaming
{
    public class StreamingRulesTests
    {
        internal static byte[] Hex(string hex)
        {
            // Convert.FromHexString throws FormatException when the text, with its spaces removed,
            // has an odd length or a non-hex character.
            return Convert.FromHexString(hex.Replace(" ", ""));
        }

        [Theory]
        [InlineData("http://radio.test:8000/live.mp3", StreamingProtocol.HTTP, "http://radio.test:8000/live.mp3", PlaylistFormat.MP3)]
        [InlineData("  https://radio.test/list.pls  ", StreamingProtocol.HTTP, "http://radio.test:80/list.pls", PlaylistFormat.PLS)]
        [InlineData("icyx://radio.test/a.wvx", StreamingProtocol.HTTP, "http://radio.test:80/a.wvx", PlaylistFormat.ASX)]
        [InlineData("mms://media.test/stream", StreamingProtocol.MMS, "http://media.test:80/stream", PlaylistFormat.NONE)]
        [InlineData("rtsp://media.test:5540/x.ram", StreamingProtocol.RTSP, "http://media.test:5540/x.ram", PlaylistFormat.RAM)]
        [InlineData("http://radio.test/list.pls?id=1", StreamingProtocol.HTTP, "http://radio.test:80/list.pls?id=1", PlaylistFormat.NONE)]
        [InlineData("http://radio.test/LIST.PLS", StreamingProtocol.HTTP, "http://radio.test:80/LIST.PLS", PlaylistFormat.PLS)]
        [InlineData("ftp://radio.test/a.mp3", StreamingProtocol.NONE, null, PlaylistFormat.NONE)]
        public void UrlParsesProtocolPortAndFormat(string address, StreamingProtocol protocol, string http, PlaylistFormat format)
        {
            // The cases show the rules: https and icyx map to http, a missing port becomes 80, the
            // extension is matched without case, a query string leaves the format NONE, and ftp
            // makes the Url invalid.
            var url = new Url(address);
            Assert.Equal(http != null, url.IsValid);
            Assert.Equal(protocol, url.Protocol);
            Assert.Equal(format, url.Format);
            if (http != null)
                Assert.Equal(http, url.HttpValue);

            // ToString keeps the content type, so FromString returns the trimmed address and
            // "audio/aacp", and the == operator treats the two as equal.
            url.ContentType = "audio/aacp";
            Url back = Url.FromString(url.ToString());
            Assert.Equal(address.Trim(), back.Value);
            Assert.Equal("audio/aacp", back.ContentType);
            Assert.True(back == url);
            // FromString returns null for a bare address, so it only reads the form ToString
            // writes.
            Assert.Null(Url.FromString(address));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(7)]
        [InlineData(4096)]
        public void IcyStreamStripsMetadataAcrossReads(int chunk)
        {
            // The audio bytes are 1 to 35, with metaint 10: after every 10 audio bytes comes a
            // length byte n followed by n × 16 metadata bytes, so 2 gives 32 bytes, 0 gives none
            // and 1 gives 16.
            byte[] audio = Enumerable.Range(1, 35).Select(i => (byte)i).ToArray();
            var raw = new MemoryStream();
            raw.Write(audio, 0, 10);
            raw.WriteByte(2);
            raw.Write(Encoding.UTF8.GetBytes("StreamTitle='A - B';".PadRight(32, '\0')));
            raw.Write(audio, 10, 10);
            raw.WriteByte(0);
            raw.Write(audio, 20, 10);
            raw.WriteByte(1);
            raw.Write(Encoding.UTF8.GetBytes("StreamTitle='C';".PadRight(16, '\0')));
            raw.Write(audio, 30, 5);
            raw.Position = 0;

            var icy = new IcyStream(raw, 10);
            var tags = new List<string>();
            icy.MetadataAvailable += (name, value, pos) => tags.Add(name + "=" + value + "@" + pos);
            var output = new List<byte>();
            // A chunk of 0 means reading one byte at a time with ReadByte; chunk sizes 1, 7 and
            // 4096 make reads stop short of, straddle or swallow the metadata blocks.
            byte[] buffer = new byte[Math.Max(chunk, 1)];
            int n;
            // ReadByte ends with -1 and Read ends with 0, so the loop tests each against its own
            // end value.
            while ((n = chunk == 0 ? icy.ReadByte() : icy.Read(buffer, 0, chunk)) > (chunk == 0 ? -1 : 0))
            {
                if (chunk == 0)
                    output.Add((byte)n);
                else
                    output.AddRange(buffer.Take(n));
            }

            Assert.Equal(audio, output.ToArray());
            // Tag names come back in lower case, each with the count of audio bytes read before
            // it: 10 and 30.
            Assert.Equal(new[] { "streamtitle=A - B@10", "streamtitle=C@30" }, tags);
        }

        [Theory]
        // MPEG 1 layer III, 128 kbit/s, 44.1 kHz, joint stereo; then with padding, mono
        [InlineData("mp3", "FF FB 90 64", 128000, 44100, 2, 417, 4)]
        [InlineData("mp3", "FF FB 92 C4", 128000, 44100, 1, 418, 4)]
        [InlineData("mp3", "FF F3 80 44", 64000, 22050, 2, 208, 4)]    // MPEG 2 layer III
        [InlineData("mp3", "FF E3 48 44", 32000, 8000, 2, 288, 4)]     // MPEG 2.5 layer III
        [InlineData("mp3", "FF FD C4 44", 256000, 48000, 2, 768, 4)]   // MPEG 1 layer II
        [InlineData("mp3", "FF FF AA 44", 320000, 32000, 2, 484, 4)]   // MPEG 1 layer I, padded
        [InlineData("mp3", "7F FB 90 64", 0, 0, 0, 0, 0)]              // no sync
        [InlineData("mp3", "FF EB 90 64", 0, 0, 0, 0, 0)]              // reserved version
        [InlineData("mp3", "FF F9 90 64", 0, 0, 0, 0, 0)]              // reserved layer
        [InlineData("mp3", "FF FB F0 64", 0, 0, 0, 0, 0)]              // bad bitrate
        [InlineData("mp3", "FF FB 00 64", 0, 0, 0, 0, 0)]              // free bitrate
        [InlineData("mp3", "FF FB 9C 64", 0, 0, 0, 0, 0)]              // reserved sampling rate
        [InlineData("mp3", "FF FB 90", 0, 0, 0, 0, 0)]                 // cut short
        [InlineData("aac", "FF F1 50 80 17 5F FC", 64082, 44100, 2, 186, 7)]
        [InlineData("aac", "FF F0 50 80 17 5F FC 12 34", 64082, 44100, 2, 186, 9)]  // with CRC
        [InlineData("aac", "FF 71 50 80 17 5F FC", 0, 0, 0, 0, 0)]     // no sync
        [InlineData("aac", "FF F1 74 80 17 5F FC", 0, 0, 0, 0, 0)]     // reserved sampling rate
        [InlineData("aac", "FF F1 50 80 00 BF FC", 0, 0, 0, 0, 0)]     // shorter than its header
        [InlineData("aac", "FF F1 50 80 17", 0, 0, 0, 0, 0)]           // cut short
        public void FrameHeadersParseOrRewind(string codec, string header, int bitrate, int rate, int channels, int size, int end)
        {
            var stream = new MemoryStream(Hex(header));
            IEncodedAudioFrame frame = codec == "mp3" ? new MpegFrame(stream) : new AdtsFrame(stream);

            Assert.Equal(size > 0, frame.IsValid);
            // A header that fails to parse leaves the stream at 0; a valid one leaves it just past
            // the header: 4 bytes for MPEG, 7 for ADTS, and 9 when ADTS carries a CRC.
            Assert.Equal(end, stream.Position);
            if (size > 0)
            {
                Assert.Equal(new[] { bitrate, rate, channels, size }, new[] { frame.Bitrate, frame.SamplingRate, frame.Channels, frame.FrameSize });
                Assert.Contains("Bitrate: " + bitrate, frame.ToString());
            }
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(2, 3)]
        [InlineData(4, -1)]
        public void FindBitPatternFindsMaskedSyncFromStart(int start, int found)
        {
            byte[] data = Hex("00 FF E0 FF F1 FF");
            // Each byte is masked with FF E0 before comparing: from 0 the match is at 1, from 2
            // the bytes FF F1 mask to FF E0 and match at 3, and from 4 the last FF has no byte
            // after it, giving -1.
            Assert.Equal(found, BitTools.FindBitPattern(data, new byte[] { 0xFF, 0xE0 }, new byte[] { 0xFF, 0xE0 }, start));
        }

        [Fact]
        public void Mp3WaveFormatIsLittleEndianStructure()
        {
            var wfx = new MpegLayer3WaveFormat
            {
                WaveFormatExtensible = new WaveFormatExtensible
                {
                    FormatTag = 0x55, Channels = 2, SamplesPerSec = 44100, AverageBytesPerSecond = 16000,
                    BlockAlign = 1, BitsPerSample = 0, Size = 12
                },
                Id = 1, BitratePaddingMode = 0, FramesPerBlock = 1, BlockSize = 417, CodecDelay = 0x571
            };
            // Fields are written in order at their own width, little-endian: 44100 is 0xAC44 and
            // gives 44AC0000, 417 is 0x1A1 and gives A101, and 0x571 gives 7105.
            Assert.Equal("5500" + "0200" + "44AC0000" + "803E0000" + "0100" + "0000" + "0C00"
                + "0100" + "00000000" + "A101" + "0100" + "7105", wfx.ToHexString());
        }

        [Theory]
        [InlineData(8)]
        [InlineData(16)]    // grown after the data wrapped
        public void CircularBufferWrapsAround(int capacity)
        {
            // Writing 6 bytes, reading 4 and writing 5 more leaves 7 bytes that wrap past the end
            // of an 8-byte store; growing to 16 must keep them in order.
            var buffer = new CircularByteBuffer(8);
            buffer.Write(Hex("01 02 03 04 05 06"));
            byte[] read = new byte[8];
            Assert.Equal(4, buffer.Read(read, 0, 4));
            buffer.Write(Hex("07 08 09 0A 0B"));
            buffer.SetCapacity(capacity);
            Assert.Equal(7, buffer.Available);
            Assert.Equal(7, buffer.Read(read, 0, 8));
            Assert.Equal(Hex("05 06 07 08 09 0A 0B"), read.Take(7).ToArray());
            // ReadPosition counts every byte read since the start, 4 + 7 = 11, not an index into
            // the store.
            Assert.Equal(11, buffer.ReadPosition);
            Assert.Equal(0, buffer.Read(read, 0, 1));
        }

        [Theory]
        [InlineData(20, 11, -1)]    // past the written data
        [InlineData(5, 5, 6)]
        [InlineData(2, 4, 5)]       // older than the buffer holds
        public void CircularBufferLimitsReadPosition(long position, long expected, int next)
        {
            // After 6 bytes are written and read and 5 more written, 11 bytes have passed through
            // the buffer, and setting the output position is clamped to what is held.
            var buffer = new CircularByteBuffer(8);
            buffer.Write(Hex("01 02 03 04 05 06"));
            buffer.Read(new byte[6], 0, 6);
            buffer.Write(Hex("07 08 09 0A 0B"));
            buffer.OutputStream.Position = position;
            Assert.Equal(expected, buffer.ReadPosition);
            // Past the end, the position becomes 11 and there is nothing to read; at 5 the byte
            // read is 06; a position that is too old moves up to 4, where 05 is read.
            Assert.Equal(next, buffer.OutputStream.ReadByte());
        }

        [Theory]
        [InlineData("ICY 200 OK\r\nicy-name:Radio\r\nicy-metaint:8192\r\ncontent-type:audio/aacp\r\n\r\n", "8192", "audio/aacp")]
        [InlineData("ICY 200 OK\r\nicy-url:http://radio.test/\r\nicy-metaint:16000\r\n\r\n", "16000", null)]
        [InlineData("ICY 200 OK\r\nLocation:http://radio.test/\r\nicy-metaint:16000\r\n\r\n", "16000", null)]
        [InlineData("ICY 200 OK\r\nnot a header\r\nicy-metaint:8192\r\n\r\n", null, null)]
        public void ParseIcyHeadersReadsUpToBlankLine(string headers, string metaint, string type)
        {
            var stream = new MemoryStream(Encoding.ASCII.GetBytes(headers + "AUDIO"));
            // Parsing stops at the blank line, so the next byte read is the first audio byte 'A';
            // a line that is not a header leaves no values, and a key that is absent gives null.
            var parsed = HttpLoader.ParseICYHeaders(stream);
            Assert.Equal(metaint, parsed["icy-metaint"]);
            Assert.Equal(type, parsed["content-type"]);
            if (metaint != null)
                Assert.Equal('A', (char)stream.ReadByte());
        }
    }
}
