/*
 * Exercises the path from gamepad to parameter. GamepadParameterMapper reads a pad each frame, and
 * each QuickParameter turns one axis into a value through inversion, response curve, range and
 * smoothing. ParameterHandlerRegistry then picks the handler that reads or writes that value on a
 * component. Dial, Glow, Haze and Lever are small fixtures that give the default, volume and
 * custom handlers fields of several kinds to convert floats into. Handler tests call GetValue and
 * SetValue directly and check property paths, listing order, display names and animation bindings;
 * mapper tests step frames and follow positions.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.VFX;
using Velocity.Code.EditorTools;
using Xunit;

/// <summary>
/// Fixture with int, bool, Color and enum fields, each of which the default handler must convert
/// floats into.
/// </summary>
public class Dial : MonoBehaviour
{
    public int clicks;
    public bool on;
    public Color tint = Color.white;
    public DayOfWeek day;
}

/// <summary>
/// Fixture with float, colour and int volume parameters, plus one plain float field that the volume
/// handler must not treat as a parameter.
/// </summary>
public class Glow : VolumeComponent
{
    public FloatParameter intensity = new FloatParameter(1f);
    public ColorParameter tint = new ColorParameter(Color.white);
    public IntParameter passes = new IntParameter(2);
    public float notAParameter;
}

/// <summary>
/// Has no parameters; it is placed first in the profile so that Glow sits at index 1 in the
/// animation path.
/// </summary>
public class Haze : VolumeComponent { }

/// <summary>
/// Plain component that only the custom handler below claims.
/// </summary>
public class Lever : MonoBehaviour { }

public class ParameterMappingTests : SceneTest
{
    static VisualEffect Effect(GameObject gameObject) =>
        EffectWith(gameObject, ("Rate", typeof(float)), ("Count", typeof(int)), ("Burst", typeof(bool)), ("Offset", typeof(Vector3)));

    /// <summary>
    /// Builds an effect whose asset exposes the given names with their value types.
    /// </summary>
    static VisualEffect EffectWith(GameObject gameObject, params (string name, Type type)[] exposed)
    {
        var effect = gameObject.AddComponent<VisualEffect>();
        effect.visualEffectAsset = new VisualEffectAsset(exposed.Select(p => new VFXExposedProperty { name = p.name, type = p.type }).ToArray());
        return effect;
    }

    static Volume VolumeWithGlow(GameObject gameObject)
    {
        var volume = gameObject.AddComponent<Volume>();
        volume.profile = new VolumeProfile();
        volume.profile.components.Add(new Haze());
        volume.profile.components.Add(new Glow());
        return volume;
    }

    [Fact]
    public void SticksAndTriggersDriveATransformAndAnEffectEachFrame()
    {
        var pad = InputSystem.AddDevice<Gamepad>();
        var rig = new GameObject("Rig");
        var effect = Effect(rig);
        var mapper = rig.AddComponent<GamepadParameterMapper>();
        // Added to the list directly, so it takes index 0; with no axis set, the left stick's x
        // drives it, as the frames below show.
        mapper.parameters.Add(new QuickParameter { component = rig.transform, propertyPath = "localPosition.x", valueRange = new Vector2(-2, 2), smoothing = 0 });
        mapper.AddParameter(effect, "Rate", GamepadAxis.RightTrigger);
        // Index 1 is the effect parameter, because the transform one was added first.
        mapper.SetParameterRange(1, 0, 10);
        mapper.parameters[1].smoothing = 0;

        // Input in -1..1 maps linearly onto the range: stick 0.5 gives 1 on -2..2, and trigger 1
        // gives 10 on 0..10.
        pad.leftStick.Set(new Vector2(0.5f, 0));
        pad.rightTrigger.Set(1f);
        Frames(1);
        Assert.Equal(1f, rig.transform.localPosition.x, 4);
        Assert.Equal(10f, effect.GetFloat("Rate"), 4);

        // Stick -1 gives -2, while trigger 0.05 falls in the dead zone, counts as 0 and lands at
        // the middle of 0..10, which is 5.
        pad.leftStick.Set(new Vector2(-1f, 0));
        pad.rightTrigger.Set(0.05f);
        Frames(1);
        Assert.Equal(-2f, rig.transform.localPosition.x, 4);
        Assert.Equal(5f, effect.GetFloat("Rate"), 4);
    }

    class Custom : IParameterHandler
    {
        /// <summary>
        /// Claims only Lever components and reports a fixed value.
        /// </summary>
        public bool CanHandle(Component component) => component is Lever;
        public bool IsPropertySupported(Component component, string propertyPath) => true;
        public float GetValue(Component component, string propertyPath) => 7f;
        public void SetValue(Component component, string propertyPath, float value) { }
        public string[] GetSupportedProperties(Component component) => new string[0];
        public string GetDisplayName(Component component, string propertyPath) => propertyPath;
        public Type GetAnimationComponentType(Component component, string propertyPath) => null;
        public string GetAnimationPropertyPath(Component component, string propertyPath) => null;
    }

    [Fact]
    public void RegistryTriesCustomThenVolumeThenEffectThenDefaultHandlers()
    {
        var gameObject = new GameObject("Holder");
        Assert.IsType<HDRPVolumeParameterHandler>(ParameterHandlerRegistry.GetHandler(VolumeWithGlow(gameObject)));
        Assert.IsType<VFXParameterHandler>(ParameterHandlerRegistry.GetHandler(Effect(gameObject)));
        Assert.IsType<DefaultParameterHandler>(ParameterHandlerRegistry.GetHandler(gameObject.transform));

        var custom = new Custom();
        // Registering the same handler twice adds it once, at the front, so it is asked first; the
        // transform still falls through to the default handler.
        int before = ParameterHandlerRegistry.GetAllHandlers().Count();
        ParameterHandlerRegistry.RegisterHandler(custom);
        ParameterHandlerRegistry.RegisterHandler(custom);
        Assert.Equal(before + 1, ParameterHandlerRegistry.GetAllHandlers().Count());
        Assert.Same(custom, ParameterHandlerRegistry.GetAllHandlers().First());
        Assert.Same(custom, ParameterHandlerRegistry.GetHandler(gameObject.AddComponent<Lever>()));
        Assert.IsType<DefaultParameterHandler>(ParameterHandlerRegistry.GetHandler(gameObject.transform));
    }

    [Fact]
    public void DefaultHandlerReadsAndWritesPublicMembersAndTheirParts()
    {
        var handler = new DefaultParameterHandler();
        var gameObject = new GameObject("Knob");
        var dial = gameObject.AddComponent<Dial>();
        var transform = gameObject.transform;

        // Dotted paths reach into a struct member, so only y of localPosition changes.
        handler.SetValue(transform, "localPosition.y", 4f);
        Assert.Equal(4f, transform.localPosition.y);
        Assert.Equal(4f, handler.GetValue(transform, "localPosition.y"));
        // Floats become ints (2.5 becomes 2), and bools are true only above 0.5: 0.5 gives false,
        // while 0.6 gives true and reads back as 1.
        handler.SetValue(dial, "clicks", 2.5f);
        Assert.Equal(2, dial.clicks);
        handler.SetValue(dial, "on", 0.5f);
        Assert.False(dial.on);
        handler.SetValue(dial, "on", 0.6f);
        Assert.Equal(1f, handler.GetValue(dial, "on"));
        // Enums take the whole-number value, 2 being Tuesday, and read back as that number.
        handler.SetValue(dial, "day", 2.4f);
        Assert.Equal(DayOfWeek.Tuesday, dial.day);
        Assert.Equal(2f, handler.GetValue(dial, "day"));
        // A colour channel path changes only that channel.
        handler.SetValue(dial, "tint.g", 0.25f);
        Assert.Equal(new Color(1, 0.25f, 1), dial.tint);

        // An unknown vector part or member is unsupported and reads as 0, while the listing
        // expands colours and vectors into their parts.
        Assert.False(handler.IsPropertySupported(transform, "localPosition.q"));
        Assert.False(handler.IsPropertySupported(dial, "missing"));
        Assert.Equal(0f, handler.GetValue(transform, "localPosition.q"));
        var listed = handler.GetSupportedProperties(dial);
        Assert.Contains("tint.a", listed);
        Assert.Contains("clicks", listed);
        Assert.Contains("localPosition.z", handler.GetSupportedProperties(transform));
        // Display names join type and path, and the animation binding uses the component type with
        // the path unchanged.
        Assert.Equal("Dial.clicks", handler.GetDisplayName(dial, "clicks"));
        Assert.Equal(typeof(Dial), handler.GetAnimationComponentType(dial, "clicks"));
        Assert.Equal("tint.r", handler.GetAnimationPropertyPath(dial, "tint.r"));
    }

    [Fact]
    public void EffectHandlerWorksOnlyOnExposedValuesAndTheirAxes()
    {
        var handler = new VFXParameterHandler();
        var effect = Effect(new GameObject("Sparks"));

        // Axis paths write one component of an exposed Vector3, leaving the others at 0.
        handler.SetValue(effect, "Offset.y", 3f);
        Assert.Equal(new Vector3(0, 3, 0), effect.GetVector3("Offset"));
        Assert.Equal(3f, handler.GetValue(effect, "Offset.y"));
        // Ints become whole numbers (2.5 becomes 2), a bool set by 0.9 reads back as 1, and floats
        // pass through.
        handler.SetValue(effect, "Count", 2.5f);
        Assert.Equal(2, effect.GetInt("Count"));
        handler.SetValue(effect, "Burst", 0.9f);
        Assert.Equal(1f, handler.GetValue(effect, "Burst"));
        handler.SetValue(effect, "Rate", 0.75f);
        Assert.Equal(0.75f, handler.GetValue(effect, "Rate"));

        // Only x, y and z of an exposed vector are supported, not the bare vector, and a part of a
        // float reads as 0.
        Assert.True(handler.IsPropertySupported(effect, "Offset.z"));
        Assert.False(handler.IsPropertySupported(effect, "Offset.w"));
        Assert.False(handler.IsPropertySupported(effect, "Offset"));
        Assert.False(handler.IsPropertySupported(effect, "Unknown"));
        Assert.Equal(0f, handler.GetValue(effect, "Rate.x"));

        // Known names are appended once, after the exposed ones: Spread given twice and the
        // already exposed Rate add only Spread.
        handler.AddKnownParameter("Spread");
        handler.AddKnownParameter("Spread");
        handler.AddKnownParameter("Rate");
        Assert.Equal(new[] { "Rate", "Count", "Burst", "Offset", "Spread" }, handler.GetSupportedProperties(effect));
        Assert.Equal("VFX.Offset.y", handler.GetDisplayName(effect, "Offset.y"));
        Assert.Equal(typeof(VisualEffect), handler.GetAnimationComponentType(effect, "Rate"));
        Assert.Equal("Rate", handler.GetAnimationPropertyPath(effect, "Rate"));
    }

    [Fact]
    public void VolumeHandlerAddressesEffectParametersInTheProfile()
    {
        var handler = new HDRPVolumeParameterHandler();
        var volume = VolumeWithGlow(new GameObject("Post"));
        var glow = (Glow)volume.profile.components[1];

        // Paths name the profile component type and then the parameter, and setting a value turns
        // the parameter's override on.
        handler.SetValue(volume, "Glow.intensity", 3.5f);
        Assert.Equal(3.5f, glow.intensity.value);
        Assert.True(glow.intensity.overrideState);
        handler.SetValue(volume, "Glow.tint.b", 0.5f);
        Assert.Equal(0.5f, handler.GetValue(volume, "Glow.tint.b"));
        // Int parameters round, so 3.6 gives 4.
        handler.SetValue(volume, "Glow.passes", 3.6f);
        Assert.Equal(4, glow.passes.value);

        // Plain fields, components missing from the profile and bare component names are
        // unsupported, and a missing parameter reads as 0.
        Assert.True(handler.IsPropertySupported(volume, "Glow.tint.r"));
        Assert.False(handler.IsPropertySupported(volume, "Glow.notAParameter"));
        Assert.False(handler.IsPropertySupported(volume, "Bloom.intensity"));
        Assert.False(handler.IsPropertySupported(volume, "Glow"));
        Assert.Equal(0f, handler.GetValue(volume, "Glow.missing"));
        // Parameters are listed in field order, with each colour followed by its four channels;
        // Haze contributes nothing.
        Assert.Equal(new[] { "Glow.intensity", "Glow.tint", "Glow.tint.r", "Glow.tint.g", "Glow.tint.b", "Glow.tint.a", "Glow.passes" },
            handler.GetSupportedProperties(volume));
        Assert.Equal("HDRP.Glow.intensity", handler.GetDisplayName(volume, "Glow.intensity"));
        Assert.Equal(typeof(Volume), handler.GetAnimationComponentType(volume, "Glow.intensity"));
        // The animation path indexes the profile's component list, where Glow is index 1 after
        // Haze, and goes through the parameter's value; an unknown component gives null.
        Assert.Equal("profile.components.Array.data[1].tint.value.r", handler.GetAnimationPropertyPath(volume, "Glow.tint.r"));
        Assert.Null(handler.GetAnimationPropertyPath(volume, "Bloom.intensity"));
    }

    [Fact]
    public void QuickParameterMapsInputThroughInversionCurveRangeAndSmoothing()
    {
        var transform = new GameObject("Slider").transform;
        transform.localPosition = new Vector3(6, 0, 0);
        // Starts at 6, with range 0..10 and smoothing 0.5.
        var parameter = new QuickParameter { component = transform, propertyPath = "localPosition.x", valueRange = new Vector2(0, 10), smoothing = 0.5f };
        parameter.Initialize();
        Assert.Equal("Transform.localPosition.x", parameter.GetDisplayName());

        // A 0.25 s frame is stepped before the update, and input 1 targets the top of the range,
        // 10.
        Frames(1, 0.25f);
        parameter.UpdateValue(1f);
        // Half of the way from 6 to 10.
        Assert.Equal(8f, transform.localPosition.x, 4);

        parameter.smoothing = 0f;
        // Inverted, input 1 becomes -1 and lands on the bottom of the range, 0.
        parameter.invertAxis = true;
        parameter.UpdateValue(1f);
        Assert.Equal(0f, transform.localPosition.x, 4);

        // Input 0 normalises to 0.5, the added key maps that to 0.2, and 0.2 of 0..10 is 2.
        parameter.responseCurve.AddKey(0.5f, 0.2f);
        parameter.invertAxis = false;
        parameter.UpdateValue(0f);
        Assert.Equal(2f, transform.localPosition.x, 4);

        // A disabled parameter ignores input, and one whose path no handler supports is invalid
        // and never writes.
        parameter.enabled = false;
        parameter.UpdateValue(1f);
        Assert.Equal(2f, transform.localPosition.x, 4);

        var invalid = new QuickParameter { component = transform, propertyPath = "nothing" };
        invalid.Initialize();
        Assert.False(invalid.IsValid);
        invalid.UpdateValue(1f);
        Assert.Equal(2f, transform.localPosition.x, 4);
    }

    [Fact]
    public void MapperFallsBackToTheFirstPadAndCanBeSwitchedOff()
    {
        var rig = new GameObject("Rig");
        var mapper = rig.AddComponent<GamepadParameterMapper>();
        // Index 1 on a system with no pads finds nothing, and the info says so.
        mapper.gamepadIndex = 1;
        mapper.showDebugInfo = true;
        Assert.Equal("No gamepad connected. Available: 0", mapper.GetGamepadInfo());
        var pad = InputSystem.AddDevice<Gamepad>("Pad One");
        // DPad y drives y, ButtonC drives z and ButtonD drives x, each on the default range 0..1.
        mapper.AddParameter(rig.transform, "localPosition.y", GamepadAxis.DPadY);
        mapper.AddParameter(rig.transform, "localPosition.z", GamepadAxis.ButtonC);
        mapper.AddParameter(rig.transform, "localPosition.x", GamepadAxis.ButtonD);
        mapper.parameters.ForEach(p => p.smoothing = 0);

        // Index 1 is missing, so the first pad is used with a warning. Of the two buttons pressed,
        // one reaches z, which goes to 1, while x sits at the middle, 0.5, because ButtonD's
        // button is not pressed.
        pad.dpad.Set(new Vector2(0, 1));
        pad.buttonNorth.Set(1f);
        pad.buttonEast.Set(1f);
        Frames(1);
        Assert.Contains((LogType.Warning, "Gamepad index 1 not found, using first available gamepad"), Logs);
        Assert.Equal("Connected: Pad One", mapper.GetGamepadInfo());
        Assert.Equal(new Vector3(0.5f, 1, 1), rig.transform.localPosition);
        Assert.Contains("Rig.localPosition.y: 1.00", GUILayout.labels);

        // With z disabled it keeps its 1, dpad -0.09 is inside the dead zone and gives y 0.5, and
        // buttonWest, which is ButtonD's button, takes x to 1.
        mapper.EnableParameter(1, false);
        pad.dpad.Set(new Vector2(0, -0.09f));
        pad.buttonNorth.Set(0f);
        pad.buttonWest.Set(1f);
        Frames(1);
        Assert.Equal(new Vector3(1, 0.5f, 1), rig.transform.localPosition);

        // With input switched off, the dpad at -1 changes nothing.
        mapper.enableInput = false;
        pad.dpad.Set(new Vector2(0, -1));
        Frames(1);
        Assert.Equal(0.5f, rig.transform.localPosition.y);

        // Removing index 0 shifts the disabled z parameter to the front.
        mapper.RemoveParameter(0);
        Assert.Equal(2, mapper.parameters.Count);
        Assert.False(mapper.parameters[0].enabled);
        // A second pad now makes index 1 exist, and refreshing connects to it.
        InputSystem.AddDevice<Gamepad>("Pad Two");
        mapper.RefreshGamepadConnection();
        Assert.Equal("Connected: Pad Two", mapper.GetGamepadInfo());
    }
}
