// Stand-in for the Unity engine: NavMeshAgent, which walks its object along grid paths each frame.
using System;

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2,
        GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4
    }

    /// <summary>Keeps its object on the navigation mesh and walks it along the path to its destination at
    /// speed, with acceleration, braking into the stopping distance, and turning at angularSpeed.
    /// Agents move after Update (Engine.AfterUpdate). Agents do not steer around each other.</summary>
    public sealed partial class NavMeshAgent : Behaviour
    {
        /// <summary>How far from the mesh an agent may be when it is switched on or warped.</summary>
        const float PlaceRange = 4f;
        /// <summary>How far an agent is pushed when the ground under it stops being walkable.</summary>
        const float PushRange = 12f;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool updateRotation { get; set; } = true;
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

        [NonSerialized] bool placed;
        [NonSerialized] Vector3 pos;            // where the agent stands on the mesh
        [NonSerialized] Vector3 written;        // what it last wrote to the transform, to notice outside moves
        [NonSerialized] Vector3[] corners;      // the current path, null without one
        [NonSerialized] int next;               // index of the corner being walked to
        [NonSerialized] NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        [NonSerialized] Vector3 dest;
        [NonSerialized] bool hasDest;
        [NonSerialized] bool stopped;
        [NonSerialized] float curSpeed;
        [NonSerialized] Vector3 vel;
        [NonSerialized] int pathVersion;

        // ---- state the game reads ----
        public bool isOnNavMesh => placed && enableCalled && !destroyed;
        public bool hasPath => isOnNavMesh && corners != null;
        /// <summary>Paths are computed at once.</summary>
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => status;
        public Vector3 destination => hasDest ? NavGrid.OnGround(dest) : (placed ? pos : transform.position);
        /// <summary>Along the rest of the path; 0 without one.</summary>
        public float remainingDistance => hasPath ? Remaining() : 0f;

        public Vector3 velocity
        {
            get => isOnNavMesh ? vel : Vector3.zero;
            set { curSpeed = new Vector2(value.x, value.z).magnitude; vel = value; }
        }

        /// <summary>Halts the agent where it is; the path is kept.</summary>
        public bool isStopped
        {
            get => stopped;
            set { stopped = value; if (value) { curSpeed = 0f; vel = Vector3.zero; } }
        }

        // ---- commands ----
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            dest = target; hasDest = true;
            return Repath();
        }

        public void ResetPath()
        {
            corners = null; hasDest = false;
            curSpeed = 0f; vel = Vector3.zero;
        }

        /// <summary>Moves the agent to the nearest walkable point near position; a path it had is found again
        /// from there.</summary>
        public bool Warp(Vector3 newPosition)
        {
            if (!enableCalled || destroyed) return false;
            NavGrid.Refresh();
            if (!NavGrid.Nearest(newPosition, PlaceRange, true, -1, out var p, out _)) return false;
            placed = true;
            pos = p; curSpeed = 0f; vel = Vector3.zero;
            Write();
            if (corners != null && hasDest) Repath();
            return true;
        }

        // ---- engine side ----
        internal override void OnEngineEnable()
        {
            if (!WorldState.agents.Contains(this)) WorldState.agents.Add(this);
            corners = null; hasDest = false; curSpeed = 0f; vel = Vector3.zero; stopped = false;
            Place(transform.position);
            // The transform follows on the agent's first step, as the engine does.
            written = transform.position;
        }

        internal override void OnEngineDisable()
        {
            WorldState.agents.Remove(this);
            placed = false; corners = null; curSpeed = 0f; vel = Vector3.zero;
        }

        internal override void OnEngineDestroy() => WorldState.agents.Remove(this);

        /// <summary>The terrain under the grid changed: find the mesh again from where the object stands.</summary>
        internal void GridRebuilt()
        {
            if (enableCalled && !destroyed) { Place(transform.position); pathVersion = -1; }
        }

        void Place(Vector3 p)
        {
            NavGrid.Refresh();
            placed = NavGrid.Nearest(p, PlaceRange, true, -1, out var q, out _);
            if (placed) pos = q;
        }

        bool Repath()
        {
            if (!NavGrid.FindPath(pos, dest, out var c, out var s))
            {
                corners = null; status = NavMeshPathStatus.PathInvalid;
                return false;
            }
            corners = c; next = Math.Min(1, c.Length - 1); status = s;
            pathVersion = NavGrid.version;
            return true;
        }

        float Remaining()
        {
            float d = 0f;
            var p = pos;
            for (int i = next; i < corners.Length; i++) { d += Flat(corners[i] - p); p = corners[i]; }
            return d;
        }

        static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

        void Write()
        {
            pos = NavGrid.OnGround(pos);
            transform.position = pos;
            written = transform.position;
        }

        /// <summary>All agents take their step after Update.</summary>
        internal static void UpdateAll()
        {
            if (WorldState.agents.Count == 0) return;
            NavGrid.Refresh();
            float dt = Time.deltaTime;
            foreach (var a in WorldState.agents.ToArray())
                if (a.enableCalled && !a.destroyed) Engine.Guard(() => a.Step(dt));
        }

        void Step(float dt)
        {
            var t = transform;
            // Moved by a script: the agent follows the transform, onto the nearest walkable point.
            var tp = t.position;
            if (Flat(tp - written) > 1e-3f)
            {
                bool had = corners != null;
                Place(tp);
                if (placed && had && hasDest) Repath();
            }
            if (!placed) return;
            if (NavGrid.version != pathVersion)
            {
                // Ground went out from under it (a building or a gate): step off to the nearest free spot.
                if (!NavGrid.WalkableAt(pos) && NavGrid.Nearest(pos, PushRange, false, -1, out var q, out _)) pos = q;
                // A path that now crosses blocked cells is found again.
                if (corners != null && hasDest && !PathClear()) Repath();
                pathVersion = NavGrid.version;
            }

            Vector3 dir = Vector3.zero;
            if (corners != null && !stopped)
            {
                float room = Remaining() - stoppingDistance;
                if (room <= 1e-3f) curSpeed = 0f;
                else
                {
                    curSpeed = Mathf.MoveTowards(curSpeed, speed, acceleration * dt);
                    // Brakes so as to come to rest at the stopping distance.
                    if (acceleration > 0f) curSpeed = Mathf.Min(curSpeed, Mathf.Sqrt(2f * acceleration * room));
                    float step = Mathf.Min(curSpeed * dt, room);
                    while (step > 0f && next < corners.Length)
                    {
                        var to = corners[next] - pos; to.y = 0f;
                        float d = to.magnitude;
                        if (d > 1e-6f) dir = to / d;
                        if (d <= step) { pos = corners[next]; step -= d; next++; }
                        else { pos += dir * step; step = 0f; }
                    }
                    // Reaching the very end clears the path; stopping short of it keeps the path.
                    if (next >= corners.Length) { corners = null; curSpeed = 0f; }
                }
            }
            else curSpeed = 0f;
            vel = dir * curSpeed;
            Write();

            if (updateRotation && vel.sqrMagnitude > 1e-4f)
            {
                var want = Quaternion.LookRotation(new Vector3(vel.x, 0f, vel.z));
                t.rotation = Quaternion.RotateTowards(t.rotation, want, angularSpeed * dt);
            }
        }

        bool PathClear()
        {
            var p = pos;
            for (int i = next; i < corners.Length; i++)
            {
                if (!NavGrid.Clear(p, corners[i])) return false;
                p = corners[i];
            }
            return true;
        }
    }
}
