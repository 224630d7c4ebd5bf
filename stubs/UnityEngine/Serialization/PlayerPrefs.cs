// Stand-in for UnityEngine.PlayerPrefs: key/value preferences kept in a file "prefs" (JSON) under
// Application.persistentDataPath, written by Save() and on quitting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        sealed class Entry
        {
            public string type;
            public string value;
        }

        static Dictionary<string, Entry> s_Values;
        static bool s_Dirty;
        static readonly object s_Lock = new object();

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs");

        static Dictionary<string, Entry> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, Entry>();
                try
                {
                    if (File.Exists(FilePath))
                        s_Values = JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, Entry>();
                }
                catch (Exception e)
                {
                    Debug.LogWarning("PlayerPrefs could not be read: " + e.Message);
                }
                return s_Values;
            }
        }

        static void Set(string key, string type, string value)
        {
            // Any thread may call in here under one lock, whereas Unity allows PlayerPrefs only on
            // the main thread.
            lock (s_Lock)
            {
                Values[key] = new Entry { type = type, value = value };
                s_Dirty = true;
            }
        }

        static Entry Get(string key)
        {
            lock (s_Lock) return Values.TryGetValue(key, out Entry e) ? e : null;
        }

        public static void SetInt(string key, int value) => Set(key, "int", value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, "float", value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "string", value ?? "");

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue)
        {
            Entry e = Get(key);
            return e != null && e.type == "int" && int.TryParse(e.value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        }

        public static float GetFloat(string key) => GetFloat(key, 0f);

        public static float GetFloat(string key, float defaultValue)
        {
            Entry e = Get(key);
            return e != null && e.type == "float" && float.TryParse(e.value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
        }

        public static string GetString(string key) => GetString(key, "");

        public static string GetString(string key, string defaultValue)
        {
            Entry e = Get(key);
            return e != null && e.type == "string" ? e.value : defaultValue;
        }

        public static bool HasKey(string key) => Get(key) != null;

        public static void DeleteKey(string key)
        {
            lock (s_Lock)
            {
                if (Values.Remove(key)) s_Dirty = true;
            }
        }

        public static void DeleteAll()
        {
            lock (s_Lock)
            {
                Values.Clear();
                s_Dirty = true;
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (!s_Dirty || s_Values == null) return;
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(s_Values, Formatting.Indented));
                File.Move(tmp, FilePath, true);
                s_Dirty = false;
            }
        }

        internal static void SaveOnQuit()
        {
            try { Save(); }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs could not be saved: " + e.Message); }
        }
    }
}
