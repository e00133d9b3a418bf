using System;
using UnityEngine;

/// <summary>Rest-day freeze: active from shortly before Friday sunset (US Eastern) until after Saturday nightfall.</summary>
public static class Shabbos {
    public static bool DebugFreeze;
    /// <summary>
    /// Null until first read. After that, the command-line scan is cached.
    /// </summary>
    static bool? argFreeze;

    /// <summary>Freeze if debug toggle, -shabbos arg, or the real-world clock says so.</summary>
    public static bool Active => DebugFreeze || ArgFreeze || RealWorldRest();

    static bool ArgFreeze {
        get { if (argFreeze.HasValue) return argFreeze.Value; argFreeze = System.Array.IndexOf(Environment.GetCommandLineArgs(), "-shabbos") >= 0; return argFreeze.Value; }
    }

    /// <summary>
    /// Speed is reapplied only outside cinematics and the main menu.
    /// </summary>
    public static void SetDebug(bool on) { DebugFreeze = on; if (!Cinematic.Playing && !MainMenu.Showing) GameSpeed.Apply(); }

    /// <summary>Current time in US/Eastern, or local time if the zone is unavailable.</summary>
    public static DateTimeOffset NowEastern() {
        try {
            // If this zone id can't be found on the machine, the catch falls back to local time.
            var tz = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
            var utc = DateTime.UtcNow;
            // The offset is taken at the same UTC instant, so daylight saving is applied.
            return new DateTimeOffset(TimeZoneInfo.ConvertTimeFromUtc(utc, tz), tz.GetUtcOffset(utc));
        } catch { return DateTimeOffset.Now; }
    }

    /// <summary>Approximate sunset: 18:30 with seasonal swing of about ±2 hours.</summary>
    public static TimeSpan ApproxSunset(DateTimeOffset local) {
        // Day 172 gives 1110 + 117 = 1227 min (20:27). Late December gives about 993 min (16:33).
        double season = Math.Cos((local.DayOfYear - 172) / 365.0 * 2 * Math.PI); // +1 June 21, -1 Dec 21
        return TimeSpan.FromMinutes(1110 + season * 117);
    }

    /// <summary>Friday from 18 minutes before sunset through Saturday until 50 minutes after sunset.</summary>
    public static bool RealWorldRest() {
        try {
            var now = NowEastern();
            var sun = ApproxSunset(now);
            var erev = sun - TimeSpan.FromMinutes(18);
            var motzaei = sun + TimeSpan.FromMinutes(50);
            // TimeOfDay is compared against minutes since midnight in Eastern time.
            if (now.DayOfWeek == DayOfWeek.Friday && now.TimeOfDay >= erev) return true;
            if (now.DayOfWeek == DayOfWeek.Saturday && now.TimeOfDay < motzaei) return true;
            return false;
        } catch { return false; }
    }
}
