/*
 * Performs an HTTP request over a raw TCP socket as a cold observable. Create makes the socket and
 * endpoint at once but connects only on subscription. Once connected, Do writes and sends the
 * request, ObserveOn moves the rest to the thread pool, and SelectMany wraps the socket in a
 * NetworkStream, reads the header lines with a StreamReader and uses Restore to hand back the
 * bytes read past them. The result is one SocketsHttpWebResponse whose stream yields the body, and
 * Finally disposes the socket.
 */
namespace ZensaVan.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Text;

    public class SocketsHttpWebRequest
    {
        public SocketsHttpWebRequest()
        {
        }

        /// <summary>
        /// method is sent uppercased. headers is read only when the request is written after
        /// connecting, so changes made before then are included.
        /// </summary>
        public IObservable<SocketsHttpWebResponse> Create(Uri uri, string method, WebHeaderCollection headers)
        {
                var endpoint = new DnsEndPoint(uri.Host, uri.Port);
                var socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream,
                                System.Net.Sockets.ProtocolType.Tcp);

                return Observable.Defer(() => 
                    socket.AsConnected(endpoint)
                )
                .Do(connected => {
                    using (var memorystream = new MemoryStream())
                    {
                        // UTF8Encoding(false) writes no byte-order mark, so the first bytes sent
                        // are the request line. WriteLine ends each line with the writer's
                        // NewLine, which is Environment.NewLine by default.
                        using (var writer = new StreamWriter(memorystream, new UTF8Encoding(false)))
                        {
                            // Escaped path and query; the fragment is not included.
                            var path = uri.GetComponents(UriComponents.Path | UriComponents.Query, UriFormat.UriEscaped);

                            writer.WriteLine(string.Format(
                                CultureInfo.InvariantCulture,
                                "{0} {1} HTTP/1.1",
                                method.ToUpperInvariant(),
                                path)
                            );

                            writer.WriteLine(string.Format(
                                CultureInfo.InvariantCulture,
                                "Host: {0}",
                                uri.Host)
                            );

                            // Connection: Close asks the server to close after the response, and
                            // that close makes NetworkStream.Read return 0 when no Content-Length
                            // limits the body.
                            writer.WriteLine(string.Format(
                                CultureInfo.InvariantCulture,
                                "Connection: Close")
                            );

                            foreach (var key in headers.AllKeys)
                            {
                                writer.WriteLine(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "{0}: {1}",
                                    key, headers[key])
                                );
                            }

                            writer.WriteLine();
                        }

                        var asyncArgs = new SocketAsyncEventArgs();
                        // ToArray runs after the writer's using has flushed it, and it still works
                        // on the MemoryStream that the writer closed.
                        var bytes = memorystream.ToArray();

                        asyncArgs.SetBuffer(bytes, 0, bytes.Length);

                        connected.SendAsync(asyncArgs);
                    }
                })
                .ObserveOn(Scheduler.ThreadPool)
                .SelectMany(connected =>
                {
                    // Runs on the thread pool because of ObserveOn, so the blocking header reads
                    // stay off the socket's completion thread. Receiving starts here, after the
                    // request was handed to SendAsync.
                    var networkStream = new NetworkStream(connected);

                    string line;
                    var lines = new List<string>();
                    const int ReadBufferSize = 128;
                    // Byte-order-mark detection is off, and the 128-byte buffer keeps the
                    // read-ahead past the headers small. The reader is dropped after the headers,
                    // and the body is read from the raw stream.
                    StreamReader reader = new StreamReader(networkStream, Encoding.UTF8, false, ReadBufferSize);

                    // Ends at the blank line after the headers; a null line means the stream ended
                    // first.
                    while ((line = reader.ReadLine()) != "")
                    {
                        if (line == null)
                        {
                            throw new WebException("The connection was closed before the response headers ended");
                        }

                        lines.Add(line);
                    }

                    // Byte length of the header block, assuming CRLF endings and one byte per
                    // char: each line plus 2, then 2 for the blank line. Example: HTTP/1.0 200 OK
                    // (15 chars) and Content-Length: 5 (17 chars) give 17 + 19 + 2 = 38.
                    int offset = lines.Aggregate(0, (size, headerLine) => size + headerLine.Length + 2) + 2;

                    // Example: a 43-byte response read in one go leaves TotalReadBytes at 43, so
                    // Restore(5) makes the 5-byte body readable again.
                    networkStream.Restore(networkStream.TotalReadBytes - offset);

                    return Observable.Return(new SocketsHttpWebResponse(uri, lines, networkStream));
                })
                .Finally(() => {
                    // Runs when the sequence ends or its subscription is disposed. Return
                    // completes only after its subscriber's OnNext returns, so a subscriber that
                    // reads the body inside OnNext keeps the socket until it finishes.
                    socket.Dispose();

                    UdpLogger.WriteLine("Disposing socket for {0}", uri);
                });
        }


        /// <summary>
        /// Lets socket responses stand in for HttpWebRequest ones by overriding the status, header,
        /// content and stream members with values parsed from the header lines.
        /// </summary>
        public class SocketsHttpWebResponse : HttpWebResponse
        {
            private NetworkStream _stream;
            private HttpStatusCode _statusCode;
            private string _statusDescription;
            private Uri _responseUri;
            private WebHeaderCollection _headers;

            /// <summary>
            /// Throws for a stream error, an empty or malformed status line, or any status of 400
            /// or above; a WebException lets HttpLoader retry. The description keeps only the word
            /// after the code. For a repeated header name, the last value wins.
            /// </summary>
            // .NET lets only obsolete code call HttpWebResponse(), the base constructor used here.
            [Obsolete("Calls the obsolete HttpWebResponse().")]
            public SocketsHttpWebResponse(Uri uri, List<string> lines, NetworkStream stream)
            {
                if (stream.Exception != null)
                {
                    throw stream.Exception;
                }

                this._responseUri = uri;
                this._stream = stream;
                this._headers = new WebHeaderCollection();

                if (lines.Count == 0)
                {
                    throw new WebException("The server returned no status line");
                }

                // Example: HTTP/1.1 302 Found gives 302 and Found, and HTTP/1.1 200 alone gives an
                // empty description.
                var statusLine = lines[0].Split(' ');

                int status;
                if (statusLine.Length < 2 || !int.TryParse(statusLine[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out status))
                {
                    throw new WebException("The server returned an invalid status line");
                }

                this._statusCode = (HttpStatusCode)status;
                this._statusDescription = statusLine.Length > 2 ? statusLine[2] : string.Empty;

                if (this._statusCode >= HttpStatusCode.BadRequest)
                {
                    throw new WebException(string.Format(CultureInfo.InvariantCulture, "The server returned {0}", _statusDescription));
                }

                foreach (var line in lines.Skip(1))
                {
                    // Lines with no colon, or that start with one, are skipped; name and value are
                    // trimmed.
                    var p = line.IndexOf(':');
                    if (p <= 0)
                    {
                        continue;
                    }

                    this._headers[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
                }

                // Restore did not lower TotalReadBytes, so adding the body length to it makes Read
                // stop exactly at the body's end. Example: 43 bytes read and Content-Length 5 give
                // MaxLength 48.
                long contentLength = this.ContentLength;
                if (this.ContentLength != -1)
                {
                    stream.MaxLength = (int)(stream.TotalReadBytes + contentLength);
                }

                UdpLogger.WriteLine("Received headers from {0} ({1})", this.ResponseUri, lines[0]);
            }

            public override WebHeaderCollection Headers
            {
                get
                {
                    return this._headers;
                }
            }

            public override string Method
            {
                get
                {
                    return "GET";
                }
            }

            public override HttpStatusCode StatusCode
            {
                get
                {
                    return this._statusCode;
                }
            }

            public override string StatusDescription
            {
                get
                {
                    return this._statusDescription;
                }
            }

            /// <summary>
            /// Returns the same NetworkStream every time, positioned after the headers; if a
            /// receive error is stored, that error is thrown instead.
            /// </summary>
            public override Stream GetResponseStream()
            {
                if (this._stream.Exception != null)
                {
                    throw this._stream.Exception;
                }

                return this._stream;
            }

            public override Uri ResponseUri
            {
                get
                {
                    return this._responseUri;
                }
            }

            /// <summary>
            /// Parsed with int.TryParse, so a missing, non-numeric or larger-than-int value gives
            /// -1, meaning no known length and no MaxLength.
            /// </summary>
            public override long ContentLength
            {
                get
                {
                    int ct;

                    if (!int.TryParse(Headers["Content-Length"], out ct))
                    {
                        return -1;
                    }

                    return ct;
                }
            }

            public override string ContentType
            {
                get
                {
                    return Headers["Content-Type"];
                }
            }
        }
    }
}
