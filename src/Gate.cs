using UnityEngine;
using UnityEngine.AI;

/// <summary>A gate swings about its hinges when one of our men comes near, and shuts against raiders.
/// The nav obstacle that blocks the way is switched off at the same moment the gate opens.</summary>
public class Gate : MonoBehaviour
{
    public Transform hingeL, hingeR;
    public NavMeshObstacle door;
    public bool locked;
    public static bool AllLocked;       // shuts every gate

    public bool IsOpen => angle > 45f;
    public bool NavClosed => navClosed;

    Building b;
    float angle;                 // current swing, degrees
    float check;
    bool wantOpen;
    bool navClosed = true;

    void Start()
    {
        b = GetComponent<Building>();
        // Matches navClosed starting true, so a fresh gate blocks paths.
        if (door) door.enabled = true;
    }

    void Update()
    {
        if (!b || b.dead) return;

        // Occupancy is checked every 0.2 s while the swing still eases every frame. Scaled time
        // means both stop during a pause.
        if ((check -= Time.deltaTime) <= 0f)
        {
            check = .2f;

            bool anyone = false, foeInWall = false, our = false, innoInWall = false;
            Vector3 p = transform.position;
            foreach (var u in Game.I.units)
            {
                if (u.dead || u.inside) continue;
                var off = u.transform.position - p; off.y = 0; float d2 = off.sqrMagnitude;
                // Radii are 4 for an enemy in the gateway, 16 for any raider near, 7 for our men
                // to open it, and 3.4 (3.4² = 11.56) for our man in the gateway.
                bool inWall = d2 < 4f * 4f;             // an enemy right in the gateway
                // Enemies with noAttack are ignored entirely.
                if (u.team == Team.Enemy && !u.noAttack)
                {
                    if (d2 < 16f * 16f) anyone = true;
                    if (inWall) foeInWall = true;
                }
                else if (u.team == Team.Player)
                {
                    if (d2 < 7f * 7f) our = true;
                    if (d2 < 11.56f) innoInWall = true;
                }
            }

            bool hold = innoInWall && !foeInWall;        // our man in the gateway and none of theirs: it stays open
            // An unfinished gate is always shut. Locks and nearby raiders shut it unless hold
            // applies.
            bool close = !b.complete || ((locked || AllLocked || anyone) && !hold);
            if (close != navClosed)
            {
                navClosed = close;
                // The obstacle is enabled exactly while the gate counts as shut.
                if (door) door.enabled = close;          // opening = switching the obstacle off
            }

            bool open = !close && our;                    // our men near an unshut gate open it; foes never do
            if (open != wantOpen)
            {
                wantOpen = open;
                // The sound plays on every change of wantOpen, whether opening or closing.
                if (b.complete) Sfx.At("gate_open", p, 0.7f, 0.4f);
            }
        }

        // At 140°/s a full 100° swing takes about 0.71 s, and IsOpen turns true past 45°, about
        // 0.32 s in.
        angle = Mathf.MoveTowards(angle, wantOpen ? 100f : 0f, 140f * Time.deltaTime);
        if (hingeL) hingeL.localRotation = Quaternion.Euler(0, -angle, 0);
        if (hingeR) hingeR.localRotation = Quaternion.Euler(0, angle, 0);
    }

    /// <summary>Locks or unlocks every gate.</summary>
    public static void LockAll(bool on) => AllLocked = on;

}
