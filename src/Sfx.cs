/*
 * Static front for AudioManager: volume settings, saving and playback pass straight through to it.
 * The acknowledgement helpers bark through the first selected unit that still exists and is not
 * dead. With no Game.I, or no such unit in the selection, they play nothing.
 */
using UnityEngine;

public static class Sfx {
    public static void Ensure() => AudioManager.Ensure();
    public static float Master { get=>AudioManager.Master; set=>AudioManager.Master=value; }
    public static float Music { get=>AudioManager.Music; set=>AudioManager.Music=value; }
    public static float Voices { get=>AudioManager.Voices; set=>AudioManager.Voices=value; }
    public static float Effects { get=>AudioManager.Effects; set=>AudioManager.Effects=value; }
    public static float Duck { get=>AudioManager.Duck; set=>AudioManager.Duck=value; }
    public static bool Muted { get=>AudioManager.Muted; set=>AudioManager.Muted=value; }
    public static void Save() => AudioManager.Save();
    public static void Play(string name, float vol=1f, float minGap=.06f, float pitchJitter=.06f)
        => AudioManager.Play(name, vol, minGap, pitchJitter);
    /// <summary>
    /// Positional sounds default to a wider minimum gap than Play.
    /// </summary>
    public static void At(string name, Vector3 p, float vol=1f, float minGap=.18f)
        => AudioManager.At(name, p, vol, minGap);
    // Work ack: the first live selected unit barks a work line for the resource.
    public static void AckWork(Res r) {
        var g = Game.I; if (!g) return;
        foreach (var u in g.selection) if (u && !u.dead) { AudioManager.BarkWork(u, r); return; }
    }
    // Fishing ack: a shared fish bark, else the unit's generic work bark.
    public static void AckFish() {
        var g = Game.I; if (!g) return;
        // Only the first live unit is tried; if no shared fish bark plays, that unit falls back to
        // its generic work bark.
        foreach (var u in g.selection) if (u && !u.dead) { if (!AudioManager.BarkPrefix("bark_work_fish_")) AudioManager.Bark(u, "work"); return; }
    }
    // Build ack.
    public static void AckBuild() {
        var g = Game.I; if (!g) return;
        foreach (var u in g.selection) if (u && !u.dead) { AudioManager.BarkWork(u, "build"); return; }
    }
    // Move/attack ack.
    public static void Ack(string act="move") {
        var g = Game.I;
        if (!g) return;
        foreach (var u in g.selection) if (u && !u.dead) { AudioManager.Bark(u, act); return; }
    }
}
