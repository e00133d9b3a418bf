/*
 * Simulates herd animals that register in a shared static list, wander inside their farm pen, earn
 * food and wool income, breed, and can be led away for slaughter. Init must run first: it sets
 * kind, pen, age and health, and adds the animal to All. Update then ages it, steps either the
 * shochet walk or the pen wander, pays income, ticks breeding and drives the Animator. All is the
 * registry used for picking, pen counts and breeding; Die and EnterHouse take the animal out of it
 * early, before it is destroyed. A shochet visit runs BringToShochet, then WalkToShochet each
 * frame, then the EnterHouse fade, which hands the meat value to a ShochetWait on the house. After
 * 6 s that component pays food, or with an 18% chance gold.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A kehillah animal: shochet (meat → Food) and, when living in a Farm, grazing (wool → Gold,
/// milk → Food). Adults breed in pairs. They can be brought to the shochet for ritual slaughter.
/// </summary>
public class Animal : MonoBehaviour
{
    /// <summary>
    /// Holds every initialised animal. Entries can be destroyed or dead, so readers filter with a
    /// null test and dead.
    /// </summary>
    public static readonly List<Animal> All = new List<Animal>();
    /// <summary>
    /// Per-pen headcount limit; it counts young and adults of both kinds together.
    /// </summary>
    public const int Cap = 8;

    public AnimalKind kind;
    public Building farm;
    public float hp = 30, maxHp = 30;
    public bool dead, selected;
    public bool adult = true;     // young ones give no output
    public bool goingToShochet;   // walking to the shochet's house under own will
    /// <summary>
    /// yieldMul is the Tend boost, yieldT how long it lasts, and voiceT the countdown to the next
    /// call.
    /// </summary>
    float yieldMul = 1f, yieldT, voiceT = 4f;
    public bool young;
    public float age;
    GameObject ring;
    public float Speed { get; private set; }
    Vector3 dest; float destT; bool herding;
    /// <summary>
    /// Static, so wool from all farms pools into one amount until a Market exists.
    /// </summary>
    static float farmWoolBank;
    Animator anim; string animCur; float grazeT, grazeNext = -1f; bool grazing, noAnim;
    float pauseT;
    Building shochetHouse;

    public string DisplayName => (kind == AnimalKind.Sheep ? (adult ? "Sheep" : "Lamb") : (adult ? "Cow" : "Calf"));
    public Cost BuyCost => kind == AnimalKind.Sheep ? new Cost(0, 0, 25, 20) : new Cost(0, 0, 40, 40);
    public int MeatFood => kind == AnimalKind.Sheep ? 40 : 70;
    public float WoolGoldPerS => (kind == AnimalKind.Sheep && adult) ? 0.12f : 0f;
    public float MilkFoodPerS => (kind == AnimalKind.Cow && adult) ? 0.28f : 0f;

    public void Init(AnimalKind k, Building f, bool isAdult = true)
    {
        kind = k; farm = f; adult = isAdult; young = !isAdult;
        // Adults start at 60, the same age at which Update promotes a young animal, so a newborn
        // grows up after 60 s of play.
        age = isAdult ? 60f : 0f;
        maxHp = hp = k == AnimalKind.Sheep ? 28 : 40;
        All.Add(this);
        if (Game.I && Game.I.ringMaterial)
        {
            ring = Fx.MakeThinRing(transform, k == AnimalKind.Cow ? 1.35f : 0.95f, new Color(0.92f, 0.64f, 0.2f, 0.95f), Game.I.arrowMaterial, 0.035f);
            ring.SetActive(false);
        }
        transform.localScale = isAdult ? Vector3.one : Vector3.one * 0.62f;
        // A forced pick gives the destination only a 0.2 s timer, so a fresh animal re-picks
        // almost at once.
        PickDest(true);
    }

    void OnDestroy() { All.Remove(this); }

    public void SetSelected(bool s) { selected = s; if (ring) ring.SetActive(s); }

    /// <summary>
    /// Returns the live animal whose screen point, 0.7 units above its pivot, is nearest the cursor
    /// within maxPx. Squared distances are compared: for maxPx 30 the bound is 900, so an animal 20
    /// px away (400) qualifies. Animals behind the camera (z &lt; 0) are skipped, and null is
    /// returned if there is no camera or no hit.
    /// </summary>
    public static Animal Pick(Vector2 screen, float maxPx)
    {
        var cam = Camera.main;
        if (!cam) return null;
        Animal best = null; float bestD = maxPx * maxPx;
        foreach (var a in All)
        {
            if (!a || a.dead) continue;
            Vector3 sp = cam.WorldToScreenPoint(a.transform.position + Vector3.up * 0.7f);
            if (sp.z < 0) continue;
            float d = ((Vector2)sp - screen).sqrMagnitude;
            if (d < bestD) { bestD = d; best = a; }
        }
        return best;
    }

    public static int InPen(Building farm, AnimalKind k, bool adultsOnly = false)
        => System.Linq.Enumerable.Count(All, a => a && !a.dead && a.farm == farm && a.kind == k && (!adultsOnly || a.adult));
    public static int InPen(Building farm) => System.Linq.Enumerable.Count(All, a => a && !a.dead && a.farm == farm);

    public void Tend(float seconds = 25f)
    {
        // Raises milk and wool yield by a third for the given seconds.
        yieldMul = 1.33f; yieldT = seconds; herding = true;   // the farmer drives them back into the pen
        PickDest(true);
    }

    void Update()
    {
        if (dead || !Game.I || Game.I.gameOver) return;
        float dt = Time.deltaTime;
        // Growing up restores full scale and turns on income and breeding eligibility.
        if (!adult) { age += dt; if (age >= 60f) { adult = true; young = false; transform.localScale = Vector3.one; } }
        if (yieldT > 0f) { yieldT -= dt; if (yieldT <= 0f) yieldMul = 1f; }

        voiceT -= dt;
        if (voiceT <= 0f)
        {
            voiceT = Random.Range(9f, 22f);
            // Calls are only made while the animal has a standing farm.
            if (farm && !farm.dead) Sfx.At(kind == AnimalKind.Sheep ? "sheep_bleat" : "cow_moo", transform.position, 0.7f, 4.0f);
        }

        if (goingToShochet) { WalkToShochet(dt); Animate(dt); return; }   // willed journey overrides everything

        // wander within / near the pen
        bool hasPen = farm && !farm.dead;
        if (pauseT > 0f) { pauseT -= dt; Speed = 0f; }
        else
        {
            destT -= dt;
            // Reaching within 0.45 units picks a new spot, and unless herded there is a 70% chance
            // of a 2–7 s pause. An expired timer also re-picks, which keeps the animal from
            // chasing an unreachable point.
            if (Vector3.Distance(Flat(transform.position), Flat(dest)) < 0.45f) { PickDest(false); if (!herding && Random.value < 0.7f) { pauseT = Random.Range(2f, 7f); Speed = 0f; } }
            else if (destT <= 0f) PickDest(false);
            if (pauseT <= 0f)
            {
                const float StrollSpeed = 0.85f;
                const float HerdSpeed = 1.8f;                 // farmer herding — purposeful, not a stroll
                Vector3 cur = transform.position;
                Vector3 go = Vector3.MoveTowards(cur, new Vector3(dest.x, cur.y, dest.z), (herding ? HerdSpeed : StrollSpeed) * dt);
                // the stream is no flock's road
                if (Roads.InWater(go) || Roads.NearRiver(go, 1.5f)) { PickDest(true); Speed = 0f; return; }
                go.y = Game.GroundY(go);
                // derive speed from the step
                Speed = (go - cur).magnitude / Mathf.Max(dt, 0.0001f);
                if ((go - cur).sqrMagnitude > 1e-5f)
                {
                    var fwd = go - cur; fwd.y = 0;
                    if (fwd.sqrMagnitude > 1e-5f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(fwd), dt * 4f);
                }
                transform.position = go;
                // An animal that drifts outside its pen (0.6 margin) is sent to a pen point.
                if (hasPen && !farm.InPen(transform.position, 0.6f)) dest = farm.PenPoint();
            }
        }   // end pause guard

        // Income: adult animals in a FINISHED pen. Wool pays gold — and pools until a Market
        // stands to trade it, because wool is currency only once someone will exchange it.
        if (farm && !farm.dead && farm.complete && adult)
        {
            // Per second, an adult cow gives 0.28 food and an adult sheep 0.12 gold. Both rise by
            // a third while tended, so a tended sheep gives about 0.16.
            float milk = MilkFoodPerS * yieldMul * dt, wool = WoolGoldPerS * yieldMul * dt;
            if (milk > 0) Game.I.res[Res.Grain] += milk;
            if (wool > 0)
            {
                if (Kehillah.Has(BuildKind.Market)) Game.I.res[Res.Silver] += wool;
                else farmWoolBank += wool;   // shown on the placed Farm so the value is visible
            }
        }
        TickBreed(dt);
        // herding is cleared every frame, so a Tend call only affects the movement step that
        // follows it.
        herding = false;
        Animate(dt);
    }

    void Animate(float dt)
    {
        if (noAnim) return;
        // The Animator is looked up lazily. A model without one, or without a controller, sets
        // noAnim so the search is not repeated.
        if (!anim)
        {
            anim = GetComponentInChildren<Animator>();
            if (!anim || !anim.runtimeAnimatorController) { anim = null; noAnim = true; return; }
        }
        string want;
        // Playback scales with ground speed and is clamped to 0.6–2.2. A sheep strolling at 0.85
        // plays at 1.0; herded at 1.8 it plays at about 2.1.
        if (Speed > 0.12f) { want = "Walk"; anim.speed = Mathf.Clamp(Speed / (kind == AnimalKind.Cow ? 1.0f : 0.85f), 0.6f, 2.2f); grazeT = 0f; }
        else
        {
            anim.speed = 1f;
            if (grazeNext < 0f) grazeNext = Random.Range(2f, 7f);
            grazeT += dt;
            // Standing still toggles between Graze and Idle every 3–9 s, with the first switch
            // after 2–7 s.
            if (grazeT > grazeNext) { grazeT = 0f; grazeNext = Random.Range(3f, 9f); grazing = !grazing; }
            want = grazing ? "Graze" : "Idle";
        }
        // The cross-fade only starts when the wanted state changes, so it isn't restarted every
        // frame.
        if (want != animCur) { animCur = want; anim.CrossFadeInFixedTime(want, 0.3f); }
    }

    /// <summary>Pour wool gold pooled by the Farm into the bank once a Market stands.</summary>
    public static void FlushWool()
    {
        // Empties the pooled wool into silver in one step; it does nothing without a Market or a
        // Game instance.
        if (farmWoolBank > 0 && Kehillah.Has(BuildKind.Market) && Game.I)
        { Game.I.res[Res.Silver] += farmWoolBank; farmWoolBank = 0f; }
    }

    void TickBreed(float dt)
    {
        // A full pen, or an unfinished or lost farm, stops breeding.
        if (!farm || farm.dead || !farm.complete || InPen(farm) >= Cap) return;
        // only the first animal of the pen ticks the pen's breeding
        var mine = System.Linq.Enumerable.FirstOrDefault(All, x => x && !x.dead && x.farm == farm) == this;
        // Because only this one animal ticks, each pen's timers advance once per frame, not once
        // per animal.
        if (!mine) return;
        // Two adults of a kind run that kind's timer: 180 s for sheep, 270 s for cows. It resets
        // to zero once fewer than two adults remain. The cap is checked again at spawn time, and
        // newborns arrive young.
        if (InPen(farm, AnimalKind.Sheep, true) >= 2) { farm.sheepBreed += dt; if (farm.sheepBreed >= 180f) { farm.sheepBreed = 0; if (InPen(farm) < Cap) Game.I.SpawnAnimal(AnimalKind.Sheep, farm, false); } } else farm.sheepBreed = 0;
        if (InPen(farm, AnimalKind.Cow, true) >= 2) { farm.cowBreed += dt; if (farm.cowBreed >= 270f) { farm.cowBreed = 0; if (InPen(farm) < Cap) Game.I.SpawnAnimal(AnimalKind.Cow, farm, false); } } else farm.cowBreed = 0;
    }

    void PickDest(bool force)
    {
        bool hasPen = farm && !farm.dead;
        // Tries up to 8 points that avoid water and lie at least 1.2 units from the river; without
        // a pen the search is a random spot within 10 units.
        for (int i = 0; i < 8; i++)
        {
            Vector3 guess = hasPen ? farm.PenPoint() : transform.position + Random.insideUnitSphere.WithY(0) * 10f;
            guess.y = transform.position.y;
            if (!Roads.InWater(guess) && !Roads.NearRiver(guess, 1.2f)) { dest = guess; destT = force ? 0.2f : Random.Range(2.5f, 6.5f); return; }
        }
        // If every try fails, the animal heads for the farm centre or holds its place, and
        // re-picks after 2 s.
        dest = hasPen ? farm.transform.position : transform.position; destT = 2f;   // stay put rather than into water
    }
    static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

    /// <summary>Bring this animal to the shochet's house (kehillah must own one).</summary>
    public bool BringToShochet()
    {
        // Each failed check shows a toast and returns false, leaving the animal wandering.
        if (!Kehillah.HasShochet) { Game.I.Toast("The kehillah needs a shochet."); return false; }
        var house = Kehillah.First(BuildKind.ShochetHouse);
        if (!house) { Game.I.Toast("Build a Shochet's House first."); return false; }
        var wait = house.GetComponent<ShochetWait>();
        if (wait != null && wait.Busy) { Game.I.Toast("The shochet is already at work."); return false; }
        goingToShochet = true;
        shochetHouse = house;
        // This first point is replaced every frame, because WalkToShochet recomputes the approach
        // from the current position.
        dest = house.ApproachPoint(transform.position);
        return true;
    }

    void WalkToShochet(float dt)
    {
        // If the house or the shochet is lost mid-walk, the trip is cancelled and wandering
        // resumes.
        if (!shochetHouse || shochetHouse.dead || !Kehillah.HasShochet)
        {
            goingToShochet = false;
            Game.I.Toast("The action is cancelled.");
            return;
        }
        Vector3 goal = shochetHouse.ApproachPoint(transform.position);
        Vector3 p = transform.position;
        Vector3 next = Vector3.MoveTowards(p, goal.WithY(p.y), 2.2f * dt);
        next.y = Game.GroundY(next);
        Speed = (next - p).magnitude / Mathf.Max(dt, 0.0001f);
        Vector3 fwd = next - p; fwd.y = 0;
        if (fwd.sqrMagnitude > 1e-5f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(fwd), dt * 6f);
        transform.position = next;
        // Arrival is within 0.6 units of the approach point, or within 3.2 units of the house
        // centre, measured on the flat plane.
        if (Vector3.Distance(Flat(next), Flat(goal)) < 0.6f || Vector3.Distance(Flat(p), Flat(shochetHouse.transform.position)) < 3.2f)
            StartCoroutine(EnterHouse());
    }

    IEnumerator EnterHouse()
    {
        // Cleared before any yield, so WalkToShochet cannot start this coroutine a second time on
        // later frames.
        goingToShochet = false;
        var house = shochetHouse;
        if (Game.I.selectedAnimal == this) Game.I.ClearSelection();
        // fade out as if walking in.
        var rends = GetComponentsInChildren<Renderer>();
        float t = 0f;
        while (t < 0.7f)
        {
            t += Time.deltaTime;
            float a = 1f - t / 0.7f;
            foreach (var r in rends) if (r) foreach (var m in r.materials)
                    if (m.HasProperty("_BaseColor")) { var c = m.GetColor("_BaseColor"); c.a = a; m.SetColor("_BaseColor", c); }
            yield return null;
        }
        // Meat value and kind are copied before the object is deactivated and destroyed.
        int food = MeatFood;
        var kind = this.kind;
        All.Remove(this);
        gameObject.SetActive(false);
        // The ShochetWait goes on the house, so its timer keeps running after this animal is gone.
        if (house) house.gameObject.AddComponent<ShochetWait>().Begin(food, kind, house);
        Object.Destroy(gameObject, 0.05f);
    }

    public void Damage(float d)
    {
        if (dead) return;
        hp -= d;
        // Health at or below zero kills the animal; Die and Damage both ignore repeat calls once
        // dead.
        if (hp <= 0) Die();
    }

    void Die()
    {
        if (dead) return;
        dead = true;
        // Leaving All at once takes the animal out of picking, pen counts and breeding while its
        // body fades.
        All.Remove(this);
        if (Game.I && Game.I.selectedAnimal == this) Game.I.ClearSelection();
        Kehillah.OnAnimalLost();
        StartCoroutine(FadeAway());
    }

    IEnumerator FadeAway()
    {
        var rends = GetComponentsInChildren<Renderer>();
        float t = 0, fade = 1.6f;
        Vector3 p0 = transform.position;
        while (t < fade)
        {
            t += Time.deltaTime;
            // The body sinks at 0.4 units per second, about 0.64 units over the 1.6 s fade.
            transform.position = p0 + Vector3.down * (t * 0.4f);
            float a = 1f - t / fade;
            foreach (var r in rends) if (r) foreach (var m in r.materials)
                {
                    if (!m.HasProperty("_BaseColor")) continue;
                    var c = m.GetColor("_BaseColor"); c.a = a; m.SetColor("_BaseColor", c);
                }
            yield return null;
        }
        Destroy(gameObject);
    }
}

/// <summary>Attached to a Shochet's House while one animal is being ritually slaughtered.</summary>
public class ShochetWait : MonoBehaviour
{
    /// <summary>
    /// Busy is true during the 6 s countdown after Begin.
    /// </summary>
    public bool Busy => wait > 0f;
    float wait;
    int meat;
    AnimalKind kind;
    Building house;

    public void Begin(int meatFood, AnimalKind k, Building h)
    {
        meat = meatFood; kind = k; house = h; wait = 6f;
        if (Game.I) Game.I.Toast("A quiet moment at the shochet's house.");
        AudioManager.BarkPrefix("bark_shechten");
    }

    void Update()
    {
        if (wait <= 0f) return;
        wait -= Time.deltaTime;
        // Payout happens once, on the frame the countdown crosses zero.
        if (wait > 0f) return;
        // Kosher ritual: most animals are slaughtered intact — full Food. A few are "treifah" —
        // not fit to eat, and the shochet's work turns into Gold instead.
        if (Random.value > 0.18f)
        {
            Game.I.res[Res.Grain] += meat;
            Fx.FloatText(house ? house.transform.position + Vector3.up * 4 : transform.position, "+" + meat + " Food");
            Kehillah.OnKosherTable();
        }
        else
        {
            // Gold is 60–80% of the meat value rounded: a sheep's 40 yields 24 to 32.
            int gold = Mathf.RoundToInt(meat * Random.Range(0.6f, 0.8f));
            Fx.FloatText(house ? house.transform.position + Vector3.up * 4 : transform.position, "+" + gold + " Gold");
            Sfx.At("coin_trade", house ? house.transform.position : transform.position, 0.9f, 0.5f);
            Kehillah.OnNotFit(gold);
        }
        // Removing the component ends the payout; a later visit adds a new one through EnterHouse.
        Destroy(this);
    }
}
