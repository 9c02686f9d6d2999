// Stand-in of the radio guide opml.renlalix.com: its catalogue (StubData/guide.json) of categories,
// stations, shows, programmes and server strings, and the lookups the answers are made from.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarmeVik.Stubs.Services
{
    class GuideData
    {
        public GeoPoint Home;
        public double LocalRadiusKm;
        public List<string> Root;
        public Dictionary<string, GuideCategory> Categories;
        public Dictionary<string, string> Genres, Regions, Languages;
        public List<GuideStation> Stations;
        public List<GuideShow> Shows;
        public List<string> ReportProblems;
        public Dictionary<string, string> ClientOptions;
        public Dictionary<string, Dictionary<string, string>> Strings;

        public GuideStation Station(string id)
        {
            return Stations.FirstOrDefault(s => s.Id == id);
        }

        public GuideShow Show(string id)
        {
            return Shows.FirstOrDefault(p => p.Id == id);
        }

        /// <summary>A topic (podcast episode) and its show.</summary>
        public GuideTopic Topic(string id, out GuideShow show)
        {
            foreach (GuideShow p in Shows)
            {
                GuideTopic t = p.Topics == null ? null : p.Topics.FirstOrDefault(x => x.Id == id);
                if (t != null)
                {
                    show = p;
                    return t;
                }
            }
            show = null;
            return null;
        }

        /// <summary>Name of a genre, region or language id, or null.</summary>
        public string Name(string id)
        {
            string name = null;
            if (id != null && !Genres.TryGetValue(id, out name) && !Regions.TryGetValue(id, out name))
                Languages.TryGetValue(id, out name);
            return name;
        }

        /// <summary>The programmes of a station that start on the local days from..to.</summary>
        public IEnumerable<GuideSlot> Slots(GuideStation station, DateTime from, DateTime to)
        {
            if (station.Lineup == null)
                yield break;
            for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1))
            {
                foreach (GuideLineup l in station.Lineup)
                {
                    GuideShow show = Show(l.Show);
                    if (show != null)
                        yield return new GuideSlot { Station = station, Show = show, Minutes = l.Minutes,
                            Start = day + TimeSpan.Parse(l.Start, CultureInfo.InvariantCulture) };
                }
            }
        }

        /// <summary>What a station airs now (yesterday's late programme may still run).</summary>
        public GuideSlot OnNow(GuideStation station)
        {
            DateTime now = DateTime.Now;
            return Slots(station, now.AddDays(-1), now).FirstOrDefault(s => s.Start <= now && now < s.Start.AddMinutes(s.Minutes));
        }
    }

    class GeoPoint
    {
        public double Lat, Lon;

        /// <summary>Great-circle distance in km.</summary>
        public double DistanceKm(double lat, double lon)
        {
            double r = Math.PI / 180, dLat = (lat - Lat) * r, dLon = (lon - Lon) * r;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Lat * r) * Math.Cos(lat * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }

    class GuideCategory
    {
        public string Title;
        public bool Local, Presets;
        public List<string> Items;
        public List<GuideGroup> Groups;
    }

    class GuideGroup
    {
        public string Title;
        public List<string> Items;
    }

    class GuideStation
    {
        public string Id, Name, CallSign, Slogan, Band, Frequency, City, Region, Language, Genre, Twitter, Description;
        public bool Hd;
        public double Lat, Lon;
        public List<GuideStream> Streams;
        public List<GuideLineup> Lineup;
        public List<string> Songs;
    }

    class GuideStream
    {
        public string Url, MediaType;
        public int Bitrate;
        public bool Direct;
    }

    class GuideLineup
    {
        public string Show, Start;
        public int Minutes;
    }

    class GuideShow
    {
        public string Id, Title, Hosts, Genre, Language, City, Twitter, Description;
        public List<GuideTopic> Topics;
    }

    class GuideTopic
    {
        public string Id, Title;
        public GuideStream Stream;
    }

    class GuideSlot
    {
        public GuideStation Station;
        public GuideShow Show;
        public DateTime Start;
        public int Minutes;
    }
}
