// Stand-in for Unity's Visual Effect Graph (UnityEngine.VFX). No particles are simulated: the asset
// stand-in lists the exposed properties (name and type) that a run gives it, and a VisualEffect
// answers Has*/Get*/Set* only for those, keeping the values, buffers and play state it is given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.VFX
{
    public struct VFXExposedProperty
    {
        public string name;
        public Type type;
    }

    public class VisualEffectAsset : Object
    {
        internal readonly List<VFXExposedProperty> exposed;

        public VisualEffectAsset(params VFXExposedProperty[] exposedProperties) => exposed = exposedProperties.ToList();

        public void GetExposedProperties(List<VFXExposedProperty> exposedProperties)
        {
            exposedProperties.Clear();
            exposedProperties.AddRange(exposed);
        }
    }

    public class VisualEffect : Behaviour
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public VisualEffectAsset visualEffectAsset { get; set; }
        /// <summary>Host side: whether the effect plays, and how often Play was called.</summary>
        public bool playing { get; private set; }
        public int playCount { get; private set; }

        public void Play()
        {
            playing = true;
            playCount++;
        }

        public void Stop() => playing = false;

        bool Has<T>(string name) => visualEffectAsset != null && visualEffectAsset.exposed.Any(p => p.name == name && p.type == typeof(T));
        T Get<T>(string name) => Has<T>(name) && values.TryGetValue(name, out var value) ? (T)value : default;
        void Set<T>(string name, T value)
        {
            if (Has<T>(name)) values[name] = value;
        }

        public bool HasFloat(string name) => Has<float>(name);
        public bool HasInt(string name) => Has<int>(name);
        public bool HasBool(string name) => Has<bool>(name);
        public bool HasVector2(string name) => Has<Vector2>(name);
        public bool HasVector3(string name) => Has<Vector3>(name);
        public bool HasVector4(string name) => Has<Vector4>(name);
        public float GetFloat(string name) => Get<float>(name);
        public int GetInt(string name) => Get<int>(name);
        public bool GetBool(string name) => Get<bool>(name);
        public Vector2 GetVector2(string name) => Get<Vector2>(name);
        public Vector3 GetVector3(string name) => Get<Vector3>(name);
        public Vector4 GetVector4(string name) => Get<Vector4>(name);
        /// <summary>Host side: the buffer last given to an exposed GraphicsBuffer.</summary>
        public GraphicsBuffer GetGraphicsBuffer(string name) => Get<GraphicsBuffer>(name);
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetInt(string name, int value) => Set(name, value);
        public void SetBool(string name, bool value) => Set(name, value);
        public void SetVector2(string name, Vector2 value) => Set(name, value);
        public void SetVector3(string name, Vector3 value) => Set(name, value);
        public void SetVector4(string name, Vector4 value) => Set(name, value);
        public void SetGraphicsBuffer(string name, GraphicsBuffer buffer) => Set(name, buffer);
    }
}
