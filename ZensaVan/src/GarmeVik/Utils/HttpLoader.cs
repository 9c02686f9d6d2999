/*
 * Fetches a URL and turns the response body into a UTF-8 string, reporting through three events:
 * HeadersReceived once status and headers are known, DataReceived once ResponseString is filled,
 * and RequestFailed when it gives up. Open resets the per-request state and calls DoOpen, which
 * starts a one-shot timeout timer and picks a path: the socket-based SocketsHttpWebRequest for the
 * http scheme when sockets are allowed, HttpWebRequest otherwise. Both paths follow 301, 302, 303
 * and 307 responses by calling DoOpen again, and both send failures to OnError, which retries
 * WebExceptions by reopening Url. Cancel and Cleanup tear down the timer, socket subscription and
 * current request, which live in shared fields.
 */
namespace GarmeVik.Utils
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using ZensaVan.Utils;

    public class HttpLoader
    {
        /// <summary>
        /// Caps the bytes ParseICYHeaders reads, so a stream with no blank line cannot keep it
        /// reading; the cap can end parsing in the middle of a line.
        /// </summary>
        protected static readonly int MAX_ICY_HEADERS_SIZE = 16384;
        /// <summary>
        /// Size of _readBuffer and of every Read call in both body loops.
        /// </summary>
        private const int BUFFER_SIZE = 10240;
        /// <summary>
        /// A response is followed as a redirect only while _redirectsCount is below this, so at
        /// most five hops are taken; the chunked fallback in ProcessHttp also counts as one.
        /// </summary>
        private const int MAX_REDIRECTS = 5;
        /// <summary>
        /// Subscription to the current socket request; disposing it stops that request's callbacks.
        /// Cleanup and Cancel dispose and clear it.
        /// </summary>
        public IDisposable _runningQuery;
        private string _responseString;
        private byte[] _readBuffer;
        private HttpWebRequest _webRequest;
        /// <summary>
        /// Replaced by every DoOpen and cleared once the socket path gets an answer or an error, so
        /// after a timeout Cancel treats a non-null value, together with a live _runningQuery, as a
        /// socket request still waiting.
        /// </summary>
        private ZensaVan.Utils.SocketsHttpWebRequest _request;
        private HttpWebResponse _response;
        private Stream _streamResponse;
        private Timer _timer;
        /// <summary>
        /// Set only by the timer callback; unlike _isCancelled it leaves retries possible, and
        /// DoOpen clears it for each attempt.
        /// </summary>
        private bool _isTimedOut;
        /// <summary>
        /// Set only by a Cancel that is not a timeout; it blocks retries and RequestFailed, and
        /// Open clears it.
        /// </summary>
        private bool _isCancelled;
        private int _retriesLeft;
        /// <summary>
        /// Counts redirects and chunked fallbacks since Open; retries do not reset it.
        /// </summary>
        private int _redirectsCount;
        /// <summary>
        /// Whether http URLs take the socket path. ProcessHttp turns it off on a chunked response
        /// and Open never turns it back on, so later requests on this loader use HttpWebRequest.
        /// </summary>
        private bool _allowSockets;

        /// <summary>
        /// Defaults: no User-Agent, no length limit (-1), two retries and so up to three attempts,
        /// and a 10000 ms timeout. Headers starts empty and is sent with every request.
        /// </summary>
        public HttpLoader(bool allowSockets = false)
        {
            this.UserAgent = "";
            this.MaxResponseLength = -1;
            this.Retries = 2;
            this.Timeout = 10000;
            this._readBuffer = new byte[BUFFER_SIZE];
            this._responseString = "";
            this._request = null;
            this._response = null;
            this._allowSockets = allowSockets;
            this.Headers = new System.Net.WebHeaderCollection();
        }

        /// <summary>
        /// Retries only a WebException, and only when the caller has not cancelled and retries
        /// remain; any other exception ends the request at once. Example: with Retries 2, the first
        /// two WebExceptions reopen Url and the third raises RequestFailed.
        /// </summary>
        private void OnError(Exception e)
        {
            UdpLogger.WriteLine("HttpLoader error: {0}", e.Message);

            if (!this._isCancelled && this._retriesLeft > 0 && e is WebException)
            {
                UdpLogger.WriteLine("Re-trying....");

                _retriesLeft--;

                // The old timer goes before DoOpen makes a new one, so a stale timeout cannot
                // cancel the retry.
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }

                // Reopens Url, the address given to Open, not the last redirect target.
                this.DoOpen(this.Url);
            }
            else
            {
                if (this._isCancelled)
                {
                    UdpLogger.WriteLine("HttpLoader cancelled: {0} ", this.Url);
                }
                else
                {
                    UdpLogger.WriteLine("HttpLoader error: {0}", e.Message);
                }

                // After a caller's Cancel the request ends silently; no event is raised.
                if (!_isCancelled && RequestFailed != null)
                {
                    RequestFailed(this, e);
                }
            }
        }

        /// <summary>
        /// Called by the caller and by the timeout timer. A timeout sets _isTimedOut first, so
        /// _isCancelled stays false and the error that follows can still be retried in OnError; a
        /// caller's Cancel sets _isCancelled, and a second one returns at once.
        /// </summary>
        public void Cancel()
        {
            if (this._isCancelled)
            {
                return;
            }

            if (!this._isTimedOut)
            {
                UdpLogger.WriteLine("HttpLoader: Cancel");

                this._isCancelled = true;
            }

            if (this._webRequest != null)
            {
                // Aborting makes the pending BeginGetResponse callback end with an exception,
                // which its catch passes to OnError.
                this._webRequest.Abort();
            }

            if (this._runningQuery != null)
            {
                this._runningQuery.Dispose();
                this._runningQuery = null;

                // A socket request still waiting for its response calls back no more once
                // disposed, so its timeout reaches OnError here.
                if (this._isTimedOut && this._request != null)
                {
                    this.OnError(new WebException("The request timed out", WebExceptionStatus.Timeout));
                }
            }
        }

        /// <summary>
        /// Starts a new request by resetting cancellation, retries and the redirect count. A URL
        /// that new Uri cannot parse throws straight to the caller, because DoOpen builds the Uri
        /// before its try.
        /// </summary>
        public void Open(string url)
        {
            this.Url = url;
            this._isCancelled = false;
            this._retriesLeft = this.Retries;
            this._redirectsCount = 0;

            this.DoOpen(url);
        }

        /// <summary>
        /// Runs once per attempt, whether first try, retry, redirect or chunked fallback. Errors
        /// while starting go to OnError here; later errors arrive through the chosen path's
        /// callbacks.
        /// </summary>
        private void DoOpen(string url)
        {
            // From a redirect, a Location that new Uri cannot parse throws into that callback's
            // catch; it is not a WebException, so OnError ends the request without retrying.
            Uri uri = new Uri(url);

            UdpLogger.WriteLine("HttpLoader.Open({0})", url);

            this._isTimedOut = false;

            try
            {
                this._request = new ZensaVan.Utils.SocketsHttpWebRequest();

                if (!string.IsNullOrWhiteSpace(UserAgent))
                {
                    // Written into the shared Headers, so the socket path sends it too and it
                    // stays for later requests.
                    this.Headers[HttpRequestHeader.UserAgent] = UserAgent;
                }

                // No timer is made while a debugger is attached, so stepping does not trip the
                // timeout. Timeout is the due time in milliseconds, and a period of -1 fires the
                // callback once.
                if (this.Timeout > 0 && !Debugger.IsAttached)
                {
                    _timer = new Timer((context) =>
                    {
                        // Runs on a thread-pool thread. Setting _isTimedOut before Cancel keeps
                        // the request retryable and stops either body loop at its next check.
                        _isTimedOut = true;
                        this.Cancel();
                    },
                    null,
                    this.Timeout,
                    -1);
                }

                // Only the http scheme can take the socket path; https and every other scheme use
                // HttpWebRequest.
                if (uri.Scheme.ToLowerInvariant() == "http" && this._allowSockets)
                {
                    this.ProcessHttp(uri);
                }
                else
                {
                    this.ProcessGenericScheme(uri);
                }
            }
            catch (Exception e)
            {
                this.OnError(e);
            }
        }

        /// <summary>
        /// The BeginGetResponse callback runs on another thread and does the redirect check,
        /// HeadersReceived, body read and DataReceived in that order. The request travels as
        /// AsyncState, so the callback works on its own attempt even after _webRequest has been
        /// replaced.
        /// </summary>
        private void ProcessGenericScheme(Uri uri)
        {
            this._webRequest = WebRequest.CreateHttp(uri);
            this._webRequest.AllowReadStreamBuffering = false;
            this._webRequest.AllowAutoRedirect = true;

            // An empty collection is not assigned, which leaves the request's own headers as they
            // are.
            if (this.Headers != null && this.Headers.Count > 0)
            {
                this._webRequest.Headers = this.Headers;
            }

            if (!string.IsNullOrWhiteSpace(UserAgent))
            {
                this._webRequest.UserAgent = this.UserAgent;
            }

            UdpLogger.WriteLine("User-Agent: {0}", _webRequest.UserAgent);

            this._webRequest.BeginGetResponse(new AsyncCallback((result) =>
                {
                    HttpWebResponse response = null;
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)result.AsyncState;
                        this._response = response = (HttpWebResponse)request.EndGetResponse(result);
                        if (this._response == null)
                        {
                            throw new Exception("Response is null");
                        }

                        UdpLogger.WriteLine("Status: {0}", this._response.StatusCode);
                        UdpLogger.WriteLine("Content-Length: {0}", this._response.ContentLength);
                        UdpLogger.WriteLine("Content-Type: {0}", this._response.ContentType);

                        // Only these four statuses are followed, and only below MAX_REDIRECTS;
                        // past that, the 3xx response falls through and its body is read as the
                        // result.
                        if ((this._response.StatusCode == HttpStatusCode.Redirect || this._response.StatusCode == HttpStatusCode.Moved ||
                                    this._response.StatusCode == HttpStatusCode.TemporaryRedirect || this._response.StatusCode == HttpStatusCode.SeeOther)
                                    && this._redirectsCount < MAX_REDIRECTS)
                        {
                            string newUri = this._response.Headers["Location"];

                            // A missing Location, or one equal to the current URI, is not
                            // followed, which stops a redirect to itself.
                            if (newUri != null && uri.ToString() != newUri)
                            {
                                UdpLogger.WriteLine("Redirecting ({1}) to {0}", newUri, _redirectsCount);

                                // Disposes this attempt's timer and any subscription before DoOpen
                                // makes fresh ones.
                                Cleanup();

                                this._redirectsCount++;
                                this.DoOpen(newUri);

                                return;
                            }
                        }

                        if (this.HeadersReceived != null)
                        {
                            this.HeadersReceived(this, null);
                        }

                        if (_isCancelled)
                        {
                            // Thrown so the catch hands it to OnError, which sees _isCancelled,
                            // logs it and raises no event.
                            throw new Exception("Cancelled by the listener based on headers");
                        }

                        this._streamResponse = _response.GetResponseStream();

                        StringBuilder builder = new StringBuilder("");
                        // The decoder keeps a character split between two reads until its end
                        // arrives.
                        Decoder decoder = Encoding.UTF8.GetDecoder();

                        long totalBytes = 0;
                        int count = 1;

                        // The limit is checked before each read, so the text can exceed
                        // MaxResponseLength by up to BUFFER_SIZE - 1 bytes. Example: with 15000,
                        // the first read brings 10240, which is below the limit, and the second
                        // brings the total to 20480. Zero or less means no limit.
                        while (count != 0 && (totalBytes < MaxResponseLength || MaxResponseLength <= 0) && !_isTimedOut && !_isCancelled)
                        {
                            count = this._streamResponse.Read(_readBuffer, 0, BUFFER_SIZE);
                            totalBytes += count;
                            if (count != 0)
                            {
                                // The char count is taken for each read because a byte sequence
                                // split across reads changes how many chars that read yields.
                                char[] chars = new char[decoder.GetCharCount(this._readBuffer, 0, count)];
                                builder.Append(chars, 0, decoder.GetChars(this._readBuffer, 0, count, chars, 0));
                            }
                        }

                        this._responseString = builder.ToString();

                        UdpLogger.WriteLine("HttpLoader response length: {0}", this._responseString.Length);

                        // Raised on the callback's thread once ResponseString holds the decoded
                        // body.
                        if (this.DataReceived != null)
                        {
                            this.DataReceived(this, null);
                        }
                    }
                    catch (Exception e)
                    {
                        this.OnError(e);
                    }
                    finally
                    {
                        // Closing the response frees its connection. A retry or redirect started
                        // above has its own request and timer, which stay.
                        if (response != null)
                        {
                            response.Close();
                        }

                        if (this._webRequest == result.AsyncState)
                        {
                            Cleanup();
                        }
                    }
                }), this._webRequest);
        }

        /// <summary>
        /// The onNext handler gets the parsed response on a thread-pool thread and handles it in
        /// this order: chunked fallback, redirect check, HeadersReceived, body loop, DataReceived.
        /// The error handler passes failures to OnError.
        /// </summary>
        private void ProcessHttp(Uri uri)
        {
            // No generic request is current now, so the finally of one that redirected here
            // leaves this request's timer and subscription.
            this._webRequest = null;
            this._runningQuery = this._request.Create(uri, "GET", this.Headers).Subscribe(
                (ZensaVan.Utils.SocketsHttpWebRequest.SocketsHttpWebResponse r) =>
                    {
                        this._response = r;
                        // Answered, so a timeout from now on is not reported by Cancel.
                        this._request = null;

                        try
                        {
                            UdpLogger.WriteLine("Status: {0}", r.StatusCode);
                            UdpLogger.WriteLine("Content-Length: {0}", this._response.Headers["Content-Length"]);
                            UdpLogger.WriteLine("Content-Type: {0}", this._response.Headers["Content-Type"]);

                            // This path reads the body bytes as they arrive, with no chunk
                            // decoding, so the same URI is opened again through HttpWebRequest.
                            // The fallback counts against MAX_REDIRECTS.
                            if (string.Equals(this._response.Headers["Transfer-Encoding"], "chunked", StringComparison.OrdinalIgnoreCase))
                            {
                                _allowSockets = false;

                                UdpLogger.WriteLine("Transfer-Encoding is chuncked falling back to http web request");

                                // Disposing the subscription from inside its own onNext stops
                                // further callbacks, and this handler still runs on to its return.
                                Cleanup();

                                this._redirectsCount++;
                                this.DoOpen(uri.ToString());

                                return;
                            }

                            // The same rule as the generic path: 301, 302, 303 or 307, below
                            // MAX_REDIRECTS, with a Location that differs from the current URI.
                            if ((this._response.StatusCode == HttpStatusCode.Redirect || this._response.StatusCode == HttpStatusCode.Moved ||
                                this._response.StatusCode == HttpStatusCode.TemporaryRedirect || this._response.StatusCode == HttpStatusCode.SeeOther)
                                && this._redirectsCount < MAX_REDIRECTS)
                            {
                                string newUri = this._response.Headers["Location"];

                                if (newUri != null && uri.ToString() != newUri)
                                {
                                    UdpLogger.WriteLine("Redirecting ({1}) to {0}", newUri, _redirectsCount);

                                    Cleanup();

                                    this._redirectsCount++;
                                    this.DoOpen(newUri);

                                    return;
                                }
                            }

                            // Unlike the generic path, the stream is taken before HeadersReceived.
                            // A listener may call Cancel there, which ends the request as on the
                            // generic path.
                            this._streamResponse = this._response.GetResponseStream();

                            if (this.HeadersReceived != null)
                            {
                                this.HeadersReceived(this, null);
                            }

                            if (_isCancelled)
                            {
                                throw new Exception("Cancelled by the listener based on headers");
                            }

                            StringBuilder builder = new StringBuilder("");
                            Decoder decoder = Encoding.UTF8.GetDecoder();

                            long totalBytes = 0;
                            int count = 1;

                            // Besides this limit, NetworkStream returns 0 once its MaxLength, set
                            // from Content-Length, is reached or once the peer has closed, and it
                            // throws if the socket reader stored an error.
                            while (count != 0 && (totalBytes < MaxResponseLength || MaxResponseLength <= 0) && !_isTimedOut && !_isCancelled)
                            {
                                count = this._streamResponse.Read(_readBuffer, 0, BUFFER_SIZE);
                                totalBytes += count;
                                if (count != 0)
                                {
                                    char[] chars = new char[decoder.GetCharCount(_readBuffer, 0, count)];
                                    builder.Append(chars, 0, decoder.GetChars(_readBuffer, 0, count, chars, 0));
                                }
                            }

                            this._responseString = builder.ToString();

                            UdpLogger.WriteLine("HttpLoader response length: {0}", this._responseString.Length);

                            if (this.DataReceived != null)
                            {
                                this.DataReceived(this, null);
                            }
                        }
                        catch (Exception e)
                        {
                            // The Exception overload logs the whole exception, and OnError then
                            // logs its message.
                            UdpLogger.WriteLine(e);
                            this.OnError(e);
                        }
                    },
                (Exception e) =>
                    {
                        // Errors from connecting, from header parsing, or from a status of 400 or
                        // above arrive here; only the WebException ones are retried.
                        this._request = null;
                        this.OnError(e);
                    });
        }

        /// <summary>
        /// Exceptions from disposing are only logged, so a redirect, retry or fallback that calls
        /// this still goes on.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                if (this._runningQuery != null)
                {
                    this._runningQuery.Dispose();
                    this._runningQuery = null;
                }

                if (this._timer != null)
                {
                    this._timer.Dispose();
                    this._timer = null;
                }
            }
            catch (Exception e)
            {
                UdpLogger.WriteLine("HttpLoader.Cleanup: " + e.Message);
            }
        }

        /// <summary>
        /// Reads one byte at a time, taking each byte as one char, so when it stops at the blank
        /// line no body byte has been consumed. A line is split at its first colon and its value
        /// stored under the lowercased name; a colon-free line starting with ICY is skipped, and
        /// any other colon-free line ends parsing. Example: a:b:c stores b:c under a.
        /// </summary>
        public static WebHeaderCollection ParseICYHeaders(Stream input)
        {
            WebHeaderCollection responseHeaders = new WebHeaderCollection();

            int i = 0;
            int count = 0;
            StringBuilder builder = new StringBuilder(1024);

            // Stops after MAX_ICY_HEADERS_SIZE bytes or at end of stream and returns the headers
            // found so far.
            while (count < MAX_ICY_HEADERS_SIZE && -1 != (i = input.ReadByte()))
            {
                count++;
                char ch = (char)i;
                builder.Append(ch);

                String s = builder.ToString();

                // A line ends only at CRLF; a bare LF stays inside the line.
                if (s.EndsWith("\r\n"))
                {
                    if (s.Length == 2)
                    {
                        // got empty line, means end of headers
                        break;
                    }

                    string[] chunks = s.Trim().Split(new char[] { ':' }, 2);
                    if (chunks.Length == 2)
                    {
                        responseHeaders[chunks[0].ToLower()] = chunks[1];
                    }
                    else if (!s.StartsWith("ICY", StringComparison.InvariantCultureIgnoreCase))
                    {
                        break; // not really a header, nor ending
                    }

                    // Cleared only after a whole line is handled, so a partial line keeps growing
                    // until its CRLF arrives.
                    builder.Length = 0;
                }
            }

            return responseHeaders;

        }


        /// <summary>
        /// Raised with null event args; a handler can inspect Response and call Cancel to skip the
        /// body.
        /// </summary>
        public event EventHandler HeadersReceived;

        public event EventHandler DataReceived;

        /// <summary>
        /// Raised with the last exception once retries run out or the error is not retryable, and
        /// never after a caller's Cancel.
        /// </summary>
        public event HttpErrorHandler RequestFailed;

        /// <summary>
        /// Held for callers; nothing in this class reads it.
        /// </summary>
        public object Context { get; set; }

        /// <summary>
        /// Milliseconds per attempt; zero or less means no timer.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Open copies it into _retriesLeft, so changing it during a request has no effect on that
        /// request.
        /// </summary>
        public int Retries { get; set; }

        public string Url { get; set; }

        public string UserAgent { get; set; }

        public string ResponseString { get { return _responseString; } }

        /// <summary>
        /// Zero or less means no limit.
        /// </summary>
        public int MaxResponseLength { get; set; }

        /// <summary>
        /// On the socket path this is a SocketsHttpWebResponse. It stays set after the request
        /// ends.
        /// </summary>
        public HttpWebResponse Response { get { return _response; } }

        public WebHeaderCollection Headers { get; set; }
    }
}
