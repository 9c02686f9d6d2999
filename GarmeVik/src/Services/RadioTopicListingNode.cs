using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GarmeVik.Services
{
    /// <summary>
    /// A single topic (episode) of a show, titled by "title" rather than "name".
    /// </summary>
    public class RadioTopicListingNode : RadioListingNode
    {
        /// <summary>
        /// List of hosts participating in this topic
        /// </summary>
        public string[] Hosts { get; private set; }

        /// <summary>
        /// ID of show for this topic
        /// </summary>
        public string ShowId { get; private set; }

        /// <summary>
        /// Title of show for this topic
        /// </summary>
        public string ShowTitle { get; private set; }

        /// <summary>
        /// A topic is subtitled by the name of its show.
        /// </summary>
        public override string Subtitle
        {
            get
            {
                return this.ShowTitle;
            }
        }

        public override void InitWithJson(JObject json)
        {
            base.InitWithJson(json);
            this.Title = (string)json["title"];
            this.ShowId = (string)json["show_id"];
            this.ShowTitle = (string)json["show_title"];
            string hosts = (string)json["hosts"];
            if (hosts != null)
            {
                // Hosts are ';'-separated, so "A;B" gives ["A", "B"]; spaces around names are
                // kept.
                this.Hosts = hosts.Split(new char[] { ';' });
            }
            else
            {
                // An empty array rather than null, so callers can enumerate Hosts without
                // checking.
                this.Hosts = new string[0];
            }
        }
    }
}
