// Stand-in of the Smaato ad server soma.smaato.net: ad requests (XML answers with text, image and GIF
// ads from StubData/ads.json), ad images, the impression beacon, the click target and their counts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace GarmeVik.Stubs.Services
{
    public class SmaatoHost : IStubHost
    {
        const string Base = "http://soma.smaato.net/oapi/";
        static readonly XNamespace Ns = "http://soma.smaato.net/response";

        private readonly List<Ad> _ads = StubWeb.Load<List<Ad>>("ads.json");
        private readonly Dictionary<string, int> _impressions = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _clicks = new Dictionary<string, int>();
        /// <summary>
        /// Impression and click counts and the served counter live only in this instance's memory.
        /// They start at zero whenever the host is built, and _impressions is the one lock guarding
        /// all three.
        /// </summary>
        private int _served;

        public bool Serves(string host)
        {
            return host == "soma.smaato.net";
        }

        public void Handle(StubRequest request, StubResponse response)
        {
            var q = request.Query;
            Ad ad = _ads.FirstOrDefault(a => a.Id == q.Get("ad"));
            switch (request.Path)
            {
                case "/oapi/reqAd.jsp":
                    StubWeb.Text(response, 200, "text/xml", RequestAd(q).ToString());
                    break;
                case "/oapi/beacon.jsp":
                    if (ad != null)
                        Count(_impressions, ad.Id);
                    StubWeb.Send(response, 200, "image/gif", StubWeb.Gif(0xffffff));
                    break;
                case "/oapi/click.jsp":
                    if (ad == null)
                    {
                        StubWeb.Text(response, 404, "text/html", "<html><body>Unknown ad</body></html>");
                        break;
                    }
                    Count(_clicks, ad.Id);
                    StubWeb.Text(response, 200, "text/html", "<html><head><title>" + WebUtility.HtmlEncode(ad.Advertiser) + "</title></head><body><h1>"
                        + WebUtility.HtmlEncode(ad.Advertiser) + "</h1><p>" + WebUtility.HtmlEncode(ad.Text ?? "") + "</p></body></html>");
                    break;
                case "/oapi/stats.jsp":
                    lock (_impressions)
                        StubWeb.Text(response, 200, "application/json", StubWeb.ToJson(new JsonObject
                        {
                            ["impressions"] = Counts(_impressions), ["clicks"] = Counts(_clicks), ["served"] = _served
                        }));
                    break;
                default:
                    if (request.Path.StartsWith("/oapi/img/") && (ad = _ads.FirstOrDefault(a => a.Type == "IMG" && request.Path == "/oapi/img/" + a.Id + "." + a.Format)) != null)
                    {
                        if (ad.Format == "gif")
                            StubWeb.Send(response, 200, "image/gif", StubWeb.Gif(StubWeb.Colour(ad.Id), StubWeb.Colour(ad.Advertiser)));
                        else
                            StubWeb.Send(response, 200, "image/png", StubWeb.Png(ad.Width, ad.Height, StubWeb.Colour(ad.Id)));
                    }
                    else
                        StubWeb.Text(response, 404, "text/plain", "Not found");
                    break;
            }
        }

        /// <summary>
        /// One ad that fits the ad space (format, width, height), preferring those whose keywords meet
        /// the request's, taking turns among equals.
        /// </summary>
        private XDocument RequestAd(Dictionary<string, string> q)
        {
            string session = q.Get("session") ?? "";
            if (q.Get("adspace") == null || q.Get("pub") == null)
                return Answer(Error(107, "Missing parameter: adspace and pub are required"), session);
            string format = (q.Get("format") ?? "ALL").ToUpperInvariant();
            int width, height;
            int.TryParse(q.Get("width"), out width);
            int.TryParse(q.Get("height"), out height);
            var keywords = new HashSet<string>((q.Get("kws") ?? "").ToLowerInvariant().Split(',').Select(k => k.Trim()));
            var fitting = _ads.Where(a => (format == "ALL" || format == a.Type)
                && (a.Type != "IMG" || ((width <= 0 || a.Width <= width) && (height <= 0 || a.Height <= height)))).ToList();
            if (fitting.Count == 0)
                return Answer(Error(42, "Currently no ad available"), session);
            // Choice is deterministic, with no bidding. Among fitting ads with the most keyword
            // hits, the served counter rotates through them: with two equal ads and _served at 5,
            // index 5 % 2 = 1 is picked, then the next request picks index 0.
            int best = fitting.Max(a => a.Keywords.Count(keywords.Contains));
            var chosen = fitting.Where(a => a.Keywords.Count(keywords.Contains) == best).ToList();
            Ad ad;
            lock (_impressions)
                ad = chosen[_served++ % chosen.Count];

            string tail = "?ad=" + ad.Id + "&session=" + Uri.EscapeDataString(session);
            var element = new XElement(Ns + "ad", new XAttribute("id", ad.Id), new XAttribute("type", ad.Type));
            if (ad.Type == "IMG")
            {
                element.Add(new XAttribute("width", ad.Width), new XAttribute("height", ad.Height));
                element.Add(new XElement(Ns + "link", Base + "img/" + ad.Id + "." + ad.Format));
            }
            else
                element.Add(new XElement(Ns + "adtext", ad.Text));
            element.Add(new XElement(Ns + "action", new XAttribute("target", Base + "click.jsp" + tail), new XAttribute("acc", "browser")));
            if (q.Get("beacon") == "true")
                element.Add(new XElement(Ns + "beacons", new XElement(Ns + "beacon", Base + "beacon.jsp" + tail)));
            return Answer(new object[] { new XElement(Ns + "status", "success"), new XElement(Ns + "ads", element) }, session);
        }

        private static object[] Error(int code, string description)
        {
            return new object[] { new XElement(Ns + "status", "error"),
                new XElement(Ns + "error", new XElement(Ns + "code", code), new XElement(Ns + "desc", description)) };
        }

        private static XDocument Answer(object[] content, string session)
        {
            return new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(Ns + "response", content, new XElement(Ns + "sessionid", session)));
        }

        private void Count(Dictionary<string, int> counts, string id)
        {
            lock (_impressions)
            {
                int n;
                counts.TryGetValue(id, out n);
                counts[id] = n + 1;
            }
        }

        private static JsonObject Counts(Dictionary<string, int> counts)
        {
            var o = new JsonObject();
            foreach (var kv in counts)
                o[kv.Key] = kv.Value;
            return o;
        }

        private class Ad
        {
            public string Id, Type, Text, Format, Advertiser;
            public int Width, Height;
            public List<string> Keywords = new List<string>();
        }
    }
}
