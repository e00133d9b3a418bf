using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// Minyan: the three daily prayers need ten men in the Shul or the Beis
/// Medrash. A day clock (DayT, game seconds) opens a window for each prayer;
/// a living Shamash calls the men with his bark and walks the idle ones in.
/// Reaching the count gives +2 Trust once per window and nothing else; a
/// window that runs out short gives nothing and shows no card. The clock
/// stands still under Shabbos, during a raid in town and during a story
/// mission. Ticked from Game.Update, reset by Kehillah.Reset, kept in the
/// town save.
public static class Minyan
{
    public enum Kind { None, Shacharis, Mincha, Maariv }

    // One day is 720 s, 30 s a game hour from midnight: Shacharis at 7:00,
    // Mincha at 16:00 (DayT 480), Maariv at 20:00; each window is open two
    // game hours.
    const float DayLength = 720f;
    const float WindowLength = 60f;
    static float StartOf(Kind k) => k == Kind.Shacharis ? 210f : k == Kind.Mincha ? 480f : k == Kind.Maariv ? 600f : -1f;
    static readonly Kind[] Prayers = { Kind.Shacharis, Kind.Mincha, Kind.Maariv };

    public const int Needed = 10;
    // The approved "Minyen! Minyen!" call; Cinematic.LoadNamedVo adds the voice suffixes.
    const string BarkStem = "bark_shamash_minyen";

    // ---- the clock and the open window ----
    public static float DayT;                  // seconds into the day, 0..DayLength
    public static Kind Open = Kind.None;       // the prayer whose window is open
    public static float Left;                  // seconds the open window has left
    public static bool Forced;                 // opened by ForceWindow: the day clock opens no window over it
    public static bool WindowOpen => Open != Kind.None;
    /// <summary>The count was reached in the open (or last) window; the reward goes with it, once.</summary>
    public static bool Met { get; private set; }

    // ---- the Shamash's call ----
    public static string LastBark;             // name of the last call clip that played
    public static bool BarkPlayedThisWindow;   // the Shamash has called for this window
    public static int LastWalked { get; private set; }

    // ---- results ----
    public static string LastOutcome { get; private set; } = "";   // "met", or "missed" for a window that ran out short
    public static int RewardsGiven { get; private set; }

    static AudioSource voice;

    // ---- who counts ----
    /// <summary>Living men of the town: everyone who can go inside a building (no boats, no raiders).</summary>
    public static IEnumerable<Unit> Men()
    {
        if (!Game.I) return Enumerable.Empty<Unit>();
        return Game.I.units.Where(u => u && !u.dead && u.CanShelter);
    }
    public static int LivingMen => Men().Count();
    /// <summary>A man counts while he is unhurt and inside a Shul or a Beis Medrash.</summary>
    public static bool Counts(Unit u)
        => u && !u.dead && !u.hurt && u.CanShelter && u.inside && u.shelter
           && (u.shelter.kind == BuildKind.Synagogue || u.shelter.kind == BuildKind.BeisMedrash);
    public static int Present => Men().Count(Counts);
    public static string CountText => Present + "/" + Needed;

    public static Building Shul => Kehillah.First(BuildKind.Synagogue);
    public static Building Hall => Kehillah.First(BuildKind.BeisMedrash);
    /// <summary>The shul door, where the Shamash is hired; the origin when there is no shul.</summary>
    public static Vector3 Door
    {
        get
        {
            var s = Shul;
            return s ? s.ApproachPoint(s.transform.position + s.transform.forward * 4f) : Vector3.zero;
        }
    }

    // ---- the freeze ----
    /// <summary>Any living enemy in the map, attacking or not.</summary>
    public static bool RaidInTown => Game.I && Game.I.units.Exists(u => u && !u.dead && u.team == Team.Enemy);
    static bool Frozen => Shabbos.Active || RaidInTown || M01Letter.Active;

    public static void Tick(float dt)
    {
        var g = Game.I;
        // Pause (dt 0) and the freeze hold the day clock, the window, the call and the count.
        if (!g || g.gameOver || dt <= 0f || Frozen) return;

        float from = DayT, to = DayT + dt;
        DayT = Mathf.Repeat(to, DayLength);
        if (!Forced)
            foreach (var k in Prayers)
            {
                float s = StartOf(k);
                if ((s > from && s <= to) || (s + DayLength > from && s + DayLength <= to)) OpenWindow(k, WindowLength, false);
            }
        if (Open == Kind.None) return;

        if (!BarkPlayedThisWindow && ShamashHire.HasLiving) Call();
        if (!Met && Present >= Needed)
        {
            Met = true;
            LastOutcome = "met";
            // Trust only: no toast, no card and no work-speed bonus.
            Kehillah.AddTrust(2);
            RewardsGiven++;
            Debug.Log($"[Minyan] {Open} met ({CountText}), trust {Kehillah.Trust}");
        }
        Left -= dt;
        if (Left <= 0f) CloseWindow();
    }

    /// <summary>
    /// Sends idle men who do not count yet into the Shul, then the Beis Medrash, nearest the door
    /// first and only as many as the count still needs. Nothing moves with no window open or while
    /// the minyan is frozen. Returns how many were sent.
    /// </summary>
    public static int WalkIdleMen()
    {
        LastWalked = 0;
        if (!Game.I || !WindowOpen || Frozen) return 0;
        var shul = Shul; var hall = Hall;
        // Men already on their way in are part of the count to come.
        int need = Needed - Present - Men().Count(u => !u.inside && u.state == Unit.State.Garrison && u.garrisonTarget
                                                      && (u.garrisonTarget == shul || u.garrisonTarget == hall));
        var door = Door;
        // The Shamash calls and the scholar keeps to his own errand; neither is sent.
        foreach (var u in Men().Where(u => u.state == Unit.State.Idle && !u.inside && !u.hurt && !u.fleeing
                                           && !u.shamash && !u.scholar)
                                .OrderBy(u => (u.transform.position - door).sqrMagnitude).ToList())
        {
            if (need <= 0) break;
            var b = shul && shul.Room > 0 ? shul : hall && hall.Room > 0 ? hall : null;
            if (!b) break;
            u.CmdGarrison(b);
            if (u.state != Unit.State.Garrison || u.garrisonTarget != b) continue;
            LastWalked++; need--;
        }
        return LastWalked;
    }

    /// <summary>
    /// Opens window k now and holds it against the day clock. seconds of 0 or less gives a normal
    /// window.
    /// </summary>
    public static void ForceWindow(Kind k, float seconds)
    {
        if (k == Kind.None) { CloseWindow(); return; }
        OpenWindow(k, seconds > 0f ? seconds : WindowLength, true);
    }
    /// <summary>As ForceWindow, but the window lasts exactly seconds, however short.</summary>
    public static void ForceShortWindow(Kind k, float seconds)
    {
        if (k == Kind.None) { CloseWindow(); return; }
        OpenWindow(k, Mathf.Max(0f, seconds), true);
    }

    static void OpenWindow(Kind k, float seconds, bool forced)
    {
        if (Open != Kind.None) CloseWindow();
        Open = k; Left = seconds; Forced = forced;
        Met = false; BarkPlayedThisWindow = false;
        Debug.Log($"[Minyan] {k} opens for {seconds:0.##} s (day {DayT:0.0}{(forced ? ", forced" : "")})");
    }

    /// A window that ends short is only noted: no Trust loss and no card.
    static void CloseWindow()
    {
        if (Open == Kind.None) return;
        if (!Met) LastOutcome = "missed";
        Debug.Log($"[Minyan] {Open} closes: {(Met ? "met" : "missed")} ({CountText})");
        Open = Kind.None; Left = 0f; Forced = false;
    }

    // The Shamash calls once a window: the approved clip when it can be had, then the idle men walk in.
    static void Call()
    {
        BarkPlayedThisWindow = true;
        var clip = Cinematic.LoadNamedVo(BarkStem);
        if (clip)
        {
            if (!voice)
            {
                voice = new GameObject("MinyanVoice").AddComponent<AudioSource>();
                voice.playOnAwake = false; voice.spatialBlend = 0f; voice.ignoreListenerPause = true;
            }
            voice.clip = clip;
            voice.volume = Sfx.Muted ? 0f : Sfx.Voices;
            voice.Play();
            LastBark = clip.name;
        }
        int walked = WalkIdleMen();
        Debug.Log($"[Minyan] the Shamash calls for {Open} (clip={(clip ? clip.name : "none")}, walked={walked})");
    }

    /// <summary>A new town: midnight, no window, nothing given yet.</summary>
    public static void Reset()
    {
        DayT = 0f;
        Open = Kind.None; Left = 0f; Forced = false; Met = false;
        BarkPlayedThisWindow = false;
        ResetForTest();
    }

    /// <summary>
    /// Clears what a check reads (rewards, outcome, bark, walked); the day clock and an open window
    /// stay as they are, so a window met before this still gives nothing again.
    /// </summary>
    public static void ResetForTest()
    {
        RewardsGiven = 0; LastOutcome = ""; LastBark = null; LastWalked = 0;
    }

    // ---- town save ----
    public static void Write(TownSave.Town t)
    {
        t.minyanDay = DayT; t.minyanLeft = Left;
        t.minyanKind = (int)Open;
        t.minyanRewarded = Met ? 1 : 0;   // the open window has had its reward
    }

    public static void Read(TownSave.Town t)
    {
        DayT = Mathf.Repeat(t.minyanDay, DayLength);
        // An unknown kind, or 0 from a town saved before the minyan, reads as no window.
        Open = t.minyanKind > 0 && t.minyanKind <= (int)Kind.Maariv ? (Kind)t.minyanKind : Kind.None;
        Left = Open != Kind.None ? Mathf.Max(0f, t.minyanLeft) : 0f;
        Met = Open != Kind.None && t.minyanRewarded != 0;
        if (Met) LastOutcome = "met";
        // Sheltered men are saved standing outside, so the Shamash calls again after a load.
        Forced = false; BarkPlayedThisWindow = false;
    }
}
