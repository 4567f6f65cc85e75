// Stand-in for the render pipeline's Volume framework (UnityEngine.Rendering): a Volume holds a
// VolumeProfile, whose effects (VolumeComponents, declared by a run as an HDRP user would) keep
// their settings in public VolumeParameter fields with a `value` and an `overrideState`. Nothing is
// rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        public VolumeProfile profile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
    }

    public class VolumeComponent : ScriptableObject { }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value) => this.value = value;
        public virtual T value { get; set; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value) : base(value) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int value) : base(value) { } }
    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value) : base(value) { } }
    public class Vector2Parameter : VolumeParameter<Vector2> { public Vector2Parameter(Vector2 value) : base(value) { } }
    public class Vector3Parameter : VolumeParameter<Vector3> { public Vector3Parameter(Vector3 value) : base(value) { } }
    public class Vector4Parameter : VolumeParameter<Vector4> { public Vector4Parameter(Vector4 value) : base(value) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value) : base(value) { } }
}
