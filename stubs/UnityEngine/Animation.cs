// Stand-in for Unity's animation data (UnityEngine: AnimationCurve, Keyframe, AnimationClip).
// Curves evaluate for real (cubic Hermite between keys, held flat beyond the ends); a clip keeps
// the curves set on it so a run can read them back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value, float inTangent = 0f, float outTangent = 0f)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        readonly List<Keyframe> keyList = new List<Keyframe>();

        public Keyframe[] keys => keyList.ToArray();

        /// <summary>A straight line: both keys' tangents are its slope.</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            var curve = new AnimationCurve();
            curve.keyList.Add(new Keyframe(timeStart, valueStart, slope, slope));
            curve.keyList.Add(new Keyframe(timeEnd, valueEnd, slope, slope));
            return curve;
        }

        /// <summary>Adds a flat key in time order and returns its index; -1, and nothing added, when a
        /// key already sits at that time.</summary>
        public int AddKey(float time, float value)
        {
            if (keyList.Exists(k => k.time == time)) return -1;
            int index = keyList.FindIndex(k => k.time > time);
            if (index < 0) index = keyList.Count;
            keyList.Insert(index, new Keyframe(time, value));
            return index;
        }

        public void RemoveKey(int index) => keyList.RemoveAt(index);

        public float Evaluate(float time)
        {
            if (keyList.Count == 0) return 0f;
            if (time <= keyList[0].time) return keyList[0].value;
            if (time >= keyList[^1].time) return keyList[^1].value;

            int i = keyList.FindIndex(k => k.time > time);
            Keyframe a = keyList[i - 1], b = keyList[i];
            float span = b.time - a.time, t = (time - a.time) / span, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * span * a.outTangent
                 + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * span * b.inTangent;
        }
    }

    public class AnimationClip : Object
    {
        public float frameRate { get; set; } = 60f;

        /// <summary>Host side: every curve set on the clip, in order.</summary>
        public readonly List<(string relativePath, Type type, string propertyName, AnimationCurve curve)> curves =
            new List<(string, Type, string, AnimationCurve)>();

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) =>
            curves.Add((relativePath, type, propertyName, curve));
    }
}
