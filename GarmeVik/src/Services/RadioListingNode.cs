using Newtonsoft.Json.Linq;

namespace GarmeVik.Services
{
    /// <summary>
    /// Base listing for a station, show or topic as returned by a describe reply.
    /// </summary>
    public class RadioListingNode : RadioNodeBase
    {
        /// <summary>
        /// Description of this listing
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Language of this listing
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// Location (city, country) of this listing
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Twitter ID of this listing
        /// </summary>
        public string TwitterId { get; set; }

        /// <summary>
        /// Genre name of this listing (if the listing is a show)
        /// </summary>
        public string GenreName { get; set; }

        /// <summary>
        /// Whether this listing is local to the user
        /// </summary>
        public bool IsLocal { get; private set; }

        /// <summary>
        /// Overridden by each listing kind; the base property is only set through its private
        /// setter, which is never called here, so it stays null.
        /// </summary>
        public virtual string Subtitle { get; private set; }

        public override void InitWithJson(JObject json)
        {
            base.InitWithJson(json);
            this.Title = ((string)json["name"]);
            this.ImageUrl = (string)json["logo"];
            if (json["is_preset"] != null)
            {
                // Unlike guide nodes, this key is read as a JSON boolean, and the cast throws if
                // it holds a non-boolean string.
                this.IsPreset = (bool)json["is_preset"];
                this.CanBePreset = true;
            }
            else
            {
                this.CanBePreset = false;
            }
            this.Description = (string)json["description"];
            this.Language = (string)json["language"];
            this.Location = (string)json["location"];
            this.TwitterId = (string)json["twitter_id"];
            this.GenreName = (string)json["genre_name"];
        }

        /// <summary>
        /// Copies the fields common to a guide entry so a listing can be shown before its describe
        /// reply arrives; a null node leaves this listing unchanged.
        /// </summary>
        public void InitWithGuideNode(RadioGuideNode node)
        {
            if (node == null)
            {
                return;
            }
            this.Url = node.Url;
            this.GuideId = node.GuideId;
            this.ImageUrl = node.ImageUrl;
            this.Title = node.Title;
            this.CanBePreset = node.CanBePreset;
            this.IsPreset = node.IsPreset;
            this.IsLocal = node.IsLocal;
        }
    }
}
