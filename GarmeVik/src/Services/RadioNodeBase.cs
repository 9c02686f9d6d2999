using System;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace GarmeVik.Services
{
    //
    // A few different types of radio guide nodes that come in various orders that all have a few separate purposes,
    // such as presets or basic browse nodes
    //
    public class RadioNodeBase : BaseNode
    {
        protected string _imageUrl;

        public bool IsPreset { get; set; }

        public bool CanBePreset { get; set; }

        public string GuideId { get; set; }

        public override string ToString()
        {
            return string.Format("[{0}] {1}", GuideId, Title);
        }
        
        //
        // Image url, stored without the small/square suffix
        //
        public string ImageUrl
        {
            get
            {
                return _imageUrl;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    // A null or empty value is stored as "", so the getter never returns null and
                    // HasImage is false.
                    _imageUrl = "";
                }
                else
                {
                    // Any "q.png" or "s.png" suffix is removed so one base url is stored. For
                    // example "a123q.png" becomes "a123.png".
                    _imageUrl = value.Replace("q.png", ".png").Replace("s.png", ".png");
                }
            }
        }

        public bool HasImage
        {
            get
            {
                return !String.IsNullOrEmpty(_imageUrl);
            }
        }
        
        //
        // Icon shown for category nodes on the home page
        //
        public string CategoryIcon { get; set; }

        public string SmallImageUrl
        {
            get
            {
                if (String.IsNullOrEmpty(_imageUrl))
                {
                    return "";
                }
                // Each ".png" in the base url is replaced, so "a123.png" becomes "a123s.png". A
                // url with no ".png" comes back unchanged.
                return _imageUrl.Replace(".png", "s.png");
            }
        }

        public string SquareImageUrl
        {
            get
            {
                if (String.IsNullOrEmpty(_imageUrl))
                {
                    return "";
                }
                return _imageUrl.Replace(".png", "q.png");
            }
        }

        //
        // Deserialize from renlalix json
        //
        public virtual void InitWithJson(JObject json)
        {
            // Missing JSON keys give null for GuideId or Url. A null Url makes OpenRadioGuideNode
            // ignore the node.
            GuideId = (string)json["guide_id"];
            Url = (string)json["URL"];
        }

        //
        // Create an object in one go
        //
        public static T FromJson<T>(JObject json) where T : RadioNodeBase, new()
        {
            // new T() then InitWithJson, so a subclass override of InitWithJson runs on the new
            // instance.
            T obj = new T();
            obj.InitWithJson(json);
            return obj;
        }
    }
}
