// Stand-in for Silverlight's System.IO.IsolatedStorage.IsolatedStorageSettings: the settings that the phone keeps
// between runs, saved as a file in an isolated-store folder under the working directory.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// Keeps settings in a dictionary, loaded from a JSON file on first access; Save writes each
    /// value's ToString text, so after a restart every value reads back as a string, whereas the
    /// phone keeps its type.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        static readonly string FilePath = Path.Combine("IsolatedStore", "ApplicationSettings.json");
        static IsolatedStorageSettings applicationSettings;

        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (applicationSettings == null)
                {
                    applicationSettings = new IsolatedStorageSettings();
                    if (File.Exists(FilePath))
                    {
                        foreach (KeyValuePair<string, string> pair in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)))
                        {
                            applicationSettings.values.Add(pair.Key, pair.Value);
                        }
                    }
                }
                return applicationSettings;
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }

        public ICollection<string> Keys
        {
            get { return values.Keys; }
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        public bool Remove(string key)
        {
            return values.Remove(key);
        }

        public void Clear()
        {
            values.Clear();
        }

        public void Save()
        {
            Dictionary<string, string> saved = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> pair in values)
            {
                saved.Add(pair.Key, pair.Value.ToString());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(saved));
        }
    }
}
