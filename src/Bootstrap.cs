using System;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Spawns the starting village and focuses the camera on it.</summary>
public class Bootstrap : MonoBehaviour
{
    public Vector3 villagerSpawn = new Vector3(0f, 0f, -4.5f);
    public int villagers = 5;

    public static bool Pending => Campaign.PendingChapter != 0;

    void Start()
    {
        QualityTier.Apply(QualitySettings.GetQualityLevel());
        Sfx.Ensure();
        BugReport.Ensure();
        StoneFinder.Ensure();
        CodexUI.Ensure();
        WallTool.Ensure();
        UpdateCheck.Ensure();
        var args = Environment.GetCommandLineArgs();
        // Flags must match exactly, case included.
        bool Has(string a) => Array.IndexOf(args, a) >= 0;
        bool harness = Array.IndexOf(args, "-shot") >= 0;
        if (Roads.Worms)
        {
            // Chapter 2 opens here: a pending chapter keeps its mode, some headless screens start
            // in mode 0, everything else in mode 1.
            var pc = Campaign.PendingChapter == 2 ? (int)Campaign.PendingMode
                : (Has("-cine") || Has("-ch2shots") || Has("-escort") || Has("-v050worms") || Has("-campaign")) ? 0 : 1;
            // The pending chapter is cleared before Begin so it is consumed only once.
            Campaign.PendingChapter = 0;
            Campaign.Begin((Campaign.StartMode)pc, 2);
        }
        else if (Campaign.PendingChapter == 1)
            { var m = Campaign.PendingMode; Campaign.PendingChapter = 0; Campaign.Begin(m, 1); }
        else if (harness && Has("-ch2shots")) { }                 // its own camera sequencer owns view+shutter
        // The escort: a new chapter-2 game, in its own scene when that scene is in the build.
        else if (harness && (Has("-escort") || Has("-ch2open")
                             || Has("-v050worms") || (Has("-explore") && Has("-worms"))))
        {
            // This is set before the scene change so the next scene's Bootstrap starts chapter 2
            // as New. The return skips spawning villagers here.
            Campaign.PendingChapter = 2; Campaign.PendingMode = Campaign.StartMode.New; Campaign.ForceWorms = true;
            if (Application.CanStreamedLevelBeLoaded("Worms1060")) { SceneManager.LoadScene("Worms1060"); return; }
            Campaign.Begin(Campaign.StartMode.New, 2);
            return;
        }
        else if (!harness || !Has("-explore"))
        {
            if (harness && (Has("-v050") || Has("-v051") || Has("-v052") || Has("-v053") || Has("-v054"))) { }   // proof modes own the entry
            else if (harness && Has("-flicker")) { }                   // startup probe owns the entry
            else if (harness && (Has("-v064") || Has("-v066") || Has("-v067") || Has("-v068")
                        || Has("-v069") || Has("-v0610") || Has("-v0611") || Has("-v0612")))
                MainMenu.Show();                                       // the menu screens
            else if (harness && (Has("-v060") || Has("-v061") || Has("-v062") || Has("-v063") || Has("-v065")))
                Campaign.Begin(Campaign.StartMode.New, 1);             // these open in the mission
            else if (Has("-menu") || !harness) MainMenu.Show();
            else if (Has("-campaign")) Campaign.Begin(Has("-cine") ? Campaign.StartMode.Cinematic
                                                                   : Campaign.StartMode.New, 1);
            else Tutorial.TryStart();                                  // fresh city: the tutorial
        }
        var g = Game.I;
        for (int i = 0; i < villagers; i++)
        {
            // With 5 villagers, the x offsets are -4.4, -2.2, 0, 2.2 and 4.4, with up to ±0.8 m z
            // jitter and a facing of 180° ±25°.
            float off = (i - (villagers - 1) * 0.5f) * 2.2f;
            var u = g.SpawnUnit(UnitKind.Villager, villagerSpawn + new Vector3(off, 0, UnityEngine.Random.Range(-0.8f, 0.8f)), Team.Player);
            u.transform.rotation = Quaternion.Euler(0, 180f + UnityEngine.Random.Range(-25f, 25f), 0);
        }
        // The scout stands 9 m west and 2.5 m north of the villagers' centre.
        g.SpawnUnit(UnitKind.Scout, villagerSpawn + new Vector3(-9f, 0, 2.5f), Team.Player).transform.rotation = Quaternion.Euler(0, 150f, 0);
        FlickerFix.Report("start");
    }
}
