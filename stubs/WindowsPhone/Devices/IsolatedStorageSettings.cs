// Stand-in of the phone's IsolatedStorageSettings: the application's settings dictionary, saved with
// DataContractSerializer (known types = the values' types) to a file in the real isolated store and
// read back on the next start, as the phone does.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The phone's IsolatedStorageSettings is a full dictionary with Add, Remove, Contains, Clear,
    /// Count, Keys and Values, but this stub offers only the indexer, TryGetValue and Save.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        internal const string FileName = "__ApplicationSettings";
        private static readonly object _lock = new object();
        private static IsolatedStorageSettings _application;
        private readonly Dictionary<string, object> _values;

        private IsolatedStorageSettings(Dictionary<string, object> values)
        {
            _values = values;
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get {
                lock (_lock) {
                    if (_application == null) {
                        _application = new IsolatedStorageSettings(Load());
                    }
                    return _application;
                }
            }
        }

        public object this[string key]
        {
            get { lock (_values) { return _values[key]; } }
            set { lock (_values) { _values[key] = value; } }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            object o;
            lock (_values) {
                if (!_values.TryGetValue(key, out o)) {
                    value = default(T);
                    return false;
                }
            }
            value = (T)o;
            return true;
        }

        /// <summary>First line: the values' types; then the dictionary as DataContractSerializer XML.</summary>
        public void Save()
        {
            lock (_values) {
                Type[] known = _values.Values.Where(v => v != null).Select(v => v.GetType()).Distinct().ToArray();
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                using (var stream = store.OpenFile(FileName, FileMode.Create, FileAccess.Write)) {
                    byte[] line = Encoding.UTF8.GetBytes(string.Join("\t", known.Select(t => t.AssemblyQualifiedName)) + "\n");
                    stream.Write(line, 0, line.Length);
                    new DataContractSerializer(typeof(Dictionary<string, object>), known).WriteObject(stream, _values);
                }
            }
        }

        private static Dictionary<string, object> Load()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {
                if (!store.FileExists(FileName)) {
                    return new Dictionary<string, object>();
                }
                using (var stream = store.OpenFile(FileName, FileMode.Open, FileAccess.Read)) {
                    var head = new List<byte>();
                    int b;
                    while ((b = stream.ReadByte()) >= 0 && b != '\n') {
                        head.Add((byte)b);
                    }
                    Type[] known = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(n => Type.GetType(n, true)).ToArray();
                    return (Dictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>), known).ReadObject(stream);
                }
            }
        }

        /// <summary>Host only: the next ApplicationSettings is read from the store again.</summary>
        internal static void Forget()
        {
            lock (_lock) { _application = null; }
        }
    }
}
