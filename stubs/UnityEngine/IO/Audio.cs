// Stand-in for the Unity engine: audio clips, sources and the listener. No sound is made: a source plays its
// clip for the clip's length, on the audio clock. As in a player, that clock is not slowed by Time.timeScale
// (a paused game still hears its music and the cinematics' voice-over); AudioListener.pause holds every
// source that does not ignore it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public partial class AudioClip : Object
    {
        [NonSerialized] string path;
        [NonSerialized] bool readable;
        AudioClip() { }
        public float length { get; private set; }
        public AudioDataLoadState loadState { get; private set; }

        /// <summary>Loads the sample data. A file whose header could not be read fails.</summary>
        public bool LoadAudioData()
        {
            if (loadState != AudioDataLoadState.Loaded)
                loadState = readable && File.Exists(path) ? AudioDataLoadState.Loaded : AudioDataLoadState.Failed;
            return loadState == AudioDataLoadState.Loaded;
        }

        /// <summary>A clip from a .wav file (Resources). The length comes from the header; the data is
        /// loaded by LoadAudioData or when a source plays the clip.</summary>
        internal static AudioClip LoadWav(string path)
        {
            var clip = new AudioClip { path = path };
            try
            {
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") return clip;
                    r.ReadUInt32();
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") return clip;
                    int rate = 0, blockAlign = 0;
                    long dataBytes = -1;
                    while (r.BaseStream.Position + 8 <= r.BaseStream.Length && dataBytes < 0)
                    {
                        string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                        long size = r.ReadUInt32();
                        long next = r.BaseStream.Position + size + (size & 1);
                        if (id == "fmt ")
                        {
                            r.ReadUInt32();   // format and channels
                            rate = (int)r.ReadUInt32();
                            r.ReadUInt32();
                            blockAlign = r.ReadUInt16();
                        }
                        else if (id == "data")
                        {
                            // a streamed file may leave the size open; the rest of the file is the data then
                            dataBytes = size == uint.MaxValue ? r.BaseStream.Length - r.BaseStream.Position : size;
                        }
                        r.BaseStream.Position = Math.Min(next, r.BaseStream.Length);
                    }
                    if (rate <= 0 || blockAlign <= 0 || dataBytes < 0) return clip;
                    clip.readable = true;
                    clip.length = (float)(dataBytes / blockAlign) / rate;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return clip;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        static float vol = 1f;
        /// <summary>The master volume of all sound.</summary>
        public static float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        /// <summary>Holds every source that does not ignore the listener's pause.</summary>
        public static bool pause { get; set; }
        internal static void ResetStatics() { vol = 1f; pause = false; }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip clipRaw;
        float vol = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool bypassListenerEffects { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;

        // what is playing now
        [NonSerialized] bool playing;
        [NonSerialized] float position;
        [NonSerialized] int startFrame = -1;
        struct OneShot { public float left; public int frame; }
        [NonSerialized] readonly List<OneShot> oneShots = new List<OneShot>();

        static readonly List<AudioSource> sounding = new List<AudioSource>();

        static AudioSource()
        {
            Engine.AfterUpdate += Tick;
            Engine.Resetting += () => { sounding.Clear(); AudioListener.ResetStatics(); };
        }

        /// <summary>Giving the source another clip stops what it was playing.</summary>
        public AudioClip clip
        {
            get => clipRaw;
            set
            {
                if (ReferenceEquals(clipRaw, value)) return;
                clipRaw = value;
                playing = false;
                position = 0f;
            }
        }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }

        /// <summary>True while the clip or a one-shot is still sounding (or held by the listener's pause).</summary>
        public bool isPlaying => playing || oneShots.Count > 0;

        /// <summary>The play position in seconds within the clip.</summary>
        public float time
        {
            get => position;
            set => position = clipRaw ? Mathf.Clamp(value, 0f, clipRaw.length) : 0f;
        }

        /// <summary>Plays the clip from its start; a clip whose data is not loaded yet is loaded first.</summary>
        public void Play()
        {
            position = 0f;
            playing = false;
            if (!clipRaw || !isActiveAndEnabled) return;
            if (clipRaw.loadState != AudioDataLoadState.Loaded && !clipRaw.LoadAudioData()) return;
            playing = true;
            startFrame = Time.frameCount;
            Track(this);
        }

        public void Stop()
        {
            playing = false;
            position = 0f;
            oneShots.Clear();
        }

        /// <summary>Sounds the clip once over whatever plays; it counts as playing for its length.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip || !isActiveAndEnabled) return;
            if (clip.loadState != AudioDataLoadState.Loaded && !clip.LoadAudioData()) return;
            oneShots.Add(new OneShot { left = clip.length, frame = Time.frameCount });
            Track(this);
        }

        internal override void OnEngineEnable() { if (playOnAwake && clipRaw) Play(); }
        internal override void OnEngineDisable() => Stop();
        internal override void OnEngineDestroy() { Stop(); sounding.Remove(this); }

        static void Track(AudioSource s) { if (!sounding.Contains(s)) sounding.Add(s); }

        /// <summary>Moves every sounding source on by the frame's audio time; a sound started this frame
        /// begins from the next.</summary>
        static void Tick()
        {
            float dt = Time.unscaledDeltaTime;
            foreach (var s in sounding.ToArray())
            {
                if (s.destroyed || !s.isPlaying) { sounding.Remove(s); continue; }
                if (AudioListener.pause && !s.ignoreListenerPause) continue;
                float step = dt * Mathf.Max(0f, s.pitch);
                if (s.playing && s.startFrame != Time.frameCount)
                {
                    float len = s.clipRaw ? s.clipRaw.length : 0f;
                    s.position += step;
                    if (s.position >= len)
                    {
                        if (s.loop && len > 0f) s.position %= len;
                        else { s.playing = false; s.position = 0f; }
                    }
                }
                for (int i = s.oneShots.Count - 1; i >= 0; i--)
                {
                    var o = s.oneShots[i];
                    if (o.frame == Time.frameCount) continue;
                    o.left -= step;
                    if (o.left <= 0f) s.oneShots.RemoveAt(i); else s.oneShots[i] = o;
                }
                if (!s.isPlaying) sounding.Remove(s);
            }
        }
    }
}
