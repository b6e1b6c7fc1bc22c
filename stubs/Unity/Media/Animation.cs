// Plain stand-in for the Unity engine, written from this project's callers: an animator that holds parameters and states.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones { Head, Chest, LeftUpperArm, LeftLowerArm, LeftHand, RightUpperArm, RightLowerArm, RightHand }

    public sealed class AnimationEvent
    {
        public string functionName;
        public float time;
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
        public float weight;
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime, length, speed, speedMultiplier;
    }

    public sealed class Animator : Behaviour
    {
        // The controller's states of layer 0 by full path hash, each with its clip (which may be null).
        public readonly Dictionary<int, AnimationClip> states = new();
        public float speed = 1f;
        Dictionary<int, object> parameters;
        int current, next;
        float enteredAt, nextEnteredAt, transitionEnd = -1f;

        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        public bool isInitialized => gameObject.activeInHierarchy;
        /// <summary>
        /// This is true here whenever some child transform is named Head. Unity instead answers
        /// from whether the avatar is humanoid.
        /// </summary>
        public bool isHuman => GetBoneTransform(HumanBodyBones.Head);

        // Bones are the rig's transforms named after the bone.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string bone = humanBoneId.ToString();
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == bone) return t;
            return null;
        }

        object Get(string name) => parameters != null && parameters.TryGetValue(StringToHash(name), out object v) ? v : null;
        void Set(string name, object value) => (parameters ??= new())[StringToHash(name)] = value;
        public void SetBool(string name, bool value) => Set(name, value);
        public bool GetBool(string name) => Get(name) is true;
        /// <summary>
        /// Parameters are only stored in this stub: triggers are never consumed, and no setting
        /// moves the animator between states as Unity's controller transitions would.
        /// </summary>
        public void SetTrigger(string name) => Set(name, true);
        public void ResetTrigger(string name) => Set(name, false);

        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && states.ContainsKey(stateID);

        /// <summary>
        /// The layer argument is ignored, so every crossfade drives the single layer-0 state.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            Settle();
            next = stateHashName; nextEnteredAt = Time.time - fixedTimeOffset;
            transitionEnd = Time.time + Mathf.Max(0f, fixedTransitionDuration);
            Settle();
        }

        // A transition whose time is over makes its target the current state.
        void Settle()
        {
            if (transitionEnd < 0f || Time.time < transitionEnd) return;
            current = next; enteredAt = nextEnteredAt; transitionEnd = -1f;
        }

        public bool IsInTransition(int layerIndex) { Settle(); return transitionEnd >= 0f; }

        AnimatorStateInfo Info(int hash, float since)
        {
            float length = states.TryGetValue(hash, out AnimationClip clip) && clip ? clip.length : 1f;
            return new AnimatorStateInfo { length = length, speed = 1f, speedMultiplier = 1f,
                normalizedTime = length > 0f ? (Time.time - since) * speed / length : 0f };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { Settle(); return Info(current, enteredAt); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => IsInTransition(layerIndex) ? Info(next, nextEnteredAt) : default;

        void Clips(int hash, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            if (states.TryGetValue(hash, out AnimationClip clip) && clip) clips.Add(new AnimatorClipInfo { clip = clip, weight = 1f });
        }

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) { Settle(); Clips(current, clips); }

        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            if (IsInTransition(layerIndex)) Clips(next, clips); else clips.Clear();
        }
    }
}
