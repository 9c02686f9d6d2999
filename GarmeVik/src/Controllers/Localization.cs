/*
 * Supplies localized strings by key. The constructor fills a dictionary from a bundled JSON file,
 * and LoadFromService later adds or overwrites entries from the service config with HTML tags
 * removed. Each load raises PropertyChanged for "L" on the UI dispatcher; since L returns the
 * instance itself, bindings through L read their indexed strings again. The indexer falls back to
 * the key when a string is missing or empty.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using GarmeVik.Services;
using GarmeVik.Utils;
using System.Windows.Resources;

namespace GarmeVik.Controllers
{
    public class Localization : INotifyPropertyChanged
    {
        private static readonly string DEFAULT_LOCALE_PATH = "Assets/Json/default.lng.json";
        /// <summary>
        /// Removes everything from a "&lt;" to the next "&gt;", e.g. "&lt;b&gt;Play&lt;/b&gt; now"
        /// becomes "Play now".
        /// </summary>
        private static readonly Regex CONTENT_FILTER_PATTERN = new Regex("<[^>]*>",
                                                                         RegexOptions.IgnoreCase);
        /// <summary>
        /// Static, so every instance shares one dictionary, and LoadDefault in any new instance
        /// clears it, dropping strings loaded from the service.
        /// </summary>
        private static Dictionary<string, string> _locale = new Dictionary<string, string>();

        public Localization()
        {
            LoadDefault();
        }

        public void LoadFromService()
        {
            // Entries from the service replace bundled ones with the same key; keys missing from
            // the service keep their bundled text.
            RenlaLixService.GetConfig( config => {
                foreach (KeyValuePair<string, string> k in config.Locale) {
                    _locale[k.Key] = FilterHTML(k.Value);
                }
                OnPropertyChanged("L");
                Log.WriteLine("{0} localized strings", _locale.Count);
            }, null);
        }

        String FilterHTML(String src)
        {
            return CONTENT_FILTER_PATTERN.Replace(src, "");
        }

        void LoadDefault()
        {
            StreamResourceInfo resource = Application.GetResourceStream(new Uri(DEFAULT_LOCALE_PATH, UriKind.Relative));
            if (resource == null) {
                Log.WriteLine("Default localization file is not found");
                return;
            }
            using StreamReader reader = new StreamReader(resource.Stream);

            JObject m = JObject.Parse(reader.ReadToEnd());
            var i = m.GetEnumerator();
            _locale.Clear();
            while (i.MoveNext()) {
                // Each JSON property's value is read as a string under the property name.
                _locale.Add(i.Current.Key, i.Current.Value.Value<String>());
            }
            OnPropertyChanged("L");
            Log.WriteLine("Loaded {0} localized strings", _locale.Count);
        }

        public String Test
        {
            get { return "Test"; }
        }

        public Localization L
        {
            get { return this; }
        }

        /// <summary>
        /// Null returns "", and a missing or empty entry returns the key itself, so an unknown key
        /// shows up as its own name on screen.
        /// </summary>
        public String this[String key]
        {
            get {
                if (key == null) {
                    return "";
                }
                if (_locale.ContainsKey(key)) {
                    if (!String.IsNullOrEmpty(_locale[key])) {
                        return _locale[key];
                    } else {
                        return key;
                    }
                }
                return key;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String property)
        {
            if (PropertyChanged != null) {
                Deployment.Current.Dispatcher.BeginInvoke(() => PropertyChanged(this, new PropertyChangedEventArgs(property)));
            }
        }
    }
}
