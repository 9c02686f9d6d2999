/*
 * Asks Last.fm's track.getInfo for a track by artist and track name and gives the URL of the last
 * album image to onSuccess. The request is sent asynchronously through HttpLoader. A non-OK
 * status, a failed request, or an exception while parsing or inside onSuccess goes to onError if
 * it is set. Both callbacks are optional.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;
using GarmeVik.Utils;

namespace GarmeVik.Services
{
    public class LastFm
    {
        private static string _baseUrl = "http://ws.audioscrobbler.com/2.0/?method=track.getInfo&api_key={0}&format=json";
        private static string _apiKey = "YOUR_LASTFM_API_KEY";

        public static void GetTrackInfo(string artist, string track, Action<string> onSuccess = null, Action<Exception> onError = null)
        {
            // With both inputs empty it returns at once and calls neither callback.
            if (String.IsNullOrEmpty(artist) && String.IsNullOrEmpty(track))
            {
                return;
            }

            var req = String.Format(_baseUrl, _apiKey);
            if (!String.IsNullOrEmpty(artist))
            {
                req += "&artist=" + Uri.EscapeDataString(artist);
            }

            if (!String.IsNullOrEmpty(track))
            {
                int i = -1;
                // Text from the first '(' onward is dropped, so "Song Title (Live Edit)" is
                // searched as "Song Title".
                if ((i = track.IndexOf('(')) > -1)
                {
                    track = track.Substring(0, i).Trim();
                }
                req += "&track=" + Uri.EscapeDataString(track);
            }

            HttpLoader loader = new HttpLoader(false);

            loader.DataReceived += (sender, e) =>
            {
                try
                {
                    HttpLoader l = sender as HttpLoader;
                    // Throwing here sends bad statuses through the same catch as parse errors, so
                    // onError gets one kind of report.
                    if (l.Response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebException(String.Format("Last.Fm Server Response: {0}", l.Response.StatusDescription));
                    }

                    var resultObject = JObject.Parse(l.ResponseString);

                    if (onSuccess != null)
                        onSuccess(ParseResponse(resultObject));
                }
                catch (Exception ex)
                {
                    if (onError != null)
                        onError(ex);
                }
            };
            loader.RequestFailed += (sender, e) =>
            {
                if (onError != null)
                    onError(e);
            };

            loader.Open(req);
        }

        /// <summary>
        /// Returns the "#text" of the last element in track.album.image, or "" when the response or
        /// the image list is missing.
        /// </summary>
        public static string ParseResponse(JObject response)
        {
            string img = "";
            if (response != null)
            {
                JToken item = response.SelectToken("track.album.image");
                if (item != null && item.Last != null)
                {
                    img = item.Last["#text"].Value<string>();
                }
            }

            return img;
        }
    }
}
