/*
 * Wraps a stream whose audio bytes are interleaved with metadata blocks and hands readers only the
 * audio bytes. A countdown of audio bytes is kept; when it reaches zero, the next read first
 * consumes and parses a metadata block and then restarts the countdown from the interval. Parsed
 * name='value'; pairs are lowercased, trimmed and unescaped. Only values that differ from the
 * stored ones are saved and raised through MetadataAvailable. A negative interval turns stripping
 * off, so reads pass straight through. Writes, seeks and position go straight to the inner stream,
 * so moving the position does not resync the countdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZensaVan.Utils;

namespace GarmeVik.Streaming
{
    public class IcyStream : Stream
    {
        private Stream _in;
        /// <summary>
        /// Number of audio bytes between metadata blocks; a negative value disables metadata
        /// handling.
        /// </summary>
        private int _metaint = -1;
        /// <summary>
        /// Audio bytes left before the next metadata block; 0 means the next read must consume a
        /// block first.
        /// </summary>
        private int _bytesUntilNextMetadata = -1;
        /// <summary>
        /// Running total of audio bytes returned, reported with each event and logged on parse
        /// errors.
        /// </summary>
        private long _readData;
        private Dictionary<string, string> _tags;

        public event MetadataHandler MetadataAvailable;

        public IcyStream(Stream inputStream, int metaint)
        {
            _in = inputStream;
            _metaint = metaint;
            _bytesUntilNextMetadata = metaint;
            _tags = new Dictionary<string, string>();
        }

        #region Stream Overrides

        public override long Length
        {
            get { return Math.Min(_in.Length, _bytesUntilNextMetadata); }
        }

        public override bool CanSeek
        {
            get { return _in.CanSeek; }
        }

        public override bool CanRead
        {
            get { return _in.CanRead; }
        }

        public override bool CanWrite
        {
            get { return _in.CanWrite; }
        }

        public override void Flush()
        {
            _in.Flush();
        }

        public override long Position
        {
           get { return _in.Position; }
           set { _in.Position = value; }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _in.Write(buffer, offset, count);
        }

        public override void WriteByte(byte value)
        {
            _in.WriteByte(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = -1;

            if (_bytesUntilNextMetadata > 0)
            {
                // Capping the read at the countdown keeps one call from running into a metadata
                // block. With an interval of 8192 and 100 bytes left, a 4096-byte request returns
                // 100 bytes, and the next call reads metadata and then up to 4096 bytes, which
                // leaves 4096 to go.
                int bytesToRead = Math.Min(count, _bytesUntilNextMetadata);
                bytesRead = _in.Read(buffer, offset, bytesToRead);
                if (bytesRead > 0)
                {
                    _bytesUntilNextMetadata -= bytesRead;
                }
            }
            else if (_bytesUntilNextMetadata == 0)
            {
                ReadMetadata();
                int bytesToRead = Math.Min(count, _metaint);
                bytesRead = _in.Read(buffer, offset, bytesToRead);
                if (bytesRead >= 0)
                {
                    // The countdown restarts from the full interval less the audio bytes just
                    // read.
                    _bytesUntilNextMetadata = _metaint - bytesRead;
                }
            }
            else
            {
                // metadata is disabled
                bytesRead = _in.Read(buffer, offset, count);
            }

            if (bytesRead > 0)
                _readData += bytesRead;

            return bytesRead;
        }

        public override int ReadByte()
        {
            int data = -1;

            if (_bytesUntilNextMetadata > 0)
            {
                data = _in.ReadByte();
                _bytesUntilNextMetadata--;
            }
            else if (_bytesUntilNextMetadata == 0)
            {
                ReadMetadata();
                data = _in.ReadByte();
                // One audio byte was already taken after the block, so the countdown starts at
                // interval minus one.
                _bytesUntilNextMetadata = _metaint - 1;
            }
            else
            {
                data = _in.ReadByte();
            }

            if (data >= 0)
                _readData++;

            return data;
        }

        #endregion

        private void ReadMetadata()
        {
            // The length byte counts 16-byte units, so 2 means a 32-byte block; 0 (no metadata)
            // and -1 (end of stream) both return without parsing.
            int metadataLength = _in.ReadByte();
            if (metadataLength < 1)
                return;

            metadataLength *= 16;
            byte[] metadataBlock = new byte[metadataLength];

            int bytesRead = 0;
            int bytes = 0;
            // Read may return fewer bytes than asked, so it loops; a zero or negative result marks
            // the block incomplete and it is not parsed.
            while (bytes != -1 && bytesRead < metadataLength)
            {
                bytes = _in.Read(metadataBlock, bytesRead, metadataLength - bytesRead);
                if (bytes <= 0)
                {
                    bytes = -1;
                    break;
                }
                bytesRead += bytes;
            }

            if (bytes != -1)
                ParseIcyTags(metadataBlock);
        }

        private void ParseIcyTags(byte[] metadataBlock)
        {
            try
            {
                string metadata = Encoding.UTF8.GetString(metadataBlock, 0, metadataBlock.Length);

                if (metadata.Contains("<nowplaying>"))
                {
                    return;
                }

                UdpLogger.WriteLine("Metadata ({0}): {1}", metadata.Length, metadata);

                // Names are letters only and values cannot contain ';'; for StreamTitle='A - B';
                // the key is streamtitle and the value is A - B.
                var regex = new Regex(@"([a-zA-Z]+)='([^;]*)';");
                var matches = regex.Matches(metadata);

                for (int i = 0; i < matches.Count; i++)
                {
                    SetTag(matches[i].Groups[1].Value, matches[i].Groups[2].Value);
                }
            }
            catch
            {
                // Any exception while decoding or matching is logged with the byte position and
                // swallowed, so reading goes on.
                UdpLogger.WriteLine("Error decoding metadata block at {0}", _readData);
            }
        }

        private void SetTag(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
                return;

            // Lowercasing makes name variants share one key; the value is trimmed and then
            // unescaped, so %20 becomes a space.
            string key = name.ToLower();
            string new_value = value == null ? "" : value.Trim();
            // URL decode...
            new_value = Uri.UnescapeDataString(new_value);
            string old_value;
            // A repeat of the stored value for a key is dropped, so the event fires only on
            // change.
            if (_tags.TryGetValue(key, out old_value) && old_value == new_value)
                return;

            _tags[key] = new_value; // Use our version where the UTF-8 was decoded

            if (MetadataAvailable != null)
            {
                MetadataAvailable(key, new_value, _readData);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _in.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _in.SetLength(value);
        }
    }
}
