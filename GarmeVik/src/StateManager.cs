/*
 * Extension methods that store and read values by key in a phone page's State dictionary.
 */
using Microsoft.Phone.Controls;

namespace GarmeVik
{
    public static class StateManager
    {
        public static void SaveState(this PhoneApplicationPage phoneApplicationPage, string key, object value)
        {
            // Removing first makes Add overwrite instead of throwing on a duplicate key.
            if (phoneApplicationPage.State.ContainsKey(key))
            {
                phoneApplicationPage.State.Remove(key);
            }
            phoneApplicationPage.State.Add(key, value);
        }

        public static T LoadState<T>(this PhoneApplicationPage phoneApplicationPage, string key) where T : class
        {
            if (phoneApplicationPage.State.ContainsKey(key))
            {
                // A stored value of another type makes this cast throw; a missing key gives null.
                return (T)phoneApplicationPage.State[key];
            }
            return null;
        }
    }
}
