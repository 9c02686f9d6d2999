/*
 * Presents a socket's incoming bytes as a blocking Stream that cannot seek. The constructor
 * subscribes to AsBufferReader with 512-byte receives: each received array is queued under a lock
 * and the AutoResetEvent is set, and the reader's error or completion is recorded and signalled
 * the same way. Read drains the queue and keeps a partly consumed head array queued, with
 * _alreadyRead as the offset into it, which Restore moves back. Write sends nothing; it adds bytes
 * to the same queue, so they come back out of Read.
 */
namespace ZensaVan.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;

    public class NetworkStream : Stream
    {
        /// <summary>
        /// Arrays in arrival order, with the head possibly partly read; guarded by locking the
        /// queue itself.
        /// </summary>
        private Queue<byte[]> _pendingBytes = new Queue<byte[]>();
        /// <summary>
        /// Set on each enqueue, close or most errors, so a blocked Read wakes before its 5 s wait
        /// runs out.
        /// </summary>
        private AutoResetEvent _pendingEvent = new AutoResetEvent(false);
        private bool _wait = true;
        /// <summary>
        /// How many bytes of the head array Read has already returned.
        /// </summary>
        private int _alreadyRead;
        private Socket _socket;
        private int _readBytes;
        private Exception _exception;

        public NetworkStream(Socket socket)
        {
            this._socket = socket;

            var bufferSequence = _socket.AsBufferReader(512);
            bufferSequence.Subscribe(new Action<byte[]>((b) =>
            {
                lock (_pendingBytes)
                {
                    _pendingBytes.Enqueue(b);
                    _pendingEvent.Set();
                }
            }), new Action<Exception>(
            (e) =>
            {
                // Read checks this before the queue, so once an error is stored, bytes still
                // queued are no longer returned.
                _exception = e;

                // A SocketException with ErrorCode 995 is stored but not logged or signalled, so a
                // blocked Read throws it only when its 5 s wait runs out.
                if (e is SocketException && (e as SocketException).ErrorCode == 995)
                {
                    return;
                }

                UdpLogger.WriteLine(e.ToString());
                _pendingEvent.Set();
            }), new Action(
            () =>
            {
                // The peer has closed the connection: once the queue is drained, Read returns 0.
                _wait = false;
                _pendingEvent.Set();
            })
            );
        }

        public Exception Exception
        {
            get
            {
                return _exception;
            }
        }

        /// <summary>
        /// Moving _alreadyRead back makes the last length bytes of the head array unread again, and
        /// TotalReadBytes is left as it is. SocketsHttpWebRequest passes the bytes its StreamReader
        /// read past the headers, so the body starts right after them.
        /// </summary>
        internal void Restore(int length)
        {
            this._alreadyRead -= length;
            if (length < 0)
            {
                throw new Exception("TODO: Restore more data");
            }
        }

        /// <summary>
        /// A fresh array holding exactly the bytes the latest Read returned.
        /// </summary>
        public byte[] LastReadBuffer { get; private set; }

        /// <summary>
        /// An absolute cap on TotalReadBytes, not a count of bytes left. It is checked only at the
        /// start of Read, so a single Read is not trimmed to it.
        /// </summary>
        public int? MaxLength { get; set; }

        /// <summary>
        /// Counts every byte Read returns, including bytes Restore made readable again.
        /// </summary>
        public int TotalReadBytes { get; set; }


        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get { throw new InvalidOperationException(); }
        }

        public override long Position
        {
            get
            {
                throw new InvalidOperationException();
            }
            set
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Blocks until queued data or a stored error is present, checking again every 5 s. It
        /// returns at most count bytes. It returns 0 only once TotalReadBytes has reached
        /// MaxLength, or when waiting is turned off because the peer has closed the connection.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            while (true)
            {
                if (_exception != null)
                {
                    throw _exception;
                }

                if (MaxLength.HasValue && TotalReadBytes >= MaxLength)
                {
                    return 0;
                }

                if (_pendingBytes.Count > 0)
                {
                    List<byte> list = new List<byte>();
                    while (true)
                    {
                        if (_exception != null)
                        {
                            throw _exception;
                        }

                        lock (_pendingBytes)
                        {
                            if (_pendingBytes.Count > 0)
                            {
                                var peek = _pendingBytes.Peek();

                                // A whole array, or what is left of it, is taken when it fits in
                                // the space left; otherwise only the part that fits is copied and
                                // the array stays at the head. Example: two 300-byte arrays with
                                // count 128 give reads of 128, then 128, then 44 from the first
                                // plus 84 from the second, leaving _alreadyRead at 84.
                                if (list.Count + (peek.Length - _alreadyRead) <= count)
                                {
                                    var dequeued = _pendingBytes.Dequeue();

                                    list.AddRange(dequeued.Skip(_alreadyRead));

                                    _alreadyRead = 0;
                                }
                                else
                                {
                                    int take = count - list.Count;
                                    list.AddRange(peek.Skip(_alreadyRead).Take(take));

                                    _alreadyRead += take;

                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    byte[] read = list.ToArray();

                    Buffer.BlockCopy(read, 0, buffer, offset, read.Length);

                    TotalReadBytes += list.Count;
                    LastReadBuffer = read;

                    return read.Length;
                }
                else
                {
                    // Data queued just before the peer closed is still read.
                    if (!_wait && _pendingBytes.Count == 0)
                    {
                        break;
                    }

                    // The wait is bounded, so a stored error is found even when no signal comes.
                    this._pendingEvent.WaitOne(5000);
                }
            }

            return 0;
        }

        /// <summary>
        /// A whole array is queued by reference, so the caller must not change it afterwards; a
        /// partial range is copied.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (_pendingBytes)
            {
                if (offset == 0 && buffer.Length == count)
                {
                    _pendingBytes.Enqueue(buffer);
                }
                else
                {
                    _pendingBytes.Enqueue(buffer.Skip(offset).Take(count).ToArray());
                }

                _pendingEvent.Set();
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new InvalidOperationException();
        }

        public override void SetLength(long value)
        {
            throw new InvalidOperationException();
        }
    }
}
