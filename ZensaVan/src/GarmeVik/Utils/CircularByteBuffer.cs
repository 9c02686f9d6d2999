/*
 * Keeps a fixed-size ring of bytes addressed by absolute read and write counts, where a count
 * modulo Length gives the array index and their difference is the number of unread bytes. Writes
 * take the lock and wait until enough space is vacant. Reads never wait: they return what is
 * there, or nothing, and then pulse the monitor to wake waiting writers. ForceUnlock sets a flag
 * that makes a waiting multi-byte Write return without writing. The nested OutputByteStream
 * exposes the same operations as a non-seekable Stream.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using ZensaVan.Utils;

namespace GarmeVik.Utils
{
    public class CircularByteBuffer
    {
        byte[] _buffer;
        /// <summary>
        /// Both counts only grow until Reset, and blocking writes keep writePos minus readPos
        /// between 0 and Length.
        /// </summary>
        long _readPos;
        long _writePos;
        object _sync;
        Stream _outputStream;
        /// <summary>
        /// Consumed by the one multi-byte Write that sees it, and cleared by Reset.
        /// </summary>
        bool _forceUnlock = false;
        /// <summary>
        /// Updated only by the multi-byte Read, even when it finds nothing to read.
        /// </summary>
        DateTime _lastReadTimeStamp = DateTime.UtcNow;

        public int Length { get; private set; }
        public Stream OutputStream { get { return _outputStream; } }
        public long ReadPosition
        {
            get { return _readPos; }
            set
            {
                lock (_sync)
                {
                    // Clamps to the range from writePos minus Length plus 1 up to writePos; with
                    // Length 10 and writePos 25, 30 becomes 25, 5 becomes 16 and 20 stays 20, so a
                    // backward move re-exposes at most Length minus 1 older bytes.
                    if (value > _writePos)
                        _readPos = _writePos;
                    else if (value < _writePos - Length + 1)
                        _readPos = _writePos - Length + 1;
                    else if (value < 0)
                        _readPos = 0;
                    else
                        _readPos = value;
                }
            }
        }
        public long WritePosition { get { return _writePos; } }
        public int Available { get { return (int)(_writePos - _readPos); } }
        public int Vacant { get { return Length - (int)(_writePos - _readPos); } }

        public DateTime LastReadTimeStamp
        {
            get { return _lastReadTimeStamp; }
        }

        /// <summary>
        /// With capacity 0, Vacant is always 0, so every write waits.
        /// </summary>
        public CircularByteBuffer(int capacity)
        {
            _buffer = new byte[capacity];
            Length = capacity;
            _sync = new object();
            _outputStream = new OutputByteStream(this);
        }

        public void Reset()
        {
            lock (_sync)
            {
                _readPos = 0;
                _writePos = 0;
                _forceUnlock = false;
            }
        }

        /// <summary>
        /// The live array, which SetCapacity replaces with a new one.
        /// </summary>
        public byte[] InternalBuffer
        {
            get { return _buffer; }
        }

        /// <summary>
        /// Wakes all waiters, but only the multi-byte Write checks the flag; if none is waiting,
        /// the flag stays set for the next one that waits.
        /// </summary>
        public void ForceUnlock()
        {
            lock (_sync)
            {
                _forceUnlock = true;
                
                Monitor.PulseAll(_sync);
            }
        }

        /// <summary>
        /// Only grows; a capacity less than or equal to the current one does nothing. Each kept
        /// byte moves to its position modulo the new capacity, as the positions stay.
        /// </summary>
        public void SetCapacity(int capacity)
        {
            lock (_sync)
            {
                if (capacity > _buffer.Length)
                {
                    byte[] newBuffer = new byte[capacity];
                    // Copies at most the last Length written bytes; with Length 4, new capacity 6
                    // and writePos 10, positions 6 to 9 move from indexes 2, 3, 0, 1 to 0, 1, 2,
                    // 3.
                    for (long pos = Math.Max(0, _writePos - Length); pos < _writePos; pos++)
                        newBuffer[pos % capacity] = _buffer[pos % Length];
                    _buffer = newBuffer;
                    Length = capacity;
                }
            }
        }

        public void Write(byte value)
        {
            lock (_sync)
            {
                // Waits until a read frees a slot; the forced-unlock flag is not checked here.
                while (Vacant < 1)
                    Monitor.Wait(_sync);
                int index = (int)(_writePos % Length);
                _buffer[index] = value;
                ++_writePos;
            }
        }

        public void Write(byte[] buffer)
        {
            Write(buffer, 0, buffer.Length);
        }

        public void Write(byte[] buffer, int offset, int length)
        {
            int index;
            int tmpLength;
            int remainingBytes;
            lock (_sync)
            {
                // Waits for room for all bytes at once, so a length above Length only returns
                // through ForceUnlock.
                while (Vacant < length)
                {
                    Monitor.Wait(_sync);
                    if (_forceUnlock) {
                        _forceUnlock = false;
                        return;
                    }
                }
                index = (int)(_writePos % Length);
                // With Length 8, writePos 14 and length 5, index is 6: two bytes go to 6 and 7,
                // and the other three start at index 0.
                tmpLength = Math.Min(Length - index, length);
                Array.Copy(buffer, offset, _buffer, index, tmpLength);
                _writePos += tmpLength;
                // If all data was not read from the head of the data, then the remaining data must begin at index 0
                if (tmpLength < length)
                {
                    remainingBytes = length - tmpLength;
                    Array.Copy(buffer, offset + tmpLength, _buffer, 0, remainingBytes);
                    _writePos += remainingBytes;
                }
            }
        }

        public int Read()
        {
            int result = -1;
            // Returns -1 at once when empty, the Stream.ReadByte convention for having no byte.
            if (Available == 0)
                return result;
            int index;
            lock (_sync)
            {
                index = (int)(_readPos % Length);
                result = _buffer[index];
                ++_readPos;

                Monitor.PulseAll(_sync);
            }
            return result;
        }

        public int Read(byte[] buffer)
        {
            return Read(buffer, 0, buffer.Length);
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            UdpLogger.WriteLine("Reading o:{0} l:{1} a:{2}", offset, length, Available);

            _lastReadTimeStamp = DateTime.UtcNow;

            // Never waits; with nothing unread it returns 0.
            length = Math.Min(length, Available);
            if (length == 0)
                return 0;
            int index;
            lock (_sync)
            {
                index = (int)(_readPos % Length);
                // The copy wraps like Write: from index 6 of 8, reading 5 takes two bytes from the
                // end and three from the start.
                int tmpLength = Math.Min(length, Length - index);
                Array.Copy(_buffer, index, buffer, offset, tmpLength);
                _readPos += tmpLength;

                if (tmpLength < length)
                {
                    int remainingBytes = length - tmpLength;
                    Array.Copy(_buffer, 0, buffer, offset + tmpLength, remainingBytes);
                    _readPos += remainingBytes;
                }

                // Wakes writers waiting for the space this read freed.
                Monitor.PulseAll(_sync);
            }
            return length;
        }

        class OutputByteStream : Stream
        {
            CircularByteBuffer _buffer;

            public OutputByteStream(CircularByteBuffer buffer)
            {
                _buffer = buffer;
            }

            /// <summary>
            /// Reports the unread byte count, not a total stream size.
            /// </summary>
            public override long Length { get { return _buffer.Available; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanRead { get { return true; } }
            public override bool CanWrite { get { return false; } }
            public override void Flush() { }

            /// <summary>
            /// Maps onto ReadPosition, so set values are clamped there.
            /// </summary>
            public override long Position
            {
                get
                {
                    return _buffer.ReadPosition;
                }
                set
                {
                    _buffer.ReadPosition = value;
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                _buffer.Write(buffer, offset, count);
            }

            public override void WriteByte(byte value)
            {
                _buffer.Write(value);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return _buffer.Read(buffer, offset, count);
            }

            public override int ReadByte()
            {
                return _buffer.Read();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }
        }
    }
}
