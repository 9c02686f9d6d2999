/*
 * Turns a describe response into one listing plus lists of schedule, related and topic nodes,
 * dispatching on each body entry's key. The listing's concrete type is chosen from the element
 * name of its first child. CurrentProgram searches the parsed schedule for the entry airing now.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GarmeVik.Services
{
    public class RadioGuideDescribeResponse
    {
        public RadioListingNode Listing { get; set; }
        public List<RadioScheduleNode> Schedule { get; set; }
        public List<RadioGuideNode> Related { get; set; }
        public List<RadioGuideNode> Topics { get; set; }

        public RadioGuideDescribeResponse()
        {
            Schedule = new List<RadioScheduleNode>();
            Related = new List<RadioGuideNode>();
            Topics = new List<RadioGuideNode>();
        }

        /// <summary>
        /// Returns the first schedule entry whose time window contains the present moment, or null
        /// when no entry does or the schedule is empty.
        /// </summary>
        public RadioScheduleNode CurrentProgram
        {
            get
            {
                foreach (RadioScheduleNode node in Schedule)
                {
                    if (node.IsCurrent)
                    {
                        return node;
                    }
                }
                return null;
            }
        }

        public void LoadJson(JObject json)
        {
            // The lists are not cleared here, so loading a second response appends to the entries
            // already held.
            foreach (JToken child in json["body"].Children())
            {
                switch((string)child["key"])
                {
                    case "listing":
                        // Only the first child of the listing entry is read, and any further
                        // children are ignored.
                        var tok = child["children"][0];
                        switch ((string)tok["element"])
                        {
                            case "show":
                                this.Listing = RadioNodeBase.FromJson<RadioShowListingNode>(tok.Value<JObject>());
                                break;
                            case "topic":
                                this.Listing = RadioNodeBase.FromJson<RadioTopicListingNode>(tok.Value<JObject>());
                                break;
                            case "station":
                            // Elements other than show and topic, including a missing element,
                            // fall back to a station listing.
                            default:
                                this.Listing = RadioNodeBase.FromJson<RadioStationListingNode>(tok.Value<JObject>());
                                break;
                        }
                        break;
                    case "recommendations":
                        JsonArrayToList<RadioGuideNode>(child["children"].Value<JArray>(), this.Related);
                        break;
                    case "topics":
                        JsonArrayToList<RadioGuideNode>(child["children"].Value<JArray>(), this.Topics);
                        break;
                    case "schedules":
                        JsonArrayToList<RadioScheduleNode>(child["children"].Value<JArray>(), this.Schedule);
                        break;
                }
            }
        }

        /// <summary>
        /// Appends one node of type T per array element, in array order, to the caller's list.
        /// </summary>
        private void JsonArrayToList<T>(JArray json, List<T> list) where T : RadioNodeBase, new()
        {
            foreach (JToken child in json.Children())
            {
                list.Add(RadioNodeBase.FromJson<T>(child.Value<JObject>()));
            }
        }
    }
}
