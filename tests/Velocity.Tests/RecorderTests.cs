/*
 * Drives RealtimeAnimationRecorder on a rig object and inspects the AnimationClip it hands to
 * OnClipCreated when recording stops. Targets are added directly or synced from a
 * GamepadParameterMapper. Recording is started by a call, the R and T keys, or the pad's A and B
 * buttons, and frames are stepped while child objects move. The asserted key times and values show
 * sampling at FrameRate, thinning of flat runs, curve paths relative to the rig, and the binding
 * each handler gives. Objects outside the rig are left out with a warning.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.VFX;
using Velocity.Code.EditorTools;
using Xunit;

public class RecorderTests : SceneTest
{
    readonly GameObject rig;
    readonly RealtimeAnimationRecorder recorder;
    /// <summary>
    /// Records the start and stop events in the order they fire.
    /// </summary>
    readonly List<string> events = new List<string>();
    AnimationClip clip;

    public RecorderTests()
    {
        rig = new GameObject("Rig");
        recorder = rig.AddComponent<RealtimeAnimationRecorder>();
        recorder.OnRecordingStarted += () => events.Add("started");
        recorder.OnRecordingStopped += () => events.Add("stopped");
        // Receives the clip made when recording stops.
        recorder.OnClipCreated += c => clip = c;
    }

    GameObject Child(string name)
    {
        var child = new GameObject(name);
        child.transform.parent = rig.transform;
        return child;
    }

    /// <summary>
    /// Writes each key as time=value, separated by spaces.
    /// </summary>
    static string Keys(AnimationCurve curve) => string.Join(" ", curve.keys.Select(k => $"{k.time}={k.value}"));

    [Fact]
    public void RecordsAChildsMovingPositionIntoTheClip()
    {
        // At 8 fps a key falls every 0.125 s, and eight frames span 0.5 s, so one key lands every
        // second frame, on x = 3, 5, 7 and 9, with no key at time 0.
        recorder.FrameRate = 8f;
        var arm = Child("Arm");
        recorder.AddRecordingTarget(arm, new List<string> { "Transform.localPosition.x" });
        Frames(1);
        recorder.StartRecording();
        for (int frame = 2; frame <= 9; frame++)
        {
            arm.transform.localPosition = new Vector3(frame, 0, 0);
            Frames(1);
        }
        recorder.StopRecording();

        Assert.StartsWith("RecordedClip_", clip.name);
        Assert.Equal(8f, clip.frameRate);
        // The single curve binds the child by its path relative to the rig.
        var (path, type, property, curve) = Assert.Single(clip.curves);
        Assert.Equal(("Arm", typeof(Transform), "localPosition.x"), (path, type, property));
        Assert.Equal("0.125=3 0.25=5 0.375=7 0.5=9", Keys(curve));
    }

    [Fact]
    public void KeysStartAndStopRecording()
    {
        Frames(1);
        // R starts recording in the frame it is pressed, and two more frames add 0.125 s.
        Input.PressKey(KeyCode.R);
        Frames(1);
        Assert.True(recorder.IsRecording);
        Frames(2);
        Assert.Equal(0.125f, recorder.RecordingTime);

        // T stops recording, resets the time, fires the stop event after the start one and hands
        // over a clip.
        Input.PressKey(KeyCode.T);
        Frames(1);
        Assert.False(recorder.IsRecording);
        Assert.Equal(0f, recorder.RecordingTime);
        Assert.Equal(new[] { "started", "stopped" }, events);
        Assert.NotNull(clip);
    }

    [Fact]
    public void MapperButtonsToggleAndStopRecording()
    {
        var pad = InputSystem.AddDevice<Gamepad>();
        var mapper = rig.AddComponent<GamepadParameterMapper>();
        mapper.recorder = recorder;
        Frames(1);

        // Presses and releases across two frames, so that each press is a new edge.
        void Press(ButtonControl button)
        {
            button.Set(1f);
            Frames(1);
            button.Set(0f);
            Frames(1);
        }

        // A toggles recording and B stops it.
        Press(pad.aButton);
        Assert.True(recorder.IsRecording);
        Press(pad.aButton);
        Assert.False(recorder.IsRecording);
        Press(pad.aButton);
        Press(pad.bButton);
        Assert.False(recorder.IsRecording);
        Assert.Equal(new[] { "started", "stopped", "started", "stopped" }, events);

        // With gamepad recording off, A does nothing.
        mapper.useGamepadForRecording = false;
        Press(pad.aButton);
        Assert.False(recorder.IsRecording);
    }

    [Fact]
    public void RecordOnStartWaitsForAMapperThatStartsLater()
    {
        // With RecordOnStart set, the recorder begins by itself within four frames, and the clip
        // holds keys for the mapped cube property.
        recorder.RecordOnStart = true;
        var cube = Child("Cube");
        var pad = InputSystem.AddDevice<Gamepad>();
        var mapper = new GameObject("Mapper").AddComponent<GamepadParameterMapper>();
        mapper.recorder = recorder;
        // Listed as in the inspector, so it is only valid once the mapper's Start has run.
        mapper.parameters.Add(new QuickParameter { component = cube.transform, propertyPath = "localPosition.x" });
        pad.leftStick.Set(new Vector2(1, 0));
        Frames(4);
        Assert.True(recorder.IsRecording);
        recorder.StopRecording();

        var curve = clip.curves.Single(c => c.relativePath == "Cube" && c.propertyName == "localPosition.x").curve;
        Assert.NotEmpty(curve.keys);
    }

    [Fact]
    public void KeysFollowTheFrameRateAndFlatRunsAreThinned()
    {
        // At 4 fps keys fall every 0.25 s. Twelve frames give 0.75 s of x = 0, then x = 1 by 1 s,
        // and the flat run keeps only its ends, 0.25 and 0.75, dropping the key at 0.5.
        recorder.FrameRate = 4f;
        var arm = Child("Arm");
        recorder.AddRecordingTarget(arm, new List<string> { "Transform.localPosition.x" });
        recorder.StartRecording();
        Frames(12);
        arm.transform.localPosition = new Vector3(1, 0, 0);
        Frames(4);
        recorder.StopRecording();

        Assert.Equal("0.25=0 0.75=0 1=1", Keys(clip.curves.Single().curve));
    }

    [Fact]
    public void ClipBindsEachTargetThroughItsHandlerAndLeavesOutsidersOut()
    {
        var sparks = Child("Sparks");
        var effect = sparks.AddComponent<VisualEffect>();
        effect.visualEffectAsset = new VisualEffectAsset(new VFXExposedProperty { name = "Rate", type = typeof(float) });
        var post = Child("Post");
        var volume = post.AddComponent<Volume>();
        volume.profile = new VolumeProfile();
        volume.profile.components.Add(new Glow());
        var knob = Child("Knob");
        knob.transform.parent = sparks.transform;
        knob.AddComponent<Dial>().clicks = 3;
        var outsider = new GameObject("Outsider");

        // Each target is bound through its component's handler: the effect rate as it is, the
        // volume parameter by its profile index and value, and the Dial fields by their path under
        // the rig, Sparks/Knob.
        recorder.AddRecordingTarget(sparks, new List<string> { "VisualEffect.Rate" });
        // Glow is not a component on Post, so this path is skipped with a warning; the
        // Volume-prefixed path below is the one that binds.
        recorder.AddRecordingTarget(post, new List<string> { "Glow.intensity" });
        recorder.AddRecordingTarget(post, new List<string> { "Volume.Glow.intensity" });
        // The default handler has no "grayscale" part for a colour, so that one is read by reflection.
        recorder.AddRecordingTarget(knob, new List<string> { "Dial.clicks", "Dial.tint.grayscale" });
        recorder.AddRecordingTarget(outsider, new List<string> { "Transform.localPosition.x" });
        recorder.StartRecording();
        Frames(2);
        recorder.StopRecording();

        Assert.Equal(new[]
        {
            ("Sparks", typeof(VisualEffect), "Rate"),
            ("Post", typeof(Volume), "profile.components.Array.data[0].intensity.value"),
            ("Sparks/Knob", typeof(Dial), "clicks"),
            ("Sparks/Knob", typeof(Dial), "tint.grayscale"),
        }, clip.curves.Select(c => (c.relativePath, c.type, c.propertyName)));
        // The first keys hold clicks 3 and the grayscale of white, which is 1.
        Assert.Equal(3f, clip.curves[2].curve.keys[0].value);
        Assert.Equal(1f, clip.curves[3].curve.keys[0].value, 4);
        // Outsider is not under the rig, so it gives no curve.
        Assert.Contains((LogType.Warning, "Target object not found for path: Outsider"), Logs);
        Assert.Contains((LogType.Warning, "Component Glow not found on Post"), Logs);
    }

    [Fact]
    public void MapperSyncGivesOneTargetPerObjectWithExpandedPaths()
    {
        var lamp = Child("Lamp");
        var light = lamp.AddComponent<Light>();
        var mapper = rig.AddComponent<GamepadParameterMapper>();
        mapper.recorder = recorder;
        // Three parameters on one lamp: world position, light colour, and a path that does not
        // exist.
        mapper.AddParameter(lamp.transform, "position", GamepadAxis.LeftStickX);
        mapper.AddParameter(light, "color", GamepadAxis.RightTrigger);
        mapper.AddParameter(lamp.transform, "nothing", GamepadAxis.LeftStickY);

        // Syncing twice still yields one target for the lamp, with position recorded as
        // localPosition's three axes, colour as four channels, and the bad path left out.
        mapper.SyncWithRecorder();
        mapper.SyncWithRecorder();
        var target = Assert.Single(recorder.RecordingTargets);
        Assert.Same(lamp, target.GameObject);
        Assert.Equal(new[] { "Transform.localPosition.x", "Transform.localPosition.y", "Transform.localPosition.z",
            "Light.color.r", "Light.color.g", "Light.color.b", "Light.color.a" }, target.PropertyPaths);

        // SetupRecorderIntegration replaces that target with the unexpanded paths, keeping the bad
        // one too.
        mapper.SetupRecorderIntegration();
        target = Assert.Single(recorder.RecordingTargets);
        Assert.Equal(new[] { "Transform.localPosition", "Light.color", "Transform.nothing" }, target.PropertyPaths);

        // Removing the lamp leaves no targets.
        recorder.RemoveRecordingTarget(lamp);
        Assert.Empty(recorder.RecordingTargets);
    }
}
