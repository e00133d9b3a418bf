/*
 * Runs the game's sound from one persistent instance, I, whose Awake loads every clip under
 * Resources/Audio into a dictionary keyed by name; each static entry point looks clips up there
 * through I. Update picks the wanted music track every frame from cinematic, menu and enemy state,
 * crossfades between two looping sources, ducks music under the stinger and eases town and river
 * ambience toward their targets. One-shot effects rotate through a twelve-source pool with
 * per-name rate limiting, while barks share one voice source behind a cooldown. Volumes and mute
 * load from PlayerPrefs in Awake and are written by Save, which then reapplies the listener
 * volume.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// Audio engine. Mood-driven music with crossfades, one-shot SFX via a
/// source pool, rotating dialogue barks per role/action, and mute + volume
/// settings backed by PlayerPrefs.
public class AudioManager : MonoBehaviour {
    /// <summary>
    /// Assigned in Awake; every static entry point checks it and returns early, false, 0 or -1
    /// until an instance exists.
    /// </summary>
    public static AudioManager I;
    // Volumes 0..1 and the mute flag live in PlayerPrefs so they survive
    // restarts.
    public static float Master = 1f, Music = .6f, Voices = .8f, Effects = .8f, Duck = 1f;
    /// <summary>
    /// When set, Apply silences the AudioListener, and Play, Bark and Stinger return before playing
    /// anything.
    /// </summary>
    public static bool Muted = false;
    // True while the mute comes from -mute alone, so a save keeps the stored setting.
    static bool argMute;
    /// <summary>
    /// Awake reads each key with its own default, and Save writes all five.
    /// </summary>
    const string KMusic = "shum_vol_music053", KVoices = "shum_vol_voices053",
      KSfx = "shum_vol_sfx053", KMute = "shum_mute", KMaster = "shum_vol";

    /// <summary>
    /// Filled once in Awake; if two loaded clips share a name, the later one wins.
    /// </summary>
    readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// musA and musB take turns as the current music source, sting carries only the victory
    /// stinger, and voice is the single bark channel, so only one bark sounds at a time.
    /// </summary>
    AudioSource musA, musB, sting, voice;
    /// <summary>
    /// Both loop from Awake at volume 0, and Update fades them toward their targets.
    /// </summary>
    AudioSource ambTown, ambRiver;

    public enum Track { None, Title, Peaceful, Raid, Story }
    /// <summary>
    /// cur is the track playing or fading in, and curSrc is the source carrying it.
    /// </summary>
    Track cur = Track.None;
    AudioSource curSrc;
    /// <summary>
    /// fade climbs from 0 to 1 over fadeDur seconds after each SwitchTo and drives the crossfade
    /// curves in Update.
    /// </summary>
    float fade = 1f, fadeDur = 2.5f;
    /// <summary>
    /// poolIdx advances before it is used, so the first one-shot plays on pool[1].
    /// </summary>
    AudioSource[] pool; int poolIdx;

    public static Action<string, float> OnSound; // hook: (clipName, vol) per sound played

    // Introspection hooks so callers can observe what the engine played.
    public static int CountPrefix(string p) {
        // counts is filled by Play and BarkClips; this sums every entry whose name starts with p.
        if (!I) return 0;
        return I.counts.Where(kv => kv.Key.StartsWith(p)).Sum(kv => kv.Value);
    }
    public static int Count(string n) { return I && I.counts.TryGetValue(n, out var v) ? v : 0; }
    /// <summary>
    /// Each source is added to this object as a 2D source with no doppler, and ignoreListenerPause
    /// keeps it sounding while the listener is paused.
    /// </summary>
    AudioSource Src(bool loop) {
        var s = gameObject.AddComponent<AudioSource>();
        s.loop = loop; s.playOnAwake = false; s.spatialBlend = 0f; s.dopplerLevel = 0;
        s.ignoreListenerPause = true; return s;
    }

    /// <summary>
    /// Stone maps to "stone", Wood to "wood", and any other resource to "food".
    /// </summary>
    public static bool BarkWork(Unit u, Res r) { return BarkWork(u, r == Res.Stone ? "stone" : r == Res.Wood ? "wood" : "food"); }
    /// <summary>
    /// Villager roles try the voice-tagged pool first, for example "bark_work_wood_" plus the
    /// role's tag, then any clip under "bark_work_wood_"; every other role falls through to Bark
    /// with "work".
    /// </summary>
    public static bool BarkWork(Unit u, string task) {
        var role = Role(u);
        if (role == "villager" || role == "builder" || role == "guard") {
            if (!I) return false;
            string voiceTag = role == "builder" ? "viktor" : "erez";
            var taskPrefix = $"bark_work_{task}_";
            if (I.clips.Keys.Any(k => k.StartsWith(taskPrefix + voiceTag + "_"))) {
                return BarkClips(taskPrefix + voiceTag + "_");
            }
            return I.clips.Keys.Any(k => k.StartsWith(taskPrefix)) && BarkClips(taskPrefix);
        }
        if (u && u.kind == UnitKind.Villager) return false;
        return Bark(role, "work");
    }
    /// <summary>
    /// Checks that at least one clip matches before BarkClips, so an empty pool returns false
    /// without touching the cooldown.
    /// </summary>
    public static bool BarkPrefix(string prefix) {
        return I && I.clips.Keys.Any(k => k.StartsWith(prefix)) && BarkClips(prefix);
    }
    /// <summary>
    /// Builds the pool prefix as bark_{role}_{act}_; the "rov" role uses only its select and work
    /// pools.
    /// </summary>
    public static bool Bark(string role, string act) {
        if (!I || Muted || role == null) return false;
        if (role == "rov") return BarkPrefix(act == "select" ? "bark_rov_select_" : "bark_rov_work_");
        return I.clips.Keys.Any(k => k.StartsWith($"bark_{role}_{act}_")) && BarkClips($"bark_{role}_{act}_");
    }
    /// <summary>
    /// Build state wins over guard, and an alarm turns every villager that is not building into a
    /// guard; kinds not listed return null, which Bark rejects.
    /// </summary>
    public static string Role(Unit u) {
        if (!u) return null;
        switch (u.kind) {
            case UnitKind.Scout: return "scout";
            case UnitKind.Shochet: return "shochet";
            case UnitKind.Rov: return "rov";
            case UnitKind.Dayan: return "dayan";
            case UnitKind.FishingBoat: return "boatman";
            case UnitKind.Villager:
                if (u.state == Unit.State.Build) return "builder";
                if (Game.I && (Game.I.alarm || u.state == Unit.State.Garrison)) return "guard";
                return "villager";
        }
        return null;
    }

    public static bool Bark(Unit u, string act) {
        // Villagers bark only on select, always from the plain villager pool whatever their
        // current role.
        if (u && u.kind == UnitKind.Villager) return act == "select" && BarkPrefix("bark_villager_select_");
        if (u && u.kind == UnitKind.Rov) return BarkPrefix(act == "select" ? "bark_rov_select_" : "bark_rov_work_");
        return Bark(Role(u), act);
    }

    /// <summary>
    /// True when the name contains one of the listed markers; null or empty names never pass. Used
    /// by NonAriVoiceClips.
    /// </summary>
    public static bool IsApprovedVoice(string name) {
        return !string.IsNullOrEmpty(name) && (name.Contains("_ari") || name.Contains("_el_")
            || name.Contains("_el.") || name.EndsWith("_el") || name.Contains("_custom_")
            || name.Contains("_godfry"));
    }

    /// <summary>
    /// Refuses while the voice source is playing or within 1.5 unscaled seconds of the last bark.
    /// The matches are sorted so the step-on below is stable: with [a, b, c] and b last played, a
    /// random b becomes c; with c last, c becomes a.
    /// </summary>
    static bool BarkClips(string prefix) {
        if (!I || Muted) return false;
        var t = Time.unscaledTime;
        if (I.voice.isPlaying || t - I.lastBark < 1.5f) return false;
        var list = I.clips.Keys.Where(k => k.StartsWith(prefix)).OrderBy(k => k).ToList();
        if (list.Count == 0) return false;
        string pick = list[UnityEngine.Random.Range(0, list.Count)];
        if (list.Count > 1 && pick == I.lastBarkClip) pick = list[(list.IndexOf(pick) + 1) % list.Count];
        I.lastBarkClip = pick; I.lastBark = t; I.barks++;
        I.counts[pick] = I.counts.TryGetValue(pick, out var bc) ? bc + 1 : 1;
        // Voice volume is Voices alone; Master reaches it through the listener volume set in
        // Apply.
        I.voice.clip = I.clips[pick]; I.voice.volume = Voices; I.voice.pitch = 1f; I.voice.Play();
        OnSound?.Invoke(pick, 1f);
        return true;
    }

    /// <summary>
    /// Starts at -10 so the first bark is never blocked by the cooldown.
    /// </summary>
    float lastBark = -10f;
    string lastBarkClip;
    int plays = 0, barks = 0;
    static readonly HashSet<string> NoWorkOrder = new HashSet<string> {
        "villager_work_02","shochet_work_02"
    };

    /// <summary>
    /// Awake runs inside AddComponent and assigns I, so a second call returns at once.
    /// </summary>
    public static void Ensure() {
        if (I) return;
        var g = new GameObject("AudioManager"); DontDestroyOnLoad(g); g.AddComponent<AudioManager>();
    }

    /// <summary>
    /// Matches only an exact argument, such as "-mute".
    /// </summary>
    static bool Arg(string n) { return Array.IndexOf(Environment.GetCommandLineArgs(), n) >= 0; }

    // Old sfx_ names mapped to the current clip names, used by Play().
    static readonly Dictionary<string, string> Alias = new Dictionary<string, string> {
        ["sfx_click"] = "ui_tap", ["sfx_horn"] = "raid_alarm_horn",
        ["sfx_chop"] = "chop_wood", ["sfx_mine"] = "mine_stone", ["sfx_hammer"] = "hammer_build",
        ["sfx_place"] = "hammer_build", ["sfx_complete"] = "building_complete_chime", ["sfx_clash"] = "distant_clash"
    };
    // Quieter duck so the siren actually reads over the track.
    public const float HornUnderMusic = 0.7f;

    void Awake() {
        I = this;
        Music = PlayerPrefs.GetFloat(KMusic, 0.60f);
        Voices = PlayerPrefs.GetFloat(KVoices, 0.80f);
        Effects = PlayerPrefs.GetFloat(KSfx, 0.80f);
        Master = PlayerPrefs.GetFloat(KMaster, 1f);
        Muted = PlayerPrefs.GetInt(KMute, 0) == 1;
        // The command-line mute is for this session only; Save stores the setting as it was.
        if (Arg("-mute") && !Muted) { Muted = true; argMute = true; }
        foreach (var c in Resources.LoadAll<AudioClip>("Audio")) clips[c.name] = c;

        musA = Src(true); musB = Src(true); sting = Src(false); voice = Src(false);
        ambTown = Src(true); ambTown.clip = Clip("town_ambience");
        ambRiver = Src(true); ambRiver.clip = Clip("river_ambience");
        ambTown.volume = 0f;
        ambRiver.volume = 0f;
        if (ambTown.clip) ambTown.Play();
        if (ambRiver.clip) ambRiver.Play();

        // First run writes the default volumes.
        if (!PlayerPrefs.HasKey(KMusic)) Save();
        // Twelve sources in rotation; PlayOneShot layers on a source rather than cutting off what
        // it is already playing.
        pool = new AudioSource[12];
        for (int i = 0; i < pool.Length; i++) pool[i] = Src(false);
        Apply();
        Debug.Log($"[Audio] loaded {clips.Count} clips; music={Has("title_theme")}/{Has("peaceful_loop")}/{Has("raid_tension")}/{Has("story_cinematic")}/{Has("shabbos_victory_stinger")} barks={clips.Keys.Count(k=>k.StartsWith("bark_") && k.Contains("_ari"))} ari + {clips.Keys.Count(k=>k.StartsWith("bark_") && k.Contains("_el_"))} el, unapprovedVoice={NonAriVoiceClips} vol music={Music:0.00} voices={Voices:0.00} sfx={Effects:0.00} muted={Muted}");
        // Logs the music and ambience state a few times in the session's early minutes.
        StartCoroutine(Report());
    }

    System.Collections.IEnumerator Report() {
        for (int i = 0; i < 8; i++) {
            // First report after 4 real seconds, then every 20, so the eighth and last lands near
            // 144 seconds.
            yield return new WaitForSecondsRealtime(i == 0 ? 4f : 20f);
            Debug.Log($"[Audio] t={Time.unscaledTime:0} track={cur} clip={(curSrc && curSrc.clip ? curSrc.clip.name : "-")} vol={(curSrc ? curSrc.volume : 0):0.00} pos={(curSrc ? curSrc.time : 0):0.0} town={ambTown.volume:0.00} river={ambRiver.volume:0.00} oneshots={plays} barks={barks}");
        }
    }

    bool Has(string n) { return clips.ContainsKey(n); }
    AudioClip Clip(string n) { return clips.TryGetValue(n, out var c) ? c : null; }

    /// <summary>
    /// Example: launched with -mute over a stored unmuted setting, a save writes 0; once the player
    /// unmutes and saves, argMute clears, and a later mute saves as 1.
    /// </summary>
    public static void Save() {
        PlayerPrefs.SetFloat(KMusic, Music); PlayerPrefs.SetFloat(KVoices, Voices);
        PlayerPrefs.SetFloat(KSfx, Effects); PlayerPrefs.SetFloat(KMaster, Master);
        // Unmuting in the menu ends the session's mute; muting again then is the player's own.
        if (!Muted) argMute = false;
        PlayerPrefs.SetInt(KMute, Muted && !argMute ? 1 : 0); PlayerPrefs.Save();
        if (I) I.Apply();
    }
    void Apply() { AudioListener.volume = Muted ? 0f : Master; }

    /// <summary>
    /// Priority runs cinematic, then menu, then raid while any living enemy can attack (noAttack
    /// enemies never count), then peaceful in a game, otherwise title.
    /// </summary>
    Track Wanted() {
        if (Cinematic.Playing) return Track.Story;
        if (MainMenu.Showing) return Track.Title;
        if (Game.I && Game.I.units.Exists(u => u && u.team == Team.Enemy && !u.dead && !u.noAttack)) return Track.Raid;
        return Game.I ? Track.Peaceful : Track.Title;
    }

    static string TrackClip(Track t) {
        switch (t) { case Track.Title: return "title_theme"; case Track.Peaceful: return "peaceful_loop";
            case Track.Raid: return "raid_tension"; case Track.Story: return "story_cinematic"; }
        return null;
    }

    static float TrackGain(Track t) { return t == Track.Raid ? .85f : .8f; }

    float peacefulPos;
    /// <summary>
    /// Leaving raid for peaceful during a live game plays an all-clear bark and toast before the
    /// swap. The idle source of the pair takes the new track at volume 0 and Update fades it in.
    /// </summary>
    void SwitchTo(Track t) {
        if (cur == Track.Raid && t == Track.Peaceful && Game.I && !Game.I.gameOver) {
            BarkPrefix("bark_allclear_");
            Game.I.Toast(Game.I.alarm ? "The raiders are gone. Tap All clear to send the men back" : "All clear. The raiders are gone");
        }
        // Remembers where the peaceful loop was so a later return resumes instead of restarting.
        if (cur == Track.Peaceful && curSrc) peacefulPos = curSrc.time;
        var next = (curSrc == musA) ? musB : musA;
        var clip = Clip(TrackClip(t));
        cur = t; fade = 0f; fadeDur = (t == Track.Raid) ? 1.5f : 2.5f;
        // With no clip, the stopped source still becomes current, so the old track fades out to
        // silence.
        if (!clip) { next.Stop(); next.clip = null; curSrc = next; return; }
        next.clip = clip; next.loop = true; next.volume = 0f; next.Play();
        // Resumes only more than a second before the end: with a 120-second clip, 119.5 starts
        // from 0.
        if (t == Track.Peaceful && peacefulPos > 0f && peacefulPos < clip.length - 1f) next.time = peacefulPos;
        curSrc = next;
        Debug.Log($"[Audio] music -> {t} ({clip.name})");
    }

    /// <summary>
    /// Seconds of stinger left; music sits at 25% while it is positive.
    /// </summary>
    float stingT;
    void Update() {
        // Capping dt at 0.1 keeps a frame hitch from jumping a fade forward.
        float dt = Mathf.Min(Time.unscaledDeltaTime, .1f);
        var want = Wanted(); if (want != cur) SwitchTo(want);
        fade = Mathf.MoveTowards(fade, 1f, dt / fadeDur);
        if (stingT > 0) stingT -= dt;
        float duck = (stingT > 0) ? .25f : 1f;
        float g = Music * Duck * duck * TrackGain(cur);
        var other = (curSrc == musA) ? musB : musA;
        // The sine and cosine curves form an equal-power crossfade: at fade 0.5 both sides sit
        // near 0.707 of their gain. The outgoing side uses a flat 0.8 rather than TrackGain.
        if (curSrc) curSrc.volume = g * Mathf.Sin(fade * Mathf.PI * .5f);
        if (other) {
            other.volume = Music * Duck * duck * .8f * Mathf.Cos(fade * Mathf.PI * .5f);
            // After a finished fade the old source stops, freeing it for the next SwitchTo.
            if (fade >= 1f && other.isPlaying) other.Stop();
        }
        // The stinger follows Music only, not Duck or the stinger ducking.
        sting.volume = Music * .95f;
        bool alive = Game.I && !MainMenu.Showing && !Cinematic.Playing;
        bool raid = cur == Track.Raid;
        // Town ambience targets 0.32 × Effects in play, 60% of that during a raid, and 0
        // elsewhere, moving 0.5 volume per second.
        ambTown.volume = Mathf.MoveTowards(ambTown.volume, alive ? .32f * Effects * (raid ? .6f : 1f) : 0f, dt * .5f);
        riverT -= dt;
        // River nearness is resampled every half second rather than every frame.
        if (riverT <= 0f) { riverT = .5f; riverWant = alive ? RiverNear() : 0f; }
        ambRiver.volume = Mathf.MoveTowards(ambRiver.volume, .4f * Effects * riverWant, dt * .4f);
    }

    /// <summary>
    /// riverT starts at 0, so the first Update samples the river at once.
    /// </summary>
    float riverT, riverWant;
    // How close the view centre is to fishing boats or docks.
    float RiverNear() {
        var cam = Camera.main;
        if (!cam || !Game.I) return 0f;
        // Casts from the screen centre to the y = 0 plane; a near-horizontal ray returns 0.
        var ray = cam.ViewportPointToRay(new Vector3(.5f, .5f, 0));
        if (Mathf.Abs(ray.direction.y) < .01f) return 0f;
        var t = -ray.origin.y / ray.direction.y;
        var p = ray.origin + ray.direction * t;
        float d = 999f;
        foreach (var u in Game.I.units) if (u && !u.dead && u.kind == UnitKind.FishingBoat) d = Mathf.Min(d, Vector3.Distance(u.transform.position, p));
        foreach (var b in Game.I.buildings) if (b && b.kind == BuildKind.Dock) d = Mathf.Min(d, Vector3.Distance(b.transform.position, p));
        // Nearest boat or dock distance d: 9 or less gives 1, 30 gives about 0.53, 54 or more
        // gives 0; with neither present, d stays 999.
        return Mathf.Clamp01(1.2f - d / 45f);
    }

    public static void Stinger() {
        if (!I || Muted) return;
        var c = I.Clip("shabbos_victory_stinger"); if (!c) return;
        OnSound?.Invoke("shabbos_victory_stinger", 1f);
        // Restarting the stinger also resets stingT to the clip length, which is how long the
        // music stays ducked.
        I.sting.Stop(); I.sting.clip = c; I.sting.Play(); I.stingT = c.length;
        Debug.Log("[Audio] stinger");
    }

    readonly Dictionary<string, float> lastPlay = new Dictionary<string, float>();
    readonly Dictionary<string, int> counts = new Dictionary<string, int>();

    /// Play a one-shot. minGap rate-limits overlap so 30 chops don't mush.
    public static void Play(string name, float vol = 1f, float minGap = .06f, float pitchJitter = .06f) {
        // An alias applies only if its target clip exists; otherwise the name is kept. The count
        // is taken before the minGap check, so dropped repeats are counted too.
        if (!I || Muted) return;
        if (Alias.TryGetValue(name, out var mapped) && I.clips.ContainsKey(mapped)) name = mapped;
        if (!I.clips.TryGetValue(name, out var clip)) return;
        I.counts[name] = I.counts.TryGetValue(name, out var c) ? c + 1 : 1;
        float t = Time.unscaledTime;
        if (I.lastPlay.TryGetValue(name, out var last) && t - last < minGap) return;
        I.lastPlay[name] = t;
        var src = I.pool[I.poolIdx = (I.poolIdx + 1) % I.pool.Length];
        float g = Effects;
        // Horn example: Effects 0.8 and Music 0.6 give min(0.8, 0.48) × 0.7 = 0.336; Music at 0
        // still gives 0.25 × 0.8 × 0.7 = 0.14.
        if (name == "raid_alarm_horn") g = Mathf.Min(Effects, Mathf.Max(Music, .25f) * .8f) * HornUnderMusic;
        src.pitch = 1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter);
        src.PlayOneShot(clip, vol * g);
        I.plays++;
        OnSound?.Invoke(name, vol);
    }

    /// Play only if the world point is on (roughly) the current screen.
    public static void At(string name, Vector3 p, float vol = 1f, float minGap = .18f) {
        // Skips points behind the camera or more than 15% outside the viewport.
        var cam = Camera.main; if (!cam) return;
        var v = cam.WorldToViewportPoint(p);
        if (v.z < 0 || v.x < -.15f || v.x > 1.15f || v.y < -.15f || v.y > 1.15f) return;
        // Farther points play softer.
        float zoomF = Mathf.Clamp01(1.25f - v.z / 90f);
        // Depth 22.5 or less plays at full volume and 90 at 0.25; past 108, zoomF falls to 0.05 or
        // below and nothing plays.
        if (zoomF > .05f) Play(name, vol * zoomF, minGap);
    }

    public static bool VoicePlaying { get { return I && I.voice.isPlaying; } }

    public static int NonAriVoiceClips {
        get {
            // -1 until an instance exists; Awake logs the count.
            if (!I) return -1;
            return I.clips.Keys.Count(k => IsVoiceClipName(k) && !IsApprovedVoice(k));
        }
    }

    static bool IsVoiceClipName(string k) {
        return k.StartsWith("vo_") || k.StartsWith("bark_") || k.Contains("_select_") || k.Contains("_move_") || k.Contains("_work_");
    }

    // The horn sits over music with its own ducker.
    public static float HornGain(float vol = 1f) {
        // The same horn gain Play applies, scaled by vol.
        return vol * Mathf.Min(Effects, Mathf.Max(Music, .25f) * .8f) * HornUnderMusic;
    }

    // Music gain of the raid track.
    public static float RaidBedGain { get { return Music * TrackGain(Track.Raid); } }
}
