/*
 * Builds a page of guide entries from a JSON response. The head title is lowercased, or empty when
 * missing, and each body element becomes one RadioGuideNode; each load replaces the earlier node
 * list and url.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GarmeVik.Services
{
    public class RadioGuidePage
    {
        public IList<RadioGuideNode> Nodes { get; set; }
        public String Title { get; set; }
        public String Url { get; set; }

        public void LoadJson(JObject json, String url)
        {
            this.Title = ((string)json["head"]["title"]) != null ? ((string)json["head"]["title"]).ToLower() : "";
            this.Url = url;
            this.Nodes = new List<RadioGuideNode>();
            foreach (JToken child in json["body"].Children())
            {
                this.Nodes.Add(RadioNodeBase.FromJson<RadioGuideNode>(child.Value<JObject>()));
            }
        }
    }
}
