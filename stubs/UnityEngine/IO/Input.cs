// Stand-in for the Unity engine: the Input System's devices and controls. A desktop player has a mouse and a
// keyboard, so Mouse.current and Keyboard.current exist; there is no window to read them from, so nothing is
// pressed and the pointer rests at (0, 0). There is no gamepad and no touchscreen. Scripted runs give input
// through the game's own TouchController.Simulate* calls; no game code drives these devices, so they are
// moved only through the internal Set below, which takes effect at the start of the next frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public abstract class InputDevice
    {
        internal readonly List<InputControl> controls = new List<InputControl>();
        internal InputDevice() { }
        internal T Add<T>(T control) where T : InputControl { controls.Add(control); return control; }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        internal Pointer()
        {
            position = Add(new Vector2Control());
            delta = Add(new DeltaControl());
        }
    }

    public class Mouse : Pointer
    {
        public static Mouse current => InputDevices.mouse;
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public DeltaControl scroll { get; }
        internal Mouse()
        {
            leftButton = Add(new ButtonControl());
            rightButton = Add(new ButtonControl());
            scroll = Add(new DeltaControl());
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => InputDevices.keyboard;
        public ButtonControl shiftKey { get; }
        public KeyControl escapeKey { get; }
        public KeyControl wKey { get; }
        public KeyControl aKey { get; }
        public KeyControl sKey { get; }
        public KeyControl dKey { get; }
        public KeyControl qKey { get; }
        public KeyControl eKey { get; }
        public KeyControl rKey { get; }
        public KeyControl upArrowKey { get; }
        public KeyControl downArrowKey { get; }
        public KeyControl leftArrowKey { get; }
        public KeyControl rightArrowKey { get; }
        internal Keyboard()
        {
            shiftKey = Add(new ButtonControl());
            escapeKey = Add(new KeyControl()); wKey = Add(new KeyControl()); aKey = Add(new KeyControl());
            sKey = Add(new KeyControl()); dKey = Add(new KeyControl()); qKey = Add(new KeyControl());
            eKey = Add(new KeyControl()); rKey = Add(new KeyControl());
            upArrowKey = Add(new KeyControl()); downArrowKey = Add(new KeyControl());
            leftArrowKey = Add(new KeyControl()); rightArrowKey = Add(new KeyControl());
        }
    }

    /// <summary>No gamepad is connected to this player: current is always null.</summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current => null;
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        internal Gamepad()
        {
            leftStick = Add(new StickControl());
            rightStick = Add(new StickControl());
        }
    }

    /// <summary>The connected devices. Each frame starts by taking in what was set since the last one, so
    /// the per-frame flags (wasPressedThisFrame, deltas) hold for exactly one frame.</summary>
    internal static class InputDevices
    {
        internal static Mouse mouse = new Mouse();
        internal static Keyboard keyboard = new Keyboard();

        static InputDevices()
        {
            Engine.EarlyUpdate += Commit;
            Engine.Resetting += () => { mouse = new Mouse(); keyboard = new Keyboard(); };
        }

        static void Commit()
        {
            foreach (var c in mouse.controls) c.Commit();
            foreach (var c in keyboard.controls) c.Commit();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        internal InputControl() { }
        /// <summary>Takes in the value set since the last frame.</summary>
        internal abstract void Commit();
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue pending, value;
        public TValue ReadValue() => value;
        /// <summary>Moves the control; the new value is read from the next frame on.</summary>
        internal void Set(TValue v) => pending = v;
        internal override void Commit() => value = pending;
    }

    public class AxisControl : InputControl<float> { }

    public class ButtonControl : AxisControl
    {
        const float PressPoint = 0.5f;
        bool pressedThisFrame, releasedThisFrame;
        public bool isPressed => value >= PressPoint;
        public bool wasPressedThisFrame => pressedThisFrame;
        public bool wasReleasedThisFrame => releasedThisFrame;
        internal override void Commit()
        {
            bool was = isPressed;
            base.Commit();
            pressedThisFrame = !was && isPressed;
            releasedThisFrame = was && !isPressed;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2> { }

    /// <summary>A motion since the last frame: it reads zero again on the frame after it was set.</summary>
    public class DeltaControl : Vector2Control
    {
        internal override void Commit()
        {
            base.Commit();
            pending = Vector2.zero;
        }
    }

    public class StickControl : Vector2Control { }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    using UnityEngine.InputSystem.Utilities;

    /// <summary>There is no touchscreen, so switching touch support on or off changes nothing.</summary>
    public static class EnhancedTouchSupport
    {
        public static void Enable() { }
        public static void Disable() { }
    }

    public struct Touch
    {
        public static ReadOnlyArray<Touch> activeTouches => new ReadOnlyArray<Touch>(Array.Empty<Touch>());
        public TouchPhase phase { get; }
        public Vector2 screenPosition { get; }
        public int touchId { get; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue>
    {
        readonly TValue[] array;
        internal ReadOnlyArray(TValue[] array) { this.array = array; }
        public int Count => array == null ? 0 : array.Length;
        public TValue this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
                return array[index];
            }
        }
    }
}
