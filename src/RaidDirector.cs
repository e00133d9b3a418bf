/*
 * Schedules timed raider waves against the game clock and declares victory once every wave is out
 * and no attacking enemy remains. Awake sets the first deadline from firstRaid or a -raid
 * argument. Update compares Game.I.gameTime with that deadline and calls Spawn, which drops a
 * growing group at a rotating landing and pushes the deadline on by interval. StatusText reads the
 * same fields to build the banner. The static hold flag is set from outside and stops both
 * spawning and the countdown.
 */
using UnityEngine;
using System.Collections;

public class RaidDirector : MonoBehaviour {
    public static RaidDirector I;
    // First raid at 2:30, then one every 1:50. The -raid argument overrides the
    // time of the first raid.
    public float firstRaid = 150, interval = 110;
    public int waves = 5;
    int waveIdx;
    /// <summary>
    /// Absolute game time of the next wave; Awake seeds it with firstRaid directly, so it counts
    /// from a game clock that starts near zero.
    /// </summary>
    float next;
    bool allSpawned;
    // While on hold the raid clock is frozen and the banner shows no countdown.
    public static bool hold;
    public void StartIn(float s) { next = Game.I.gameTime + s; }
    // Fog-shore landings.
    public Vector3[] spawnPoints = {
        new Vector3(-95, 0, 10),   // west
        new Vector3(-60, 0, -95),  // south
        new Vector3(-20, 0, 95),   // north
        new Vector3(60, 0, 95),    // river / north-east
    };

    void Awake() {
        I = this;
        next = firstRaid;
        hold = false;
        var args = System.Environment.GetCommandLineArgs();
        // Stops one short of the end so args[i+1] always exists; a later -raid pair overrides an
        // earlier one.
        for (int i = 0; i < args.Length-1; i++)
            if (args[i]=="-raid") next = float.Parse(args[i+1], System.Globalization.CultureInfo.InvariantCulture);
    }

    public string StatusText() {
        var g = Game.I;
        if (g.gameOver) return g.won ? "Raids over" : "Defeat";
        // Checks run in priority order, so live attacking raiders outrank the finished and on-hold
        // messages and the banner shows a fight even while on hold.
        int left = g.units.FindAll(u => u.team==Team.Enemy && !u.dead && !u.noAttack).Count;
        if (left > 0) return $"Raiders! {left} left";
        if (allSpawned) return "Raids over";
        if (hold && Campaign.Active) return "Peaceful days";
        if (hold) return "Raids: after training";
        // Rounds up and clamps at zero: with 125.3 s left, t = 126 and the banner reads "2:06".
        int t = Mathf.Max(0,Mathf.CeilToInt(next - g.gameTime));
        return $"Raid {waveIdx+1}/{waves} in {t/60}:{t%60:00}";
    }

    void Update() {
        var g = Game.I;
        if (g.gameOver) return;
        if (hold) { next += Time.deltaTime; return; }  // clock frozen while on hold
        if (!allSpawned && g.gameTime >= next) Spawn();
        if (allSpawned) {
            int left = g.units.FindAll(u => u.team==Team.Enemy && !u.dead && !u.noAttack).Count;
            // Units flagged noAttack are not counted, so they never hold back victory.
            if (left == 0) g.Victory();
        }
    }

    System.Collections.IEnumerator AlarmHint() {
        yield return new WaitForSeconds(2.8f);
        if (!Game.AlarmUsed && !Game.I.gameOver) Game.I.Toast("Ring the alarm to shelter your villagers");
    }

    // Scripted wave: n raiders at the first landing, announced with a custom message.
    public void SpawnWave(int n, string msg) {
        // Leaves waveIdx and next untouched, so the timed schedule carries on as before.
        var pt = spawnPoints[0];
        for (int i=0;i<n;i++)
            Game.I.SpawnUnit(UnitKind.Raider, pt + new Vector3(Random.Range(-4f,4f),0,Random.Range(-4f,4f)), Team.Enemy);
        Game.I.Toast(msg);
        Sfx.Play("sfx_horn", 1f, 1f, 0f);
        GameSpeed.ToNormal("raid");
        if (!Game.AlarmUsed) StartCoroutine(AlarmHint());
    }
    /// <summary>
    /// The next Update then spawns the scheduled wave, unless on hold or all waves are already out.
    /// </summary>
    public void SpawnNow() { next = Game.I.gameTime; }

    void Spawn() {
        // With four landings the waves land west, south, north, river, then west again for the
        // fifth.
        var pt = spawnPoints[waveIdx % spawnPoints.Length];
        int n = 3 + waveIdx;         // 3, 4, 5, 6, 7
        for (int i=0;i<n;i++) {
            Game.I.SpawnUnit(UnitKind.Raider, pt + new Vector3(Random.Range(-4f,4f),0,Random.Range(-4f,4f)), Team.Enemy);
        }
        Game.I.Toast($"Raiders from the fog! ({n})");
        Sfx.Play("sfx_horn", 1f, 1f, 0f);
        GameSpeed.ToNormal("raid");
        if (waveIdx == 0 && !Game.AlarmUsed) StartCoroutine(AlarmHint());
        waveIdx++;
        next = Game.I.gameTime + interval;
        // After the last wave Update stops spawning and only waits for the field to clear.
        if (waveIdx >= waves) allSpawned = true;
    }
}
