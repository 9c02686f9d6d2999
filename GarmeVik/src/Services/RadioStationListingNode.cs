using System;
using Newtonsoft.Json.Linq;

namespace GarmeVik.Services
{
    public class RadioStationListingNode : RadioListingNode
    {
        /// <summary>
        /// Call Sign/Originator of this broadcaster
        /// </summary>
        public string CallSign { get; private set; }

        /// <summary>
        /// Slogan of this broadcaster
        /// </summary>
        public string Slogan { get; private set; }

        /// <summary>
        /// Radio Band of this station
        /// </summary>
        public string Band { get; private set; }

        /// <summary>
        /// Frequency on the radio band of this station
        /// </summary>
        public string Frequency { get; private set; }

        /// <summary>
        /// Whether this station has song information
        /// </summary>
        public bool HasSong { get; private set; }

        /// <summary>
        /// Whether this station has schedule information
        /// </summary>
        public bool HasSchedule { get; private set; }

        /// <summary>
        /// Current song playing on this broadcaster (if available)
        /// </summary>
        public string Song { get; set; }

        /// <summary>
        /// Current artist of the current song playing on this broadcaster (if available)
        /// </summary>
        public string Artist { get; set; }

        /// <summary>
        /// With a frequency, e.g. "101.1", "FM" and "Boston" give "101.1 FM, Boston". Without a
        /// frequency, the slogan is preferred, then the genre, then an empty string.
        /// </summary>
        public override string Subtitle
        {
            get
            {
                if (String.IsNullOrEmpty(this.Frequency))
                {
                    if (!String.IsNullOrEmpty(this.Slogan))
                    {
                        return this.Slogan;
                    }
                    else if (!string.IsNullOrEmpty(this.GenreName))
                    {
                        return this.GenreName;
                    }
                    else
                    {
                        return "";
                    }
                }
                return this.Frequency + " " + this.Band + ", " + this.Location;
            }
        }

        public override void InitWithJson(JObject json)
        {
            base.InitWithJson(json);
            this.CallSign = (string)json["call_sign"];
            this.Slogan = (string)json["slogan"];
            this.Band = (string)json["band"];
            this.Frequency = (string)json["frequency"];
            // These boolean casts throw if "has_song" or "has_schedule" is missing, failing the
            // whole station parse.
            this.HasSong = (bool)json["has_song"];
            this.HasSchedule = (bool)json["has_schedule"];
            this.Song = (string)json["current_song"];
            this.Artist = (string)json["current_artist"];
        }
    }
}
