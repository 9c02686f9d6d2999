// Stand-in of the radio guide opml.renlalix.com (Browse, Search, Tune, Describe, Preset, Account,
// Config, Report, station logos and the device linking page), answering from StubData/guide.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;

namespace GarmeVik.Stubs.Services
{
    public class GuideHost : IStubHost
    {
        const string Base = "http://opml.renlalix.com/";
        const string CipherAlphabet = "[C32fInuaX<Z,9_h@B*q-$\"!yLkd? i|l;ctV]&GA5p>W610EN7" +
                                      "~jRKm.=MS\\PO:sbeDHz{`%JFo}x#Tg^U+Y)rv/'8(4Qw";
        const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private readonly GuideData _data = StubWeb.Load<GuideData>("guide.json");
        private readonly object _lock = new object();
        private readonly Dictionary<string, List<string>> _presets = new Dictionary<string, List<string>>(); // serial -> ids
        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>();               // code -> serial
        private readonly Dictionary<string, string> _accounts = new Dictionary<string, string>();            // serial -> name
        private readonly Random _random = new Random();

        public bool Serves(string host)
        {
            return host == "opml.renlalix.com";
        }

        public void Handle(StubRequest request, StubResponse response)
        {
            string path = request.Path.ToLowerInvariant();
            if (path.StartsWith("/logos/"))
            {
                Logo(path.Substring(7), response);
                return;
            }
            if (path == "/link")
            {
                Link(StubWeb.Fields(request), response);
                return;
            }
            JsonObject answer;
            try
            {
                var q = new Query(request.Query, _data);
                answer = Answer(path, q);
                if (answer == null)
                {
                    StubWeb.Text(response, 404, "text/plain", "No such page: " + request.Path);
                    return;
                }
            }
            catch (Fault f)
            {
                answer = new JsonObject { ["head"] = new JsonObject { ["status"] = f.Status, ["fault"] = f.Message }, ["body"] = new JsonArray() };
            }
            StubWeb.Text(response, 200, "application/json", StubWeb.ToJson(answer));
        }

        private JsonObject Answer(string path, Query q)
        {
            if (path != "/browse.ashx" && path != "/search.aspx" && path != "/tune.ashx" && path != "/describe.ashx"
                && path != "/preset.ashx" && path != "/account.ashx" && path != "/config.ashx" && path != "/report.ashx")
                return null;
            if (string.IsNullOrEmpty(q["partnerid"]))
                throw new Fault("403", "A partnerId is required");
            switch (path)
            {
                case "/browse.ashx": return Browse(q);
                case "/search.aspx": return Search(q);
                case "/tune.ashx": return Tune(q);
                case "/describe.ashx": return Describe(q);
                case "/preset.ashx": return Preset(q);
                case "/account.ashx": return Account(q);
                case "/config.ashx": return Config(q);
                default: return Report(q);
            }
        }

        #region Browse and search

        private JsonObject Browse(Query q)
        {
            string c = q["c"], id = q["id"];
            if (c == "schedule")
                return Page("Schedule", Nodes(Schedule(Require(id), q).Select(ScheduleNode)));
            if (c != null)
            {
                GuideCategory category;
                if (!_data.Categories.TryGetValue(c, out category))
                    throw new Fault("400", "Invalid root category: " + c);
                return Page(category.Title, CategoryBody(category, q));
            }
            if (id != null)
                return BrowseId(id, q);
            return Page("Browse", Nodes(_data.Root.Select(key => new JsonObject
            {
                ["element"] = "outline", ["type"] = "link", ["text"] = _data.Categories[key].Title,
                ["URL"] = Base + "Browse.ashx?c=" + key, ["key"] = key
            })));
        }

        private JsonArray CategoryBody(GuideCategory category, Query q)
        {
            if (category.Local)
            {
                var near = _data.Stations.Where(s => IsLocal(s, q) && Playable(s, q)).OrderBy(s => q.Position.DistanceKm(s.Lat, s.Lon));
                JsonArray local = Nodes(near.Select(s => StationNode(s, q)));
                if (local.Count == 0)
                    local.Add(TextNode("No local stations were found near you"));
                return local;
            }
            if (category.Presets)
            {
                lock (_lock)
                    return Nodes(PresetsOf(q.Serial).ToList().Select(id => Item(id, q)));
            }
            if (category.Groups != null)
            {
                return Nodes(category.Groups.Select(g => new { g.Title, Children = Nodes(g.Items.Select(id => Item(id, q))) })
                    .Where(g => g.Children.Count > 0).Select(g => Group(g.Title, g.Children)));
            }
            return Nodes(category.Items.Select(id => Item(id, q)));
        }

        private JsonObject BrowseId(string id, Query q)
        {
            object found = Require(id);
            GuideStation station = found as GuideStation;
            GuideShow show = found as GuideShow;
            if (station != null)
                return Page(station.Name, Nodes(new[] { StationNode(station, q) }));
            if (show != null)
            {
                var groups = new JsonArray();
                JsonArray episodes = Nodes((show.Topics ?? new List<GuideTopic>()).Select(t => TopicNode(t, show)));
                JsonArray onAir = Nodes(_data.Stations.Where(s => s.Lineup != null && s.Lineup.Any(l => l.Show == show.Id) && Playable(s, q))
                    .Select(s => StationNode(s, q)));
                if (episodes.Count > 0)
                    groups.Add(Group("Episodes", episodes));
                if (onAir.Count > 0)
                    groups.Add(Group("On the air", onAir));
                return Page(show.Title, groups);
            }
            if (found is GuideTopic)
                return Page(((GuideTopic)found).Title, Nodes(new[] { Item(id, q) }));
            // a genre, region or language
            var stations = _data.Stations.Where(s => (s.Genre == id || s.Region == id || s.Language == id) && Playable(s, q));
            var shows = _data.Shows.Where(p => p.Genre == id);
            return Page(_data.Name(id), Nodes(stations.Select(s => StationNode(s, q)).Concat(shows.Select(p => ShowNode(p, q)))));
        }

        private JsonObject Search(Query q)
        {
            string query = q["query"];
            string[] words = (query ?? "").ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Any(char.IsLetterOrDigit)).ToArray();
            if (words.Length == 0)
                throw new Fault("400", "Empty search query");
            Func<string[], bool> matches = fields =>
            {
                string text = string.Join(" ", fields.Where(f => f != null)).ToLowerInvariant();
                return words.All(w => text.Contains(w));
            };
            var nodes = _data.Stations.Where(s => Playable(s, q) && matches(new[] { s.Name, s.CallSign, s.Slogan, s.City, _data.Name(s.Genre), _data.Name(s.Language) }))
                .Select(s => StationNode(s, q))
                .Concat(_data.Shows.Where(p => matches(new[] { p.Title, p.Hosts, _data.Name(p.Genre) })).Select(p => ShowNode(p, q)))
                .Concat(_data.Genres.Concat(_data.Regions).Concat(_data.Languages).Where(kv => matches(new[] { kv.Value })).Select(kv => LinkNode(kv.Key, kv.Value)));
            JsonArray body = Nodes(nodes);
            if (body.Count == 0)
                body.Add(TextNode("No stations or shows match \"" + query + "\""));
            return Page("Search results", body);
        }

        #endregion
        #region Tune and describe

        private JsonObject Tune(Query q)
        {
            string id = q["id"];
            if (q["c"] == "ebrowse")
            {
                GuideStation station = Require(id) as GuideStation;
                if (station == null)
                    throw new Fault("400", "Only stations have streams: " + id);
                var streams = station.Streams.Select((s, i) => new { s, i }).Where(x => q.Formats.Contains(x.s.MediaType));
                return Page(station.Name, Nodes(streams.Select(x => new JsonObject
                {
                    ["element"] = "outline", ["type"] = "audio", ["text"] = x.s.Bitrate + " kbps " + x.s.MediaType.ToUpperInvariant(),
                    ["URL"] = Base + "Tune.ashx?id=" + StreamId(station, x.i), ["guide_id"] = StreamId(station, x.i),
                    ["station_id"] = station.Id.Substring(1), ["bitrate"] = x.s.Bitrate.ToString(), ["formats"] = x.s.MediaType,
                    ["item"] = "stream", ["image"] = LogoUrl(station.Id)
                })));
            }
            if (id != null && id.StartsWith("e") && id.Contains("-"))
            {
                GuideStation station = _data.Station("s" + id.Substring(1, id.IndexOf('-') - 1));
                int index;
                if (station == null || !int.TryParse(id.Substring(id.IndexOf('-') + 1), out index) || index >= station.Streams.Count)
                    throw new Fault("400", "Invalid id: " + id);
                return Page(station.Name, Nodes(new[] { Element(station.Streams[index], id) }));
            }
            object found = Require(id);
            var streamsOf = new List<GuideStream>();
            string title;
            if (found is GuideStation)
            {
                streamsOf = ((GuideStation)found).Streams;
                title = ((GuideStation)found).Name;
            }
            else if (found is GuideTopic)
            {
                streamsOf.Add(((GuideTopic)found).Stream);
                title = ((GuideTopic)found).Title;
            }
            else if (found is GuideShow)
            {
                var show = (GuideShow)found;
                title = show.Title;
                GuideSlot onAir = _data.Stations.Select(_data.OnNow).FirstOrDefault(s => s != null && s.Show == show);
                if (onAir != null)
                    streamsOf = onAir.Station.Streams;
                else if (show.Topics != null && show.Topics.Count > 0)
                    streamsOf.Add(show.Topics.Last().Stream);
                else
                    throw new Fault("400", show.Title + " is not on the air now");
            }
            else
                throw new Fault("400", "Not playable: " + id);
            return Page(title, Nodes(streamsOf.Where(s => q.Formats.Contains(s.MediaType)).Select(s => Element(s, id))));
        }

        private JsonObject Describe(Query q)
        {
            if (q["c"] != "composite")
                throw new Fault("400", "Invalid command: " + q["c"]);
            object found = Require(q["id"]);
            if (found is string)
                throw new Fault("400", "Not a station, show or topic: " + found);
            var detail = new HashSet<string>((q["detail"] ?? "listing").Split(','));
            var station = found as GuideStation;
            var show = found as GuideShow;
            GuideShow topicShow = null;
            var topic = found is GuideTopic ? _data.Topic(q["id"], out topicShow) : null;
            var body = new JsonArray();

            if (detail.Contains("listing"))
                body.Add(Section("listing", new JsonArray(station != null ? StationListing(station, q) : show != null ? ShowListing(show, q) : TopicListing(topic, topicShow))));
            if (detail.Contains("schedules"))
                body.Add(Section("schedules", Nodes(topic == null ? Schedule(found, q).Select(ScheduleNode) : new JsonObject[0])));
            if (detail.Contains("recommendations"))
            {
                IEnumerable<JsonObject> related;
                if (station != null)
                    related = _data.Stations.Where(s => s != station && Playable(s, q)).OrderBy(s => s.Genre == station.Genre ? 0 : s.Region == station.Region ? 1 : 2)
                        .Take(4).Select(s => StationNode(s, q));
                else
                {
                    GuideShow of = show ?? topicShow;
                    related = _data.Stations.Where(s => s.Lineup != null && s.Lineup.Any(l => l.Show == of.Id) && Playable(s, q)).Select(s => StationNode(s, q))
                        .Concat(_data.Shows.Where(p => p != of && p.Genre == of.Genre).Select(p => ShowNode(p, q)));
                }
                body.Add(Section("recommendations", Nodes(related)));
            }
            if (detail.Contains("topics"))
            {
                IEnumerable<GuideShow> shows = station != null ? station.Lineup == null ? new GuideShow[0] : station.Lineup.Select(l => _data.Show(l.Show)).Distinct()
                    : new[] { show ?? topicShow };
                body.Add(Section("topics", Nodes(shows.Where(p => p != null && p.Topics != null).SelectMany(p => p.Topics.Select(t => TopicNode(t, p))))));
            }
            return Page(null, body);
        }

        private JsonObject StationListing(GuideStation s, Query q)
        {
            var listing = new JsonObject
            {
                ["element"] = "station", ["guide_id"] = s.Id, ["name"] = s.Name, ["call_sign"] = s.CallSign, ["slogan"] = s.Slogan,
                ["logo"] = LogoUrl(s.Id), ["url"] = Base + "Tune.ashx?id=" + s.Id, ["description"] = s.Description, ["location"] = s.City,
                ["language"] = _data.Name(s.Language), ["genre_id"] = s.Genre, ["genre_name"] = _data.Name(s.Genre), ["twitter_id"] = s.Twitter,
                ["band"] = s.Band, ["frequency"] = s.Frequency, ["is_preset"] = IsPreset(q, s.Id),
                ["has_song"] = s.Songs != null && s.Songs.Count > 0, ["has_schedule"] = s.Lineup != null && s.Lineup.Count > 0
            };
            if (s.Songs != null && s.Songs.Count > 0)
            {
                // the song list turns over every three minutes
                string song = s.Songs[(int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 180 % s.Songs.Count)];
                int dash = song.IndexOf(" - ");
                listing["current_artist"] = song.Substring(0, dash);
                listing["current_song"] = song.Substring(dash + 3);
            }
            return listing;
        }

        private JsonObject ShowListing(GuideShow p, Query q)
        {
            return new JsonObject
            {
                ["element"] = "show", ["guide_id"] = p.Id, ["name"] = p.Title, ["title"] = p.Title, ["hosts"] = p.Hosts, ["logo"] = LogoUrl(p.Id),
                ["description"] = p.Description, ["location"] = p.City, ["language"] = _data.Name(p.Language), ["genre_id"] = p.Genre,
                ["genre_name"] = _data.Name(p.Genre), ["twitter_id"] = p.Twitter, ["is_preset"] = IsPreset(q, p.Id),
                ["has_topics"] = p.Topics != null && p.Topics.Count > 0
            };
        }

        private JsonObject TopicListing(GuideTopic t, GuideShow p)
        {
            return new JsonObject
            {
                ["element"] = "topic", ["guide_id"] = t.Id, ["title"] = t.Title, ["show_id"] = p.Id, ["show_title"] = p.Title,
                ["hosts"] = p.Hosts, ["logo"] = LogoUrl(p.Id), ["description"] = p.Description, ["location"] = p.City,
                ["language"] = _data.Name(p.Language), ["genre_name"] = _data.Name(p.Genre)
            };
        }

        /// <summary>Programmes of a station, or the airings of a show, over the asked local days.</summary>
        private IEnumerable<GuideSlot> Schedule(object of, Query q)
        {
            DateTime from = q.Day("start", DateTime.Today.AddDays(-1)), to = q.Day("stop", DateTime.Today.AddDays(1));
            if (to > from.AddDays(14))
                to = from.AddDays(14);
            var station = of as GuideStation;
            var stations = station != null ? new[] { station } : _data.Stations.ToArray();
            return stations.SelectMany(s => _data.Slots(s, from, to)).Where(s => station != null || s.Show == of).OrderBy(s => s.Start);
        }

        #endregion
        #region Presets, account, config, report

        private JsonObject Preset(Query q)
        {
            string id = q["id"];
            if (!(Require(id) is GuideStation) && !(Require(id) is GuideShow))
                throw new Fault("400", "Only stations and shows can be presets: " + id);
            lock (_lock)
            {
                List<string> presets = PresetsOf(q.RequireSerial());
                if (q["c"] == "add")
                {
                    if (!presets.Contains(id))
                        presets.Add(id);
                }
                else if (q["c"] == "remove")
                    presets.Remove(id);
                else
                    throw new Fault("400", "Invalid command: " + q["c"]);
            }
            return Page("Presets", new JsonArray());
        }

        private JsonObject Account(Query q)
        {
            string serial = q.RequireSerial(), name;
            lock (_lock)
            {
                if (q["c"] == "query")
                {
                    if (!_accounts.TryGetValue(serial, out name))
                        throw new Fault("404", "No account is linked to this device");
                    return Page("Account", new JsonArray(new JsonObject { ["element"] = "outline", ["type"] = "text", ["text"] = name, ["key"] = "account" }));
                }
                if (q["c"] != "claim")
                    throw new Fault("400", "Invalid command: " + q["c"]);
                foreach (string old in _codes.Where(kv => kv.Value == serial).Select(kv => kv.Key).ToList())
                    _codes.Remove(old);
                string code = new string(Enumerable.Range(0, 6).Select(i => CodeLetters[_random.Next(CodeLetters.Length)]).ToArray());
                _codes[code] = serial;
                return Page("Account", new JsonArray(new JsonObject
                {
                    ["element"] = "outline", ["type"] = "text", ["text"] = "Your pairing code: " + code, ["key"] = "code", ["code"] = code, ["link"] = Base + "link"
                }));
            }
        }

        /// <summary>The website's page where a pairing code links the device to an account name.</summary>
        private void Link(Dictionary<string, string> fields, StubResponse response)
        {
            string code = (fields.Get("code") ?? "").Trim().ToUpperInvariant(), name = (fields.Get("name") ?? "").Trim(), serial;
            const string form = "<form method=\"post\" action=\"/link\">Code <input name=\"code\"/> Name <input name=\"name\"/> <input type=\"submit\" value=\"Link\"/></form>";
            int status = 200;
            string text;
            lock (_lock)
            {
                if (code == "")
                    text = "Enter the pairing code your device shows." + form;
                else if (!_codes.TryGetValue(code, out serial))
                {
                    status = 404;
                    text = "Unknown or used pairing code " + WebUtility.HtmlEncode(code) + "." + form;
                }
                else if (name == "")
                {
                    status = 400;
                    text = "Give the account name to link." + form;
                }
                else
                {
                    _accounts[serial] = name;
                    _codes.Remove(code);
                    text = "This device is now linked to the account " + WebUtility.HtmlEncode(name) + ".";
                }
            }
            StubWeb.Text(response, status, "text/html", "<html><head><title>Link a device</title></head><body><p>" + text + "</p></body></html>");
        }

        private JsonObject Config(Query q)
        {
            string[] parts = (q["c"] ?? "").Split(',');
            var body = new JsonArray();
            if (parts.Contains("autoupdate"))
            {
                string options = string.Join("|", _data.ClientOptions.Select(kv => kv.Key + "=" + kv.Value));
                byte[] cipher = options.Select(ch => (byte)(ch >= ' ' && ch <= '~' ? CipherAlphabet[ch - ' '] : ch)).ToArray();
                body.Add(new JsonObject { ["element"] = "group", ["key"] = "autoupdate", ["options"] = Convert.ToBase64String(cipher) });
            }
            if (parts.Contains("time"))
                body.Add(Section("time", new JsonArray(new JsonObject
                {
                    ["utc_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ["server_time"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["tz_offset"] = ((int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes).ToString()
                })));
            if (parts.Contains("contentquery"))
            {
                var strings = new Dictionary<string, string>(_data.Strings["en"]);
                Dictionary<string, string> local;
                if (q["locale"] != null && _data.Strings.TryGetValue(q["locale"], out local))
                    foreach (var kv in local)
                        strings[kv.Key] = kv.Value;
                body.Add(Section("strings", Nodes(strings.Select(kv => new JsonObject { ["key"] = kv.Key, ["value"] = kv.Value }))));
            }
            if (body.Count == 0)
                throw new Fault("400", "Invalid config command: " + q["c"]);
            return Page("Config", body);
        }

        private JsonObject Report(Query q)
        {
            object found = Require(q["id"]);
            string name = found is GuideStation ? ((GuideStation)found).Name : found is GuideShow ? ((GuideShow)found).Title
                : found is GuideTopic ? ((GuideTopic)found).Title : _data.Name((string)found);
            if (q["c"] == "wizard")
                return Page("Report a problem", Nodes(_data.ReportProblems.Select((p, i) => new JsonObject
                {
                    ["element"] = "outline", ["type"] = "link", ["text"] = p, ["URL"] = Base + "Report.ashx?c=submit&id=" + q["id"] + "&problem=" + i
                })));
            int problem;
            if (q["c"] != "submit" || !int.TryParse(q["problem"], out problem) || problem < 0 || problem >= _data.ReportProblems.Count)
                throw new Fault("400", "Invalid report");
            return Page("Thank you", new JsonArray(TextNode("Thank you. Your report on " + name + " was received: " + _data.ReportProblems[problem])));
        }

        #endregion
        #region Nodes

        private JsonObject StationNode(GuideStation s, Query q)
        {
            GuideSlot now = _data.OnNow(s);
            var node = new JsonObject
            {
                ["element"] = "outline", ["type"] = "audio", ["text"] = s.Name, ["URL"] = Base + "Tune.ashx?id=" + s.Id, ["guide_id"] = s.Id,
                ["subtext"] = now != null ? now.Show.Title : s.Slogan, ["genre_id"] = s.Genre,
                ["formats"] = string.Join(",", s.Streams.Select(x => x.MediaType).Distinct()), ["item"] = "station", ["image"] = LogoUrl(s.Id),
                ["preset_id"] = s.Id, ["is_preset"] = IsPreset(q, s.Id) ? "true" : "false"
            };
            if (s.Streams.Count > 0)
                node["bitrate"] = s.Streams.Max(x => x.Bitrate).ToString();
            if (now != null)
                node["now_playing_id"] = now.Show.Id;
            if (IsLocal(s, q))
                node["is_local"] = "true";
            // the tuner's details go only to clients that asked for the "fm" format
            if (q.Formats.Contains("fm") && s.Band != null)
            {
                node["band"] = s.Band.ToLowerInvariant();
                node["frequency"] = s.Frequency;
                if (s.Hd)
                    node["hd"] = "true";
            }
            return node;
        }

        private JsonObject ShowNode(GuideShow p, Query q)
        {
            return new JsonObject
            {
                ["element"] = "outline", ["type"] = "link", ["text"] = p.Title, ["URL"] = Base + "Browse.ashx?id=" + p.Id, ["guide_id"] = p.Id,
                ["subtext"] = (p.Hosts ?? "").Replace(";", ", "), ["item"] = "show", ["image"] = LogoUrl(p.Id),
                ["preset_id"] = p.Id, ["is_preset"] = IsPreset(q, p.Id) ? "true" : "false"
            };
        }

        private JsonObject TopicNode(GuideTopic t, GuideShow p)
        {
            return new JsonObject
            {
                ["element"] = "outline", ["type"] = "audio", ["text"] = t.Title, ["URL"] = Base + "Tune.ashx?id=" + t.Id, ["guide_id"] = t.Id,
                ["subtext"] = p.Title, ["item"] = "topic", ["image"] = LogoUrl(p.Id), ["bitrate"] = t.Stream.Bitrate.ToString(), ["formats"] = t.Stream.MediaType
            };
        }

        private static JsonObject ScheduleNode(GuideSlot s)
        {
            return new JsonObject
            {
                ["element"] = "outline", ["type"] = "link", ["guide_id"] = s.Show.Id, ["text"] = s.Show.Title, ["subtext"] = s.Station.Name,
                ["URL"] = Base + "Browse.ashx?id=" + s.Show.Id, ["image"] = LogoUrl(s.Show.Id),
                ["start"] = s.Start.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["duration"] = (s.Minutes * 60).ToString(), ["station_id"] = s.Station.Id
            };
        }

        private static JsonObject LinkNode(string id, string text)
        {
            return new JsonObject { ["element"] = "outline", ["type"] = "link", ["text"] = text, ["URL"] = Base + "Browse.ashx?id=" + id, ["guide_id"] = id };
        }

        private static JsonObject TextNode(string text)
        {
            return new JsonObject { ["element"] = "outline", ["type"] = "text", ["text"] = text };
        }

        private static JsonObject Group(string title, JsonArray children)
        {
            return new JsonObject { ["element"] = "outline", ["text"] = title, ["key"] = title.ToLowerInvariant().Replace(' ', '_'), ["children"] = children };
        }

        private static JsonObject Section(string key, JsonArray children)
        {
            return new JsonObject { ["element"] = "group", ["key"] = key, ["children"] = children };
        }

        private static JsonObject Element(GuideStream s, string id)
        {
            return new JsonObject
            {
                ["element"] = "audio", ["url"] = s.Url, ["reliability"] = 99, ["bitrate"] = s.Bitrate, ["media_type"] = s.MediaType,
                ["position"] = 0, ["guide_id"] = id, ["is_direct"] = s.Direct
            };
        }

        /// <summary>A station, show, topic, genre, region or language as a list entry; null when none.</summary>
        private JsonObject Item(string id, Query q)
        {
            GuideShow show;
            GuideStation station = _data.Station(id);
            if (station != null)
                return Playable(station, q) ? StationNode(station, q) : null;
            if (_data.Show(id) != null)
                return ShowNode(_data.Show(id), q);
            GuideTopic topic = _data.Topic(id, out show);
            if (topic != null)
                return TopicNode(topic, show);
            return _data.Name(id) != null ? LinkNode(id, _data.Name(id)) : null;
        }

        private static JsonObject Page(string title, JsonArray body)
        {
            var head = new JsonObject { ["status"] = "200" };
            if (title != null)
                head["title"] = title;
            return new JsonObject { ["head"] = head, ["body"] = body };
        }

        private static JsonArray Nodes(IEnumerable<JsonObject> nodes)
        {
            var array = new JsonArray();
            foreach (JsonObject node in nodes)
                if (node != null)
                    array.Add(node);
            return array;
        }

        private static string LogoUrl(string id)
        {
            return Base + "logos/" + id + "q.png";
        }

        private static string StreamId(GuideStation station, int index)
        {
            return "e" + station.Id.Substring(1) + "-" + index;
        }

        /// <summary>Logos at /logos/{id}.png (300 px), {id}q.png (square, 145 px) and {id}s.png (75 px).</summary>
        private void Logo(string file, StubResponse response)
        {
            string id = file.EndsWith(".png") ? file.Substring(0, file.Length - 4) : "";
            int size = 300;
            if (_data.Station(id) == null && _data.Show(id) == null && id.Length > 1)
            {
                size = id.EndsWith("q") ? 145 : id.EndsWith("s") ? 75 : 0;
                id = id.Substring(0, id.Length - 1);
            }
            if (size == 0 || (_data.Station(id) == null && _data.Show(id) == null))
                StubWeb.Text(response, 404, "text/plain", "No such logo");
            else
                StubWeb.Send(response, 200, "image/png", StubWeb.Png(size, size, StubWeb.Colour(id)));
        }

        #endregion
        #region Catalogue rules

        /// <summary>The station, show or topic of an id; an unknown id is a fault.</summary>
        private object Require(string id)
        {
            GuideShow show;
            object found = id == null ? null : (object)_data.Station(id) ?? (object)_data.Show(id) ?? _data.Topic(id, out show);
            if (found == null && (id == null || _data.Name(id) == null))
                throw new Fault("400", id == null ? "An id is required" : "Invalid id: " + id);
            return found ?? id;
        }

        private bool IsLocal(GuideStation s, Query q)
        {
            return q.Position.DistanceKm(s.Lat, s.Lon) <= _data.LocalRadiusKm;
        }

        /// <summary>A station plays in one of the client's formats, or on its FM tuner when it is local.</summary>
        private bool Playable(GuideStation s, Query q)
        {
            return s.Streams.Any(x => q.Formats.Contains(x.MediaType))
                || (q.Formats.Contains("fm") && s.Band == "FM" && !s.Hd && IsLocal(s, q));
        }

        private List<string> PresetsOf(string serial)
        {
            List<string> list;
            if (!_presets.TryGetValue(serial ?? "", out list))
                _presets[serial ?? ""] = list = new List<string>();
            return list;
        }

        private bool IsPreset(Query q, string id)
        {
            lock (_lock)
                return PresetsOf(q.Serial).Contains(id);
        }

        private class Query
        {
            private readonly Dictionary<string, string> _fields;
            public readonly string Serial;
            public readonly HashSet<string> Formats;
            public readonly GeoPoint Position;

            public Query(Dictionary<string, string> fields, GuideData data)
            {
                _fields = fields;
                Serial = this["serial"];
                Formats = new HashSet<string>((this["formats"] ?? "mp3,wma,aac").Split(','));
                Position = data.Home;
                string latlon = this["latlon"];
                if (latlon != null)
                {
                    // "lat,lon"; a culture with decimal commas gives "52,5,13,4"
                    string[] p = latlon.Split(',');
                    if (p.Length == 4)
                        p = new[] { p[0] + "." + p[1], p[2] + "." + p[3] };
                    double lat, lon;
                    if (p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                        && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
                        Position = new GeoPoint { Lat = lat, Lon = lon };
                    else
                        throw new Fault("400", "Invalid latlon: " + latlon);
                }
            }

            public string this[string key]
            {
                get { return _fields.Get(key); }
            }

            public string RequireSerial()
            {
                if (string.IsNullOrEmpty(Serial))
                    throw new Fault("400", "A serial is required");
                return Serial;
            }

            public DateTime Day(string key, DateTime otherwise)
            {
                DateTime day;
                return DateTime.TryParseExact(this[key], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) ? day : otherwise;
            }
        }

        private class Fault : Exception
        {
            public readonly string Status;

            public Fault(string status, string message) : base(message)
            {
                Status = status;
            }
        }

        #endregion
    }
}
