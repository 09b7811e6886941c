// Stand-in for Unity's UnityEngine.PlayerPrefs (engine not rebuilt): ints, floats and strings kept in
// playerprefs.json under Application.persistentDataPath; read on first use and again whenever that folder
// changes, written on every change, so values (such as a signed-in token) last from one start to the next.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        private static readonly object Gate = new object();
        private static Store store;
        private static string loadedFolder;

        private static string FilePath(string folder) => Path.Combine(folder, "playerprefs.json");

        // Callers hold Gate.
        private static Store Current()
        {
            string folder = Application.persistentDataPath;
            if (store != null && loadedFolder == folder) return store;
            loadedFolder = folder;
            store = null;
            string file = FilePath(folder);
            if (File.Exists(file))
            {
                try { store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(file)); }
                catch (JsonException e) { Debug.LogWarning("[PlayerPrefs] Unreadable " + file + ": " + e.Message); }
            }
            store = store ?? new Store();
            return store;
        }

        private static void Write()
        {
            Directory.CreateDirectory(loadedFolder);
            File.WriteAllText(FilePath(loadedFolder), JsonConvert.SerializeObject(store, Formatting.Indented));
        }

        private static void Set<T>(string key, T value, Dictionary<string, T> into)
        {
            var s = Current();
            s.ints.Remove(key);
            s.floats.Remove(key);
            s.strings.Remove(key);
            into[key] = value;
            // Each change is written to the file at once, whereas Unity keeps changes in memory
            // until Save or quit.
            Write();
        }

        public static void SetInt(string key, int value) { lock (Gate) Set(key, value, Current().ints); }
        public static void SetFloat(string key, float value) { lock (Gate) Set(key, value, Current().floats); }
        public static void SetString(string key, string value) { lock (Gate) Set(key, value ?? "", Current().strings); }

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (Gate) return Current().ints.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            lock (Gate) return Current().floats.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (Gate) return Current().strings.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static bool HasKey(string key)
        {
            lock (Gate)
            {
                var s = Current();
                return s.ints.ContainsKey(key) || s.floats.ContainsKey(key) || s.strings.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (Gate)
            {
                var s = Current();
                if (s.ints.Remove(key) | s.floats.Remove(key) | s.strings.Remove(key)) Write();
            }
        }

        public static void DeleteAll()
        {
            lock (Gate)
            {
                Current();
                store = new Store();
                Write();
            }
        }

        public static void Save()
        {
            lock (Gate)
            {
                Current();
                Write();
            }
        }
    }
}
