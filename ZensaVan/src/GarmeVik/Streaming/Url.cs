/*
 * Parses a streaming address with one regex into a protocol taken from the scheme, a host, a port
 * and a path, and guesses a playlist format from the path's file extension. HttpValue,
 * PlainMmsValue and MmsValue rebuild the address from those parts under another scheme. Equality
 * and hashing use only the trimmed original text. ToString and FromString turn the address and
 * ContentType into one tab-separated line and back.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace GarmeVik.Streaming
{
    public class Url
    {
        public string Value { 
            get {
                return _url;
            } 
        }
        public string HttpValue {
            get {
                return "http://" + _host + ":" + (_defaultPort ? 80 : _port) + _query;
            } 
        }
        public string MmsValue {
            get {
                string mms = PlainMmsValue;
                // "/foo.mp3" is added unless the address mentions "reflector" or already ends in,
                // or has before a "?", an .mp3, .wma or .wmv extension.
                if (!mms.ToLower().Contains("reflector") && !mms.ToLower().EndsWith(".mp3") && !mms.ToLower().EndsWith(".wma") && !mms.ToLower().EndsWith(".wmv")
                    && !mms.ToLower().Contains(".mp3?") && !mms.ToLower().Contains(".wma?") && !mms.ToLower().Contains(".wmv?"))
                {
                    int index = mms.IndexOf('?');
                    if (index > 0)
                        mms = mms.Insert(index, "/foo.mp3");
                    else
                        mms += "/foo.mp3";
                }
                return mms;
            } 
        }
        public string PlainMmsValue
        {
            get
            {
                return "mms://" + _host + ":" + (_defaultPort ? 80 : _port) + _query;
            }
        }

        /// <summary>
        /// When false, the constructor has stopped early, so the other parsed values keep their
        /// defaults and Bitrate stays 0.
        /// </summary>
        public bool IsValid { get; private set; }
        public StreamingProtocol Protocol { get; private set; }
        public PlaylistFormat Format { get; private set; }
        /// <summary>
        /// ContentType is compared exactly, with case.
        /// </summary>
        public bool IsMMSH { get { return ContentType == "application/vnd.ms.wms-hdr.asfv1"; } }
        public string ContentType { get; set; }
        public int Bitrate { get; set; }

        #region Protocol and Format Maps
        static readonly Dictionary<string, StreamingProtocol> PROTOCOL_MAP = new Dictionary<string, StreamingProtocol> {
            {"http", StreamingProtocol.HTTP},
            {"https", StreamingProtocol.HTTP},
            {"icyx", StreamingProtocol.HTTP}, // iPad's extension puts ICY stream over HTTP/1.1
            {"rtsp", StreamingProtocol.RTSP},
            {"mms", StreamingProtocol.MMS},
            {"shout", StreamingProtocol.HTTP},
            {"pnm", StreamingProtocol.PNM},
            {"pna", StreamingProtocol.PNM},
            {"rtmp", StreamingProtocol.RTMP}
        };

        /// <summary>
        /// PNM and RTMP have no entry, so TryGetValue leaves their default port at 0.
        /// </summary>
        static readonly Dictionary<StreamingProtocol, int> PORT_MAP = new Dictionary<StreamingProtocol, int> {
            {StreamingProtocol.HTTP, 80},
            {StreamingProtocol.MMS, 1755 },
            {StreamingProtocol.RTSP, 554 }
        };

        static readonly Dictionary<string, PlaylistFormat> FORMAT_MAP = new Dictionary<string, PlaylistFormat> {
            {"m3u", PlaylistFormat.M3U},
            {"pls", PlaylistFormat.PLS},
            {"asx", PlaylistFormat.ASX},
            {"wax", PlaylistFormat.ASX},
            {"wvx", PlaylistFormat.ASX},
            {"wmx", PlaylistFormat.ASX},
            {"ram", PlaylistFormat.RAM },
            {"smi", PlaylistFormat.SMIL },
            {"smil", PlaylistFormat.SMIL },
            {"mp3", PlaylistFormat.MP3 }
        };
        #endregion

        string _host = "";
        int _port = -1;
        /// <summary>
        /// Kept as "/" when the regex captures an empty path.
        /// </summary>
        string _query = "/";
        private string _url = "";
        bool _defaultPort;

        public Url(string url)
        {
            // The trimmed text is what Value, ToString and equality use.
            _url = url.Trim();

            string pattern = @"^(http|https|icyx|rtsp|mms|shout|pnm|pna|rtmp)://([\.a-z0-9\s\-]+)(?::(\d+))?(/?\S*)";
            Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
            IsValid = r.IsMatch(_url);
            if (!IsValid)
                return;

            Match m = r.Match(_url);

            // Group 1 is the scheme, 2 the host, 3 the optional port digits, 4 the path and any
            // query.
            string p = m.Groups[1].Value.ToLowerInvariant();
            // The regex ignores case, so the scheme is lower-cased for the exact-key lookup; any
            // scheme text not found in the map becomes HTTP.
            Protocol = PROTOCOL_MAP.ContainsKey(p) ? PROTOCOL_MAP[p] : StreamingProtocol.HTTP;
            _host = m.Groups[2].Value;
            string portSt = m.Groups[3].Value;
            if (string.IsNullOrEmpty(portSt) || !int.TryParse(portSt, out _port))
            {
                _defaultPort = true;
                PORT_MAP.TryGetValue(Protocol, out _port);
            }
            string query = m.Groups[4].Value;
            if (!string.IsNullOrEmpty(query))
            {
                _query = query;
                // Only an extension at the very end counts, so "a.pls" gives PLS but "a.pls?x=1"
                // leaves Format at its default.
                pattern = @"\.(pls|m3u|asx|wax|wvx|wmx|ram|smil|smi|mp3)$";
                r = new Regex(pattern, RegexOptions.IgnoreCase);
                if (r.IsMatch(query))
                {
                    var mm = r.Match(query);
                    string f = mm.Groups[1].Value.ToLowerInvariant();
                    Format = FORMAT_MAP.ContainsKey(f) ? FORMAT_MAP[f] : PlaylistFormat.MP3;
                }
            }

            Bitrate = 64000;
        }

        public override string ToString()
        {
            return _url + "\t" + ContentType;
        }

        /// <summary>
        /// Returns null unless the text splits into exactly two fields; ToString with a null
        /// ContentType writes a trailing tab, which reads back as an empty ContentType.
        /// </summary>
        public static Url FromString(string s)
        {
            Url u = null;
            string[] values = s.Split('\t');
            if (values != null && values.Length == 2)
            {
                u = new Url(values[0]);
                u.ContentType = values[1];
            }

            return u;
        }

        /// <summary>
        /// Two nulls are equal; otherwise the comparison is the same ordinal, case-sensitive one
        /// that Equals and GetHashCode use.
        /// </summary>
        public static bool operator ==(Url u1, Url u2)
        {
            if (ReferenceEquals(u1, null) && ReferenceEquals(u2, null))
                return true;
            if (ReferenceEquals(u1, null) || ReferenceEquals(u2, null))
                return false;
            return u1.Value == u2.Value;
        }

        public static bool operator !=(Url u1, Url u2)
        {
            if (ReferenceEquals(u1, null) && ReferenceEquals(u2, null))
                return false;
            if (ReferenceEquals(u1, null) || ReferenceEquals(u2, null))
                return true;
            return u1.Value != u2.Value;
        }

        public override bool Equals(object obj)
        {
            Url other = obj as Url;
            if (ReferenceEquals(other, null))
                return false;
            return _url.Equals(other.Value);
        }

        public override int GetHashCode()
        {
            return _url.GetHashCode();
        }
    }

}
