using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.EventSystems;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

/// <summary>
/// One-finger: tap / drag box / pan.
/// Two-finger: pinch or twist, with START-LOCK; the gesture keeps the mode it
///   locked into. A fresh second finger re-baselines instead of snapping.
/// Keyboard: WASD/arrows pan, R rotates ghost, Q/E yaw the camera,
///   Esc → placement/pause/menu.
/// Gamepad: left stick pans, right stick also pans.
/// </summary>
public class TouchController : MonoBehaviour {
    public static TouchController I;
    public static Vector2? LastPointer;
    /// <summary>
    /// The slop is 12 px up to a 1080 px short side and grows past it; a 2160 px short side gives
    /// 24 px, and smaller screens stay at 12.
    /// </summary>
    public static float TapSlop => 12f * Mathf.Max(1f, Mathf.Min(Screen.width, Screen.height) / 1080f); // design px; scaled by screen size ≥1080
    public const float TapTime = 0.25f;
    public const float LongPress = 0.45f;
    public static bool boxActive;                     // queried by Unit.Update
    public static Rect boxRect;
    public static int LongPressCount;                 // QA stat

    // ---------------- state ----------------
    enum Mode { None, Pending, Pan, Box, Pinch, Ghost, Wall, BoatSteer }
    Mode mode;
    public enum TwoLock { None, Pinch, Twist }
    int twoIdA = -1, twoIdB = -1;
    public TwoLock Lock { get; private set; }
    public const float PinchLockFrac = 0.10f, PinchLockPx = 28f;
    public const float TwistLockDeg = 12f;
    const float StickDeadzone = 0.2f;
    public const float KeyYawSpeed = 90f;
    Vector2 startPos, lastPos;
    float startTime, pinchStartDist, pinchStartZoom;
    float twoStartDist, twoStartAng, twistVel;
    // Two-finger gestures that took control: per scene, for findings triage.
    public static int TwoFingerGestures;
    public static int EscPauses;
    float lastTwistTime, lastTwistMove;
    Vector2 pinchLastMid;
    float twistLast;
    bool overUI, wallTap, touching;
    bool preferBox; // a left-drag boxes instead of panning
    bool rightClick; // a right press that has not left the tap slop yet

    // ---------------- polish/feel state ----------------
    public bool BoxSelecting => mode == Mode.Box;
    public bool UsingTouch => touching;


    // ---------------- mobile-input stamp ----------------
    // The -mobileinput launch flag forces touch layout.
    public static bool TreatAsMobile = false;
    public static bool IsTouchOnly => TreatAsMobile || Application.isMobilePlatform;

    // ---------------- pointer truth ----------------
    static bool mouseMovedInWindow;
    static bool haveLastMouse;
    static Vector2 lastMousePos;

    void Awake() {
        // The last instance to wake becomes I.
        I = this;
        // Command-line switch; case-sensitive.
        foreach (var a in System.Environment.GetCommandLineArgs())
            if (a == "-mobileinput") { TreatAsMobile = true; break; }
    }

    // ---------------- touch-only toggle ----------------
    public static void SetTouchOnly(bool on) {
        TreatAsMobile = on;
        if (on) {
            mouseMovedInWindow = false;
            haveLastMouse = false;   // so the next real mouse move rearms edge-pan
        }
    }

    void OnEnable()  => EnhancedTouchSupport.Enable();
    void OnDisable() => EnhancedTouchSupport.Disable();

    static bool OverUI(Vector2 p) {
        if (!EventSystem.current) return false;
        // Any raycast hit counts as over UI, whether or not that element is interactive.
        var ped = new PointerEventData(EventSystem.current) { position = p };
        var hits = new System.Collections.Generic.List<RaycastResult>();
        EventSystem.current.RaycastAll(ped, hits);
        return hits.Count > 0;
    }

    void Update() {
        if (BugReport.IsOpen) return;
        // While simulated touches drive input, real touches and the gamepad are ignored; only the
        // keyboard still runs, and only off touch-only hosts.
        if (SimTouchActive) { if (!IsTouchOnly && Mouse.current != null) HandleKeyboard(); return; }
        var touches = Touch.activeTouches;
        if (touches.Count > 0) {
            // The first touch frame drops any mode left from mouse input, so a mouse Pending or
            // Box can't continue under a finger.
            if (!touching) { mode = Mode.None; boxActive = false; touching = true; }
            HandleTouches(touches);
            return;
        }
        // AllUp runs once on the frame touches vanish, so fling hand-off and the lock reset happen
        // before mouse input is read.
        if (touching) { AllUp(); touching = false; }
        if (!IsTouchOnly && Mouse.current != null) HandleMouse();
        else HandleKeyboard();
        HandleGamepad();
    }

    // ---------------- touch (iOS) ----------------
    void HandleTouches(ReadOnlyArray<Touch> touches) {
        if (touches.Count >= 2) {
            var a = touches[0]; var b = touches[1];
            TwoFinger(a.touchId, a.screenPosition, b.touchId, b.screenPosition);
        } else {
            var t = touches[0];
            OneFinger(t.phase == UnityEngine.InputSystem.TouchPhase.Began,
                      t.phase == UnityEngine.InputSystem.TouchPhase.Ended
                      || t.phase == UnityEngine.InputSystem.TouchPhase.Canceled,
                      t.screenPosition);
        }
    }

    // START-LOCK: the two-finger gesture keeps the mode it locks into (against raw-input flicker).
    // When the second finger is added mid-gesture (finger 1 already down), re-baseline
    // instead of computing a delta against a stale pre-pan midpoint — otherwise dragging
    // with one finger, then adding a second, snaps the camera back to ~0.
    void TwoFinger(int idA, Vector2 a, int idB, Vector2 b) {
        var mid = (a + b) * 0.5f;
        float dist = Vector2.Distance(a, b);
        float ang = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
        if (mode != Mode.Pinch) {
            if (WallTool.I) WallTool.I.CancelPending();
            wallTap = false;
            preferBox = false;     // a 2nd finger ends a box-drag
            mode = Mode.Pinch; boxActive = false; Lock = TwoLock.None;
            TwoFingerGestures++;
            // Don't drag the ghost through a pinch
            if (Game.I && Game.I.placing != null) Game.I.ghostPointer = null;
            Baseline(idA, a, idB, b);
        } else if (idA != twoIdA || idB != twoIdB) {
            Baseline(idA, a, idB, b); // the second finger changed mid-gesture: re-baseline, no jump
        } else {
            if (CameraRig.I) CameraRig.I.PanPixels(mid - pinchLastMid);
            pinchLastMid = mid;
            if (Lock == TwoLock.None) { // decide ONCE: rotate, or pinch
                float dAng = Mathf.Abs(Mathf.DeltaAngle(twoStartAng, ang));
                // The pinch threshold is 10% of the start spread with a 28 px floor; a 400 px
                // spread needs 40 px, and a 200 px spread needs 28.
                float pinchThreshold = Mathf.Max(PinchLockFrac * twoStartDist, PinchLockPx);
                float pinchDelta = Mathf.Abs(dist - twoStartDist);
                bool twistFirst = dAng >= TwistLockDeg;
                bool pinchFirst = pinchDelta >= pinchThreshold;
                if (twistFirst && pinchFirst) {   // both crossed on one frame: dominant axis wins
                    // Both thresholds crossed on one frame: each delta is divided by its own
                    // threshold and the larger share wins, with ties going to twist. For example,
                    // 18° is 1.5 thresholds and 50 px over a 40 px threshold is 1.25, so twist
                    // locks.
                    if (dAng / TwistLockDeg >= pinchDelta / pinchThreshold) pinchFirst = false; else twistFirst = false;
                }
                if (twistFirst) {
                    Lock = TwoLock.Twist; twistLast = twoStartAng;
                    twistVel = 0f; lastTwistTime = lastTwistMove = Time.unscaledTime;
                } else if (pinchFirst) Lock = TwoLock.Pinch;
                else return;      // in the deadzone — no zoom, no rotation
            }
            if (Lock == TwoLock.Pinch) {
                // Zoom distance scales inversely with finger spread; from zoom 30 at 200 px,
                // spreading to 400 px gives 15. The 10 px floor keeps the ratio bounded when
                // fingers meet.
                if (CameraRig.I) CameraRig.I.SetZoom(pinchStartZoom * pinchStartDist / Mathf.Max(10f, dist));
            } else { // rotation is committed: the gesture keeps its mode even if the
                     // fingers drift past the pinch deadzone.
                float dAng = Mathf.DeltaAngle(twistLast, ang);
                twistLast = ang;
                if (CameraRig.I && Mathf.Abs(dAng) > 0f) CameraRig.I.TwistBy(dAng);
                // Fling velocity follows the driven angle.
                float now = Time.unscaledTime, dt = Mathf.Max(0.001f, now - lastTwistTime);
                lastTwistTime = now;
                // This smooths toward the instant rate in degrees per second. The 1 ms floor on dt
                // keeps two events with the same timestamp from dividing by zero.
                twistVel = Mathf.Lerp(twistVel, dAng / dt, 0.35f);
                // Only real motion over 0.05° refreshes this, so a finger held still ages out of
                // the fling window in AllUp.
                if (Mathf.Abs(dAng) > 0.05f) lastTwistMove = now;
            }
        }
    }

    void Baseline(int idA, Vector2 a, int idB, Vector2 b) {
        twoIdA = idA; twoIdB = idB;
        Vector2 mid = (a + b) * 0.5f;
        // Spread is floored at 10 px so the lock threshold and zoom ratio never work from a
        // near-zero baseline.
        float dist = Mathf.Max(10f, Vector2.Distance(a, b));
        float ang = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
        twoStartDist = dist; twoStartAng = ang; twistLast = ang;
        pinchLastMid = mid;
        pinchStartDist = dist;
        // Without a rig, 30 stands in as the starting zoom.
        pinchStartZoom = CameraRig.I ? CameraRig.I.distance : 30f;
    }
    void AllUp() {
        if (mode == Mode.Pinch && Lock == TwoLock.Twist && CameraRig.I
            && Time.unscaledTime - lastTwistMove < 0.06f)   // moving (not a held finger)
            CameraRig.I.ReleaseSpin(twistVel);              // momentum hands off to spin
        mode = Mode.None; boxActive = false; Lock = TwoLock.None;
        twoIdA = twoIdB = -1; twistVel = 0f;
    }

    void OneFinger(bool began, bool ended, Vector2 p) {
        // Once two fingers engaged, a lone remaining finger never starts a pan or box; the gesture
        // ends only when that last finger lifts.
        if (mode == Mode.Pinch) { if (ended) AllUp(); return; }
        Pointer(began, ended, p, forceBox: false);
    }

    // ---------------- mouse (editor) ----------------
    void HandleMouse() {
        var m = Mouse.current;
        Vector2 p = m.position.ReadValue();
        NoteMouseMotion(m);
        LastPointer = p;
        if (Game.I && Game.I.placing != null) {
            // HUD hover counts even without button — but not while clicking elsewhere on UI
            if (m.delta.ReadValue().sqrMagnitude > 0.5f && !m.leftButton.isPressed && !m.rightButton.isPressed
                && !OverUI(p)) Game.I.ghostPointer = p;
        }
        float sc = m.scroll.ReadValue().y;
        if (Mathf.Abs(sc) > 0.01f && !OverUI(p) && CameraRig.I)
            CameraRig.I.ZoomToward(sc > 0 ? 0.88f : 1.14f, p);
        bool shift = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
        // RIGHT-drag pans. Right-click is still the move-order button: a release within
        // the tap slop is a tap (Pointer's rightClick).
        if (m.rightButton.isPressed || m.rightButton.wasReleasedThisFrame)
            Pointer(m.rightButton.wasPressedThisFrame, m.rightButton.wasReleasedThisFrame, p,
                    forceBox: false, wantPan: true);
        else if (m.leftButton.isPressed || m.leftButton.wasReleasedThisFrame)
            Pointer(m.leftButton.wasPressedThisFrame, m.leftButton.wasReleasedThisFrame, p, forceBox: shift, preferBox: true);
        else
            EdgePanTick(p);
        HandleKeyboard();
    }

    // Arms the edge-pan behind mouseMovedInWindow: only real mouse motion inside the
    // window counts — not a click and not a cursor warp right after launch.
    void NoteMouseMotion(Mouse m) {
        if (m == null) return;
        Vector2 p = m.position.ReadValue();
        Vector2 d = m.delta.ReadValue();          // 0 right after launch ⇒ no pointer
        // Motion means a delta over 0.5 px or a position change over 1 px since the last sample,
        // and it counts only inside the window.
        if (CursorInWindow(p) && (d.sqrMagnitude > 0.25f
            || (haveLastMouse && (p - lastMousePos).sqrMagnitude > 1f)))
            mouseMovedInWindow = true;
        // This is stored even outside the window, so the comparison on re-entry uses the last seen
        // position.
        lastMousePos = p; haveLastMouse = true;
    }
    static bool CursorInWindow(Vector2 p) {
        return p.x >= 0f && p.y >= 0f && p.x <= Screen.width && p.y <= Screen.height;
    }
    void HandleKeyboard() {
        if (Keyboard.current == null) return;
        var k = Keyboard.current;
        Vector2 pan = Vector2.zero;
        if (k.wKey.isPressed || k.upArrowKey.isPressed) pan.y -= 1;
        if (k.sKey.isPressed || k.downArrowKey.isPressed) pan.y += 1;
        if (k.aKey.isPressed || k.leftArrowKey.isPressed) pan.x += 1;
        if (k.dKey.isPressed || k.rightArrowKey.isPressed) pan.x -= 1;
        // Keys typed into a focused text field neither pan nor rotate.
        if (pan != Vector2.zero && CameraRig.I && !TextFieldFocused())
            CameraRig.I.PanPixels(pan * 900f * Time.unscaledDeltaTime);
        if (k.escapeKey.wasPressedThisFrame) DoEscape();
        if (k.rKey.wasPressedThisFrame && Game.I && Game.I.placing != null && !TextFieldFocused()) Game.I.RotateGhost(k.shiftKey.isPressed ? 15f : 90f);
        // Keyboard camera yaw.
        if (!TextFieldFocused()) {
            float yaw = (k.qKey.isPressed ? 1f : 0f) - (k.eKey.isPressed ? 1f : 0f);
            if (yaw != 0f) KeyYaw(yaw, Time.unscaledDeltaTime);
        }
    }

    // dir = +1 or -1 from Q/E. Public so other input paths share one step.
    public void KeyYaw(float dir, float dt) {
        if (CameraRig.I) CameraRig.I.TwistBy(dir * KeyYawSpeed * Mathf.Min(dt, PinchLockFrac));
    }
    static bool TextFieldFocused() {
        var go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        return go != null && (go.GetComponent<TMPro.TMP_InputField>() != null
                              || go.GetComponent<UnityEngine.UI.InputField>() != null);
    }
    void HandleGamepad() {
        var g = Gamepad.current;
        if (g == null) return;
        Vector2 l = g.leftStick.ReadValue();
        // The deadzone is radial: the whole stick reading is zeroed below magnitude 0.2, not each
        // axis.
        if (l.magnitude < StickDeadzone) l = Vector2.zero;
        if (l != Vector2.zero && CameraRig.I)
            CameraRig.I.PanPixels(new Vector2(-l.x, -l.y) * 900f * Time.unscaledDeltaTime);
        Vector2 r = g.rightStick.ReadValue();
        if (r.magnitude < StickDeadzone) r = Vector2.zero;
        if (r != Vector2.zero && CameraRig.I)
            CameraRig.I.PanPixels(new Vector2(-r.x, -r.y) * 900f * Time.unscaledDeltaTime);
    }

    // Esc: cancel placement → pause toggle → toggle settings
    public void DoEscape() {
        // Escape takes the first match only. Pausing is skipped while settings are open, so Esc
        // there closes settings instead.
        if (Game.I && Game.I.placing != null) { Game.I.CancelPlacement(); return; }
        if (WallTool.Active) { WallTool.I.End(); return; }
        if (M01Letter.InTimedPlay && (!HUD.I || !HUD.I.SettingsOpen)) { GameSpeed.TogglePause(); EscPauses++; return; }
        if (HUD.I && HUD.I.SettingsOpen) { HUD.I.CloseSettings(); return; }
        if (HUD.I) HUD.I.OpenSettingsOrToggle();
    }

    // ---------------- edge-pan ----------------
    // Only while idle (never while Box/Ghost/Wall/BoatSteer/Pinch), never with a modal
    // or a screen-space card up, never with a mouse button held. Design px, scaled.
    const float kEdgePan = 28f;
    // fullscreen == null → legacy mouse path; otherwise the caller asserts the host state.
    public void EdgePanTick(Vector2 p, bool? fullscreen = null) {
        if (fullscreen == null) {
            if (IsTouchOnly) return;
            if (Mouse.current == null) return;        // touch: no hover, no edges
            if (!mouseMovedInWindow) return;          // no motion, no pointer
            if (!CursorInWindow(p)) return;
        } else {
            // A caller passing fullscreen skips the mouse-motion checks; ForceEdgePan lets it
            // edge-pan even on touch-only hosts.
            if (IsTouchOnly && !DisplaySettings.ForceEdgePan) return;
        }
        if (!(fullscreen ?? DisplaySettings.EdgePanAllowed)) return; // boxed host owns edge-scroll
        // Pending still edge-pans, because a press that hasn't crossed the slop hasn't committed
        // to anything.
        if (mode != Mode.None && mode != Mode.Pending) return;
        if (HUD.I && HUD.I.SettingsOpen) return;   // a modal is open — the modal owns input
        if (MainMenu.Showing || Cinematic.Playing) return; // no battlefield under a screen-space card
        // A held button here can only be stale input: never camera input.
        if (Mouse.current != null && (Mouse.current.leftButton.isPressed || Mouse.current.rightButton.isPressed)) return;
        // The edge band scales like TapSlop; a 1440 px short side gives about 37 px.
        float e = kEdgePan * Mathf.Max(1f, Mathf.Min(Screen.width, Screen.height) / 1080f);
        Vector2 dir = Vector2.zero;
        if (p.x <= e) dir.x += 1;               // left edge → camera westward
        if (p.x >= Screen.width - e) dir.x -= 1;
        if (p.y <= e) dir.y += 1;               // bottom edge → camera southward
        if (p.y >= Screen.height - e) dir.y -= 1;
        // dir isn't normalised, so a corner pans on both axes at about 1.41× the edge speed.
        if (dir != Vector2.zero && CameraRig.I)
            CameraRig.I.PanPixels(dir * 900f * Time.unscaledDeltaTime);
    }

    // ---------------- simulated input (automated tests / headless) ----------------
    // Same code path as touch: pinch, long-press box, pan, zoom.
    public void SimulateScroll(Vector2 p, float scroll) {
        LastPointer = p;
        if (CameraRig.I && Mathf.Abs(scroll) > 0.01f)
            CameraRig.I.ZoomToward(scroll > 0 ? 0.88f : 1.14f, p);
    }
    public void SimulateKeyPan(Vector2 pan) {
        if (pan != Vector2.zero && CameraRig.I)
            CameraRig.I.PanPixels(pan * 900f * Time.unscaledDeltaTime);
    }
    public void SimulateRightDrag(bool began, bool ended, Vector2 p) {
        Pointer(began, ended, p, forceBox: false, wantPan: true);
    }

    public void SimulateLeft(bool began, bool ended, Vector2 p, bool shift = false) {
        Pointer(began, ended, p, shift, preferBox: true);
    }
    public void SimulatePinch(Vector2 a, Vector2 b, bool end) {
        if (end) { AllUp(); return; }
        TwoFinger(0, a, 1, b);
    }
    // A simulated finger for SimulateTouches.
    public struct SimFinger {
        public int id; public Vector2 p; public bool began, ended;
        public SimFinger(int id, Vector2 p, bool began = false, bool ended = false) {
            this.id = id; this.p = p; this.began = began; this.ended = ended;
        }
    }
    // Observables for tests: what the Update-driven path sees.
    public static bool SimTouchActive;
    public string ModeName => mode.ToString();
    public bool Panning => mode == Mode.Pan;
    static bool MissionBoatSteer => M01Letter.InTimedPlay && M01Letter.I
        && M01Letter.I.Boarded && Game.I && Game.I.selection.Exists(u => u && M01Letter.IsMissionBoat(u));

    public void SimulateTouches(params SimFinger[] f) {
        // A null or empty array means every finger is up.
        if (f == null || f.Length == 0) { if (touching) { AllUp(); touching = false; } return; }
        if (!touching) { mode = Mode.None; boxActive = false; touching = true; }
        if (f.Length >= 2) TwoFinger(f[0].id, f[0].p, f[1].id, f[1].p);
        else {
            OneFinger(f[0].began, f[0].ended, f[0].p);
            // A single-finger release ends the touch at once here, where the real path waits for
            // the next frame with no touches.
            if (f[0].ended) { AllUp(); touching = false; }
        }
    }
    public void SimulatePointer(bool began, bool ended, Vector2 p, bool forceBox = false) {
        Pointer(began, ended, p, forceBox);
    }

    // ---------------- shared single-pointer state machine ----------------
    void Pointer(bool began, bool ended, Vector2 p, bool forceBox, bool preferBox = false, bool wantPan = false) {
        if (began) {
            overUI = OverUI(p);
            startPos = lastPos = p; startTime = Time.unscaledTime;
            // A press that lands on UI leaves mode None, so the rest of that drag is ignored until
            // the next press.
            if (overUI) mode = Mode.None;
            else if (wantPan) mode = Mode.Pan;    // right-drag: never a box/maybe-pan
            else mode = forceBox ? Mode.Box : Mode.Pending;
            if (mode == Mode.Box) { boxActive = true; boxRect = new Rect(p, Vector2.zero); }
            if (mode == Mode.Pending && Game.I.placing != null) Game.I.ghostPointer = p;   // immediate feedback on tap
            wallTap = false;
            if (mode == Mode.Pending && WallTool.Active) {
                // Down returning true means a wall handle was grabbed, and the drag goes to the
                // wall tool.
                if (WallTool.I.Down(p)) mode = Mode.Wall;   // handle already grabbed
                else wallTap = true;                         // may be a tap (select hub) or start of a pan
            }
            this.preferBox = preferBox;
            rightClick = mode == Mode.Pan;
            return;
        }
        if (mode == Mode.None) { if (ended) mode = Mode.None; return; }
        LastPointer = p;
        float dist = Vector2.Distance(p, startPos);
        float age = Time.unscaledTime - startTime;

        if (mode == Mode.Wall) {
            if (!WallTool.Active) { mode = Mode.None; return; }
            if (!ended) { WallTool.I.Drag(p); return; }
            WallTool.I.Up(p);
            mode = Mode.None; return;
        }

        if (!ended) { // move
            // The mode is chosen once, when the slop is first crossed; moving back inside the slop
            // doesn't undo it.
            if (mode == Mode.Pending && dist > TapSlop) {
                if (Game.I.placing != null) mode = Mode.Ghost;
                else if (MissionBoatSteer) mode = Mode.BoatSteer;
                else if (preferBox || forceBox) {
                    mode = Mode.Box; boxActive = true; boxRect = new Rect(startPos, Vector2.zero);
                } else mode = Mode.Pan;
                // Rewinding lastPos to the press point makes the first pan step include the slop
                // distance, so no movement is lost.
                lastPos = startPos;
                if (wallTap) { wallTap = false; if (WallTool.I) WallTool.I.CancelPending(); } // drag — not a tap
            }
            if (dist > TapSlop) rightClick = false;
            if (mode == Mode.Pan) { CameraRig.I.PanPixels(p - lastPos); lastPos = p; }
            if (mode == Mode.BoatSteer) { M01Letter.SteerBoatFromScreen(p); lastPos = p; }
            if (mode == Mode.Ghost) {
                if (Game.I.placing != null) Game.I.ghostPointer = p;
                else mode = Mode.Pan;   // placement ended mid-drag: keep going as a pan
            }
            if (mode == Mode.Box) {
                // Min and max keep the rect valid whatever direction the drag goes.
                boxRect = Rect.MinMaxRect(Mathf.Min(startPos.x,p.x), Mathf.Min(startPos.y,p.y),
                                          Mathf.Max(startPos.x,p.x), Mathf.Max(startPos.y,p.y));
            }
        } else { // release
            if (mode == Mode.Pending && wallTap) {
                wallTap = false;
                if (WallTool.Active && dist <= TapSlop) WallTool.I.Up(p);   // empty-space tap toggles a segment
                else if (WallTool.I) WallTool.I.CancelPending();
            } else if ((mode == Mode.Pending && dist <= TapSlop && age <= TapTime)
                       || (rightClick && dist <= TapSlop)) {
                Game.I.OnTap(p);
            } else if (mode == Mode.Pending && dist <= TapSlop && age >= LongPress) {
                LongPressCount++;
                SelectNearbyOrMissionBoat(p);
            } else if (mode == Mode.BoatSteer) {
                M01Letter.SteerBoatFromScreen(p);
            } else if (mode == Mode.Box) {
                // A box under 20 px on both sides counts as a tap.
                if (boxRect.width < 20 && boxRect.height < 20) SelectNearbyOrMissionBoat(p); // tap-in-box = single
                else Game.I.BoxSelect(boxRect);
            }
            // Intent is final here, so the placement ghost leaves the world on touch release.
            if (touching && Game.I && Game.I.placing != null) Game.I.ghostPointer = null;
            mode = Mode.None; boxActive = false; preferBox = false;
        }
    }

    static void SelectNearbyOrMissionBoat(Vector2 p) {
        if (M01Letter.I && M01Letter.I.Boarded && M01Letter.I.Boat && !M01Letter.I.Boat.dead) {
            Game.I.Select(new[] { M01Letter.I.Boat }, false);   // steering is the mission now
            return;
        }
        // The pick radius is 80.
        var u = Game.I.PickUnit(p, 80f);
        if (u != null && u.team == Team.Player) { // long-press: all same-kind units within a little
            Game.I.Select(Game.I.units.FindAll(x =>
                x.team == Team.Player && x.kind == u.kind && (x.transform.position - u.transform.position).sqrMagnitude < 900f), false);
        }
    }
}
