/*
 * Holds one audio stream entry, which FromJson builds from a JSON object's "url", "bitrate",
 * "media_type" and "is_direct" keys.
 */
using System;
using Newtonsoft.Json.Linq;

namespace GarmeVik.Services
{
    public class RadioAudioElement
    {
        public String Url { get; set; }
        public int    Bitrate { get; set; }
        public String MediaType { get; set; }
        public bool   IsDirect { get; set; }

        /// <summary>
        /// Url and MediaType come out null when their keys are absent, rather than throwing.
        /// </summary>
        public static RadioAudioElement FromJson(JObject json)
        {
            // The int and bool casts throw when "bitrate" or "is_direct" is missing.
            return new RadioAudioElement
            {
                Url = (string)json["url"],
                Bitrate = (int)json["bitrate"],
                MediaType = (string)json["media_type"],
                IsDirect = (bool)json["is_direct"]
            };
        }
    }
}
