// Stand-in internet radio stations (Shoutcast/Icecast-style stream hosts): playlists, redirects, dead
// hosts and live ICY streams, all from StubData/streams.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace GarmeVik.Stubs.Services.Streams
{
    public class StreamHost : IStubHost
    {
        private readonly StreamData _data;
        private readonly DateTime _started = DateTime.UtcNow;

        public StreamHost()
        {
            // Unlike real stream hosts, every station, mount point, playlist, redirect and title
            // list here is read once from streams.json, so nothing changes while the host is
            // running.
            _data = StubWeb.Load<StreamData>("streams.json");
        }

        public bool Serves(string host)
        {
            return Find(host) != null;
        }

        public void Handle(StubRequest request, StubResponse response)
        {
            Station station = Find(request.Host);
            if (station.Dead)
                throw new HostDownException();

            string target;
            if (station.Redirects != null && station.Redirects.TryGetValue(request.Path, out target))
            {
                response.Status = 302;
                response.Reason = "Found";
                response.Headers["Location"] = target.StartsWith("/") ? "http://" + station.Host + target : target;
                response.Body = new byte[0];
                return;
            }

            foreach (PlaylistData playlist in station.Playlists ?? new List<PlaylistData>())
            {
                if (!playlist.Path.Equals(request.Path, StringComparison.OrdinalIgnoreCase))
                    continue;
                string agent;
                if (playlist.RefuseAgent != null && request.Headers.TryGetValue("user-agent", out agent) && agent.Contains(playlist.RefuseAgent))
                {
                    response.Status = 403;
                    response.Reason = "Forbidden";
                    response.Headers["Content-Type"] = "text/plain";
                    response.Body = Encoding.ASCII.GetBytes("player not allowed");
                    return;
                }
                string type;
                response.Headers["Content-Type"] = ContentTypes.TryGetValue(playlist.Format, out type) ? type : "text/plain";
                response.Body = Encoding.UTF8.GetBytes(Render(playlist, station));
                return;
            }

            foreach (StreamFormat format in station.Streams ?? new List<StreamFormat>())
            {
                if (format.Path.Equals(request.Path, StringComparison.OrdinalIgnoreCase))
                {
                    // A listener joins the programme where it is now, then titles follow the audio's time.
                    int first = (int)((DateTime.UtcNow - _started).TotalSeconds / _data.TitleSeconds);
                    new LiveStream(station, format, _data, first).Run(request, response);
                    return;
                }
            }

            response.Status = 404;
            response.Reason = "Not Found";
            response.Headers["Content-Type"] = "text/plain";
            response.Body = Encoding.ASCII.GetBytes("no such mount point");
        }

        private Station Find(string host)
        {
            foreach (Station s in _data.Stations)
                if (s.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
                    return s;
            return null;
        }

        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
        {
            { "m3u", "audio/x-mpegurl" },
            { "pls", "audio/x-scpls" },
            { "asx", "video/x-ms-asf" },
            { "smil", "application/smil" },
            { "ram", "audio/x-pn-realaudio" },
        };

        private static string Render(PlaylistData playlist, Station station)
        {
            var sb = new StringBuilder();
            List<string> links = playlist.Links;
            switch (playlist.Format)
            {
                case "m3u":
                    sb.Append("#EXTM3U\r\n");
                    foreach (string link in links)
                        sb.AppendFormat("#EXTINF:-1,{0}\r\n{1}\r\n", station.Name, link);
                    break;
                case "pls":
                    sb.AppendFormat("[playlist]\r\nNumberOfEntries={0}\r\n", links.Count);
                    for (int i = 0; i < links.Count; i++)
                        sb.AppendFormat("File{0}={1}\r\nTitle{0}={2}\r\nLength{0}=-1\r\n", i + 1, links[i], station.Name);
                    sb.Append("Version=2\r\n");
                    break;
                case "asx":
                    sb.AppendFormat("<asx version=\"3.0\">\r\n  <title>{0}</title>\r\n", station.Name);
                    foreach (string link in links)
                        sb.AppendFormat("  <entry>\r\n    <title>{0}</title>\r\n    <ref href=\"{1}\" />\r\n  </entry>\r\n", station.Name, link);
                    sb.Append("</asx>\r\n");
                    break;
                case "smil":
                    sb.AppendFormat("<smil>\r\n  <head>\r\n    <meta name=\"title\" content=\"{0}\" />\r\n  </head>\r\n  <body>\r\n    <switch>\r\n", station.Name);
                    foreach (string link in links)
                        sb.AppendFormat("      <audio src=\"{0}\" />\r\n", link);
                    sb.Append("    </switch>\r\n  </body>\r\n</smil>\r\n");
                    break;
                default:    // ram: one address a line
                    foreach (string link in links)
                        sb.AppendFormat("{0}\r\n", link);
                    break;
            }
            return sb.ToString();
        }
    }

    class StreamData
    {
        public double TitleSeconds = 3;
        public double BurstSeconds = 2;
        public List<Station> Stations;
    }

    class Station
    {
        public string Host, Name, Genre, Url;
        public bool Dead;
        public List<string> Titles;
        public List<StreamFormat> Streams;
        public List<PlaylistData> Playlists;
        public Dictionary<string, string> Redirects;
    }

    class StreamFormat
    {
        public string Path, Codec, ContentType;
        public int Bitrate, SampleRate = 44100, Channels = 2, Metaint = 16000;
    }

    class PlaylistData
    {
        public string Path, Format, RefuseAgent;
        public List<string> Links;
    }
}
