/*
 * Rebuilds a string lookup table from the body entries of a JSON response, keeping only the
 * key/value children of the entry keyed "strings".
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GarmeVik.Services
{
    public class RadioGuideConfig
    {
        private Dictionary<string, string> _locale = new Dictionary<string, string>();
        public Dictionary<string, string> Locale { get { return _locale; } }

        public void LoadJson(JObject json)
        {
            // Clearing first makes each load replace the earlier table rather than merge with it.
            _locale.Clear();

            foreach (JToken child in json["body"].Children())
            {
                switch ((string)child["key"])
                {
                    case "time":
                        break;

                    case "strings":
                        foreach (JToken element in child["children"].Children())
                        {
                            // Dictionary.Add throws if the same key appears twice in the response.
                            _locale.Add((string)element["key"], (string)element["value"]);
                        }
                        break;
                }
            }
        }
    }
}
