/*
 * Extends a listing with show data. The title comes from the "title" field, overriding the value
 * set by the base, hosts come from a semicolon-separated string, and the subtitle is the location.
 */
using System;
using Newtonsoft.Json.Linq;

namespace GarmeVik.Services
{
    public class RadioShowListingNode : RadioListingNode
    {
        public string[] Hosts { get; private set; }
        public bool HasTopics { get; private set; }

        public override string Subtitle
        {
            get
            {
                return this.Location;
            }
        }

        public override void InitWithJson(JObject json)
        {
            base.InitWithJson(json);
            this.Title = (string)json["title"];
            string hosts = (string)json["hosts"];
            if (hosts != null)
            {
                this.Hosts = hosts.Split(new char[] {';'});
            }
            else
            {
                // A missing hosts field gives an empty array, so Hosts is never null after
                // initialization.
                this.Hosts = new string[0];
            }
            this.HasTopics = (bool)json["has_topics"];
        }
    }
}
