// Stand-in for the Unity engine: the Animator and human avatars. There are no animation assets and nothing is
// posed: an Animator keeps the state it plays and the time in it, advanced each frame by deltaTime x speed
// (and by Update(dt)). A state lasts as long as the controller's clip of that name, else 1 s. Play and
// CrossFadeInFixedTime take effect at the Animator's next update, as in a player; a cross-fade keeps the old
// state current (and IsInTransition true) for its duration. A human avatar maps body parts to the names of
// transforms under the Animator's object, which is how GetBoneTransform finds them.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13,
        RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18
    }

    public class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal RuntimeAnimatorController() { }
        public AnimationClip[] animationClips { get; internal set; } = new AnimationClip[0];

        internal AnimationClip Find(string state)
        {
            foreach (var c in animationClips) if (c && c.name == state) return c;
            return null;
        }
    }

    public struct AnimatorStateInfo
    {
        public float length { get; internal set; }
        public float normalizedTime { get; internal set; }
        public int shortNameHash { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public struct HumanBone
    {
        public string boneName;
        public string humanName;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
    }

    public class Avatar : Object
    {
        /// <summary>Body part (HumanBodyBones name, spaces dropped) to transform name.</summary>
        internal readonly Dictionary<string, string> bones = new Dictionary<string, string>();
        internal Avatar() { }
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
    }

    public static class AvatarBuilder
    {
        /// <summary>A human avatar for the hierarchy under root. It is valid when every body part names a
        /// known bone and a transform of that name stands under root.</summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var a = new Avatar();
            bool ok = go && humanDescription.human != null && humanDescription.human.Length > 0;
            if (ok)
                foreach (var b in humanDescription.human)
                {
                    string part = (b.humanName ?? "").Replace(" ", "");
                    if (!Enum.TryParse(part, false, out HumanBodyBones _) || Animator.FindBone(go.transform, b.boneName) == null) { ok = false; break; }
                    a.bones[part] = b.boneName;
                }
            a.isValid = a.isHuman = ok;
            if (!ok) a.bones.Clear();
            return a;
        }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar && avatar.isHuman;

        // the state being played, and the one a cross-fade goes to
        [NonSerialized] string state, next;
        [NonSerialized] float stateTime, nextTime, fadeLeft;
        // a Play or cross-fade waiting for the next update
        [NonSerialized] bool requested;
        [NonSerialized] string reqState;
        [NonSerialized] float reqNormalized, reqFade;

        static readonly List<Animator> running = new List<Animator>();

        static Animator()
        {
            Engine.AfterUpdate += Tick;
            Engine.Resetting += running.Clear;
        }

        public void Play(string stateName, int layer, float normalizedTime) => Request(stateName, normalizedTime, 0f);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Request(stateName, 0f, fixedTransitionDuration);

        void Request(string stateName, float normalizedTime, float fade)
        {
            requested = true;
            reqState = stateName;
            reqNormalized = normalizedTime;
            reqFade = fade;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (state == null) return default;
            float len = Length(state);
            return new AnimatorStateInfo { length = len, normalizedTime = stateTime / len, shortNameHash = StringToHash(state) };
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var c = state != null && runtimeAnimatorController ? runtimeAnimatorController.Find(state) : null;
            return c ? new[] { new AnimatorClipInfo { clip = c } } : new AnimatorClipInfo[0];
        }

        public bool IsInTransition(int layerIndex) => next != null;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || !avatar.bones.TryGetValue(humanBoneId.ToString(), out var bone)) return null;
            return FindBone(transform, bone);
        }

        /// <summary>Evaluates the Animator now, moving it on by deltaTime x speed.</summary>
        public void Update(float deltaTime)
        {
            if (requested)
            {
                requested = false;
                if (reqFade <= 0f || state == null)
                {
                    state = reqState;
                    stateTime = reqNormalized * Length(reqState);
                    next = null;
                }
                else
                {
                    if (next != null) { state = next; stateTime = nextTime; }
                    next = reqState;
                    nextTime = 0f;
                    fadeLeft = reqFade;
                }
            }
            float d = deltaTime * speed;
            if (state != null) stateTime += d;
            if (next != null)
            {
                nextTime += d;
                fadeLeft -= d;
                if (fadeLeft <= 0f) { state = next; stateTime = nextTime; next = null; }
            }
        }

        float Length(string s)
        {
            var c = runtimeAnimatorController ? runtimeAnimatorController.Find(s) : null;
            return c && c.length > 0f ? c.length : 1f;
        }

        internal override void OnEngineEnable() { if (!running.Contains(this)) running.Add(this); }
        internal override void OnEngineDisable() => running.Remove(this);
        internal override void OnEngineDestroy() => running.Remove(this);

        static void Tick()
        {
            float dt = Time.deltaTime;
            foreach (var a in running.ToArray())
                if (!a.destroyed && a.isActiveAndEnabled) a.Update(dt);
        }

        internal static Transform FindBone(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var t = FindBone(root.GetChild(i), name);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>The hash of a state name: its CRC-32.</summary>
        static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }
    }
}
