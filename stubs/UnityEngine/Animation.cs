// Stand-in for the engine's legacy animation: curves, clips bound to Transform properties, and the
// Animation component that plays one state at a time, advanced by Engine.Step and sampled onto its
// object. CrossFade switches at once (nothing is blended).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }

        // Catmull-Rom style tangents from the neighbours; weight 0 keeps them as they are.
        public void SmoothTangents(int index, float weight)
        {
            // The weight argument is never read: both tangents become the slope between the
            // neighbours, while the result of Unity's SmoothTangents depends on weight.
            var k = keys[index];
            var before = keys[Math.Max(0, index - 1)];
            var after = keys[Math.Min(keys.Length - 1, index + 1)];
            float dt = after.time - before.time;
            k.inTangent = k.outTangent = dt > 0f ? (after.value - before.value) / dt : 0f;
            keys[index] = k;
        }

        // Cubic Hermite between the two keys around t, held flat outside them.
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            if (t >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
            int i = 0;
            while (keys[i + 1].time < t) i++;
            Keyframe a = keys[i], b = keys[i + 1];
            float dt = b.time - a.time, s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                 + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public sealed class AnimationClip : Object
    {
        readonly List<(string path, string property, AnimationCurve curve)> curves = new();
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
        public float length => curves.Count == 0 ? 0f : curves.Max(c => c.curve.keys.Length > 0 ? c.curve.keys.Last().time : 0f);

        public void SetCurve(string path, Type type, string property, AnimationCurve curve)
        {
            // Only Transform curves are accepted, and a null curve is stored rather than removing
            // the binding; Unity takes any component type and removes the curve when given null.
            if (type != typeof(Transform)) throw new ArgumentException("Only Transform curves are kept.");
            curves.RemoveAll(c => c.path == path && c.property == property);
            curves.Add((path, property, curve));
        }

        // Neighbouring rotation keys are kept in the same hemisphere, so no turn goes the long way.
        public void EnsureQuaternionContinuity()
        {
            foreach (var path in curves.Where(c => c.property.StartsWith("localRotation")).Select(c => c.path).Distinct().ToList())
            {
                var parts = "xyzw".Select(a => curves.FirstOrDefault(c => c.path == path && c.property == "localRotation." + a).curve).ToArray();
                if (parts.Any(p => p == null) || parts.Any(p => p.keys.Length != parts[0].keys.Length)) continue;
                for (int i = 1; i < parts[0].keys.Length; i++)
                    if (parts.Sum(p => p.keys[i].value * p.keys[i - 1].value) < 0f)
                        foreach (var p in parts) p.keys[i].value = -p.keys[i].value;
            }
        }

        public void SampleAnimation(GameObject root, float time)
        {
            foreach (var group in curves.GroupBy(c => c.path))
            {
                var t = group.Key.Length == 0 ? root.transform : root.transform.Find(group.Key);
                if (!t) continue;
                Vector3 pos = t.localPosition, scale = t.localScale;
                var rot = t.localRotation;
                bool p = false, r = false, s = false;
                foreach (var (_, property, curve) in group)
                {
                    float v = curve.Evaluate(time);
                    switch (property)
                    {
                        case "localPosition.x": pos.x = v; p = true; break;
                        case "localPosition.y": pos.y = v; p = true; break;
                        case "localPosition.z": pos.z = v; p = true; break;
                        case "localRotation.x": rot.x = v; r = true; break;
                        case "localRotation.y": rot.y = v; r = true; break;
                        case "localRotation.z": rot.z = v; r = true; break;
                        case "localRotation.w": rot.w = v; r = true; break;
                        case "localScale.x": scale.x = v; s = true; break;
                        case "localScale.y": scale.y = v; s = true; break;
                        case "localScale.z": scale.z = v; s = true; break;
                    }
                }
                if (p) t.localPosition = pos;
                if (r) t.localRotation = rot;
                if (s) t.localScale = scale;
            }
        }
    }

    public sealed class AnimationState
    {
        internal AnimationClip clip;
        internal bool playing;
        public static implicit operator bool(AnimationState s) => s != null;
        public string name { get; internal set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip.length;
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }

        // Where in the clip the state's time falls under its wrap mode.
        internal float SampleTime() => length <= 0f ? 0f : wrapMode switch
        {
            WrapMode.Loop => Mathf.Repeat(time, length),
            WrapMode.PingPong => Mathf.PingPong(time, length),
            _ => Mathf.Clamp(time, 0f, length)
        };
    }

    public class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new();
        public bool playAutomatically = true;
        public AnimationCullingType cullingType;

        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => states.ToList().GetEnumerator();
        public AnimationClip GetClip(string name) => this[name]?.clip;

        public void AddClip(AnimationClip clip, string name)
        {
            states.RemoveAll(s => s.name == name);
            states.Add(new AnimationState { clip = clip, name = name, wrapMode = clip.wrapMode });
        }

        public bool IsPlaying(string name) => this[name]?.playing == true;
        public bool CrossFade(string name, float fadeLength)
        {
            // Unlike Unity's CrossFade, which returns void, this returns whether a state of that
            // name exists, and it never reads fadeLength.
            var state = this[name];
            if (state == null) return false;
            if (!state.playing) state.time = 0f;
            foreach (var s in states) s.playing = s == state;
            return true;
        }

        internal void Advance(float seconds)
        {
            var state = states.FirstOrDefault(s => s.playing);
            if (state == null) return;
            state.time += seconds * state.speed;
            if ((state.wrapMode == WrapMode.Once || state.wrapMode == WrapMode.Default) && state.time >= state.length)
            {
                state.clip.SampleAnimation(gameObject, state.length);
                state.playing = false;
                state.time = 0f;
                return;
            }
            state.clip.SampleAnimation(gameObject, state.SampleTime());
        }

        // Legacy clips copied with their states, not shared with the original.
        internal void CopyStates(Animation from)
        {
            states.Clear();
            foreach (var s in from.states)
                states.Add(new AnimationState { clip = s.clip, name = s.name, speed = s.speed, time = s.time, wrapMode = s.wrapMode, playing = s.playing });
        }
    }

    /// <summary>
    /// An empty Animator, with none of Unity's parameters, states or playback, so nothing is
    /// animated through it.
    /// </summary>
    public class Animator : Behaviour { }
}
