// Part of a plain stand-in for the Unity engine, written from the game's calls.
using System;

namespace UnityEngine {
    /// <summary>
    /// The engine's shared random numbers: an xorshift128 generator, seeded from the clock at start-up and
    /// repeatable after InitState or by putting a saved state back.
    /// </summary>
    public static class Random {
        /// <summary>The generator's whole state; copy it out and back in to replay a sequence.</summary>
        [Serializable]
        public struct State {
            [SerializeField] internal int s0, s1, s2, s3;
        }

        static uint s0, s1, s2, s3;

        static Random() { InitState((int)(DateTime.UtcNow.Ticks ^ Environment.TickCount64)); }

        public static void InitState(int seed) {
            // Spread the seed over the four words; the +1 keeps the state from ever being all zero.
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        public static State state {
            get => new State { s0 = (int)s0, s1 = (int)s1, s2 = (int)s2, s3 = (int)s3 };
            set {
                s0 = (uint)value.s0; s1 = (uint)value.s1; s2 = (uint)value.s2; s3 = (uint)value.s3;
                // An all-zero state (a default State) would stick at zero forever.
                if ((s0 | s1 | s2 | s3) == 0) InitState(0);
            }
        }

        static uint Next() {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / (float)0x7FFFFF;

        /// <summary>A float in [min, max], both ends included.</summary>
        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>An int in [min, max), or min when the range is empty.</summary>
        public static int Range(int min, int max) {
            if (max <= min) return min;
            long span = (long)max - min;
            return (int)(min + (long)(Next() % (ulong)span));
        }

        public static Vector3 insideUnitSphere {
            get {
                while (true) {
                    var v = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector2 insideUnitCircle {
            get {
                while (true) {
                    var v = new Vector2(value * 2f - 1f, value * 2f - 1f);
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector3 onUnitSphere {
            get {
                while (true) {
                    // A point drawn evenly in the ball, pushed out to the surface, is even on the sphere.
                    var v = insideUnitSphere;
                    float sq = v.sqrMagnitude;
                    if (sq > 1e-6f) return v / (float)Math.Sqrt(sq);
                }
            }
        }

        /// <summary>A rotation drawn evenly from all rotations.</summary>
        public static Quaternion rotation {
            get {
                double u1 = value, u2 = value * 2 * Math.PI, u3 = value * 2 * Math.PI;
                double a = Math.Sqrt(1 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }
    }
}
