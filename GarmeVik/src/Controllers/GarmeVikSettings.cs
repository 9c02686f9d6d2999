/*
 * Persists the app's preferences as one object in isolated-storage application settings under the
 * key "settings". Load returns the stored instance or a new one with defaults, and Save writes the
 * instance back.
 */
using System.IO.IsolatedStorage;
using GarmeVik.Services;

namespace GarmeVik.Controllers
{
    public class GarmeVikSettings
    {
        public bool PlayWhenTheScreenIsLocked { get; set; }

        public bool IsFirstRun { get; set; }

        public RadioGuideNode LastPlayed { get; set; }

        public bool WasPlaying { get; set; }

        public bool EnableLogging { get; set; }

        public bool DisplayAds { get; set; }

        public bool UseFmTuner { get; set; }

        public bool UseLocation { get; set; }

        public bool DisableAutolock { get; set; }

        /// <summary>
        /// Defaults for a first run. LastPlayed and WasPlaying are not set here, so they start as
        /// null and false.
        /// </summary>
        public GarmeVikSettings()
        {
            IsFirstRun = true;
            PlayWhenTheScreenIsLocked = false;
            EnableLogging = true;
            DisplayAds = true;
            UseFmTuner = false;
            UseLocation = false;
            DisableAutolock = false;
        }

        public void Save()
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            // The dictionary entry is replaced before persisting, so the in-memory settings hold
            // this instance even if the write below fails.
            settings["settings"] = this;

            try
            {
                settings.Save();
            }
            catch (IsolatedStorageException e)
            {
                // A storage failure is only logged and not rethrown, so callers cannot tell that
                // the save did not persist.
                GarmeVik.Utils.Log.WriteLine("Error saving settings: {0}", e);
            }
        }

        public static GarmeVikSettings Load()
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            GarmeVikSettings ret;
            // If no entry exists, or it is not a GarmeVikSettings, Load returns a fresh default
            // instance without storing it.
            if (!settings.TryGetValue<GarmeVikSettings>("settings", out ret))
            {
                ret = new GarmeVikSettings();
            }
            return ret;
        }
    }
}
