using System.Linq;
using UnityEngine;

/// <summary>Hiring the synagogue caretaker at the shul, and his silver upkeep while alive.</summary>
public static class ShamashHire {
    /// <summary>
    /// One silver is due every Interval seconds while a caretaker lives.
    /// </summary>
    public const float Interval = 30f;
    public const int TickGold = 1;
    public static readonly Cost Cost = new Cost(0, 0, 30, 50);
    public static float Accrued;
    public static int UpkeepTaken;

    public static bool HasLiving => Game.I && Game.I.units.Any(u => u && u.shamash && !u.dead);
    /// <summary>First living caretaker.</summary>
    public static Unit Living => Game.I ? Game.I.units.FirstOrDefault(u => u && u.shamash && !u.dead) : null;
    public static int LivingCount => Game.I ? Game.I.units.Count(u => u && u.shamash && !u.dead) : 0;

    /// <summary>No hiring or upkeep while rest-day freeze or pause is active.</summary>
    public static bool Frozen => Shabbos.Active || GameSpeed.Paused;

    /// <summary>
    /// Only one living caretaker at a time. Needs a free population slot and the full cost.
    /// </summary>
    public static bool CanHire => Game.I && !HasLiving && !Frozen && Game.I.PopUsed < Game.I.PopCap && Game.I.CanAfford(Cost);

    public static void Tick(float dt) {
        // Frozen or zero-length time accrues nothing toward upkeep.
        var g = Game.I; if (!g || !HasLiving || Frozen || dt <= 0) return;
        Accrued += dt;
        // A long dt settles every interval it covers. dt 65 makes two payments and carries 5 s
        // over.
        while (Accrued >= Interval) {
            Accrued -= Interval;
            if (g.res[Res.Silver] >= TickGold) { // not enough silver: this payment is skipped
                g.res[Res.Silver] = Mathf.Max(0, g.res[Res.Silver] - TickGold);
                UpkeepTaken++;
            }
        }
    }

    public static void ResetAccrual() => Accrued = 0;
    public static void ResetForTest() { Accrued = 0; UpkeepTaken = 0; }

    /// <summary>Pays and spawns the caretaker at the shul door; refunds if the spawn fails.</summary>
    public static Unit TryHire(Building shul) {
        var g = Game.I;
        if (!g || !shul || shul.dead || !shul.complete || shul.kind != BuildKind.Synagogue) return null;
        if (!CanHire) return null;
        // Paid before spawning, so a failed spawn has to be refunded.
        g.Spend(Cost);
        var pos = shul.ApproachPoint(shul.transform.position + shul.transform.forward * 4f);
        var u = g.SpawnUnit(UnitKind.Villager, pos, Team.Player);
        if (!u) { g.Refund(Cost); return null; }
        Dress(u);
        // Guarantees at least 140 hp on hire, even when Dress kept a lower hp.
        if (u.hp < 140f) { u.maxHp = 140f; u.hp = 140f; }
        Sfx.Play("sfx_train", .9f, 0.3f, 0.06f);
        return u;
    }

    public static void Dress(Unit u) {
        if (!u) return;
        u.shamash = true;
        if (u.maxHp < 140f) u.maxHp = 140f;
        // hp is raised to max only if it is zero or still at the definition's default. Existing
        // damage is kept.
        if (u.hp <= 0 || Mathf.Approximately(u.hp, u.def != null ? u.def.hp : u.hp)) u.hp = u.maxHp;
        if (M01Letter.Completed) u.name = "Yekusiel";
        M01Letter.DressProps(u);
    }
}
