/*
 * Saves and restores the player's town in PlayerPrefs under one JSON string per chapter number,
 * and also holds a filming routine that records a scripted trailer frame by frame. TownSave.Save
 * collects player buildings, units, living animals, finite resource nodes, stockpiles and
 * community and minyan state into a Town record; Load clears the live player objects and rebuilds
 * them from that record. The m01 fields live in a static hold that Save copies into each write,
 * and PeekM01 and ClearM01 read or reset them in the chapter 2 save. TrailerCapture runs as a
 * coroutine that sets up the scene, plays timed camera shots, and writes a numbered JPG per frame
 * plus a tab-separated sound log.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// Mission 01 town save: every friendly building, man, living animal and remaining resource node is written to PlayerPrefs,
/// and the next boot lays them back down where they were standing.
public static class TownSave
{
    /// <summary>
    /// Serialized with JsonUtility, so only public fields are stored, and fields missing from
    /// stored JSON keep the defaults set here.
    /// </summary>
    [System.Serializable] public class Town
    {
        public int v = 1;
        public float wood, stone, grain, silver, learning, time;
        public List<BRec> b = new List<BRec>();
        public List<URec> u = new List<URec>();
        public List<NRec> n = new List<NRec>();
        public List<ARec> a = new List<ARec>();       // living animals
        public int trust = 40;
        public int tier;
        public float kosher;
        public float minyanDay;
        public float minyanLeft;
        public int minyanRewarded;
        public int minyanKind;
        public int m01;
        public int m01Retry;
        public int m01Route;
        public int m01Boarded;
        public float m01Left;
        public float m01Sx, m01Sy, m01Sz;
        public float m01Bx, m01By, m01Bz;
    }
    [System.Serializable] public class BRec
    {
        /// <summary>
        /// sx is the x scale only; Load rebuilds the scale as (sx, 1, 1). lv defaults to 1 and is
        /// held at 1 or more on both save and load.
        /// </summary>
        public int k; public float x, y, z, yaw, sx = 1f, hp, prog; public bool done, locked; public int lv = 1;
        public List<Vector3> posts = new List<Vector3>();
    }
    [System.Serializable] public class URec { public int k; public float x, y, z, hp; public int sham; }   // sham = 1 when dressed as shamash
    [System.Serializable] public class NRec { public float x, z, amt; }
    [System.Serializable] public class ARec { public int k; public float x, z, hp, age; public bool adult; }

    public static int LastBuildings;
    public static int LastUnits;
    public static int LastAnimals;

    /// <summary>
    /// Each chapter has its own key, so channel 2 and channel 3 saves never share data.
    /// </summary>
    private static string Key(int ch) { return "shum_ch" + ch + "_town"; }
    private const string KDonePref = "shum_m01_done";
    /// <summary>
    /// In-memory copy of the m01 fields, filled by WriteM01 and copied into every Save; null means
    /// Save writes those fields as zero.
    /// </summary>
    private static Town m01Hold;

    public static bool Has(int ch) { return PlayerPrefs.HasKey(Key(ch)); }
    /// <summary>
    /// Chapter 2 also drops the held m01 state and the separate done flag, so a cleared chapter 2
    /// starts the mission afresh.
    /// </summary>
    public static void Clear(int ch)
    {
        if (ch == 2) { m01Hold = null; PlayerPrefs.DeleteKey(KDonePref); }
        PlayerPrefs.DeleteKey(Key(ch));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Writes a full snapshot for the chapter, replacing any earlier one; LastBuildings and
    /// LastUnits report the counts written.
    /// </summary>
    public static void Save(int ch)
    {
        var g = Game.I; if (!g || g.gameOver) return;   // never overwrite the save with a finished run
        var t = new Town { wood = g.res[Res.Wood], stone = g.res[Res.Stone], grain = g.res[Res.Grain], silver = g.res[Res.Silver],
                           learning = Building.Learning, time = g.gameTime };
        foreach (var b in g.buildings)
        {
            // Only living player buildings are kept; enemy or destroyed ones are left for the
            // scene to recreate.
            if (!b || b.dead || b.team != Team.Player) continue;
            var p = b.transform.position;
            var gate = b.GetComponent<Gate>();
            var br = new BRec { k = (int)b.kind, x = p.x, y = p.y, z = p.z, yaw = b.transform.eulerAngles.y,
                                sx = b.transform.localScale.x, hp = b.hp, prog = b.progress, done = b.complete,
                                locked = gate && gate.locked, lv = Mathf.Max(1, b.level) };
            // Null entries in extras are skipped, so a destroyed post is not saved and will not be
            // rebuilt.
            foreach (var post in b.extras) if (post) br.posts.Add(post.transform.position);
            t.b.Add(br);
        }
        foreach (var u in g.units)
        {
            // Scholars and the mission boat are left out, and Load does not remove scholars
            // either, so they keep their live state across a reload.
            if (!u || u.dead || u.team != Team.Player || u.scholar || M01Letter.IsMissionBoat(u)) continue;
            // A unit inside a shelter has no useful position of its own, so it is saved at the
            // shelter's approach point toward a spot 20 units in -z, and reloads standing outside.
            var p = u.inside && u.shelter ? u.shelter.ApproachPoint(u.shelter.transform.position + Vector3.back * 20f) : u.transform.position;
            t.u.Add(new URec { k = (int)u.kind, x = p.x, y = p.y, z = p.z, hp = u.hp, sham = u.shamash ? 1 : 0 });
        }
        foreach (var a in Animal.All)
        {
            if (!a || a.dead) continue;
            t.a.Add(new ARec { k = (int)a.kind, x = a.transform.position.x, z = a.transform.position.z, hp = a.hp,
                               age = a.age, adult = a.adult });
        }
        t.trust = Kehillah.Trust; t.tier = Kehillah.Tier; t.kosher = Kehillah.KosherLeft;
        Minyan.Write(t);
        foreach (ResourceNode r in g.nodes)
            if (r && !r.infinite && !r.isShoal) t.n.Add(new NRec { x = r.transform.position.x, z = r.transform.position.z, amt = r.depleted ? 0f : r.amount });
        if (m01Hold != null)
        {
            t.m01 = m01Hold.m01; t.m01Retry = m01Hold.m01Retry; t.m01Route = m01Hold.m01Route;
            t.m01Boarded = m01Hold.m01Boarded; t.m01Left = m01Hold.m01Left;
            t.m01Sx = m01Hold.m01Sx; t.m01Sy = m01Hold.m01Sy; t.m01Sz = m01Hold.m01Sz;
            t.m01Bx = m01Hold.m01Bx; t.m01By = m01Hold.m01By; t.m01Bz = m01Hold.m01Bz;
        }
        PlayerPrefs.SetString(Key(ch), JsonUtility.ToJson(t));
        PlayerPrefs.Save();
        LastBuildings = t.b.Count; LastUnits = t.u.Count;
    }

    /// <summary>
    /// Quiet is raised for the whole restore and lowered in finally, so it resets even if LoadInner
    /// throws.
    /// </summary>
    public static bool Load(int ch)
    {
        Kehillah.Quiet = true;
        try { return LoadInner(ch); }
        finally { Kehillah.Quiet = false; }
    }

    /// <summary>
    /// Returns false and changes nothing if there is no game, no save, unreadable JSON or a save
    /// with no buildings; a town with zero buildings is treated as no save.
    /// </summary>
    static bool LoadInner(int ch)
    {
        var g = Game.I; if (!g || !Has(ch)) return false;
        Town t;
        try { t = JsonUtility.FromJson<Town>(PlayerPrefs.GetString(Key(ch))); } catch { return false; }
        if (t == null || t.b == null || t.b.Count == 0) return false;

        // Clear the player buildings currently on the map
        foreach (var b in g.buildings.Where(b => b && b.team == Team.Player).ToList())
        {
            // Removed from the list before destroying so later lookups in this method never see
            // the old buildings.
            g.buildings.Remove(b);
            foreach (var post in b.extras) if (post) Object.Destroy(post);
            // Deactivated first because Destroy takes effect only at the end of the frame, and the
            // old object would otherwise stay active while new ones are placed.
            b.gameObject.SetActive(false); Object.Destroy(b.gameObject);
        }
        int placed = 0;
        foreach (var r in t.b)
        {
            var bld = g.PlaceBuilding((BuildKind)r.k, new Vector3(r.x, r.y, r.z), r.yaw, r.done, Team.Player);
            // A kind PlaceBuilding refuses is skipped and not counted in placed, so placed can be
            // lower than the saved count.
            if (!bld) continue;
            // Scale is only set when it differs from 1 by more than 0.001, keeping the prefab's
            // own scale in the common case.
            if (Mathf.Abs(r.sx - 1f) > 0.001f) bld.transform.localScale = new Vector3(r.sx, 1f, 1f);
            if (!r.done) bld.SetProgress(r.prog);
            // Clamped to between 1 and maxHp, so a building saved at 0 hp returns with 1.
            bld.hp = Mathf.Clamp(r.hp, 1f, bld.maxHp);
            bld.level = Mathf.Max(1, r.lv);
            var gate = bld.GetComponent<Gate>(); if (gate) gate.locked = r.locked;
            // Posts are only rebuilt when a post prefab is assigned; otherwise the saved positions
            // are dropped.
            if (g.postPrefab && r.posts != null) foreach (var p in r.posts) bld.extras.Add(Object.Instantiate(g.postPrefab, p, Quaternion.identity));
            placed++;
        }
        // Old men are also taken out of the selection so it holds no destroyed units.
        foreach (var old in g.units.Where(u => u && u.team == Team.Player && !u.scholar).ToList())
        { g.units.Remove(old); g.selection.Remove(old); Object.Destroy(old.gameObject); }
        foreach (var r in t.u)
        {
            var uu = g.SpawnUnit((UnitKind)r.k, new Vector3(r.x, r.y, r.z), Team.Player);
            if (r.sham != 0) ShamashHire.Dress(uu);
            // Clamped after dressing, so hp stays within the maxHp the unit has at that point.
            uu.hp = Mathf.Clamp(r.hp, 1f, uu.maxHp);
        }

        // Live nodes are matched to saved ones by position: a node at x 10.0, z 5.0 matches a
        // record at 10.2, 4.9 because both gaps are under 0.3. A node with no match, or with 0.01
        // or less left, is removed; a save without node data leaves all nodes as they are.
        if (t.n != null)
            foreach (var r in g.nodes.ToList())
            {
                if (!r || r.infinite || r.isShoal) continue;
                var p = r.transform.position;
                var rec = t.n.FirstOrDefault(x => Mathf.Abs(x.x - p.x) < 0.3f && Mathf.Abs(x.z - p.z) < 0.3f);
                if (rec == null) { g.nodes.Remove(r); Object.Destroy(r.gameObject); continue; }
                if (rec.amt <= 0.01f) { g.nodes.Remove(r); Object.Destroy(r.gameObject); continue; }
                r.amount = rec.amt;
            }
        // Every live animal is removed, not only player ones, because the save holds all living
        // animals.
        foreach (var a in Animal.All.ToList()) if (a) Object.Destroy(a.gameObject);
        Animal.All.Clear();
        int back = 0;
        if (t.a != null) foreach (var r in t.a)
        {
            // Height is not saved, so each animal is spawned at y 0 with its x and z.
            var p = new Vector3(r.x, 0f, r.z);
            // The nearest living player farm by squared distance becomes the animal's pen; with no
            // farms pen is null and the animal is still spawned.
            var pen = g.buildings.Where(b => b && !b.dead && b.team == Team.Player && b.kind == BuildKind.Farm)
                      .OrderBy(b => (b.transform.position - p).sqrMagnitude).FirstOrDefault();
            var an = g.SpawnAnimalAt((AnimalKind)r.k, pen, p, r.adult);
            if (!an) continue;
            an.hp = Mathf.Clamp(r.hp, 1f, an.maxHp);
            // Age is only restored for young animals; adults keep the age SpawnAnimalAt gives
            // them.
            if (!r.adult) an.age = r.age;
            back++;
        }
        Kehillah.Trust = t.trust > 0 ? t.trust : 40;   // 0 = a town saved by an older build
        Kehillah.KosherLeft = t.kosher;
        // Tier is restored after the buildings exist, so anything RestoreTier checks sees the
        // rebuilt town.
        Kehillah.RestoreTier(t.tier);
        Minyan.Read(t);
        LastAnimals = back;
        g.res[Res.Wood] = t.wood; g.res[Res.Stone] = t.stone; g.res[Res.Grain] = t.grain; g.res[Res.Silver] = t.silver;
        Building.Learning = t.learning;
        g.gameTime = t.time;
        g.ClearMikvehHint(true);
        UnityEngine.Debug.Log($"[TownSave] ch{ch} restored {placed} buildings ({t.b.Count(r=>r.k==(int)BuildKind.Palisade)} wall, {t.b.Count(r=>r.k==(int)BuildKind.Gate)} gates, {t.b.Count(r=>!r.done)} unfinished), {t.u.Count} men, {back} animals, tier {t.tier}, {t.n?.Count(r=>r.amt<=0.01f)??0} spent nodes");
        return true;
    }

    /// <summary>
    /// Copies only the m01 fields into the hold, creating it on first use; the next Save writes
    /// them into the chapter save.
    /// </summary>
    public static void WriteM01(Town src) { if (m01Hold == null) m01Hold = new Town(); m01Hold.m01 = src.m01; m01Hold.m01Retry = src.m01Retry; m01Hold.m01Route = src.m01Route;
        m01Hold.m01Boarded = src.m01Boarded; m01Hold.m01Left = src.m01Left; m01Hold.m01Sx = src.m01Sx;
        m01Hold.m01Sy = src.m01Sy; m01Hold.m01Sz = src.m01Sz; m01Hold.m01Bx = src.m01Bx; m01Hold.m01By = src.m01By;
        m01Hold.m01Bz = src.m01Bz; }
    /// <summary>
    /// Prefers the hold when it has a nonzero m01, else reads chapter 2 from PlayerPrefs; any
    /// missing or unreadable save yields a fresh Town with m01 fields at zero.
    /// </summary>
    public static Town PeekM01()
    {
        if (m01Hold != null && m01Hold.m01 != 0) return m01Hold;
        int ch = 2; if (!Has(ch)) return new Town();
        try { return JsonUtility.FromJson<Town>(PlayerPrefs.GetString(Key(ch))) ?? new Town(); } catch { return new Town(); }
    }
    /// <summary>
    /// Zeroes the mission step, retry, route, boarded and time-left fields in the stored chapter 2
    /// save, leaving the rest of the town and the saved positions as they were.
    /// </summary>
    public static void ClearM01()
    {
        m01Hold = null; PlayerPrefs.DeleteKey(KDonePref);
        int ch = 2;
        if (Has(ch)) try
        {
            var t = JsonUtility.FromJson<Town>(PlayerPrefs.GetString(Key(ch)));
            if (t != null && t.m01 != 0) { t.m01 = 0; t.m01Retry = 0; t.m01Route = 0; t.m01Boarded = 0; t.m01Left = 0f; PlayerPrefs.SetString(Key(ch), JsonUtility.ToJson(t)); }
        }
        catch { }
        PlayerPrefs.Save();
    }
}

/// Headless filming build: screenshots each frame + an event log of fired SFX. No player.
public class TrailerCapture : MonoBehaviour
{
    /// <summary>
    /// True only while Film runs, from its start until the last frame is written.
    /// </summary>
    public static bool Active;
    /// <summary>
    /// Shot lengths are written as 30 fps frame counts; at -tfps 60, Frames(120) captures 240
    /// images, still 4 seconds of footage.
    /// </summary>
    static int FPS = 30;      // -tfps overrides; shot timings scale to match
    string output;
    int frame;
    bool recording;
    System.IO.StreamWriter events;
    Vector3 panA, panB;
    float zoomA, zoomB;
    int panFrame, panFrames;
    Game g; CameraRig cam; Unit worker; Building tower;

    /// <summary>
    /// Must be run as a coroutine; the host object is destroyed once filming ends.
    /// </summary>
    public static System.Collections.IEnumerator Run(string dir)
    {
        var go = new GameObject("TrailerCapture");
        var tc = go.AddComponent<TrailerCapture>();
        yield return tc.Film(dir);
        Destroy(go);
    }

    /// <summary>
    /// Records the shot's start frame and length scaled to FPS, and snaps the camera to the start
    /// pose at once so the first captured frame is not mid-move.
    /// </summary>
    void SetShot(Vector3 a, Vector3 b, float za, float zb, int frames)
    {
        panA = a; panB = b; zoomA = za; zoomB = zb;
        panFrame = frame; panFrames = Mathf.RoundToInt(frames * FPS / 30f);
        cam.SnapTo(a, za);
    }

    void LateUpdate()
    {
        if (!recording || !cam) return;
        // tp runs 0 to 1 over the shot: 60 frames into a 120-frame shot gives 0.5, the midpoint of
        // both pan and zoom. Max(1, ...) avoids dividing by zero.
        float tp = Mathf.Clamp01((frame - panFrame) / (float)Mathf.Max(1, panFrames));   // pan across the shot's length
        cam.SnapTo(Vector3.Lerp(panA, panB, tp), Mathf.Lerp(zoomA, zoomB, tp));
    }

    /// <summary>
    /// Subscribed to AudioManager.OnSound; each line is the frame time in seconds, clip name and
    /// volume, using invariant culture so decimals always use a dot.
    /// </summary>
    void Event(string name, float vol)
    {
        if (!recording) return;
        events.WriteLine((frame / (float)FPS).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + "\t" + name + "\t" +
                         vol.ToString(System.Globalization.CultureInfo.InvariantCulture));
        events.Flush();
    }

    void Tap(Unit u) { g.Select(new[] { u }, false); }

    /// <summary>
    /// Each step waits for end of frame so the screenshot includes the finished render, then writes
    /// f00000.jpg, f00001.jpg and so on at JPG quality 90.
    /// </summary>
    System.Collections.IEnumerator Frames(int n)
    {
        var eof = new WaitForEndOfFrame();
        n = Mathf.RoundToInt(n * FPS / 30f);
        for (int i = 0; i < n; i++)
        {
            if (CodexUI.I && CodexUI.I.IsOpen) CodexUI.I.Close();   // keep the codex card out of the footage
            Time.timeScale = 1f;   // never leave a frame paused
            yield return eof;
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(output, $"f{frame:00000}.jpg"), tex.EncodeToJPG(90));
            // Each captured texture is destroyed right after encoding.
            Destroy(tex);
            frame++;
            if (frame % 30 == 0) { Debug.Log($"[Trailer] frame {frame}, time {frame/(float)FPS:0.0}s, real {Time.realtimeSinceStartup:0}"); events.Flush(); }
        }
    }

    System.Collections.IEnumerator Film(string dir)
    {
        Active = true; output = dir;
        var args = System.Environment.GetCommandLineArgs();
        int ti = System.Array.IndexOf(args, "-tfps");
        // The value after -tfps is read as the frame rate.
        if (ti >= 0) FPS = int.Parse(args[ti + 1]);
        System.IO.Directory.CreateDirectory(output);
        g = Game.I; cam = CameraRig.I;
        if (Tutorial.I) Tutorial.I.enabled = false;
        if (Campaign.I) Campaign.I.enabled = false;
        RaidDirector.hold = true;

        Time.timeScale = 1f;
        // With captureFramerate set, game time advances exactly 1/FPS per frame however slow
        // capture runs, so the footage plays back at real speed.
        Time.captureFramerate = FPS;
        Debug.Log($"[Trailer] fps {FPS}");
        // let the scene settle before planning the shots
        for (int w = 0; w < 60; w++) { if (CodexUI.I && CodexUI.I.IsOpen) CodexUI.I.Close(); Time.timeScale = 1f; yield return null; }
        var tcBld = g.buildings.First(b => b && b.kind == BuildKind.TownCenter && b.team == Team.Player);
        if (Fog.I) Fog.I.KeepRevealed(tcBld.transform.position, 180f);
        var men = g.units.Where(u => u && !u.dead && u.kind == UnitKind.Villager && u.team == Team.Player && !u.inside).ToList();
        worker = men.First();
        // Seven extra villagers are spawned in a row below the town center to fill the scene.
        for (int i = 0; i < 7; i++)
            men.Add(g.SpawnUnit(UnitKind.Villager, tcBld.transform.position + new Vector3(-6 + i * 2, 0, -10), Team.Player));
        // Index 0 is the worker, so it is skipped; the rest cycle by i % 3: 1 wood, 2 grain, 3
        // stone, 4 wood, and so on.
        for (int i = 1; i < men.Count; i++)
        {
            var k = i % 3 == 0 ? Res.Stone : (i % 3 == 1 ? Res.Wood : Res.Grain);
            var node = g.NearestNode(men[i].transform.position, k, 130f);
            if (node) men[i].CmdGather(node);
        }
        var wood = g.NearestNode(tcBld.transform.position, Res.Wood, 130f);
        var stone = g.NearestNode(tcBld.transform.position, Res.Stone, 130f);
        var food = g.NearestNode(tcBld.transform.position, Res.Grain, 130f);
        tower = g.buildings.Where(b => b && b.kind == BuildKind.Tower && b.team == Team.Player)
                .OrderBy(b => Vector3.Distance(b.transform.position, tcBld.transform.position)).FirstOrDefault();
        Debug.Log($"[Trailer] setup tc={tcBld.transform.position} wood={wood.transform.position} stone={stone.transform.position} food={food.transform.position} tower={(tower?tower.transform.position.ToString():"none")}");
        AudioManager.OnSound += Event;
        events = new System.IO.StreamWriter(System.IO.Path.Combine(output, "events.tsv"));
        events.WriteLine("time\tclip\tvolume");
        // Recording starts only after the log file exists, since Event writes to it.
        recording = true;

        // 0-4s overview
        SetShot(tcBld.transform.position + new Vector3(0, 0, -8), tcBld.transform.position + new Vector3(4, 0, -5), 60, 56, 120);
        yield return Frames(120);

        // 4s: wood node
        worker.WarpTo(wood.ApproachPoint(wood.transform.position + Vector3.back * 4));
        SetShot(wood.transform.position + new Vector3(0, 0, -2), wood.transform.position + new Vector3(1, 0, -1), 22, 20, 120);
        Tap(worker);
        yield return Frames(50);
        worker.CmdGather(wood); Sfx.AckWork(Res.Wood); g.Ping(wood.transform.position, new Color(1f, .84f, .4f));
        yield return Frames(70);
        // 8s: stone node
        worker.WarpTo(stone.ApproachPoint(stone.transform.position + Vector3.back * 4));
        SetShot(stone.transform.position, stone.transform.position + Vector3.right, 23, 21, 120);
        Tap(worker);
        yield return Frames(50);
        worker.CmdGather(stone); Sfx.AckWork(Res.Stone); g.Ping(stone.transform.position, new Color(1f, .84f, .4f));
        yield return Frames(70);
        // 12s: food node
        worker.WarpTo(food.ApproachPoint(food.transform.position + Vector3.back * 4));
        SetShot(food.transform.position + Vector3.back * 2, food.transform.position + Vector3.right, 24, 22, 120);
        Tap(worker);
        yield return Frames(50);
        worker.CmdGather(food); Sfx.AckWork(Res.Grain); g.Ping(food.transform.position, new Color(1f, .84f, .4f));
        yield return Frames(70);

        // 16s: build a house
        var spot = g.FindBuildSpot(BuildKind.House, tcBld.transform.position + new Vector3(-17, 0, -10));
        var house = g.PlaceBuilding(BuildKind.House, spot, 160f, false, Team.Player);
        // The house starts at 72 percent built.
        house.progress = 0.72f;
        worker.WarpTo(house.ApproachPoint(house.transform.position + Vector3.back * 7));
        g.ClearSelection(); g.Select(new[] { worker }, true);
        worker.CmdBuild(house);
        Sfx.AckBuild();
        SetShot(spot + Vector3.back * 2, spot + new Vector3(2, 0, -1), 31, 28, 180);
        yield return Frames(180);
        Debug.Log($"[Trailer] house complete={house.complete} progress={house.progress}");

        // 24s: tower garrison
        if (!tower) tower = g.PlaceBuilding(BuildKind.Tower, g.FindBuildSpot(BuildKind.Tower, tcBld.transform.position + Vector3.back * 35), 0, true, Team.Player);
        g.ClearSelection();
        SetShot(tower.transform.position + Vector3.back * 4, tower.transform.position + new Vector3(2, 0, -3), 36, 33, 120);
        worker.WarpTo(tower.ApproachPoint(tower.transform.position + Vector3.back * 5));
        g.ClearSelection(); g.Select(new[] { worker }, true);
        worker.CmdGarrison(tower);
        AudioManager.BarkPrefix("bark_watchtower_");
        // Up to three more idle men join the worker in the tower.
        foreach (var m in men.Where(u => u != worker && !u.dead && !u.inside).Take(3))
        { m.WarpTo(tower.ApproachPoint(tower.transform.position + Vector3.back * 3)); m.CmdGarrison(tower); }
        yield return Frames(120);
        // 28s: raiders arrive
        g.ClearSelection();
        var raiders = new List<Unit>();
        for (int i = 0; i < 5; i++) raiders.Add(g.SpawnUnit(UnitKind.Raider, tower.transform.position + new Vector3(-10 + i * 4, 0, -19 - (i % 2) * 3), Team.Enemy));
        g.Toast("Raiders! Hold the walls");
        Sfx.Play("sfx_horn", 0.9f); g.RingAlarm();
        SetShot(tower.transform.position + Vector3.back * 8, tower.transform.position + new Vector3(2, 0, -6), 44, 41, 240);
        yield return Frames(240);
        // After the fight shot, each surviving raider is moved 120 units away in x and z and given
        // 9999 damage.
        foreach (var r in raiders) if (r && !r.dead) { r.transform.position += new Vector3(-120, 0, -120); r.Damage(9999); }
        g.AllClear();
        SetShot(tcBld.transform.position + new Vector3(-3, 0, -8), tcBld.transform.position + new Vector3(1, 0, -5), 59, 55, 120);
        yield return Frames(120);
        recording = false;
        // Unsubscribed before closing the writer, so no sound event writes to a closed file.
        AudioManager.OnSound -= Event; events.Close();
        Debug.Log($"[Trailer] DONE {frame} frames at {FPS} fps ({frame/(float)FPS}s) -> {output}");
        Active = false;
    }
}
