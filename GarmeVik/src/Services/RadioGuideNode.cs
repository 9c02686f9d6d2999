/*
 * Models one entry of a radio guide tree, built from a JSON object by InitWithJson. InitWithJson
 * fills the display fields, parses nested children recursively and then classifies the entry. The
 * classification depends on the child count, so children are parsed before the type is chosen.
 * Flatten turns a list of parsed entries into a single list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Microsoft.Phone.Controls;
using ImageTools;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows;

namespace GarmeVik.Services
{
    public class RadioGuideNode : RadioNodeBase
    {
        public String Key { get; private set; }
        public String Subtitle { get; set; }
        public String StationId { get; set; }
        public double FmFrequency { get; set; }
        public bool IsLocal { get; private set; }

        /// <summary>
        /// Guide ids starting with "e" mark streams and those starting with "u" mark custom URLs;
        /// for a stream, ContentGuideId uses the station id instead.
        /// </summary>
        public bool IsStream => !String.IsNullOrEmpty(GuideId) && GuideId.StartsWith("e");
        public bool IsCustomUrl => !String.IsNullOrEmpty(GuideId) && GuideId.StartsWith("u");
        public String ContentGuideId => (IsStream) ? StationId : GuideId;

        public IList<RadioGuideNode> Children { get; set; }
        public RadioGuideNodeType Type { get; set; }

        /// <summary>
        /// Expands only one level, with each entry followed by its direct children: for [A(with B,
        /// C), D] the result is A, B, C, D, and any grandchildren are left out. Children must be
        /// non-null, which InitWithJson guarantees.
        /// </summary>
        public static IList<RadioGuideNode> Flatten(IList<RadioGuideNode> source)
        {
            IList<RadioGuideNode> results = new List<RadioGuideNode>();
            foreach (RadioGuideNode node in source)
            {
                results.Add(node);
                foreach (RadioGuideNode child in node.Children)
                {
                    results.Add(child);
                }
            }
            return results;
        }

        public override void InitWithJson(JObject json)
        {
            base.InitWithJson(json);
            this.ImageUrl = (string)json["image"];
            this.Title = (string)json["text"];

            if (json["is_preset"] != null)
            {
                // this piece is a little round-about, but there is no implicit JToken conversion to bool
                this.CanBePreset = true;
                this.IsPreset = ((string)json["is_preset"]) == "true";
            }
            else
            {
                this.CanBePreset = false;
            }
            this.Subtitle = (string)json["subtext"];
            this.Key = (string)json["key"];
            // A missing station_id still yields "s", since concatenating null adds nothing.
            this.StationId = "s" + (string)json["station_id"];
            this.IsLocal = ((string)json["is_local"]) == "true";

            double fmFreq = 0.0;
            // Frequency is kept only for local FM entries without an hd field; otherwise, or if
            // the text does not parse, FmFrequency stays 0.
            if (json["frequency"] != null && "fm" == (string)json["band"] && this.IsLocal && json["hd"] == null)
            {
                Double.TryParse((string)json["frequency"], out fmFreq);
            }
            this.FmFrequency = fmFreq;

            // Parse Children
            this.Children = new List<RadioGuideNode>();
            JToken curTok = json["children"];
            if (curTok != null)
            {
                foreach (JToken child in curTok.Children())
                {
                    this.Children.Add(RadioNodeBase.FromJson<RadioGuideNode>(child.Value<JObject>()));
                }
            }

            // Guide Node Type
            string json_type = (string)json["type"];
            switch (json_type)
            {
                // A link whose item is "url" is playable and so counts as audio, while other links
                // get a lowercased title.
                case "link":
                    if ((string)json["item"] == "url")
                    {
                        this.Type = RadioGuideNodeType.Audio;
                    }
                    else
                    {
                        this.Title = this.Title == null ? null : this.Title.ToLower(); this.Type = RadioGuideNodeType.Link;
                    }
                    break;
                case "audio":
                    this.Type = RadioGuideNodeType.Audio;
                    break;
                // Untyped entries are None without a title, Text with a title but no children, and
                // Group with a lowercased title when they have children.
                default:
                    if (String.IsNullOrEmpty(this.Title))
                    {
                        Type = RadioGuideNodeType.None;
                    }
                    else if (this.Children.Count == 0)
                    {
                        this.Type = RadioGuideNodeType.Text; 
                    }
                    else
                    {
                        this.Title = this.Title.ToLower(); this.Type = RadioGuideNodeType.Group;
                    }
                    break;
            }
        }
    }
}
