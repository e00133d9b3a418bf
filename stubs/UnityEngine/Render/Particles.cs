// Stand-in for the Unity engine: ParticleSystem and its renderer. Particles are emitted at the system's
// rate, move at their start speed inside a cone along the system's +Z and die at the end of their life,
// so the game can read and change them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>A constant value where the engine allows a curve.</summary>
        public struct MinMaxCurve
        {
            /// <summary>
            /// Only a constant is held. The engine's curve and random-between modes have no
            /// counterpart, so a getter on the modules always hands back a constant.
            /// </summary>
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
        }

        /// <summary>A view onto the system's main settings; writes go to the system.</summary>
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = Math.Max(0, value); }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value.constant; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value.constant; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value.constant; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.space; set => ps.space = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emitting; set => ps.emitting = value; }
            public MinMaxCurve rateOverTime { get => ps.rate; set => ps.rate = value.constant; }
        }

        // settings (copied with the object)
        float duration = 5f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, rate = 10f;
        bool loop = true, playOnAwake = true, emitting = true;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;

        // run-time state
        [NonSerialized] readonly List<Particle> live = new List<Particle>();
        [NonSerialized] bool playing;
        [NonSerialized] float playTime, owed;
        static readonly List<ParticleSystem> running = new List<ParticleSystem>();

        static ParticleSystem()
        {
            Engine.AfterUpdate += SimulateAll;
            Engine.Resetting += running.Clear;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public bool isPlaying => playing;
        public bool isStopped => !playing && live.Count == 0;
        public bool isEmitting => playing && emitting;
        public int particleCount => live.Count;

        internal override void OnEngineEnable()
        {
            if (!running.Contains(this)) running.Add(this);
            if (playOnAwake) Play();
        }
        internal override void OnEngineDisable() => running.Remove(this);
        internal override void OnEngineDestroy() => running.Remove(this);

        public void Play() { playing = true; playTime = 0f; owed = 0f; }
        public void Stop() => playing = false;
        public void Clear() => live.Clear();

        public void Emit(int count)
        {
            var t = transform;
            for (int i = 0; i < count && live.Count < maxParticles; i++)
            {
                // 25 degree cone around the system's forward.
                var dir = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.forward) * Quaternion.AngleAxis(Random.Range(0f, 25f), Vector3.right) * Vector3.forward;
                // Each particle starts at the system's pivot: the local origin, or the transform's
                // position in World space. The engine's default cone shape has a radius of 1, so
                // there particles start spread over its base disc.
                var p = new Particle { startLifetime = startLifetime, remainingLifetime = startLifetime, startSize = startSize, velocity = dir * startSpeed };
                if (space == ParticleSystemSimulationSpace.World) { p.position = t.position; p.velocity = t.rotation * p.velocity; }
                live.Add(p);
            }
        }

        /// <summary>Copies the live particles into the array; returns how many were copied.</summary>
        public int GetParticles(Particle[] particles)
        {
            if (particles == null) return 0;
            int n = Math.Min(particles.Length, live.Count);
            for (int i = 0; i < n; i++) particles[i] = live[i];
            return n;
        }

        /// <summary>Replaces the live particles with the first size of the array; those with no life left go.</summary>
        public void SetParticles(Particle[] particles, int size)
        {
            live.Clear();
            if (particles == null) return;
            for (int i = 0; i < Math.Min(size, particles.Length) && live.Count < maxParticles; i++)
                if (particles[i].remainingLifetime > 0f) live.Add(particles[i]);
        }

        static void SimulateAll()
        {
            float dt = Time.deltaTime;
            foreach (var ps in running.ToArray()) if (ps && ps.gameObject.activeInHierarchy) ps.Simulate(dt);
        }

        void Simulate(float dt)
        {
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                p.position += p.velocity * dt;
                live[i] = p;
            }
            if (!playing) return;
            playTime += dt;
            if (!loop && playTime >= duration) { playing = false; return; }
            if (!emitting) return;
            owed += rate * dt;
            int n = (int)owed;
            owed -= n;
            Emit(n);
        }

        /// <summary>Box around the live particles, in world space.</summary>
        internal Bounds? ParticleBounds()
        {
            if (live.Count == 0) return null;
            var m = space == ParticleSystemSimulationSpace.World ? Matrix4x4.identity : transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(live[0].position), Vector3.zero);
            foreach (var p in live)
            {
                var c = m.MultiplyPoint3x4(p.position);
                b.Encapsulate(new Bounds(c, Vector3.one * p.startSize));
            }
            return b;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        internal override Bounds? LocalBounds => GetComponent<ParticleSystem>()?.ParticleBounds();
        internal override bool WorldSpaceBounds => true;
    }
}
