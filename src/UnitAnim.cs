using UnityEngine;

// Small helper that picks the right Animator state for a unit and toggles the tool it
// holds.
//
// On a horse the unit carries two animators: the horse, with its own walk, trot and
// canter, and the rider, whose idle and trot poses work in the saddle. They never share
// the animation data: each keeps its own gait, and the horse's trotting cadence times
// the rider's.
public class UnitAnim : MonoBehaviour {
  public enum A { Idle, Walk, Run, Carry, Chop, Mine, Farm, Build, Fight, Attack, Die }
  public Animator body, horse;
  public Transform rider, saddle, riderHips;
  // Height of the rider's hips above the saddle, along the horse's up axis.
  public float seatLift = 0.06f;
  // State names inside each kit's controller.
  public string sIdle = "Idle", sWalk = "Walk", sRun = "Run", sCarry = "Walk",
    sChop = "Idle", sMine = "Idle", sFarm = "Idle", sBuild = "Idle",
    sFight = "Idle", sAttack = "", sDie = "Idle";
  public string hIdle = "Idle", hWalk = "Walk", hTrot = "Trot", hCanter = "Canter",
    rIdle = "Ride_Idle", rTrot = "Ride_Trot";
  // Clip walking pace (units per second at animator speed 1) and the horse's trotting
  // pace; clip speed is scaled by actual ground speed over these so the feet don't slide.
  public float walkAnimSpeed = 1.4f, trotAnimSpeed = 4.5f;
  [Header("Tools (children of the right hand, toggled)")]
  public GameObject axe, pickaxe, hoe, hammer, club;
  public enum Tool { None, Axe, Pickaxe, Hoe, Hammer, Club }
  /// <summary>
  /// Out-of-range start values, so the first Play and the first SetTool always apply, even for Idle
  /// or Tool.None.
  /// </summary>
  A cur = (A)(-1);
  string curHorse = "";
  Tool curTool = (Tool)(-1);

  string Name(A a) {
    switch (a) {
      case A.Walk: return sWalk; case A.Run: return sRun; case A.Carry: return sCarry;
      case A.Chop: return sChop;
      case A.Mine: return sMine; case A.Farm: return sFarm; case A.Build: return sBuild;
      case A.Fight: return sFight; case A.Attack: return sAttack; case A.Die: return sDie;
      default: return sIdle;
    }
  }
  /// <summary>
  /// speed is ground speed in units per second; it matters only for the moving states and on
  /// horseback.
  /// </summary>
  public void Play(A a, float speed = 0) {
    if (horse) { PlayMounted(a, speed); return; }
    if (!body) return;
    // Keep the feet in step on the move: on a full state switch the clip restarts, but
    // while moving it stays put and only its rate changes, so the cycle phase carries
    // across instead of being reloaded every time the unit speeds up or slows.
    if (a == A.Walk || a == A.Carry || a == A.Run)
      body.speed = Mathf.Clamp(speed /
        Mathf.Max(0.1f, a == A.Run ? walkAnimSpeed * 2.2f : walkAnimSpeed), 0.6f, 1.8f);
    else body.speed = 1;
    // The rate above is set even when the state is unchanged. Walking at 2.1 gives 2.1 / 1.4 =
    // 1.5. Running uses a pace of 1.4 * 2.2 = 3.08. Either result is held within 0.6..1.8.
    if (a == cur) return;
    cur = a;
    // Death fades in faster than the other states.
    body.CrossFadeInFixedTime(Name(a), a == A.Die ? 0.1f : 0.2f);
  }
  public void Trigger(A a) { if (!horse && body && !string.IsNullOrEmpty(sAttack)) { } }

  // Picks between the horse's gaits by ground speed. Clip speed is scaled by actual
  // speed over the gait's design pace so the horse doesn't slide. While trotting, the
  // rider's clip speed is slaved to the horse's phase and corrected when the two drift
  // out of step.
  void PlayMounted(A a, float speed) {
    string h, r;
    // Speed bands: under 0.25 idle, under 2.5 walk, under 8 trot, otherwise canter. The rider has
    // only idle and trot poses, so it stays idle while the horse walks. A dying mounted unit just
    // idles.
    if (a == A.Die) { h = hIdle; r = rIdle; }
    else if (speed < 0.25f) { h = hIdle; r = rIdle; }
    else if (speed < 2.5f) { h = hWalk; r = rIdle; }
    else if (speed < 8f) { h = hTrot; r = rTrot; }
    else { h = hCanter; r = rTrot; }
    float clip = 1;
    // Canter also scales by the trot pace: 6 gives 6 / 4.5 = 1.33, while 8 would give 1.78 and is
    // held at 1.6. Walk scales by 1.6, so 2.0 gives 1.25.
    if (h == hTrot || h == hCanter)
      clip = Mathf.Clamp(speed / trotAnimSpeed, 0.7f, 1.6f);
    else if (h == hWalk)
      clip = Mathf.Clamp(speed / 1.6f, 0.6f, 1.6f);
    horse.speed = clip;
    // The rider's pose follows from the gait, so it fades only when the gait changes, together
    // with the horse.
    if (h != curHorse) {
      curHorse = h;
      horse.CrossFadeInFixedTime(h, 0.2f);
      if (body) body.CrossFadeInFixedTime(r, 0.2f);
    }
    if (body && r == rTrot) {
      // Skipped while either animator is cross-fading, so the rider's speed holds
      // mid-switch.
      var hs = horse.GetCurrentAnimatorStateInfo(0);
      var bs = body.GetCurrentAnimatorStateInfo(0);
      // A near-zero horse length would divide by zero in the rider speed below.
      if (!horse.IsInTransition(0) && !body.IsInTransition(0) &&
          bs.length > 0.01f && hs.length > 0.01f) {
        // Slave the rider to the horse's phase: its clip speed is matched to the horse's
        // stride by the ratio of clip lengths, with the phase error added.
        float hsp = hs.normalizedTime % 1f * 2f % 1f,      // per stride of the horse
              rsp = bs.normalizedTime % 1f * 360f;         // the rider's own clip, degrees
        // The horse clip holds two strides, so its phase is taken within the current one:
        // normalizedTime 3.7 gives 0.7 * 2 = 1.4, so 0.4. err is the rider's lag as a fraction of
        // a cycle, in -0.5..0.5, positive when the rider is behind.
        float err = Mathf.DeltaAngle(rsp, hsp * 360f) / 360f;
        // hs.length / clip * 0.5 is one stride in seconds, so the rider plays one cycle per
        // stride. A 1 s rider clip on a 2 s horse clip at clip 1 gives 1, and a lag of 0.1 raises
        // it to 1.2.
        float ride = bs.length / (hs.length / clip * 0.5f) *
          (1f + err * 2f);
        body.speed = Mathf.Clamp(ride, 0.3f, 3f);
      }
    } else if (body) body.speed = 1;
  }
  // Keep the rider seated on the moving saddle: turn with the horse, then place the
  // rider so the hips sit seatLift above the saddle.
  void LateUpdate() {
    if (!horse || !rider || !saddle || !riderHips) return;
    // Rotated first, so the hips offset read next already has the new orientation.
    rider.rotation = horse.transform.rotation;
    var off = riderHips.position - rider.position;
    rider.position = saddle.position + horse.transform.up * seatLift - off;
  }
  public void SetTool(Tool t, bool raider) {
    // Raiders always hold the club, whatever tool is asked for.
    if (raider) t = Tool.Club;
    if (t == curTool) return;
    curTool = t;
    // Every tool is set each time, so at most one shows and Tool.None hides them all. Unassigned
    // ones are skipped.
    if (axe) axe.SetActive(t == Tool.Axe);
    if (pickaxe) pickaxe.SetActive(t == Tool.Pickaxe);
    if (hoe) hoe.SetActive(t == Tool.Hoe);
    if (hammer) hammer.SetActive(t == Tool.Hammer);
    if (club) club.SetActive(t == Tool.Club);
  }
}
