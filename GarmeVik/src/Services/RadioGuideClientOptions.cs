/*
 * Reads two display flags from a JSON response whose first body entry holds a Base64 options
 * string. LoadJson decodes that string through Decoders.DecodeAlphabetCipher and then scans it for
 * key=value pairs.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using GarmeVik.Utils;

namespace GarmeVik.Services
{
    public class RadioGuideClientOptions
    {
        public bool ShowAds { get; private set; }
        public bool ShowAlbumArt { get; private set; }

        public void LoadJson(JObject json)
        {
            string cipher = (string)json["body"][0]["options"];
            byte[] cipherData = Convert.FromBase64String(cipher);
            cipher = Decoders.DecodeAlphabetCipher(cipherData);

            // Each match is one pipe-separated pair, with group 1 as the key and group 2 as the
            // value, which may be empty; for example "albumart.enabled=true|x=" yields two
            // matches.
            Regex r = new Regex(@"([^|=]+)=([^|]*)");
            MatchCollection m = r.Matches(cipher);

            for (int i = 0; i < m.Count; i++)
            {
                if ("bannerads.enabled" == m[i].Groups[1].Value)
                {
                    this.ShowAds = m[i].Groups[2].Value == "true";
                }
                else if ("albumart.enabled" == m[i].Groups[1].Value)
                {
                    this.ShowAlbumArt = m[i].Groups[2].Value == "true";
                }
            }
        }
    }
}
