/*
 * Tests HttpLoader against the fake hosts behind PhoneCollection.Services() and against a local
 * TCP server made by Serve that sends its answer in timed pieces. Load opens a URL and blocks
 * until the loader reports data or failure, or until headers arrive when the test cancels on them;
 * it then returns the body and the failure. When the URL points at a local server, that server is
 * made the default proxy for the request, and the proxy from the services is put back in a finally
 * block even if the wait fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarmeVik.Utils;
using Xunit;

namespace GarmeVik.Tests.Streaming
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these never run alongside
    /// AgentStreamingTests, which shares the "Phone" collection.
    /// </summary>
    [Collection("Phone")]
    public class HttpLoaderTests
    {
        private static string Load(string url, bool cancelOnHeaders, out Exception failure, bool sockets = false, int timeout = 10000)
        {
            IWebProxy proxy = PhoneCollection.Services().Proxy;
            // A local server from Serve is the generic path's proxy too.
            if (url.StartsWith("http://127."))
                WebRequest.DefaultWebProxy = new WebProxy(url);
            var done = new ManualResetEventSlim();
            var loader = new HttpLoader(sockets) { Timeout = timeout };
            string body = null;
            Exception error = null;
            // After a cancel, done is set right away, and the one-second sleep gives any late
            // DataReceived or RequestFailed time to fire, so a silent cancel is checked and not
            // just assumed.
            loader.HeadersReceived += (s, e) => { if (cancelOnHeaders) { loader.Cancel(); done.Set(); } };
            loader.DataReceived += (s, e) => { body = loader.ResponseString; done.Set(); };
            loader.RequestFailed += (s, e) => { error = e; done.Set(); };
            try
            {
                loader.Open(url);
                Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
                Thread.Sleep(cancelOnHeaders ? 1000 : 0);
            }
            finally
            {
                // The default proxy is process-wide, so it must be restored or later requests
                // would go to a server that is already gone.
                WebRequest.DefaultWebProxy = proxy;
            }
            failure = error;
            return body;
        }

        /// <summary>
        /// A local server that answers the first connection, a moment after its request, with the
        /// answer's head, then its body in pieces of 100 bytes, and sets closed once the client has
        /// closed it; later connections wait.
        /// </summary>
        private static string Serve(string answer, ManualResetEventSlim closed = null)
        {
            // Port 0 lets the system choose a free port; the returned URL reads it back from the
            // listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Factory.StartNew(() =>
            {
                // AcceptTcpClient is called once, so any later connection sits unanswered in the
                // listener's queue; the timeout test relies on this.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    client.NoDelay = true;
                    Stream stream = client.GetStream();
                    var request = new StreamReader(stream);
                    // Reads request lines up to the blank line that ends the request head, and
                    // ignores them.
                    while (!string.IsNullOrEmpty(request.ReadLine())) { }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    // Index of the first body byte; every caller's answer contains the blank line.
                    int body = answer.IndexOf("\r\n\r\n") + 4;
                    try
                    {
                        // The first write sends the whole head, then each later write sends at
                        // most 100 body bytes, each after a 200 ms pause.
                        for (int at = 0; at < bytes.Length; at = at == 0 ? body : at + 100)
                        {
                            Thread.Sleep(200);
                            stream.Write(bytes, at, Math.Min(at == 0 ? body : 100, bytes.Length - at));
                        }
                        // Shutting down the send side marks the end of the answer; reading until
                        // Read returns 0 then waits for the client to close, so closed is set only
                        // after that close or after an IOException.
                        client.Client.Shutdown(SocketShutdown.Send);
                        while (stream.Read(new byte[64], 0, 64) > 0) { }
                    }
                    catch (IOException) { }
                    closed?.Set();
                }
            }, TaskCreationOptions.LongRunning);
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        }

        [Fact]
        public void FollowsRedirect()
        {
            Exception failure;
            string body = Load("http://radio-one.stream.test/tune", false, out failure);
            Assert.Null(failure);
            Assert.StartsWith("[playlist]", body);
            Assert.Contains("File2=http://radio-one.stream.test/live.aac", body);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadsBodySentInPiecesToItsEnd(bool sockets)
        {
            // The first piece ends inside the Å.
            string body = new string('x', 99) + "Åsa Nord";
            Exception failure;
            // 99 'x' bytes plus the first of the two UTF-8 bytes of Å make the first 100-byte
            // piece, so decoding must join the two pieces to get the character right.
            Assert.Equal(body, Load(Serve("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\n\r\n" + body), false, out failure, sockets));
        }

        [Theory]
        [InlineData("http://radio-one.stream.test/nothing")]
        [InlineData("http://dead.stream.test/live.mp3")]
        public void ReportsFailureAfterRetries(string url)
        {
            Exception failure;
            // Load returns null because DataReceived never fired.
            Assert.Null(Load(url, false, out failure));
            Assert.IsType<System.Net.WebException>(failure);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RetriesThatGetNoAnswerTimeOut(bool sockets)
        {
            Exception failure;
            // The first connection gets a 404 and is closed; any further connection is never
            // answered, so only the 1000 ms timeout can end it, and the result must still be a
            // WebException.
            Assert.Null(Load(Serve("HTTP/1.1 404 Not Found\r\nConnection: close\r\n\r\n"), false, out failure, sockets, 1000));
            Assert.IsType<System.Net.WebException>(failure);
        }

        [Fact]
        public void CancelEndsEndlessStreamSilently()
        {
            Exception failure;
            // Cancelling on headers of an endless stream leaves no body and raises no failure.
            Assert.Null(Load("http://radio-one.stream.test/live.mp3", true, out failure));
            Assert.Null(failure);
        }

        [Fact]
        public void CancelClosesConnection()
        {
            var closed = new ManualResetEventSlim();
            Exception failure;
            Assert.Null(Load(Serve("HTTP/1.1 200 OK\r\n\r\nÅsa Nord", closed), true, out failure));
            // The server sees the client close the connection within five seconds of the cancel.
            Assert.True(closed.Wait(TimeSpan.FromSeconds(5)));
        }
    }
}
