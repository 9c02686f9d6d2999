/*
 * Holds objects by key in one static dictionary shared by all callers; Put overwrites and Get
 * returns null for an unknown key.
 */
using System.Collections.Generic;

namespace GarmeVik.Utils
{
    public static class DataPocket
    {
        private static Dictionary<string, object> data = new Dictionary<string, object>();

        public static void Put(string key, object value)
        {
            if (data.ContainsKey(key))
            {
                data.Remove(key);
            }
            data.Add(key, value);
        }

        public static T Get<T>(string key) where T : class
        {
            if (data.ContainsKey(key))
            {
                // Throws if the stored object is not a T.
                return (T)data[key];
            }
            return null;
        }
    }
}
