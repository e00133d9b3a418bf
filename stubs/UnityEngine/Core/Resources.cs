// Stand-in for the Unity engine: Resources, read from the Resources folder beside the program
// (src/Resources, copied to the output). A missing asset is null. Loaded assets are kept, so a second
// load gives the same object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        static readonly Dictionary<Type, string[]> extensions = new Dictionary<Type, string[]>
        {
            { typeof(AudioClip), new[] { ".wav" } },
            { typeof(Texture2D), new[] { ".png", ".jpg" } },
            { typeof(TextAsset), new[] { ".txt", ".json", ".bytes", ".csv" } },
        };

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type type)
        {
            foreach (var ext in Exts(type))
            {
                var file = Path.Combine(Root, path.Replace('\\', '/') + ext);
                if (File.Exists(file)) return Get(file, type);
            }
            return null;
        }

        /// <summary>Every asset of the type in the folder and all folders below it.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path.Replace('\\', '/'));
            if (!Directory.Exists(dir)) return new T[0];
            var exts = Exts(typeof(T));
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (T)Get(f, typeof(T))).Where(a => a != null).ToArray();
        }

        /// <summary>
        /// Does nothing here, and the cache keeps the asset, so a later Load gives the same object
        /// back. Unity frees the asset's memory.
        /// </summary>
        public static void UnloadAsset(Object o) { }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }

        static string[] Exts(Type t)
        {
            foreach (var kv in extensions) if (t.IsAssignableFrom(kv.Key) || kv.Key.IsAssignableFrom(t)) return kv.Value;
            return new string[0];
        }

        static Object Get(string file, Type type)
        {
            string key = type.Name + "|" + file;
            if (cache.TryGetValue(key, out var o) && o) return o;
            Object a = null;
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".wav" && type.IsAssignableFrom(typeof(AudioClip))) a = AudioClip.LoadWav(file);
            else if ((ext == ".png" || ext == ".jpg") && type.IsAssignableFrom(typeof(Texture2D))) a = Texture2D.LoadImageFile(file);
            else if (type.IsAssignableFrom(typeof(TextAsset))) a = new TextAsset(File.ReadAllText(file));
            if (a == null) return null;
            a.name = Path.GetFileNameWithoutExtension(file);
            cache[key] = a;
            return a;
        }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        /// <summary>
        /// Here this is the UTF-8 encoding of the text read from the file, so binary content does
        /// not survive. Unity gives the file's raw bytes.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
        public override string ToString() => text;
    }
}
