// Stand-in for the Unity engine: PlayerPrefs, kept in a file under persistentDataPath so that saved
// values outlive a restart. Changes reach the disk on Save() and when the application quits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class PlayerPrefsException : Exception { public PlayerPrefsException(string m) : base(m) { } }

    public static class PlayerPrefs
    {
        // each value keeps its kind, as a value set as an int reads back as 0 through GetFloat
        static readonly Dictionary<string, (char kind, string value)> data = new Dictionary<string, (char, string)>();
        /// <summary>
        /// The file sits under persistentDataPath here, unlike Unity, which keeps PlayerPrefs in
        /// the registry on Windows, in a plist on macOS and in a file under the user's config
        /// folder on Linux.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        public static void SetInt(string key, int value) => data[key] = ('i', value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => data[key] = ('f', value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => data[key] = ('s', value ?? "");

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue)
            => data.TryGetValue(key, out var v) && v.kind == 'i' ? int.Parse(v.value, CultureInfo.InvariantCulture) : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue)
            => data.TryGetValue(key, out var v) && v.kind == 'f' ? float.Parse(v.value, CultureInfo.InvariantCulture) : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue)
            => data.TryGetValue(key, out var v) && v.kind == 's' ? v.value : defaultValue;

        public static bool HasKey(string key) => data.ContainsKey(key);
        public static void DeleteKey(string key) => data.Remove(key);
        public static void DeleteAll() => data.Clear();

        /// <summary>One line per key: kind, key and value, each escaped so tabs and newlines survive.</summary>
        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var kv in data) sb.Append(kv.Value.kind).Append('\t').Append(Esc(kv.Key)).Append('\t').Append(Esc(kv.Value.value)).Append('\n');
            File.WriteAllText(FilePath, sb.ToString());
        }

        internal static void Load()
        {
            data.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var p = line.Split('\t');
                if (p.Length != 3 || p[0].Length != 1) continue;
                data[Unesc(p[1])] = (p[0][0], Unesc(p[2]));
            }
        }

        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unesc(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }
}
