/*
 * Represents one timed program, parsed with an en-US start time and a duration in seconds, and
 * derives its air-time text and whether it is upcoming or on air.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Newtonsoft.Json.Linq;
using GarmeVik.Utils;
using System.Globalization;

namespace GarmeVik.Services
{
    public class RadioScheduleNode : RadioNodeBase
    {
        public int Duration { get; set; }
        public DateTime Start { get; set; }

        public String AirTime => Start.ToShortTimeString() + " - " + Start.AddSeconds(Duration).ToShortTimeString();

        public bool IsFuture => (DateTime.Now < Start);

        /// <summary>
        /// Both bounds are exclusive: for a start of 14:00 and a duration of 5400, the program is
        /// current only strictly between 14:00 and 15:30.
        /// </summary>
        public bool IsCurrent => (Start < DateTime.Now) && (DateTime.Now < Start.AddSeconds(Duration));

        public override void InitWithJson(JObject json)
        {
            base.InitWithJson(json);
            this.Title = (string)json["text"];
            this.ImageUrl = (string)json["image"];
            this.Url = (string)json["URL"];

            try
            {
                this.Duration = int.Parse((string)json["duration"]);
                this.Start = DateTime.Parse((string)json["start"], new CultureInfo("en-US"));
            }
            catch (Exception e)
            {
                // If either field fails to parse, both are reset, so Start becomes
                // DateTime.MinValue and the entry is never current or future.
                Log.WriteLine("Error parsing schedule node: {0}", e);
                this.Duration = 0;
                this.Start = new DateTime();
            }
        }
    }
}
