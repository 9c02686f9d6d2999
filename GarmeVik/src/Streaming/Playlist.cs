/*
 * Resolves a list of radio station entries into playable stream Urls by fetching each entry over
 * HTTP, checking its response headers and body, and following any nested playlists it finds. Fetch
 * resets the state and starts one HttpLoader per entry through AddOrFetch and DoFetch. The loader
 * callbacks then accept the response as a stream, parse it as a playlist whose links go back into
 * AddOrFetch, or retry and fall back. _refCount counts requests in flight: DoFetch raises it
 * before opening, each settled request lowers it once, and when it returns to zero Completed is
 * raised. _isLoadingCompleted, set by completion or Cancel, stops further fetches and
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Collections;
using System.Text.RegularExpressions;

using GarmeVik.Utils;

using GarmeVik.Services;
using ImageTools.IO.Gif;

namespace GarmeVik.Streaming
{
    #region Exported Types

    /// <summary>
    /// Raised once per load through Completed, on the UI dispatcher, after the last request settles
    /// or when nothing could be fetched.
    /// </summary>
    public delegate void PlaylistCompletedHandler(Playlist sender);
    /// <summary>
    /// Raised through UrlReady for each Url newly added to the list, also dispatched to the UI
    /// thread.
    /// </summary>
    public delegate void PlaylistUrlReadyHandler(Playlist sender, Url url);

    #endregion
    public class Playlist
    {
        #region Consts

        /// <summary>
        /// These body patterns all use IgnoreCase, so "[PLAYLIST]" matches PLS_CONTENT_PATTERN just
        /// as "[playlist]" does.
        /// </summary>
        private static readonly Regex SMIL_CONTENT_PATTERN = new Regex("<smil[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex ASX_CONTENT_PATTERN = new Regex(@"<(\s*)asx[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex ASF_CONTENT_PATTERN = new Regex(@"\[Reference\]", RegexOptions.IgnoreCase);
        private static readonly Regex PLS_CONTENT_PATTERN = new Regex(@"\[Playlist\]", RegexOptions.IgnoreCase);
        private static readonly string M3U_CONTENT_REGEX = "(#EXTM3U)|(^(http|mms|rtsp|icyx)://\\S*)";
        private static readonly string URL_REGEX = "((http|mms|rtsp|icyx)://\\S*)";
        /// <summary>
        /// Group 2 captures the quoted href value; group 1 only holds the tag name ref or entryref.
        /// </summary>
        private static readonly string ASX_URL_REGEX = @"<(ref|entryref)\s+href\s*?=\s*?""([^""]+)";
        private static readonly string SMIL_URL_REGEX = @"<audio\s+src\s*?=\s*?""([^""]+)";

        /// <summary>
        /// Matched against the response Content-Type through FindRegex, which is case sensitive,
        /// unlike the body patterns above.
        /// </summary>
        private static readonly string PLS_CONTENT_TYPE_REGEX = "audio/x-scpls";
        private static readonly string RAM_CONTENT_TYPE_REGEX = @"(audio/vnd\.rn\-realaudio|audio/x\-pn\-realaudio)";
        private static readonly string M3U_CONTENT_TYPE_REGEX = @"(audio/mpegurl|audio/x\-mpegurl)";

        private static readonly string M3U_EXTINF = "#EXTINF:";

        private static readonly string NS_USER_AGENT = "NSPlayer/8.0.0.4477";
        private static readonly string WMP_USER_AGENT = "WMPlayer/10.0.0.364 guid/3300AD50-2C39-46C0-AE0A-AC7B8159E203";
        #endregion

        #region Life cycle

        public Playlist()
        {
        }
        #endregion
        #region Private fields

        /// <summary>
        /// User agent for first attempts; a request that fails with it is retried once with no user
        /// agent. Every Fetch resets it to this value.
        /// </summary>
        private string _currentUserAgent = Playlist.WMP_USER_AGENT;

        /// <summary>
        /// Number of requests started but not yet settled; reaching zero in a callback ends the
        /// load.
        /// </summary>
        private int _refCount = 0;
        private int _currentUrlIndex = 0;
        /// <summary>
        /// Set when the load completes or is cancelled; once true, DoFetch starts nothing, the
        /// callbacks return early and neither event is raised again until the next Fetch.
        /// </summary>
        private bool _isLoadingCompleted = false;

        private List<Url> _urls = new List<Url>();
        private List<String> _visitedUrls = new List<String>();
        #endregion
        #region Public events

        public event PlaylistCompletedHandler Completed;
        public event PlaylistUrlReadyHandler UrlReady;

        #endregion
        #region Public properties

        public int CurrentIndex { get { return _currentUrlIndex; } }
        public int Count { get { return _urls.Count; } }
        /// <summary>
        /// Indexes _urls directly, so it throws ArgumentOutOfRangeException while the list is
        /// empty.
        /// </summary>
        public Url CurrentUrl { get { return _urls[_currentUrlIndex]; } }
        public Url this[int index] { get { return _urls[index]; } }
        /// <summary>
        /// True only while a later entry exists; with Count 0 the test is 0 &lt; -1, which is
        /// false.
        /// </summary>
        public bool HasMoreUrls { get { return _currentUrlIndex < _urls.Count - 1; } }

        /// <summary>
        /// Advances, or wraps to index 0 and returns false at the end: with Count 3 and index 2 it
        /// resets to 0, so callers can cycle through the list.
        /// </summary>
        public bool Next()
        {
            if (this.HasMoreUrls)
            {
                _currentUrlIndex++;
                return true;
            }
            _currentUrlIndex = 0;
            return false;
        }

        public bool FullyLoaded
        {
            get { return _isLoadingCompleted; }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// A null list is ignored without raising Completed. Otherwise all load state is reset
        /// before any request starts, so callbacks from this load see a fresh count and visited
        /// set.
        /// </summary>
        public void Fetch(IList<RadioAudioElement> list)
        {
            if (null == list)
                return;

            _currentUrlIndex = 0;

            _currentUserAgent = WMP_USER_AGENT;
            _refCount = 0;
            _urls.Clear();
            _visitedUrls.Clear();
            _isLoadingCompleted = false;

            // Stays false if every entry was invalid or an MMS-format HTTP address added directly;
            // no callback would then bring _refCount to zero, so Completed is raised here instead.
            bool started = false;

            for (int i = 0; i < list.Count; i++)
            {
                started |= this.AddOrFetch(new Url(list[i].Url));
            }

            if (!started)
                this.NotifyPlaylistCompleted();
        }

        /// <summary>
        /// Marks the load finished without raising Completed, since NotifyPlaylistCompleted returns
        /// early once this flag is set; requests still in flight are ignored when their callbacks
        /// see the flag.
        /// </summary>
        public void Cancel()
        {
            _isLoadingCompleted = true;
        }

        /// <summary>
        /// Clears only the Url list; the index, counter and visited set stay as they are until the
        /// next Fetch.
        /// </summary>
        public void Empty()
        {
            _urls.Clear();
        }
        #endregion

        #region Private methods


        /// <summary>
        /// Returns true whenever a fetch was attempted, which Fetch uses to decide whether to wait
        /// for callbacks; this includes the case where DoFetch skipped a repeated key.
        /// </summary>
        private bool AddOrFetch(Url url)
        {
            if (!url.IsValid)
                return false;

            // An MMS-format address already on HTTP is taken as a stream without downloading it.
            if (url.Format == PlaylistFormat.MMS && url.Protocol == StreamingProtocol.HTTP)
            {
                AddUrl(url);
                return false;
            }

            // Any protocol other than HTTP or MMS is rebuilt from its HttpValue, so the Url kept
            // as loader context carries the rebuilt protocol; MMS Urls keep theirs, which
            // RequestFailed checks to fall back to the original address.
            if (url.Protocol != StreamingProtocol.HTTP && url.Protocol != StreamingProtocol.MMS)
            {
                url = new Url(url.HttpValue);
            }

            DoFetch(url.HttpValue, _currentUserAgent, url);
            return true;
        }

        /// <summary>
        /// data travels as loader.Context so each callback can recover the Url that started the
        /// request.
        /// </summary>
        private void DoFetch(string url, string userAgent, object data)
        {
            if (_isLoadingCompleted)
                return;

            if (_visitedUrls.Contains(url + userAgent))
            {
                Log.WriteLine("Don't add twice: {0}, {1}", url, userAgent);

                return;
            }
            _visitedUrls.Add(url + userAgent);

            Log.WriteLine("REF {+}");
            // Counted before Open so any callback for this request has a matching increment to
            // undo.
            _refCount++;

            HttpLoader loader = new HttpLoader(false);

            // Caps the response at 64 * 1024 = 65536 bytes; stream responses are cut off earlier
            // in HeadersReceived.
            loader.MaxResponseLength = 64 * 1024;
            loader.UserAgent = userAgent;
            loader.DataReceived += new EventHandler(loader_DataReceived);
            loader.HeadersReceived += new EventHandler(loader_HeadersReceived);
            loader.RequestFailed += new HttpErrorHandler(loader_RequestFailed);
            loader.Context = data;

            loader.Open(url);
        }

        /// <summary>
        /// Each branch below lowers _refCount once for this request; any retry or nested fetch
        /// started here raises it first, so the count cannot reach zero while work remains.
        /// </summary>
        void loader_RequestFailed(object sender, Exception e)
        {
            if (_isLoadingCompleted)
                return;

            HttpLoader loader = sender as HttpLoader;
            Url originalUrl = loader.Context as Url;

            bool handled = false;

            if (originalUrl != null)
            {
                // A failed MMS conversion keeps the MMS address itself as a playable entry.
                if (originalUrl.Protocol == StreamingProtocol.MMS)
                {
                    Log.WriteLine("Turning MMS into HTTP failed, using original URL");
                    AddUrl(originalUrl);

                    Log.WriteLine("REF {-}");
                    _refCount--;

                    handled = true;
                }
                else if (loader.UserAgent == WMP_USER_AGENT)
                {
                    // Retries the original Value, not HttpValue, with a null user agent, which the
                    // visited key treats as a new attempt.
                    DoFetch(originalUrl.Value, null, originalUrl);

                    Log.WriteLine("REF {-}");
                    _refCount--;

                    handled = true;
                }
            }

            if (!handled)
            {
                // fall-back to original behaviour
                string response = loader.ResponseString;

                // A failure can still carry a 200 response with a body; that body is parsed like a
                // normal response, otherwise the entry is dropped.
                if (loader.Response != null &&
                     loader.Response.StatusCode == System.Net.HttpStatusCode.OK &&
                    !string.IsNullOrEmpty(response))
                {
                    ProcessResponse(loader.Url, response, loader.Response.ContentType);
                }
                else
                {
                    Log.WriteLine("Error, skipping {0}", loader.Url);
                }

                Log.WriteLine("REF {-}");
                _refCount--;
            }

            Log.WriteLine("REF {0}", _refCount);

            // Completion is checked after the decrement, so the last failing request ends the
            // load.
            if (_refCount == 0)
            {
                this.NotifyPlaylistCompleted();
            }
        }


        /// <summary>
        /// Decides from the headers alone whether the address is itself an audio stream, so its
        /// body need not be downloaded.
        /// </summary>
        void loader_HeadersReceived(object sender, EventArgs e)
        {
            HttpLoader loader = sender as HttpLoader;

            Url originalUrl = loader.Context as Url;

            string bitrate = "";
            string contentType = "";

            if (_isLoadingCompleted)
            {
                loader.Cancel();
                return;
            }

            if (loader.Response != null)
            {
                // A response with no parsed headers is read as a raw ICY reply, whose header lines
                // are parsed from the body stream.
                if (loader.Response.Headers.Count == 0)
                {
                    Stream stream = loader.Response.GetResponseStream();

                    System.Net.WebHeaderCollection headers = HttpLoader.ParseICYHeaders(stream);

                    bitrate = headers["icy-br"];
                    contentType = headers["content-type"];
                }
                else
                {
                    contentType = loader.Response.ContentType;
                    bitrate = loader.Response.Headers["icy-br"];
                }

                if (!string.IsNullOrEmpty(contentType))
                {
                    // Exact comparisons, so "audio/mpeg; charset=x" does not count; any other type
                    // is left for DataReceived, which parses the body and lowers the count then.
                    if (
                        contentType == "audio/mpeg" ||
                        contentType == "application/vnd.ms.wms-hdr.asfv1" ||
                        contentType == "audio/aacp" ||
                        contentType == "audio/aac"
                       )
                    {

                        Url res = new Url(loader.Url);
                        res.ContentType = contentType;

                        int bitrateValue;

                        // icy-br is in kilobits per second: "128" becomes 128000; a missing or
                        // non-numeric value leaves Bitrate unset.
                        if (!string.IsNullOrEmpty(bitrate) && int.TryParse(bitrate, out bitrateValue))
                        {
                            res.Bitrate = bitrateValue * 1000;
                        }

                        this.AddUrl(res);

                        Log.WriteLine("REF {-}");
                        _refCount--;

                        // Stops the stream download; the decrement above has already settled this
                        // request.
                        loader.Cancel();
                    }
                }
            }

            // For a non-stream type the count is unchanged here, so this check fires only when the
            // branch above settled the last request.
            Log.WriteLine("REF {0}", _refCount);

            if (_refCount == 0)
            {
                this.NotifyPlaylistCompleted();
            }
        }

        /// <summary>
        /// Parsing runs before the decrement so any nested fetches it starts are counted first.
        /// </summary>
        void loader_DataReceived(object sender, EventArgs e)
        {
            if (_isLoadingCompleted)
                return;

            HttpLoader loader = sender as HttpLoader;

            Url originalUrl = loader.Context as Url;

            ProcessResponse(loader.Url, loader.ResponseString, loader.Response.ContentType);

            Log.WriteLine("REF {-}");
            _refCount--;

            Log.WriteLine("REF {0}", _refCount);

            if (_refCount == 0)
            {
                this.NotifyPlaylistCompleted();
            }
        }

        /// <summary>
        /// Classifies the body and hands it to a parser; the links found go back through
        /// AddOrFetch, so every entry is fetched and checked in turn.
        /// </summary>
        private void ProcessResponse(string url, string response, string contentType)
        {
            Url originalUrl = new Url(url);
            originalUrl.ContentType = contentType;

            // An empty body gives nothing to parse, so the address itself is kept.
            if (string.IsNullOrEmpty(response))
            {
                this.AddUrl(originalUrl);
                return;
            }

            // check content-type and content-pattern

            if (ASX_CONTENT_PATTERN.IsMatch(response))
            {
                this.ParseAsx(response);
            }
            else if (PLS_CONTENT_PATTERN.IsMatch(response) || this.FindRegex(contentType, PLS_CONTENT_TYPE_REGEX))
            {
                this.ParsePls(response);
            }
            else if (ASF_CONTENT_PATTERN.IsMatch(response))
            {
                this.ParseAsf(response);
            }
            else if (this.FindRegex(contentType, RAM_CONTENT_TYPE_REGEX))
            {
                this.ParseRam(response);
            }
            else if (SMIL_CONTENT_PATTERN.IsMatch(response))
            {
                this.ParseSmil(response);
            }
            else if (this.FindRegex(response, M3U_CONTENT_REGEX) ||
                     this.FindRegex(contentType, M3U_CONTENT_TYPE_REGEX))
            {
                this.ParseM3u(response);
            }
            else
            {
                // No pattern matched, so the format Url infers from the address decides; an
                // unknown format keeps the address as a stream.
                switch (originalUrl.Format)
                {
                    case PlaylistFormat.ASX:
                        this.ParseAsx(response);
                        break;
                    case PlaylistFormat.M3U:
                        this.ParseM3u(response);
                        break;
                    case PlaylistFormat.PLS:
                        this.ParsePls(response);
                        break;
                    case PlaylistFormat.RAM:
                        this.ParseRam(response);
                        break;
                    case PlaylistFormat.SMIL:
                        this.ParseSmil(response);
                        break;
                    default:
                        this.AddUrl(originalUrl);
                        break;
                }
            }

        }

        /// <summary>
        /// Builds a fresh Regex on each call with default options, so matching is case sensitive
        /// and a null subject throws ArgumentNullException.
        /// </summary>
        private bool FindRegex(string subject, string regexp)
        {
            var regex = new Regex(regexp);

            return regex.IsMatch(subject);
        }

        private void ParseAsx(string data)
        {
            // Group 2 is the href value.
            this.ParseUrls(data, ASX_URL_REGEX, 2);
        }

        private void ParsePls(string data)
        {
            this.ParseUrls(data);
        }

        private void ParseM3u(string data)
        {
            this.ParseUrls(data);
        }

        private void ParseRam(string data)
        {
            this.ParseUrls(data);
        }

        private void ParseSmil(string data)
        {
            // Group 1 is the audio src value.
            this.ParseUrls(data, SMIL_URL_REGEX, 1);
        }

        private void ParseAsf(string data)
        {
            this.ParseUrls(data);
        }

        private void ParseUrls(string data)
        {
            this.ParseUrls(data, URL_REGEX, 0);
        }

        /// <summary>
        /// index picks the capture group that holds the link; 0 takes the whole match.
        /// </summary>
        private void ParseUrls(string data, string regex, int index)
        {
            // Multiline lets ^ and $ match at each line; IgnoreCase accepts upper-case tags and
            // schemes.
            var urlRegex = new Regex(regex, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            var urlMatches = urlRegex.Matches(data);

            for (int i = 0; i < urlMatches.Count; i++)
            {
                var newUrl = new Url(urlMatches[i].Groups[index].Value);

                // Every link is fetched rather than added directly, so nested playlists are
                // expanded and stream types come from the headers.
                this.AddOrFetch(newUrl);
            }
        }


        /// <summary>
        /// Duplicates are found with List.Contains, which relies on Url's Equals, and are neither
        /// added nor announced.
        /// </summary>
        private void AddUrl(Url url)
        {
            if (!_urls.Contains(url))
            {
                Log.WriteLine("Adding url {0}...", url);
                _urls.Add(url);

                this.NotifyUrlAvailable(url);
            }
        }
        #endregion

        #region Notifications

        /// <summary>
        /// The flag makes Completed fire at most once per load and also stops further fetching and
        /// UrlReady events.
        /// </summary>
        private void NotifyPlaylistCompleted()
        {
            if (_isLoadingCompleted) return;

            _isLoadingCompleted = true;

            if (this.Completed != null)
            {
                // BeginInvoke queues the handler on the UI thread, so it runs after this callback
                // returns.
                Deployment.Current.Dispatcher.BeginInvoke(() => this.Completed(this));
            }
        }

        private void NotifyUrlAvailable(Url url)
        {
            // Urls added after completion or Cancel are still stored but not announced.
            if (_isLoadingCompleted) return;

            if (this.UrlReady != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => this.UrlReady(this, url));
            }
        }
        #endregion
    }
}
