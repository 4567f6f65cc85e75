// Small working replacement for the LitMotion tween library (LitMotion, LitMotion.Extensions):
// linear motions between two values, bound to a callback or a transform/sprite, and sequences that
// play motions one after another. The PlayerLoop advances them each frame before Update.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LitMotion
{
    public static class LMotion
    {
        public static MotionBuilder<float> Create(float from, float to, float duration) =>
            new MotionBuilder<float>(from, to, duration, (a, b, t) => a + (b - a) * t);

        public static MotionBuilder<Color> Create(Color from, Color to, float duration) =>
            new MotionBuilder<Color>(from, to, duration, Color.Lerp);
    }

    public readonly struct MotionBuilder<T>
    {
        readonly T from, to;
        readonly float duration;
        readonly Func<T, T, float, T> lerp;

        internal MotionBuilder(T from, T to, float duration, Func<T, T, float, T> lerp)
        {
            this.from = from;
            this.to = to;
            this.duration = duration;
            this.lerp = lerp;
        }

        /// <summary>Starts the motion: from now on each frame hands the current value to action.</summary>
        public MotionHandle Bind(Action<T> action)
        {
            var (a, b, d, f) = (from, to, duration, lerp);
            return new MotionHandle(new Motion(d, time => action(f(a, b, d > 0 ? (float)(time / d) : 1f))));
        }
    }

    internal sealed class Motion
    {
        internal readonly double duration;
        internal readonly Action<double> apply;
        double startTime = Time.time;
        internal bool preserved, released;

        internal Motion(double duration, Action<double> apply)
        {
            this.duration = duration;
            this.apply = apply;
            MotionRunner.running.Add(this);
        }

        internal double time
        {
            get => Time.time - startTime;
            set
            {
                startTime = Time.time - value;
                apply(Math.Clamp(value, 0, duration));
            }
        }

        internal void Tick()
        {
            apply(Math.Min(time, duration));
            if (time >= duration && !preserved) Release();
        }

        internal void Release()
        {
            released = true;
            MotionRunner.running.Remove(this);
        }
    }

    internal static class MotionRunner
    {
        internal static readonly List<Motion> running = new List<Motion>();

        internal static void Tick()
        {
            foreach (var motion in running.ToList())
                motion.Tick();
        }
    }

    public readonly struct MotionHandle
    {
        internal readonly Motion motion;
        internal MotionHandle(Motion motion) => this.motion = motion;

        Motion Live => motion != null && !motion.released ? motion : throw new InvalidOperationException("Motion has been completed or canceled.");

        /// <summary>Seconds since the motion started; setting it puts the motion there at once.</summary>
        public double Time
        {
            get => Live.time;
            set => Live.time = value;
        }

        public double TotalDuration => Live.duration;

        /// <summary>Keeps the motion alive after it completes.</summary>
        public MotionHandle Preserve()
        {
            Live.preserved = true;
            return this;
        }

        /// <summary>Cancels the motion when the component is destroyed.</summary>
        public MotionHandle AddTo(MonoBehaviour component)
        {
            var target = Live;
            component.destroyed += target.Release;
            return this;
        }
    }

    public static class LSequence
    {
        public static MotionSequenceBuilder Create() => new MotionSequenceBuilder();
    }

    public sealed class MotionSequenceBuilder
    {
        readonly List<(Motion motion, double offset)> items = new List<(Motion, double)>();
        double end;

        /// <summary>The motion stops running on its own and plays after the ones before it.</summary>
        public MotionSequenceBuilder Append(MotionHandle handle)
        {
            MotionRunner.running.Remove(handle.motion);
            items.Add((handle.motion, end));
            end += handle.motion.duration;
            return this;
        }

        /// <summary>At time t every motion is where the sequence puts it: those not yet begun are set
        /// to their start, latest first, then the begun ones in order, so the latest begun wins.</summary>
        public MotionHandle Run()
        {
            return new MotionHandle(new Motion(end, t =>
            {
                foreach (var (motion, offset) in items.Where(i => i.offset > t).Reverse())
                    motion.apply(0);
                foreach (var (motion, offset) in items.Where(i => i.offset <= t))
                    motion.apply(Math.Clamp(t - offset, 0, motion.duration));
            }));
        }
    }
}

namespace LitMotion.Extensions
{
    public static class LitMotionExtensions
    {
        public static MotionHandle BindToPositionX(this MotionBuilder<float> builder, Transform transform) =>
            builder.Bind(x => transform.position = new Vector3(x, transform.position.y, transform.position.z));

        public static MotionHandle BindToPositionY(this MotionBuilder<float> builder, Transform transform) =>
            builder.Bind(y => transform.position = new Vector3(transform.position.x, y, transform.position.z));

        public static MotionHandle BindToPositionZ(this MotionBuilder<float> builder, Transform transform) =>
            builder.Bind(z => transform.position = new Vector3(transform.position.x, transform.position.y, z));

        public static MotionHandle BindToColor(this MotionBuilder<Color> builder, SpriteRenderer renderer) =>
            builder.Bind(color => renderer.color = color);
    }
}
