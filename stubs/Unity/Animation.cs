// Stand-in for the Unity engine's animation types (Animator, clips, curves, gradients); curves and gradients really evaluate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    // Keys are evaluated with cubic Hermite interpolation from their tangents, clamped at both ends.
    public partial class AnimationCurve
    {
        private List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => _keys.ToArray();
            set { _keys = new List<Keyframe>(value ?? new Keyframe[0]); _keys.Sort((a, b) => a.time.CompareTo(b.time)); }
        }

        public int length => _keys.Count;
        public Keyframe this[int index] => _keys[index];

        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            var last = _keys[_keys.Count - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe a = _keys[i - 1], b = _keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent +
                   (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Colour and alpha are interpolated linearly and separately between their keys.
    public partial class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])(colorKeys ?? new GradientColorKey[0]).Clone();
            _alphaKeys = (GradientAlphaKey[])(alphaKeys ?? new GradientAlphaKey[0]).Clone();
            Array.Sort(_colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(_alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color color = Color.white;
            float alpha = 1f;
            if (_colorKeys.Length > 0)
            {
                int i = 0;
                while (i < _colorKeys.Length && _colorKeys[i].time < time) i++;
                if (i == 0) color = _colorKeys[0].color;
                else if (i == _colorKeys.Length) color = _colorKeys[i - 1].color;
                else
                {
                    var a = _colorKeys[i - 1]; var b = _colorKeys[i];
                    color = Color.Lerp(a.color, b.color, (time - a.time) / Mathf.Max(1e-6f, b.time - a.time));
                }
            }
            if (_alphaKeys.Length > 0)
            {
                int i = 0;
                while (i < _alphaKeys.Length && _alphaKeys[i].time < time) i++;
                if (i == 0) alpha = _alphaKeys[0].alpha;
                else if (i == _alphaKeys.Length) alpha = _alphaKeys[i - 1].alpha;
                else
                {
                    var a = _alphaKeys[i - 1]; var b = _alphaKeys[i];
                    alpha = Mathf.Lerp(a.alpha, b.alpha, (time - a.time) / Mathf.Max(1e-6f, b.time - a.time));
                }
            }
            color.a = alpha;
            return color;
        }
    }

    public sealed partial class AnimationEvent
    {
        public float time;
    }

    // A clip keeps its name, length and events; sampling poses nothing, since no curves are kept.
    public sealed partial class AnimationClip : Object
    {
        private AnimationEvent[] _events = new AnimationEvent[0];

        public float length { get; set; }
        public bool legacy { get; set; }
        public AnimationEvent[] events { get => (AnimationEvent[])_events.Clone(); set => _events = (AnimationEvent[])(value ?? new AnimationEvent[0]).Clone(); }

        /// <summary>
        /// In Unity this call sets the properties that the clip animates on go to their values at
        /// time; here go is left exactly as it was.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public partial class RuntimeAnimatorController : Object
    {
        private AnimationClip[] _clips = new AnimationClip[0];
        public AnimationClip[] animationClips { get => (AnimationClip[])_clips.Clone(); set => _clips = (AnimationClip[])(value ?? new AnimationClip[0]).Clone(); }
    }

    public struct AnimatorStateInfo
    {
        internal float m_Length, m_NormalizedTime, m_Speed;
        internal bool m_Loop;

        public float length => m_Length;
        public float normalizedTime => m_NormalizedTime;
        public float speed => m_Speed;
        public bool loop => m_Loop;
    }

    // Holds parameters and a current state per layer that the host side can set; bones of a
    // humanoid are the registered ones, else descendants named after the HumanBodyBones value.
    public partial class Animator : Behaviour
    {
        private Dictionary<int, float> _floats = new Dictionary<int, float>();
        private Dictionary<int, int> _ints = new Dictionary<int, int>();
        private Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        private HashSet<int> _triggers = new HashSet<int>();
        private Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();
        private Dictionary<int, (float length, float started)> _states = new Dictionary<int, (float, float)>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// This stub lets isHuman be set, and SetBoneTransform sets it too. In Unity isHuman is
        /// read-only and reports whether the avatar is humanoid.
        /// </summary>
        public bool isHuman { get; set; }
        public float speed { get; set; } = 1f;
        public float lookAtWeight { get; private set; }

        public static int StringToHash(string name) => name == null ? 0 : Shader.PropertyToID("animator:" + name);

        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone)
        {
            _bones[humanBoneId] = bone;
            isHuman = true;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            if (_bones.TryGetValue(humanBoneId, out var bone)) return bone;
            string name = humanBoneId.ToString();
            foreach (var child in GetComponentsInChildren<Transform>(true))
                if (child.name == name) return child;
            return null;
        }

        // Enters a state on a layer (the host plays what the game's controller would).
        public void Play(string stateName, int layer = 0, float normalizedTime = 0f)
        {
            // The length comes from a controller clip whose name equals the state name, and is 1
            // second otherwise. In Unity a state is found by its own name and may play a clip with
            // a different name, so a state whose name differs from its clip's gets 1 second here.
            float length = 1f;
            if (runtimeAnimatorController != null)
                foreach (var clip in runtimeAnimatorController.animationClips)
                    if (clip != null && clip.name == stateName) length = clip.length;
            // A negative layer is treated as layer 0, whereas Unity's -1 plays the first state of
            // that name on any layer. The start time is moved back so the given fraction holds at
            // once: normalizedTime 0.5 of a 2-second clip sets started to Time.time - 1.
            _states[Math.Max(0, layer)] = (length, Time.time - normalizedTime * length);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            // Nothing here sets loop, so it stays false for every state, while Unity reports
            // whether the state loops.
            if (!_states.TryGetValue(layerIndex, out var state)) return new AnimatorStateInfo { m_Speed = speed, m_Length = 1f };
            return new AnimatorStateInfo
            {
                m_Length = state.length, m_Speed = speed,
                m_NormalizedTime = state.length > 0f ? (Time.time - state.started) * speed / state.length : 0f
            };
        }

        public void SetLookAtWeight(float weight) => lookAtWeight = weight;

        public void SetFloat(string name, float value) => _floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => _floats.TryGetValue(id, out var value) ? value : 0f;
        public void SetInteger(string name, int value) => _ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => _ints[id] = value;
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _bools.TryGetValue(id, out var value) && value;
        // A trigger enters the state of that name when the controller holds a clip for it.
        public void SetTrigger(string name)
        {
            _triggers.Add(StringToHash(name));
            // Triggers are stored but never read or cleared here. In Unity a trigger only feeds
            // the controller's transitions, which reset it when they use it.
            if (runtimeAnimatorController != null && Array.Exists(runtimeAnimatorController.animationClips, c => c != null && c.name == name)) Play(name);
        }
        /// <summary>
        /// Unlike the string form, this overload plays nothing, even when the controller holds a
        /// clip named after the trigger.
        /// </summary>
        public void SetTrigger(int id) => _triggers.Add(id);
    }
}
