// Stand-in of the Last.fm web service ws.audioscrobbler.com (track.getInfo with album images) and of
// its image host userserve-ak.last.fm, answering from StubData/lastfm.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GarmeVik.Stubs.Services
{
    public class LastFmHost : IStubHost
    {
        const string ImageHost = "userserve-ak.last.fm";
        static readonly string[][] Sizes = { new[] { "small", "34s" }, new[] { "medium", "64s" }, new[] { "large", "126" }, new[] { "extralarge", "300x300" } };

        private readonly List<LastFmTrack> _tracks = StubWeb.Load<List<LastFmTrack>>("lastfm.json");

        public bool Serves(string host)
        {
            return host == "ws.audioscrobbler.com" || host == ImageHost;
        }

        public void Handle(StubRequest request, StubResponse response)
        {
            if (request.Host == ImageHost)
            {
                Image(request.Path, response);
                return;
            }
            if (request.Path.TrimEnd('/') != "/2.0")
            {
                StubWeb.Text(response, 404, "text/plain", "Not found");
                return;
            }
            var q = request.Query;
            JsonObject answer;
            if (string.IsNullOrEmpty(q.Get("api_key")))
                answer = Error(10, "Invalid API key - You must be granted a valid key by last.fm");
            else if (!"track.getinfo".Equals(q.Get("method"), StringComparison.OrdinalIgnoreCase))
                answer = Error(3, "Invalid Method - No method with that name in this package");
            else if (string.IsNullOrEmpty(q.Get("track")) || string.IsNullOrEmpty(q.Get("artist")))
                answer = Error(6, "Invalid parameters - You must supply either a track & artist name or a track mbid.");
            else
            {
                // Lookup is by artist and track name only, compared trimmed and ignoring case. The
                // mbid form that the error text mentions is never looked at.
                LastFmTrack t = _tracks.FirstOrDefault(x => Same(x.Artist, q.Get("artist")) && Same(x.Track, q.Get("track")));
                answer = t == null ? Error(6, "Track not found") : new JsonObject { ["track"] = Info(t) };
            }
            // Only format=json gets a real answer. Anything else gets a failed lfm envelope,
            // whereas the public service answers XML when no format is given.
            if (q.Get("format") == "json")
                StubWeb.Text(response, 200, "application/json", StubWeb.ToJson(answer));
            else
                StubWeb.Text(response, 200, "text/xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><lfm status=\"failed\"><error code=\"6\">This stand-in answers format=json only</error></lfm>");
        }

        private static JsonObject Info(LastFmTrack t)
        {
            string artistUrl = "http://www.last.fm/music/" + Uri.EscapeDataString(t.Artist);
            var info = new JsonObject
            {
                ["name"] = t.Track, ["mbid"] = "", ["url"] = artistUrl + "/_/" + Uri.EscapeDataString(t.Track),
                ["duration"] = (t.Seconds * 1000).ToString(), ["listeners"] = (t.Seconds * 37).ToString(), ["playcount"] = (t.Seconds * 211).ToString(),
                ["artist"] = new JsonObject { ["name"] = t.Artist, ["mbid"] = "", ["url"] = artistUrl },
                ["toptags"] = new JsonObject { ["tag"] = new JsonArray(t.Tags.Select(g => (JsonNode)new JsonObject { ["name"] = g }).ToArray()) }
            };
            if (t.Album != null)
            {
                info["album"] = new JsonObject
                {
                    ["artist"] = t.Artist, ["title"] = t.Album, ["mbid"] = "", ["url"] = artistUrl + "/" + Uri.EscapeDataString(t.Album),
                    ["image"] = new JsonArray(Sizes.Select(s => (JsonNode)new JsonObject
                    {
                        ["#text"] = "http://" + ImageHost + "/serve/" + s[1] + "/" + t.AlbumId + ".png", ["size"] = s[0]
                    }).ToArray())
                };
            }
            return info;
        }

        /// <summary>Album art at /serve/{size}/{albumId}.png.</summary>
        private void Image(string path, StubResponse response)
        {
            string[] parts = path.Split('/');
            string[] size = parts.Length == 4 && parts[1] == "serve" ? Sizes.FirstOrDefault(s => s[1] == parts[2]) : null;
            string id = parts.Length == 4 && parts[3].EndsWith(".png") ? parts[3].Substring(0, parts[3].Length - 4) : null;
            if (size == null || !_tracks.Any(t => t.AlbumId == id))
            {
                StubWeb.Text(response, 404, "text/plain", "Not found");
                return;
            }
            int pixels = int.Parse(new string(size[1].TakeWhile(char.IsDigit).ToArray()));
            StubWeb.Send(response, 200, "image/png", StubWeb.Png(pixels, pixels, StubWeb.Colour(id)));
        }

        private static JsonObject Error(int code, string message)
        {
            return new JsonObject { ["error"] = code, ["message"] = message, ["links"] = new JsonArray() };
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private class LastFmTrack
        {
            public string Artist, Track, Album, AlbumId;
            public int Seconds;
            public List<string> Tags = new List<string>();
        }
    }
}
