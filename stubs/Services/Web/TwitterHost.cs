// Stand-in of the Twitter search API search.twitter.com (search.json, dates in the form
// DataContractJsonSerializer reads) and of its picture host a0.twimg.com, from StubData/tweets.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GarmeVik.Stubs.Services
{
    /// <summary>
    /// Handle sends a picture request to a 48×48 one-colour PNG, but only for a user who has a
    /// tweet in the data. It sends a search.json request to Search, which filters the tweets by the
    /// query and returns them newest first.
    /// </summary>
    public class TwitterHost : IStubHost
    {
        const string PictureHost = "a0.twimg.com";

        private readonly List<Tweet> _tweets = StubWeb.Load<List<Tweet>>("tweets.json");

        public bool Serves(string host)
        {
            return host == "search.twitter.com" || host == PictureHost;
        }

        public void Handle(StubRequest request, StubResponse response)
        {
            string q = request.Query.Get("q");
            if (request.Host == PictureHost)
            {
                string user = request.Path.StartsWith("/profile_images/") && request.Path.EndsWith(".png") ? request.Path.Substring(16, request.Path.Length - 20) : null;
                if (_tweets.Any(t => t.User == user))
                    StubWeb.Send(response, 200, "image/png", StubWeb.Png(48, 48, StubWeb.Colour(user)));
                else
                    StubWeb.Text(response, 404, "text/plain", "Not found");
            }
            else if (request.Path != "/search.json")
                StubWeb.Text(response, 404, "application/json", "{\"error\":\"Not found\"}");
            else if (string.IsNullOrWhiteSpace(q))
                StubWeb.Text(response, 403, "application/json", "{\"error\":\"You must enter a query.\"}");
            else
                StubWeb.Text(response, 200, "application/json", Search(q, request.Query.Get("rpp")));
        }

        private string Search(string q, string rpp)
        {
            int perPage;
            if (!int.TryParse(rpp, out perPage) || perPage < 1)
                perPage = 15;
            // "a b OR c": a tweet matches when every word of one alternative does
            string[][] alternatives = q.Split(new[] { " OR " }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            DateTime now = DateTime.UtcNow;
            var results = new JsonArray();
            foreach (Tweet t in _tweets.Where(t => alternatives.Any(words => words.All(w => Matches(t, w)))).OrderBy(t => t.MinutesAgo).Take(perPage))
            {
                long ms = (long)(now.AddMinutes(-t.MinutesAgo) - DateTime.UnixEpoch).TotalMilliseconds;
                results.Add(new JsonObject
                {
                    ["created_at"] = "/Date(" + ms + "+0000)/", ["from_user"] = t.User, ["from_user_id_str"] = StubWeb.Colour(t.User).ToString(),
                    ["id_str"] = (ms * 10).ToString(), ["iso_language_code"] = "en", ["source"] = "&lt;a href=&quot;http://twitter.com/&quot;&gt;web&lt;/a&gt;",
                    ["profile_image_url"] = "http://" + PictureHost + "/profile_images/" + t.User + ".png",
                    // the search API sends text HTML-escaped
                    ["text"] = t.Text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                });
            }
            // Unlike the real search API, page is always 1, any page argument is ignored, and
            // completed_in is a fixed value.
            var answer = new JsonObject
            {
                ["completed_in"] = 0.012, ["page"] = 1, ["query"] = Uri.EscapeDataString(q), ["results_per_page"] = perPage, ["results"] = results
            };
            // DataContractJsonSerializer's date form is "\/Date(ms+zone)\/", slashes escaped
            return StubWeb.ToJson(answer, false).Replace("\"/Date(", "\"\\/Date(").Replace(")/\"", ")\\/\"");
        }

        private static bool Matches(Tweet t, string word)
        {
            if (word.StartsWith("from:", StringComparison.OrdinalIgnoreCase))
                return string.Equals(t.User, word.Substring(5), StringComparison.OrdinalIgnoreCase);
            return t.Text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private class Tweet
        {
            public string User, Text;
            public int MinutesAgo;
        }
    }
}
