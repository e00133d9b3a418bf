// Stand-in for the Unity engine: Texture, Texture2D (pixels kept in memory, bottom row first), Sprite,
// ImageConversion (PNG/JPEG through StbImageWriteSharp, decoding through StbImageSharp) and ScreenCapture.
// There is no renderer: a screen capture is the blank frame the camera clears to.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        internal int w, h;
        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color32[] px;
        bool readable = true;
        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isReadable => readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive: " + width + "x" + height);
            w = width; h = height; format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            px = new Color32[width * height];
        }

        internal override Object CloneAsset()
        {
            var t = (Texture2D)base.CloneAsset();
            t.px = (Color32[])px.Clone();
            return t;
        }

        /// <summary>The pixels, which a texture uploaded with makeNoLongerReadable no longer has.</summary>
        internal Color32[] Pixels
        {
            get
            {
                if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
                return px;
            }
        }

        Color32 Store(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }

        static int Wrap(int i, int n, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Clamp) return Mathf.Clamp(i, 0, n - 1);
            int m = ((i % n) + n) % n;
            if (mode == TextureWrapMode.Repeat) return m;
            int period = ((i % (2 * n)) + 2 * n) % (2 * n);
            return period < n ? period : 2 * n - 1 - period;
        }

        public void SetPixel(int x, int y, Color color)
        {
            var p = Pixels;
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            p[y * w + x] = Store(color);
        }
        public Color GetPixel(int x, int y) => Pixels[Wrap(y, h, wrapMode) * w + Wrap(x, w, wrapMode)];

        public void SetPixels(Color[] colors)
        {
            var p = Pixels;
            if (colors == null || colors.Length != p.Length) throw new ArgumentException("Array size must be width*height (" + p.Length + ")");
            for (int i = 0; i < p.Length; i++) p[i] = Store(colors[i]);
        }
        public Color[] GetPixels()
        {
            var p = Pixels;
            var r = new Color[p.Length];
            for (int i = 0; i < p.Length; i++) r[i] = p[i];
            return r;
        }
        public void SetPixels32(Color32[] colors)
        {
            var p = Pixels;
            if (colors == null || colors.Length != p.Length) throw new ArgumentException("Array size must be width*height (" + p.Length + ")");
            for (int i = 0; i < p.Length; i++) p[i] = Store(colors[i]);
        }
        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>Uploads to the (absent) GPU; makeNoLongerReadable drops the pixels kept for scripts.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Apply only checks that the texture is readable and can drop readability. No mip
            // levels are built, so pixels exist only at full size, whereas Unity uploads to the
            // GPU and regenerates mipmaps when updateMipmaps is true.
            _ = Pixels;
            if (makeNoLongerReadable) readable = false;
        }

        /// <summary>Resources: a PNG or JPEG file as a texture, or null when it can't be read.</summary>
        internal static Texture2D LoadImageFile(string path)
        {
            try
            {
                var img = ImageResult.FromMemory(File.ReadAllBytes(path), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                var t = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, true);
                // Image files run top row first; textures keep the bottom row first.
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                    {
                        int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                        t.px[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                    }
                return t;
            }
            catch (Exception e)
            {
                Debug.LogError("Could not load image " + path + ": " + e.Message);
                return null;
            }
        }

        /// <summary>The pixels top row first, with 3 or 4 bytes each, as image files want them.</summary>
        internal byte[] TopDownBytes(int comps)
        {
            var p = Pixels;
            var b = new byte[w * h * comps];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = p[y * w + x];
                    int d = ((h - 1 - y) * w + x) * comps;
                    b[d] = c.r; b[d + 1] = c.g; b[d + 2] = c.b;
                    if (comps == 4) b[d + 3] = c.a;
                }
            return b;
        }

        /// <summary>A texture of one colour.</summary>
        internal static Texture2D Filled(int width, int height, TextureFormat fmt, Color32 c)
        {
            var t = new Texture2D(width, height, fmt, false);
            c = t.Store(c);
            for (int i = 0; i < t.px.Length; i++) t.px[i] = c;
            return t;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>pivot is given as a fraction of the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }

        /// <summary>In local units, around the pivot.</summary>
        public Bounds bounds => new Bounds(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
                                           new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int comps = tex.format == TextureFormat.RGB24 ? 3 : 4;
            var ms = new MemoryStream();
            new ImageWriter().WritePng(tex.TopDownBytes(comps), tex.width, tex.height,
                comps == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            var ms = new MemoryStream();
            new ImageWriter().WriteJpg(tex.TopDownBytes(3), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Mathf.Clamp(quality, 1, 100));
            return ms.ToArray();
        }
    }

    public static class ScreenCapture
    {
        static readonly List<string> pending = new List<string>();
        static (int w, int h, Color32 c) lastKey;
        static byte[] lastPng;

        static ScreenCapture()
        {
            Engine.EndOfFrame += WritePending;
            Engine.Resetting += pending.Clear;
        }

        /// <summary>Written at the end of the frame, as a PNG of the screen's size.</summary>
        public static void CaptureScreenshot(string filename) => pending.Add(filename);

        /// <summary>
        /// Returns one flat colour at screen size: the camera clear colour with full alpha, not the
        /// rendered frame Unity returns. A 1920x1080 screen and a blue main camera give 1920x1080
        /// blue pixels in RGB24.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture()
            => Texture2D.Filled(Screen.width, Screen.height, TextureFormat.RGB24, ClearColour());

        /// <summary>Nothing is drawn, so the frame is what the main camera clears to (black with no camera).</summary>
        static Color32 ClearColour()
        {
            var cam = Camera.main;
            if (!cam) { var all = Camera.allCameras; cam = all.Length > 0 ? all[0] : null; }
            var c = cam ? cam.backgroundColor : Color.black;
            c.a = 1f;
            return c;
        }

        static void WritePending()
        {
            if (pending.Count == 0) return;
            var key = (Screen.width, Screen.height, ClearColour());
            if (lastPng == null || !key.Equals(lastKey))
            {
                // The PNG is encoded again only when the screen size or clear colour has changed
                // since the last write, and is then reused for every pending file. Each file holds
                // a blank frame rather than what Unity would have drawn.
                lastPng = Texture2D.Filled(key.Item1, key.Item2, TextureFormat.RGB24, key.Item3).EncodeToPNG();
                lastKey = key;
            }
            foreach (var file in pending.ToArray())
            {
                try
                {
                    var path = Path.GetFullPath(file);
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllBytes(path, lastPng);
                }
                catch (Exception e) { Debug.LogError("Screenshot " + file + " could not be written: " + e.Message); }
            }
            pending.Clear();
        }
    }
}
