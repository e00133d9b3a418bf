using UnityEngine;

/// <summary>
/// Whether crash reporting is on: only in a player's own game. Scripted check runs (-shot) and the
/// editor keep it off, so their deliberate failures are never reported as crashes.
/// </summary>
public static class CrashReporting
{
    static bool Scripted => System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-shot") >= 0;

    public static bool Active => !Scripted && !Application.isEditor;

    public static string Status => Scripted ? "off: scripted run" : Application.isEditor ? "off: editor" : "on";
}
