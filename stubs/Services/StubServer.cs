// Stand-in web services: the local HTTP/HTTPS proxy (absolute-form requests and CONNECT tunnels) that
// hands each request to the stand-in host serving its host name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace GarmeVik.Stubs.Services
{
    /// <summary>Thrown by a host whose server is down: the connection is closed without an answer.</summary>
    public class HostDownException : Exception
    {
    }

    /// <summary>One TcpListener on 127.0.0.1 and a thread per connection; every answer closes the connection.</summary>
    class StubServer
    {
        private readonly TcpListener _listener;
        private readonly IList<IStubHost> _hosts;
        private readonly X509Certificate2 _certificate;
        private readonly HashSet<TcpClient> _clients = new HashSet<TcpClient>();
        private volatile bool _stopped;

        /// <summary>Host-only: the urls of the last requests read, as asked (not unescaped), oldest first.</summary>
        internal static readonly Queue<string> Recent = new Queue<string>();

        public StubServer(int port, IList<IStubHost> hosts, X509Certificate2 certificate)
        {
            _hosts = hosts;
            _certificate = certificate;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "StubServer" }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Stop()
        {
            _stopped = true;
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient c in _clients)
                    c.Close();
                _clients.Clear();
            }
        }

        public static X509Certificate2 MakeCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=GarmeVik stand-in services", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    // SslStream on Linux needs a certificate whose key came from a PFX.
                    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
                }
            }
        }

        private void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;
                }
                lock (_clients)
                {
                    if (_stopped) { client.Close(); break; }
                    _clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "StubServer connection" }.Start();
            }
        }

        private IStubHost Find(string host)
        {
            foreach (IStubHost h in _hosts)
                if (h.Serves(host))
                    return h;
            return null;
        }

        private void Serve(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                Stream stream = client.GetStream();
                string[] head = ReadHead(stream);
                if (head == null)
                    return;
                string[] line = head[0].Split(' ');
                if (line.Length < 3)
                    return;

                if (line[0] == "CONNECT")
                {
                    string host = line[1], port = "443";
                    int colon = host.LastIndexOf(':');
                    if (colon > 0)
                    {
                        port = host.Substring(colon + 1);
                        host = host.Substring(0, colon);
                    }
                    if (Find(host.ToLowerInvariant()) == null)
                    {
                        WriteAscii(stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    WriteAscii(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                    var ssl = new SslStream(stream, false);
                    // The handshake uses whatever certificate was passed to the constructor, so a
                    // client must be set to accept it. A certificate from MakeCertificate is
                    // self-signed.
                    ssl.AuthenticateAsServer(_certificate, false, SslProtocols.None, false);
                    stream = ssl;
                    head = ReadHead(stream);
                    if (head == null)
                        return;
                    line = head[0].Split(' ');
                    if (line.Length < 3)
                        return;
                    // Only one request is read through the tunnel. A real proxy carries many
                    // requests over it, but here the socket is closed as soon as this answer is
                    // written.
                    Handle(client, stream, line, head, "https", host + ":" + port);
                }
                else
                {
                    Handle(client, stream, line, head, "http", null);
                }
                stream.Flush();
            }
            catch (Exception)
            {
                // the client went away, or the TLS handshake failed
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        private void Handle(TcpClient client, Stream stream, string[] line, string[] head, string scheme, string authority)
        {
            var request = new StubRequest { Method = line[0], Scheme = scheme };
            for (int i = 1; i < head.Length; i++)
            {
                int colon = head[i].IndexOf(':');
                if (colon <= 0)
                    continue;
                string name = head[i].Substring(0, colon).Trim().ToLowerInvariant();
                string value = head[i].Substring(colon + 1).Trim();
                string old;
                request.Headers[name] = request.Headers.TryGetValue(name, out old) ? old + ", " + value : value;
            }

            // Absolute-form carries scheme and host; origin-form takes them from the tunnel or the Host header.
            string target = line[1], pathAndQuery = target;
            if (!target.StartsWith("/"))
            {
                int start = target.IndexOf("://");
                if (start < 0)
                {
                    Answer(stream, 400, "Bad Request", "text/plain", Encoding.ASCII.GetBytes("bad request target"));
                    return;
                }
                request.Scheme = target.Substring(0, start).ToLowerInvariant();
                int slash = target.IndexOf('/', start + 3);
                authority = slash < 0 ? target.Substring(start + 3) : target.Substring(start + 3, slash - start - 3);
                pathAndQuery = slash < 0 ? "/" : target.Substring(slash);
            }
            else if (authority == null)
            {
                request.Headers.TryGetValue("host", out authority);
            }
            authority = authority ?? "";
            int portAt = authority.LastIndexOf(':');
            int port;
            if (portAt > 0 && int.TryParse(authority.Substring(portAt + 1), out port))
                authority = authority.Substring(0, portAt);
            else
                port = request.Scheme == "https" ? 443 : 80;
            request.Host = authority.ToLowerInvariant();
            request.Port = port;
            request.PathAndQuery = pathAndQuery;
            lock (Recent)
            {
                Recent.Enqueue(request.Scheme + "://" + request.Host + pathAndQuery);
                if (Recent.Count > 200)
                    Recent.Dequeue();
            }
            int q = pathAndQuery.IndexOf('?');
            request.Path = q < 0 ? pathAndQuery : pathAndQuery.Substring(0, q);
            if (q >= 0)
            {
                foreach (string pair in pathAndQuery.Substring(q + 1).Split('&'))
                {
                    if (pair.Length == 0)
                        continue;
                    int eq = pair.IndexOf('=');
                    string key = eq < 0 ? pair : pair.Substring(0, eq);
                    string value = eq < 0 ? "" : pair.Substring(eq + 1);
                    request.Query[Unescape(key).ToLowerInvariant()] = Unescape(value);
                }
            }

            string header;
            if (request.Headers.TryGetValue("expect", out header) && header.ToLowerInvariant().Contains("100-continue"))
                WriteAscii(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            request.Body = ReadBody(stream, request.Headers);

            IStubHost host = Find(request.Host);
            if (host == null)
            {
                Answer(stream, 502, "Bad Gateway", "text/plain", Encoding.ASCII.GetBytes("no stand-in serves " + request.Host));
                return;
            }

            var response = new Response(stream, client.Client);
            try
            {
                host.Handle(request, response);
            }
            catch (HostDownException)
            {
                return;
            }
            catch (Exception e)
            {
                if (response.Begun)
                    return;
                response.Status = 500;
                response.Reason = "Internal Server Error";
                response.Headers.Clear();
                response.Headers["Content-Type"] = "text/plain";
                response.Body = Encoding.UTF8.GetBytes(e.ToString());
            }
            if (!response.Begun)
                response.Send(request.Method == "HEAD");
        }

        private static string Unescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        private static void Answer(Stream stream, int status, string reason, string type, byte[] body)
        {
            WriteAscii(stream, string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n", status, reason, type, body.Length));
            stream.Write(body, 0, body.Length);
        }

        private static void WriteAscii(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>Request line and header lines up to the blank line, read byte by byte so nothing past it is taken.</summary>
        private static string[] ReadHead(Stream stream)
        {
            var lines = new List<string>();
            string line;
            while ((line = ReadLine(stream, lines.Count == 0)) != null)
            {
                if (line.Length == 0)
                {
                    if (lines.Count > 0)
                        return lines.ToArray();
                    continue;   // stray blank line before the request
                }
                lines.Add(line);
                if (lines.Count > 200)
                    return null;
            }
            return null;
        }

        private static byte[] ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            string value;
            var body = new MemoryStream();
            if (headers.TryGetValue("transfer-encoding", out value) && value.ToLowerInvariant().Contains("chunked"))
            {
                while (true)
                {
                    string size = ReadLine(stream);
                    int semi = size.IndexOf(';');
                    int n = Convert.ToInt32((semi < 0 ? size : size.Substring(0, semi)).Trim(), 16);
                    if (n == 0)
                    {
                        while (ReadLine(stream).Length > 0) { }
                        break;
                    }
                    Copy(stream, body, n);
                    ReadLine(stream);
                }
            }
            else if (headers.TryGetValue("content-length", out value))
            {
                Copy(stream, body, long.Parse(value));
            }
            return body.ToArray();
        }

        /// <summary>One line read byte by byte, so nothing past it is taken; null (or IOException) at the end.</summary>
        private static string ReadLine(Stream stream, bool endIsNull = false)
        {
            var bytes = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
                if (b != '\r' && bytes.Length < 16384)
                    bytes.WriteByte((byte)b);
            if (b == -1 && (endIsNull || bytes.Length == 0))
                return null;
            if (b == -1)
                throw new IOException("connection closed in the middle of a line");
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static void Copy(Stream from, Stream to, long count)
        {
            byte[] buffer = new byte[8192];
            while (count > 0)
            {
                int n = from.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (n <= 0)
                    throw new IOException("connection closed in a request body");
                to.Write(buffer, 0, n);
                count -= n;
            }
        }

        private class Response : StubResponse
        {
            private readonly Stream _stream;
            private readonly Socket _socket;

            public Response(Stream stream, Socket socket)
            {
                _stream = stream;
                _socket = socket;
            }

            public bool Begun { get; private set; }

            public override Stream Begin()
            {
                if (!Begun)
                {
                    Begun = true;
                    WriteHead(null);
                }
                return _stream;
            }

            public override bool Closed
            {
                get
                {
                    try
                    {
                        return _socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0;
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                }
            }

            public void Send(bool headOnly)
            {
                Begun = true;
                byte[] body = Body ?? new byte[0];
                WriteHead(body.Length);
                if (!headOnly)
                    _stream.Write(body, 0, body.Length);
                _stream.Flush();
            }

            private void WriteHead(long? length)
            {
                string reason = Reason;
                if (Status != 200 && reason == "OK")
                    reason = new HttpResponseMessage((HttpStatusCode)Status).ReasonPhrase ?? "Unknown";
                var sb = new StringBuilder();
                sb.AppendFormat("HTTP/1.1 {0} {1}\r\n", Status, reason);
                foreach (KeyValuePair<string, string> h in Headers)
                {
                    if (!h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) &&
                        !h.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                        sb.AppendFormat("{0}: {1}\r\n", h.Key, h.Value);
                }
                if (length.HasValue)
                    sb.AppendFormat("Content-Length: {0}\r\n", length.Value);
                // Every answer says Connection: close and the socket is then closed. The
                // keep-alive that HTTP/1.1 assumes by default is therefore never offered.
                sb.Append("Connection: close\r\n\r\n");
                WriteAscii(_stream, sb.ToString());
            }
        }
    }
}
