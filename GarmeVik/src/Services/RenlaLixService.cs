using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using GarmeVik.Utils;
using Microsoft.Phone.Info;
using System.Windows;

namespace GarmeVik.Services
{
    /// <summary>
    /// An easy way to interface with the GarmeVik API in the manner the official desktop client uses.
    /// </summary>
    public static class RenlaLixService
    {
        /// <summary>
        /// The base URL of the GarmeVik API
        /// </summary>
        const string BaseUrl = "http://opml.renlalix.com/";

        /// <summary>
        /// The base URL of the GarmeVik API (HTTPS version), used for account and preset requests.
        /// </summary>
        const string SecureBaseUrl = "https://opml.renlalix.com/";

        /// <summary>
        /// The home URL used by RenlaLix tuner clients. This points to the root guide node / category.
        /// </summary>
        public const string HOME = "Browse.ashx";
        const string PartnerId = "YOUR_PARTNER_ID";
        /// <summary>
        /// Comma-separated stream formats sent with every request; FormatRequest matches this exact
        /// text when EnableFM extends the list.
        /// </summary>
        const string Formats = "mp3,wma,aac";

        /// <summary>
        /// Enables service call tracing in JSON
        /// </summary>
        const bool TraceCalls = true;
        const bool IncludePlaylists = true;

        /// <summary>
        /// Gets or sets a value indicating whether to enable curated FM stations
        /// </summary>
        /// <value>
        ///   <c>true</c> if enable FM; otherwise, <c>false</c>.
        /// </value>
        public static bool EnableFM { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to enable sending the WP7's location to GarmeVik's API. This results in higher-quality search results with better relevancy.
        /// </summary>
        /// <value>
        ///   <c>true</c> if enable location; otherwise, <c>false</c>.
        /// </value>
        public static bool EnableLocation { get; set; }

        /// <summary>
        /// The GarmeVik API endpoint to navigate to a page in the browse hierarchy.
        /// </summary>
        /// <param name="url">The URL path to load from the RenlaLix API.</param>
        /// <param name="onSuccess">Handler called when the response is successfully returned from the server.</param>
        /// <param name="onError">Handler called when the response is not valid or errored out.</param>
        public static void Navigate(string url, Action<RadioGuidePage> onSuccess = null, Action<Exception> onError = null)
        {
            // The guide page is built only when a success handler is given. A non-200 head status
            // becomes the message of the exception passed to onError.
            LoadJson(url, response =>
            {
                if (CheckResponseSuccess(response))
                {
                    Log.WriteLine("Navigate Success");
                    if (onSuccess != null)
                    {
                        var radio_guide_page = new RadioGuidePage();
                        radio_guide_page.LoadJson(response, url);
                        onSuccess(radio_guide_page);
                    }
                }
                else
                {
                    Log.WriteLine("Navigate Error: {0}", response["head"]["status"]);
                    if (onError != null)
                        onError(new Exception((string)response["head"]["status"]));
                }
            }, onError);
        }

        /// <summary>
        /// Returns the URL used for a search request for the specified query.
        /// </summary>
        /// <param name="query">The query used for searching.</param>
        /// <returns></returns>
        public static string GetSearchUrl(string query)
        {
            // The query is percent-escaped so spaces, & and = cannot split it into extra
            // parameters; for example, "rock & roll" becomes rock%20%26%20roll.
            return string.Format("Search.aspx?query={0}", Uri.EscapeDataString(query));
        }

        /// <summary>
        /// Returns a URI for the page used by the official desktop client to report a problem.
        /// </summary>
        /// <param name="guide_id">The guide_id of the item to report a problem for.</param>
        /// <returns></returns>
        public static string GetReportProblemUrl(string guide_id)
        {
            return "Report.ashx?c=wizard&id=" + guide_id;
        }

        /// <summary>
        /// Returns a URI for the page used by the official desktop client to choose a stream.
        /// </summary>
        /// <param name="guide_id">The guide_id of the station to choose a stream for.</param>
        /// <returns></returns>
        public static string GetChooseStreamUrl(string guide_id)
        {
            return "Tune.ashx?c=ebrowse&id=" + guide_id;
        }

        /// <summary>
        /// Searches GarmeVik for the specified query.
        /// </summary>
        /// <param name="query">The search query</param>
        /// <param name="onSuccess">Handler called when the response is successfully returned from the server.</param>
        /// <param name="onError">Handler called when the response is not valid or errored out.</param>
        public static void Search(string query, Action<RadioGuidePage> onSuccess = null, Action<Exception> onError = null)
        {
            Navigate(GetSearchUrl(query), onSuccess, onError);
        }

        /// <summary>
        /// Uses the GarmeVik API to "tune" to a station or other audio source given a guide ID.
        /// </summary>
        /// <param name="guide_id">The guide id of the station to tune.</param>
        /// <param name="onSuccess">Handler called when the response is successfully returned from the server.</param>
        /// <param name="onError">Handler called when the response is not valid or errored out.</param>
        public static void Tune(string guide_id, Action<IList<RadioAudioElement>> onSuccess = null, Action<Exception> onError = null)
        {
            // guide_id goes into the query as given, so it must already be URL-safe.
            LoadJson(string.Format("Tune.ashx?id={0}", guide_id), response =>
            {
                if (CheckResponseSuccess(response))
                {
                    Log.WriteLine("Tune Success");
                    if (onSuccess != null)
                    {
                        List<RadioAudioElement> output = new List<RadioAudioElement>();
                        // Every child of body becomes one audio element, in server order. An empty
                        // body yields an empty list, not an error.
                        foreach (var token in response["body"].Children())
                        {
                            output.Add(RadioAudioElement.FromJson(token.Value<JObject>()));
                        }
                        onSuccess(output);
                    }
                }
                else
                {
                    Log.WriteLine("Tune Error: {0}", response["head"]["status"]);
                    if (onError != null)
                        onError(new Exception((string)response["head"]["status"]));
                }
            }, onError);
        }

        /// <summary>
        /// Provides detailed information about a particular node, including schedule (corresponds with the legacy API describe command with the composite argument).
        /// </summary>
        /// <param name="guide_id">The guide id of the entity to request.</param>
        /// <param name="detail">Sections to get detailed information for.</param>
        /// <param name="onSuccess">The on success.</param>
        /// <param name="onError">The on error.</param>
        public static void DescribeComposite(string guide_id, string detail, Action<RadioGuideDescribeResponse> onSuccess = null, Action<Exception> onError = null)
        {
            // Null or empty detail asks for schedules, listing and recommendations together.
            if (string.IsNullOrEmpty(detail))
                detail = "schedules,listing,recommendations";

            string req = string.Format("Describe.ashx?id={0}&c=composite&detail={1}", guide_id, detail);
            // This is a substring test, so the date window is added only when schedules are
            // requested. The window starts with & because req already has a query.
            if (detail.Contains("schedules"))
            {
                req += GetScheduleRequestParams();
            }

            LoadJson(req, response =>
            {
                if (CheckResponseSuccess(response))
                {
                    Log.WriteLine("DescribeComposite Success");
                    if (onSuccess != null)
                    {
                        var describeResponse = new RadioGuideDescribeResponse();
                        describeResponse.LoadJson(response);
                        onSuccess(describeResponse);
                    }
                }
                else
                {
                    Log.WriteLine("DescribeComposite Error: {0}", response["head"]["status"]);
                    if (onError != null)
                        onError(new Exception((string)response["head"]["status"]));
                }
            }, onError);
        }

        /// <summary>
        /// Gets the schedule for the specified guide_id.
        /// </summary>
        /// <param name="guide_id">The guide id to get the schedule for.</param>
        /// <param name="onSuccess">The on success.</param>
        /// <param name="onError">The on error.</param>
        public static void GetSchedule(string guide_id, Action<IList<RadioScheduleNode>> onSuccess = null, Action<Exception> onError = null)
        {

            LoadJson(string.Format("Browse.ashx?c=schedule&id={0}{1}", guide_id, GetScheduleRequestParams()), response =>
            {
                if (CheckResponseSuccess(response))
                {

                    Log.WriteLine("GetSchedule Success");
                    if (onSuccess != null)
                    {
                        List<RadioScheduleNode> output = new List<RadioScheduleNode>();
                        foreach (var token in response["body"].Children())
                        {
                            // Each body child is read as a schedule node. An empty body yields an
                            // empty list.
                            output.Add(RadioNodeBase.FromJson<RadioScheduleNode>(token.Value<JObject>()));
                        }

                        onSuccess(output);
                    }
                }
                else
                {
                    Log.WriteLine("GetSchedule Error: {0}", response["head"]["status"]);
                    if (onError != null)
                        onError(new Exception((string)response["head"]["status"]));
                }
            }, onError);
        }

        /// <summary>
        /// Adds the specified guide_id to the user's GarmeVik preset list.
        /// </summary>
        /// <param name="guide_id">The guide ID of the node to add to the presets.</param>
        /// <param name="onSuccess">The on success.</param>
        /// <param name="onError">The on error.</param>
        public static void AddPreset(string guide_id, Action onSuccess = null, Action<Exception> onError = null)
        {
            // The final true sends preset changes over HTTPS.
            LoadJson(string.Format("Preset.ashx?c=add&id={0}", guide_id), response =>
            {
                if (CheckResponseSuccess(response))
                {

                    Log.WriteLine("AddPreset Success");
                    if (onSuccess != null)
                    {
                        onSuccess();
                    }
                }
                else
                {
                    Log.WriteLine("AddPreset Error: {0}", response["head"]["status"]);
                    if (onError != null)
                        onError(new Exception((string)response["head"]["status"]));
                }
            }, onError, true);
        }

        /// <summary>
        /// Removes the specified guide_id from the user's GarmeVik preset list.
        /// </summary>
        /// <param name="guide_id">The guide ID of the node to remove from the presets.</param>
        /// <param name="onSuccess">The on success.</param>
        /// <param name="onError">The on error.</param>
        public static void RemovePreset(string guide_id, Action onSuccess = null, Action<Exception> onError = null)
        {
            LoadJson(string.Format("Preset.ashx?c=remove&id={0}", guide_id), response =>
            {
                if (CheckResponseSuccess(response))
                {

                    Log.WriteLine("RemovePreset Success");
                    if (onSuccess != null)
                    {
                        onSuccess();
                    }
                }
                else
                {
                    Log.WriteLine("RemovePreset Error: {0}", response["head"]["status"]);
                    if (onError != null)
                        onError(new Exception((string)response["head"]["status"]));
                }
            }, onError, true);
        }

        /// <summary>
        /// Queries the account.
        /// </summary>
        /// <param name="onSuccess">The on success.</param>
        /// <param name="onError">The on error.</param>
        public static void QueryAccount(Action<JObject> onSuccess = null, Action<Exception> onError = null)
        {
            LoadJson("Account.ashx?c=query", response =>
            {
                if (CheckResponseSuccess(response))
                {

                    Log.WriteLine("QueryAccount Success");
                    if (onSuccess != null)
                    {
                        // Only the first body item is handed on, and the as-cast gives null when
                        // it is not an object. An empty body throws here, and LoadJson routes that
                        // to onError.
                        onSuccess(response["body"][0] as JObject);
                    }
                }
                else
                {
                    Log.WriteLine("QueryAccount Error: {0}", response["head"]["status"]);
                    if (onError != null)
                        onError(new Exception((string)response["head"]["status"]));
                }
            }, onError, true);
        }

        /// <summary>
        /// Claims the device / anid with GarmeVik.
        /// </summary>
        /// <param name="onSuccess">The on success.</param>
        /// <param name="onError">The on error.</param>
        public static void ClaimAccount(Action<JObject> onSuccess = null, Action<Exception> onError = null)
        {
            LoadJson("Account.ashx?c=claim", response =>
            {
                if (CheckResponseSuccess(response))
                {

                    Log.WriteLine("ClaimAccount Success");
                    if (onSuccess != null)
                    {
                        // As in QueryAccount, only the first body item is passed on, over HTTPS.
                        onSuccess(response["body"][0] as JObject);
                    }
                }
                else
                {
                    Log.WriteLine("ClaimAccount Error: {0}", response["head"]["status"]);
                    if (onError != null)
                        onError(new Exception((string)response["head"]["status"]));
                }
            }, onError, true);
        }

        /// <summary>
        /// Gets the configuration from the server. This can be used to get the server time or get links for the "Top Picks" list.
        /// </summary>
        /// <param name="onSuccess">The on success.</param>
        /// <param name="onError">The on error.</param>
        public static void GetConfig(Action<RadioGuideConfig> onSuccess = null, Action<Exception> onError = null)
        {
            LoadJson("Config.ashx?c=time,contentquery", response =>
            {
                if (CheckResponseSuccess(response))
                {
                    Log.WriteLine("GetConfig Success");
                    if (onSuccess != null)
                    {
                        var radio_guide_config = new RadioGuideConfig();
                        radio_guide_config.LoadJson(response);
                        onSuccess(radio_guide_config);
                    }
                }
                else
                {
                    Log.WriteLine("GetConfig Error: {0}", response["head"]["status"]);
                    if (onError != null)
                        onError(new Exception((string)response["head"]["status"]));
                }
            }, onError);
        }

        /// <summary>
        /// Gets the client options from the server. This is used for optional auto-updates. Not useful for WP7 as we have AppHub.
        /// </summary>
        /// <param name="onSuccess">The on success.</param>
        /// <param name="onError">The on error.</param>
        public static void CheckUpdates(Action<RadioGuideClientOptions> onSuccess = null, Action<Exception> onError = null)
        {
            // Sent over HTTPS, unlike GetConfig.
            LoadJson("Config.ashx?c=autoupdate", response =>
            {
                if (CheckResponseSuccess(response))
                {
                    Log.WriteLine("CheckUpdates Success");
                    if (onSuccess != null)
                    {
                        var client_options = new RadioGuideClientOptions();
                        client_options.LoadJson(response);
                        onSuccess(client_options);
                    }
                }
                else
                {
                    Log.WriteLine("CheckUpdates Error: {0}", response["head"]["status"]);
                    if (onError != null)
                        onError(new Exception((string)response["head"]["status"]));
                }
            }, onError, true);
        }

        /// <summary>
        /// Determines whether a specific response is valid (does not have an errored out status code).
        /// </summary>
        /// <param name="response">The response to check.</param>
        /// <returns>
        ///   <c>true</c> if the response is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool CheckResponseSuccess(JObject response)
        {
            // Status is compared as text. A response without head throws here, and inside LoadJson
            // that exception reaches onError instead.
            return ((string)response["head"]["status"] == "200");
        }

        /// <summary>
        /// Gets the current locale.
        /// </summary>
        /// <returns></returns>
        public static string GetLocale()
        {
            // Gives the two-letter language only, for example en for en-US, so the region is not
            // sent.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// Loads a request as JSON from the server.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="onSuccess">The on success.</param>
        /// <param name="onError">The on error.</param>
        /// <param name="secure">if set to <c>true</c> [secure].</param>
        static void LoadJson(string url, Action<JObject> onSuccess = null, Action<Exception> onError = null, bool secure = false)
        {
            var http = new HttpLoader(false);

            // Any exception in this handler reaches onError, including one thrown by the caller's
            // success handler. So a failing success handler also triggers the error handler.
            http.DataReceived += (sender, e) =>
            {
                try
                {
                    var loader = sender as HttpLoader;
                    // A non-200 HTTP status is thrown so it takes the same onError path as a parse
                    // failure.
                    if (loader.Response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw new System.Net.WebException(string.Format("Error: {0}", loader.Response.StatusDescription));
                    // JSON has no \> escape and the parser would reject it, so it is turned into a
                    // plain > before parsing.
                    var response = JObject.Parse(loader.ResponseString.Replace("\\>", ">"));
                    if (onSuccess != null)
                        onSuccess(response);
                }
                catch (Exception ex)
                {
                    if (onError != null)
                        onError(ex);
                }
            };

            // Transport failures arrive here rather than in DataReceived, so both handlers report
            // to onError.
            http.RequestFailed += (sender, e) =>
            {
                if (onError != null)
                    onError(e);
            };

            // The request starts only after both handlers are attached, so no response can arrive
            // unhandled.
            url = FormatRequest(url, secure);
            Log.WriteLine("<<< {0}", url);
            http.Open(url);
        }

        /// <summary>
        /// Formats the request with the GarmeVik base URL, partner ID, serial number, formats, and so on.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="secure">if set to <c>true</c> [secure], uses HTTPS instead of HTTP.</param>
        /// <returns></returns>
        static string FormatRequest(string url, bool secure = false)
        {
            // Absolute URLs, including https ones, are kept as given. Relative paths get the HTTPS
            // base only when secure is set.
            if (!url.StartsWith("http"))
                url = (secure ? SecureBaseUrl : BaseUrl) + url;

            url += url.Contains("?") ? "&" : "?";

            // Presence is tested as "name=" in the whole URL (an escaped query value holds no
            // "="), so a parameter the caller already supplied is kept and not repeated.
            if (!url.Contains("partnerId="))
                url += string.Format("partnerId={0}&", PartnerId);

            if (!url.Contains("serial="))
                url += string.Format("serial={0}&", GetDeviceSerialNumber());

            if (!url.Contains("formats="))
                url += string.Format("formats={0}&", Formats);

            if (!url.Contains("locale="))
                url += string.Format("locale={0}&", GetLocale());

            if (!url.Contains("render=json"))
                url += "render=json&";

            if (!url.Contains("trace=1"))
                url += "trace=1&";

            // Location is sent only when it is enabled, valid and not already present.
            if (!url.Contains("latlon=") && EnableLocation && Location.Instance.IsValid)
                url += string.Format("latlon={0}&", Location.Instance.ToLatLonString());

            // This runs after formats is appended so the default list can be found and extended. A
            // caller-supplied formats value that differs from Formats is left unchanged.
            if (EnableFM)
            {
                url = url.Replace(Formats, "mp3,wma,aac,fm");
            }

            // A new random number per request makes every URL distinct, so a cache keyed on the
            // URL cannot answer with an earlier response.
            Random r = new Random();
            url += string.Format("rnd={0}&", r.Next());
            return url;
        }

        /// <summary>
        /// Gets the schedule request parameters to request a schedule.
        /// </summary>
        /// <returns></returns>
        static string GetScheduleRequestParams()
        {
            // Covers the local day before through the day after today. For example, when today is
            // the 10th, start is the 9th and stop is the 11th, both as yyyyMMdd.
            var start = DateTime.Now.AddDays(-1);
            var end = DateTime.Now.AddDays(1);
            return string.Format("&autodetect=true&start={0}&stop={1}", start.ToString("yyyyMMdd"), end.ToString("yyyyMMdd"));
        }

        /// <summary>
        /// Builds the serial sent with every request: wp7- followed by the A value of the user's
        /// ANID, or by the device id when no ANID exists.
        /// </summary>
        public static string GetDeviceSerialNumber()
        {
            string anid = (string)UserExtendedProperties.GetValue("ANID");
            var uuIdBytes = (byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId");
            string uid = "";

            // A 20-byte device id gives 28 Base64 characters; any other length is ignored.
            if (uuIdBytes != null && uuIdBytes.Length == 20)
                uid = Convert.ToBase64String(uuIdBytes);

            if (anid == null)
                anid = uid;
            else
            {
                // ANID is read as &-separated key=value pairs and only the A value is kept, so
                // "A=abc&B=1" gives wp7-abc. A pair without exactly one = is skipped. With no A
                // pair the serial is wp7- alone, since concatenating null adds nothing.
                var parts = anid.Split('&');
                var pairs = from part in parts
                            select part.Split('=');

                anid = (from pair in pairs
                        where pair.Length == 2 && pair[0] == "A"
                        select pair[1]).FirstOrDefault();
            }
            return "wp7-" + anid;
        }
    }
}
