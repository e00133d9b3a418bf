/*
 * Runs the community layer: a tier recomputed every tick from population, finished buildings,
 * learning and office holders, plus a 0..100 trust score, a kosher timer and one pending event
 * card. Tick drives it: it counts down the kosher timer, adds learning and silver, fires one-time
 * hints, then runs EvalTier, the scales check and the event timer in that order. The Offer methods
 * and the scales steps put a card in Current and raise onEvent; ChooseA and ChooseB run the card's
 * actions, which mostly end in Close. LodFix, alongside, cuts LOD groups under a root down to
 * their LOD0 renderers unless -oldlods is passed.
 */
using System.Linq;
using UnityEngine;

/// Kehillah: the community layer. The tier is the highest that holds, checked
/// every tick:
///   0. Yishuv          : default
///   1. with a shochet  : seeded, or pop 12+, a shochet house and a shochet,
///                        plus a synagogue, mikveh or farm
///   2. with a rov      : pop 18+, a synagogue, learning 80+, a rov
///   3. with a beis din : pop 24+, learning 200+, a beis din, three dayanim
///                        (the rov counts as one)
///
/// Trust (0..100) moves with rulings, kosher tables and losses; from tier 3 it
/// does not fall below 40.
public static class Kehillah
{
    public const int Cap = 8;

    /// <summary>
    /// One card the player answers. a and b run for optA and optB; a card with a null action simply
    /// ignores that choice, because ChooseA and ChooseB use null-conditional calls.
    /// </summary>
    public class EventCard
    {
        public string id, title, body, optA, optB;
        public System.Action a, b;
        public bool ruling, dispute, charter;
    }

    /// <summary>
    /// Tier is the live tier and can fall in EvalTier; ShownTier is only raised (or zeroed by
    /// Reset), so it keeps the highest tier reached.
    /// </summary>
    public static int Tier, ShownTier;
    /// <summary>
    /// Seconds of the kosher-table effect left; OnKosherTable sets it to 90 and Tick counts it down
    /// by dt.
    /// </summary>
    public static float KosherLeft;
    public static bool SeededTier1;
    public static bool Quiet;        // tier-ups are taken without toasts while set

    /// <summary>
    /// Takes the larger of the current tier and t, so it never lowers; the next EvalTier can still
    /// drop Tier if the conditions no longer hold, while ShownTier stays.
    /// </summary>
    public static void RestoreTier(int t) { Tier = ShownTier = Mathf.Max(Tier, t); }
    static bool landingToasted;
    static float lowToast, shulGoldBonus;
    static bool farmHinted, dockToasted;

    // ---- feature multipliers, derived from kosher and trust ----
    public static float GatherMul => KosherLeft > 0 ? 1.12f : 1f; // the kosher table gathers better
    /// <summary>
    /// Trust 70 or more gives 0.9, 25 to 69 gives 1, below 25 gives 1.10; for example Trust 20
    /// gives 1.10.
    /// </summary>
    public static float TrainTrustMul => Trust < 70 ? (Trust >= 25 ? 1f : 1.10f) : 0.9f;

    // ---- HUD badge ----
    public static string BadgeName => Tier > 0 ? "Kehillah" : "Yishuv";
    /// <summary>
    /// Any tier above 2 reads as "with a beis din".
    /// </summary>
    public static string BadgeSub => Tier > 0 ? (Tier == 1 ? "with a shochet" : Tier == 2 ? "with a rov" : "with a beis din") : "A settlement";
    public static bool KosherActive => KosherLeft > 0;

    /// <summary>
    /// All state here is static and outlives a scene, so this must run before a new game or old
    /// tier, trust and one-time flags carry over.
    /// </summary>
    public static void Reset()
    {
        Trust = 40; Tier = ShownTier = 0; KosherLeft = 0; SeededTier1 = false;
        eventTimer = 50f; lowToast = 0; shulGoldBonus = 0;
        landingToasted = dockToasted = farmHinted = false;
        Current = null; Quiet = false;
        Minyan.Reset();
    }
    /// <summary>
    /// Forces tier 1 through SeededTier1 regardless of population; trust is raised to 40 but never
    /// lowered.
    /// </summary>
    public static void SeedWorms() { SeededTier1 = true; if (Trust < 40) Trust = 40; }

    public static int CountKind(UnitKind k)
    {
        if (!Game.I) return 0;
        // Counts only living player units of kind k; returns 0 when there is no Game.
        return Game.I.units.Count(u => u && !u.dead && u.team == Team.Player && u.kind == k);
    }
    /// <summary>
    /// Has needs a complete building, Any also counts ones still under construction, and First
    /// returns the first complete one or null.
    /// </summary>
    public static bool Has(BuildKind k) => Game.I && Game.I.buildings.Any(b => b && !b.dead && b.complete && b.team == Team.Player && b.kind == k);
    public static bool Any(BuildKind k) => Game.I && Game.I.buildings.Any(b => b && !b.dead && b.team == Team.Player && b.kind == k);
    public static Building First(BuildKind k) => Game.I ? Game.I.buildings.FirstOrDefault(b => b && !b.dead && b.complete && b.team == Team.Player && b.kind == k) : null;
    public static bool HasShochet => CountKind(UnitKind.Shochet) > 0;
    public static bool HasRov => CountKind(UnitKind.Rov) > 0;
    /// <summary>
    /// The rov counts as one dayan, so two Dayan units plus a rov make 3.
    /// </summary>
    public static int Dayanim => CountKind(UnitKind.Dayan) + (HasRov ? 1 : 0);

    /// Which buildings may be placed yet.
    public static bool Unlocked(BuildKind k)
    {
        // Milk and wool never need a shochet.
        if (k == BuildKind.Farm) return Roads.Worms || Has(BuildKind.House) || Game.I.buildings.Count(b => b && b.team == Team.Player && b.kind == BuildKind.House) >= 2 || (Campaign.Active && Campaign.Chapter == Campaign.WormsTown);
        // The shochet house opens on the Worms road, once a synagogue is finished, or at 12 used
        // population.
        if (k == BuildKind.ShochetHouse) return Roads.Worms || Has(BuildKind.Synagogue) || Game.I.PopUsed >= 12;
        if (k == BuildKind.Dock) return Roads.Worms || Campaign.LandingFound || Has(BuildKind.Dock);
        // The beis din opens at tier 2, or earlier when tier 1 was seeded and a rov is present.
        if (k == BuildKind.BeisDin) return Tier >= 2 || (SeededTier1 && HasRov);
        return true;
    }

    public static void Tick(float dt)
    {
        var g = Game.I;
        // With no Game or after game over nothing advances: timers, income and events all freeze.
        if (!g || g.gameOver) return;

        if (KosherLeft > 0) KosherLeft = Mathf.Max(0, KosherLeft - dt);

        // Learning accrual: the synagogue is where the kehillah learns.
        if (Has(BuildKind.Synagogue)) Building.Learning += 0.15f * dt;
        // Rates stack: a synagogue and a rov together add 0.35 learning per second.
        if (HasRov) Building.Learning += 0.2f * dt;

        // Market/harbor income.
        if (Has(BuildKind.Dock) && Has(BuildKind.Market)) g.res[Res.Silver] += .25f * dt;

        // Trust drift on silver while a synagogue stands.
        if (Has(BuildKind.Synagogue))
        {
            // Trust 70+ gives +0.08, below 25 gives -0.08, and a rov adds 0.20, so a rov with
            // trust 20 still nets +0.12 silver per second; negative drift never takes silver below
            // 0.
            float drift = Trust >= 70 ? .08f : Trust < 25 ? -.08f : 0;
            if (HasRov) drift += .20f;
            if (drift > 0) g.res[Res.Silver] += drift * dt;
            else if (drift < 0) g.res[Res.Silver] = Mathf.Max(0, g.res[Res.Silver] + drift * dt);
        }

        // Each hint fires once per game; the flags are cleared only by Reset.
        if (!farmHinted && Has(BuildKind.Farm)) { farmHinted = true; g.Toast("Milk and wool do not need a shochet. Meat does."); CodexData.UnlockNew("farm"); }
        if (!dockToasted && Has(BuildKind.Dock))
        {
            dockToasted = true;
            CodexData.UnlockNew("fishing");
        }
        // The landing message is only for the non-Worms road.
        if (!landingToasted && !Roads.Worms && Campaign.LandingFound) { landingToasted = true; OnLandingFound(); }

        // The tier is settled before TickEvents, so an event can fire on the same tick a rov
        // raises the tier.
        EvalTier();
        TickScalesCheck(dt);
        TickEvents(dt);

        // While trust stays below 25 the warning repeats every 45 seconds; recovering to 25
        // restarts the count.
        if (Trust < 25) { lowToast += dt; if (lowToast > 45) { lowToast = 0; g.Toast("The kehillah is uneasy. Tend to your people."); } }
        else lowToast = 0;
    }

    /// <summary>
    /// Each tier requires the previous one through want, so tier 3 still needs tier 2's synagogue
    /// and rov. Example: pop 20, a shochet house, a shochet, a synagogue, learning 90 and a rov
    /// give 2.
    /// </summary>
    static void EvalTier()
    {
        var g = Game.I;
        int pop = g.PopUsed;
        int want = 0;
        if (SeededTier1 || (pop >= 12 && Has(BuildKind.ShochetHouse) && HasShochet && (Has(BuildKind.Synagogue) || Has(BuildKind.Mikveh) || Has(BuildKind.Farm)))) want = 1;
        if (want >= 1 && pop >= 18 && Has(BuildKind.Synagogue) && Building.Learning >= 80 && HasRov) want = 2;
        if (want >= 2 && pop >= 24 && Building.Learning >= 200 && Has(BuildKind.BeisDin) && Dayanim >= 3) want = 3;

        // While quiet, take the new tier without toasts or codex entries.
        if (want > Tier && Quiet) { Tier = ShownTier = want; return; }

        if (want > Tier)
        {
            int was = Tier;
            Tier = want;
            // The 40 Grain reward comes each time the tier crosses from below 1, so losing tier 1
            // and regaining it pays again; the Quiet path skips it.
            if (Tier >= 1 && was < 1) { g.res[Res.Grain] += 40; g.Toast("A first table. The kehillah has a shochet."); CodexData.UnlockNew("shochet"); Fx.FloatText(Vector3.zero + Vector3.up * 6, "+40 Food"); }
            if (Tier >= 2 && was < 2) { g.Toast("A rov stands at the head of the kehillah."); CodexData.UnlockNew("rov"); }
            if (Tier >= 3 && was < 3) { g.Toast("Three dayanim sit. The kehillah has a beis din."); CodexData.UnlockNew("beis_din"); }
            ShownTier = Tier;
            // onTierUp fires only on announced rises, not on quiet ones or on drops.
            onTierUp?.Invoke();
        }
        else Tier = want;
    }

    public static int Trust = 40;

    public static void AddTrust(int d)
    {
        // Clamped to 0..100, then floored at 40 from tier 3: Trust 42 with -8 at tier 3 ends at
        // 40.
        Trust = Mathf.Clamp(Trust + d, 0, 100);
        if (Tier >= 3 && Trust < 40) Trust = 40; // floor: tier 3 can't decay below 40
    }

    // ---- event hooks ----
    public static void OnKosherTable() { KosherLeft = 90; AddTrust(2); Game.I.Toast("Fit for our table. A blessing on the kehillah."); }
    public static void OnNotFit(int gold) { Game.I.res[Res.Silver] += gold; Game.I.Toast(Roads.Worms ? "It was not fit for our table. It may be sold." : "It was not fit for our table. Under the town's charter it may be sold."); }
    public static void OnLandingFound()
    {
        // Once a dock exists the landing message is skipped.
        if (dockToasted) return;
        Game.I.Toast(Roads.Worms ? "The Rhine landing is found. You may build a dock here." : "The town's charter reaches to the wharf. You may build a dock here.");
    }
    public static void OnOfficeAppointed(UnitKind k)
    {
        // While quiet, no codex entries and no EvalTier; the next Tick recomputes the tier anyway.
        if (Quiet) return;
        if (k == UnitKind.Shochet) CodexData.UnlockNew("shochet");
        if (k == UnitKind.Rov) { CodexData.UnlockNew("rov"); if (Game.I) Game.I.Toast("A beis din of three will one day sit in the ShUM cities together."); }
        if (k == UnitKind.Dayan && Dayanim >= 3) CodexData.UnlockNew("beis_din");
        EvalTier();
    }
    public static void OnAnimalLost() => AddTrust(-6);
    public static void OnOfficeDied(UnitKind k) { if (k == UnitKind.Shochet || k == UnitKind.Rov) AddTrust(-8); else if (k == UnitKind.Dayan) AddTrust(-4); }

    /// <summary>
    /// After Reset the first event cannot come before 50 seconds of ticking.
    /// </summary>
    static float eventTimer = 50f;

    /// <summary>
    /// Zeroes the timer and ticks once; the usual gates still apply, and it returns whether a card
    /// is now open.
    /// </summary>
    public static bool DebugEventNow() { eventTimer = 0f; TickEvents(0.01f); return Current != null; }
    static void TickEvents(float dt)
    {
        // Events need tier 2 or a rov, and never stack on an open card.
        if (Current != null || (Tier < 2 && !HasRov)) return;
        if (M01Letter.HoldsEvents) { eventTimer = Mathf.Max(eventTimer, 12f); return; }
        // While enemies are alive the timer is held at 12 seconds or more, so an event comes at
        // least 12 seconds after the last one dies.
        if (Game.I && Game.I.units.Exists(u => u.team == Team.Enemy && !u.dead)) { eventTimer = Mathf.Max(eventTimer, 12f); return; }
        eventTimer -= dt;
        if (eventTimer <= 0f)
        {
            // The next event is 80 to 140 seconds away.
            eventTimer = Random.Range(80f, 140f);
            // At tier 3, 35 percent go to a dispute; without a rov the other 65 percent yield no
            // card, yet the timer has already restarted.
            if (Tier >= 3 && Random.value < .35f) OfferDispute(); else if (HasRov) OfferRuling();
        }
    }

    public static EventCard Current;
    public static System.Action onTierUp, onEvent;

    /// <summary>
    /// Integer Random.Range excludes the upper bound, so rolls 0, 1 and 2 are equally likely.
    /// </summary>
    static void OfferRuling() { OfferRulingRoll(Random.Range(0, 3)); }
    static void OfferRulingRoll(int roll)
    {
        // Roll 0 is the stall, 1 the catch in doubt, and any other value the student.
        if (roll == 0)
        {
            Current = new EventCard
            {
                id = "stall",
                ruling = true,
                title = "A stall at the Market",
                body = "Two of our men dispute a stall at the Market and come before the rov. Shall he rule by the din, or suggest a pesharah, a fair compromise both men accept?",
                optA = "Rule by the din",
                optB = "Suggest a pesharah",
                a = () => { Game.I.res[Res.Silver] += 12; AddTrust(5); Game.I.Toast("The rov has ruled by the din. The stall goes to the man it belongs to."); Close(); },
                b = () => { Game.I.res[Res.Silver] += 12; AddTrust(6); Game.I.Toast("Both men accept the pesharah and shake hands. Trade is calmer at the Market."); Close(); }
            };
        }
        else if (roll == 1) OfferScales();
        else
        {
            Current = new EventCard
            {
                id = "student",
                ruling = true,
                title = "A travelling student",
                body = "A student on the road asks the kehillah for support, so he may sit and learn a while.",
                optA = "Support him (20 Food, 20 Gold)",
                optB = "We cannot spare it today",
                a = () =>
                {
                    // If the player cannot pay, the card stays open because Close is not reached.
                    if (!Game.I.CanAfford(new Cost(0, 0, 20, 20))) { Game.I.Toast("Need 20 Food and 20 Gold"); return; }
                    Game.I.Spend(new Cost(0, 0, 20, 20));
                    Building.Learning += 25f;
                    AddTrust(6);
                    Game.I.Toast("The student sits and learns. The kehillah is glad.");
                    Close();
                },
                b = () => { AddTrust(-3); Game.I.Toast("The student goes on his way."); Close(); }
            };
        }
        // This runs for every roll, including the scales card OfferScales built.
        onEvent?.Invoke();
        if (Game.I) Game.I.Toast("A question for the rov.");
    }
    /// <summary>
    /// A dispute raises no toast; declining sets the timer to 25 seconds instead of the 80 to 140
    /// set when it was offered.
    /// </summary>
    static void OfferDispute()
    {
        Current = new EventCard
        {
            id = "dispute",
            dispute = true,
            title = "A dispute before the beis din",
            body = "Two householders bring a quarrel over a loan and a share of wool. The three dayanim will sit and settle it.",
            optA = "Let the beis din sit",
            optB = "Not now",
            a = () => { AddTrust(6); Game.I.res[Res.Silver] += 12; Game.I.res[Res.Grain] += 8; Game.I.Toast("The beis din has settled the matter."); Close(); },
            b = () => { eventTimer = 25; AddTrust(-2); Close(); }
        };
        onEvent?.Invoke();
    }

    /// A boat comes in and some of the fish are in doubt. The rov walks to the
    /// dock and checks them himself.
    public static float ScalesCheckLeft;
    /// <summary>
    /// The first living player rov, used only to walk him to the dock.
    /// </summary>
    public static Unit ScalesRov;
    static void OfferScales()
    {
        Current = new EventCard
        {
            id = "scales", ruling = true,
            title = "A catch in doubt",
            body = "A boat has come in with a catch, and some of the fish are in doubt. The rov will look at each fish himself for fins and for scales that come away from the skin.",
            optA = "The rov checks the fish",
            optB = null,
            a = () =>
            {
                ScalesCheckLeft = 5f;
                ScalesRov = Game.I ? Game.I.units.FirstOrDefault(u => u && !u.dead && u.team == Team.Player && u.kind == UnitKind.Rov) : null;
                // Falls back to the town center; with no rov or no building the rov is not moved,
                // but the 5-second check still runs.
                var dock = First(BuildKind.Dock) ?? First(BuildKind.TownCenter);
                if (ScalesRov && dock) ScalesRov.CmdMove(dock.ApproachPoint(ScalesRov.transform.position));
                // This card has no actions, so ChooseA and ChooseB do nothing until
                // TickScalesCheck replaces it.
                Current = new EventCard
                {
                    id = "scales_check", ruling = true,
                    title = "The rov checks the catch",
                    body = "He lifts each fish and looks for fins, and for scales that come away from the skin without tearing it.",
                    optA = null, optB = null
                };
                onEvent?.Invoke();
            }
        };
    }
    static void TickScalesCheck(float dt)
    {
        if (Current == null || Current.id != "scales_check") return;
        // The decrement happens inside the test; the result card appears on the first tick where 5
        // seconds have run out.
        if ((ScalesCheckLeft -= dt) > 0f) return;
        Current = new EventCard
        {
            id = "scales_done", ruling = true,
            title = "The rov has checked the catch",
            body = "The fish with fins and scales are kosher and go to the Food store. The others go back into the river. +15 Food",
            optA = "Thank the rov", optB = null,
            a = () => { Game.I.res[Res.Grain] += 15; AddTrust(4); Game.I.Toast("The kosher fish are in the Food store."); Close(); }
        };
        onEvent?.Invoke();
    }
    /// Debug / playtest: pick which of the three rulings to see.
    public static void DebugRuling(int roll) { OfferRulingRoll(roll); }
    /// <summary>
    /// Clears the card and raises onEvent so listeners can hide it.
    /// </summary>
    static void Close() { Current = null; onEvent?.Invoke(); }
    public static void DebugOffer(bool dispute = false) { if (dispute) OfferDispute(); else OfferRuling(); }
    public static void ChooseA() => Current?.a?.Invoke();
    public static void ChooseB() => Current?.b?.Invoke();
}

/// Keeps LOD0 only: renderers that appear only in later LODs are destroyed, the
/// LODGroup goes, and the LOD0 renderers are switched on. Each tag's LOD ladder
/// is logged once. Run with -oldlods to keep the LODGroups as they are.
public static class LodFix
{
    /// <summary>
    /// Reads the command line on each access.
    /// </summary>
    public static bool Old => System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-oldlods") >= 0;
    /// <summary>
    /// Tags already logged, kept for the whole process, so each tag's ladder is logged once.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> logged = new System.Collections.Generic.HashSet<string>();
    public static void Apply(GameObject root, string tag)
    {
        var groups = root.GetComponentsInChildren<LODGroup>(true);
        if (groups.Length == 0) return;
        foreach (var g in groups)
        {
            var lods = g.GetLODs();
            // Logs each LOD's transition height and triangle count, skipping destroyed renderers.
            if (logged.Add(tag)) Debug.Log("[LodFix] " + tag + ": " + string.Join(" | ", lods.Select((l, i) => string.Format("LOD{0} h>{1:0.000} tris={2}", i, l.screenRelativeTransitionHeight, l.renderers.Where(r => r).Sum(Tris)))) + (Old ? " (kept: -oldlods)" : " -> LOD0 only"));
            if (Old) continue;
            // Renderers in LOD0 are kept even if later LODs also list them.
            var keep = new System.Collections.Generic.HashSet<Renderer>(lods.Length > 0 ? lods[0].renderers.Where(r => r) : System.Linq.Enumerable.Empty<Renderer>());
            for (int i = 1; i < lods.Length; i++)
                foreach (var r in lods[i].renderers) if (r && !keep.Contains(r)) Object.Destroy(r.gameObject);
            Object.Destroy(g);
            // Kept renderers are switched on directly rather than left to the group's visibility.
            foreach (var r in keep) r.enabled = true;
        }
    }
    static int Tris(Renderer r)
    {
        var mf = r.GetComponent<MeshFilter>();
        if (!mf || !mf.sharedMesh) return 0;
        // Index counts are summed over submeshes and divided by 3, so 36 indices give 12
        // triangles.
        long t = 0; for (int s = 0; s < mf.sharedMesh.subMeshCount; s++) t += mf.sharedMesh.GetIndexCount(s);
        return (int)(t / 3);
    }
}
