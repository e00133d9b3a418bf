// Stand-in for the Unity engine: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>A wait the routine re-asks each frame.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Waits on unscaled time, which a paused game (timeScale 0) still advances.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < until) return true;
                until = -1f;
                return false;
            }
        }
        public override void Reset() { until = -1f; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> pred;
        public WaitUntil(Func<bool> predicate) { pred = predicate; }
        public override bool keepWaiting => !pred();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> pred;
        public WaitWhile(Func<bool> predicate) { pred = predicate; }
        public override bool keepWaiting => pred();
    }

    /// <summary>Something that finishes later (a web request, a scene load).</summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public bool isDone => done;
        /// <summary>
        /// Progress here is only 0 before completion and 1 after it. Unity reports fractional
        /// progress while the operation runs.
        /// </summary>
        public float progress => done ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { done = true; completed?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        enum Wait { None, Frame, Seconds, EndOfFrame, Custom, Routine, Async }
        Wait wait;
        int readyFrame;
        float until;
        IEnumerator custom;
        Coroutine other;
        AsyncOperation op;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { Owner = owner; Root = root; stack.Push(root); }

        internal void Stop()
        {
            Done = true;
            stack.Clear();
            Owner?.coroutines.Remove(this);
        }

        internal bool ReadyToResume(bool endOfFrame)
        {
            if (Done) return false;
            if (endOfFrame) return wait == Wait.EndOfFrame && Time.frameCount >= readyFrame;
            switch (wait)
            {
                case Wait.Frame: return Time.frameCount >= readyFrame;
                case Wait.Seconds: return Time.frameCount >= readyFrame && Time.time >= until;
                case Wait.Custom: return !custom.MoveNext();
                case Wait.Routine: return other == null || other.Done;
                case Wait.Async: return op.isDone;
                default: return false;
            }
        }

        /// <summary>Runs the routine to its next wait. A nested routine runs at once, and the outer one
        /// goes on in the same step when it ends.</summary>
        internal void Advance()
        {
            wait = Wait.None;
            while (stack.Count > 0 && !Done)
            {
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (Done) return;
                if (!moved) { stack.Pop(); continue; }
                var y = top.Current;
                switch (y)
                {
                    case null: Set(Wait.Frame); return;
                    case WaitForSeconds ws: Set(Wait.Seconds); until = Time.time + ws.seconds; return;
                    case WaitForEndOfFrame _: wait = Wait.EndOfFrame; readyFrame = Time.frameCount; if (Engine.PastEndOfFrame) readyFrame++; return;
                    case WaitForFixedUpdate _: Set(Wait.Frame); return;
                    case CustomYieldInstruction c:
                        if (!c.MoveNext()) continue;
                        wait = Wait.Custom; custom = c; return;
                    case Coroutine co:
                        if (co.Done) continue;
                        wait = Wait.Routine; other = co; return;
                    case AsyncOperation a:
                        if (a.isDone) continue;
                        wait = Wait.Async; op = a; return;
                    case IEnumerator e: stack.Push(e); continue;
                    default: Set(Wait.Frame); return;
                }
            }
            Done = true;
            Owner?.coroutines.Remove(this);
        }

        void Set(Wait w) { wait = w; readyFrame = Time.frameCount + 1; }
    }
}
