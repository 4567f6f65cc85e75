// The host's part: builds one scene as a Unity scene would hold it (objects, components, inspector
// values, references), runs it in the stand-in player loop with a short scripted gamepad input and
// depth image, prints what the parts did, and ends by pressing Escape.
using System;
using System.Linq;
using LitMotionSamples;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.VFX;
using Velocity.Code.EditorTools;

static class Program
{
    /// <summary>
    /// At 1/32 s per frame, time = frame * FrameTime puts frame 32 at 1.00 s and frame 200 at 6.25
    /// s, so the reports every 32 frames fall on whole seconds.
    /// </summary>
    const float FrameTime = 1f / 32f;

    static void Main()
    {
        // The scripts' trace lines start with "[RECORDER]" or "[MAPPER]"; the rest is printed.
        Application.logMessageReceived += (message, _, type) =>
        {
            // Any message beginning with "[" is dropped, not only the two trace prefixes, and
            // every other message is indented and prefixed with its log type.
            if (!message.StartsWith("[")) Console.WriteLine($"  {type}: {message}");
        };

        // Camera with the raymarcher, both collision avoidances, the flight controller and the quit helper.
        var depth = new RenderTexture(64, 64, 0) { enableRandomWrite = true };
        var colour = new RenderTexture(64, 64, 0) { enableRandomWrite = true };
        depth.Create();
        // Every pixel starts at linear depth 1, held in the alpha channel; frames 40, 70 and 90
        // lower it to bring the wall closer.
        SetDepth(depth, 1f);
        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>();
        var raymarchShader = new ComputeShader("RayMarch");
        var raymarcher = cameraObject.AddComponent<RaymarchingRenderer>();
        raymarcher.raymarchShader = raymarchShader;
        raymarcher.depthNormalTexture = depth;
        raymarcher.colorDataTexture = colour;
        var simple = cameraObject.AddComponent<SimpleDepthCollisionAvoidance>();
        simple.depthTexture = depth;
        var avoidance = cameraObject.AddComponent<DepthCollisionAvoidance>();
        avoidance.depthTexture = depth;
        avoidance.visualizeCollisionArea = true;
        avoidance.showDebugInfo = true;
        var flight = cameraObject.AddComponent<GamepadFlightController>();
        flight.showDebugInfo = true;
        cameraObject.AddComponent<OnEscKillApplication>();

        // Lorenz attractor drawn by a VFX graph.
        var attractorShader = new ComputeShader("CSMain");
        var attractorObject = new GameObject("Attractor");
        var attractorEffect = attractorObject.AddComponent<VisualEffect>();
        attractorEffect.visualEffectAsset = new VisualEffectAsset(
            new VFXExposedProperty { name = "AttractorBuffer", type = typeof(GraphicsBuffer) },
            new VFXExposedProperty { name = "AttractorSteps", type = typeof(int) });
        var attractor = attractorObject.AddComponent<AttractorGenerator>();
        attractor.attractorCompute = attractorShader;
        attractor.visualEffect = attractorEffect;
        attractor.steps = 2000;

        // A rig whose recorder keeps what the gamepad mapper drives on its children.
        var rig = new GameObject("Rig");
        var recorder = rig.AddComponent<RealtimeAnimationRecorder>();
        recorder.ClipName = "Flight";
        var cube = new GameObject("Cube");
        cube.transform.parent = rig.transform;
        var sparks = new GameObject("Sparks");
        sparks.transform.parent = rig.transform;
        var sparksEffect = sparks.AddComponent<VisualEffect>();
        sparksEffect.visualEffectAsset = new VisualEffectAsset(new VFXExposedProperty { name = "Intensity", type = typeof(float) });
        var mapper = rig.AddComponent<GamepadParameterMapper>();
        mapper.recorder = recorder;
        mapper.showDebugInfo = true;
        mapper.parameters.Add(new QuickParameter { displayName = "Cube X", component = cube.transform, propertyPath = "localPosition.x", valueRange = new Vector2(-2, 2), controlAxis = GamepadAxis.LeftStickX, smoothing = 0 });
        mapper.parameters.Add(new QuickParameter { displayName = "Spark intensity", component = sparksEffect, propertyPath = "Intensity", valueRange = new Vector2(0, 10), controlAxis = GamepadAxis.RightTrigger, smoothing = 0 });
        recorder.OnClipCreated += clip =>
        {
            // Split('_')[0] keeps only the text before the first underscore of the clip name.
            Console.WriteLine($"Recorder: clip {clip.name.Split('_')[0]} at {clip.frameRate} fps");
            foreach (var (path, type, property, curve) in clip.curves)
                Console.WriteLine($"  curve {path} {type.Name}.{property}: {curve.keys.Length} keys, " +
                    string.Join(" ", curve.keys.Take(4).Select(k => $"{k.time:F2}s={k.value:F2}")) + " ...");
        };

        // LitMotion sample and the Sandbox slider.
        var tweenTarget = new GameObject("Tween Target");
        var sprite = tweenTarget.AddComponent<SpriteRenderer>();
        var label = new GameObject("Label").AddComponent<Text>();
        var sample = new GameObject("Sample").AddComponent<Sample_0_CreateAndBind>();
        Inspector.Set(sample, "targetTransform", tweenTarget.transform);
        Inspector.Set(sample, "targetSpriteRenderer", sprite);
        Inspector.Set(sample, "targetText", label);
        var sandboxTarget = new GameObject("Sandbox Target");
        var slider = new GameObject("Slider").AddComponent<Slider>();
        var sandbox = new GameObject("Sandbox").AddComponent<Sandbox>();
        Inspector.Set(sandbox, "target", sandboxTarget.transform);
        Inspector.Set(sandbox, "slider", slider);

        Console.WriteLine("Frame 1: no gamepad yet");
        // This frame runs before AddDevice below, so during it Gamepad.current is still null and
        // Gamepad.all is empty.
        PlayerLoop.Frame(FrameTime);
        // dispatches[^1] and the values lookups throw if frame 1 recorded no dispatch or never set
        // these names; _ScreenSize is cast to int[] because SetInts stores the whole array.
        Console.WriteLine($"Raymarcher: kernel RayMarch, dispatch {raymarchShader.dispatches[^1]}, " +
            $"_CameraPosition {raymarchShader.values["_CameraPosition"]}, _MaxDistance {raymarchShader.values["_MaxDistance"]}, " +
            $"_ScreenSize {string.Join("x", (int[])raymarchShader.values["_ScreenSize"])}");
        Console.WriteLine($"Attractor: sigma {attractorShader.values["_Sigma"]}, rho {attractorShader.values["_Rho"]}, " +
            $"steps {attractorShader.values["_Steps"]}, dispatch {attractorShader.dispatches[^1]}, " +
            $"VFX steps {attractorEffect.GetInt("AttractorSteps")}, buffer {attractorEffect.GetGraphicsBuffer("AttractorBuffer").count}, playing {attractorEffect.playing}");

        // AddDevice appends the pad to Gamepad.all and makes it Gamepad.current.
        var pad = InputSystem.AddDevice<Gamepad>("Scripted Pad");
        Console.WriteLine("Gamepad connected: left stick forward and right, right trigger pressed slowly");
        // This stick value holds every frame until frame 100 changes it.
        pad.leftStick.Set(new Vector2(0.5f, 1f));
        // Frame 1 already ran, so the count starts at 2; the loop has no exit other than
        // Application.hasQuit turning true.
        for (int frame = 2; Application.hasQuit == false; frame++)
        {
            float time = frame * FrameTime;
            // Set records the press for Time.frameCount + 1, so wasPressedThisFrame is true in the
            // frame after the current count only; releasing at frame 6 lets a later Set cross 0.5
            // again and count as a new press.
            if (frame == 5) { pad.aButton.Set(1f); Console.WriteLine("A pressed"); }
            if (frame == 6) pad.aButton.Set(0f);
            if (frame == 40) { Console.WriteLine("A wall comes up ahead"); SetDepth(depth, 0.25f); }
            if (frame == 70) SetDepth(depth, 0.04f);
            if (frame == 90) SetDepth(depth, 0.0008f);
            // B crosses 0.5 once here and is never released, so it gives a single press; the stick
            // stays at full left for the rest of the run.
            if (frame == 100) { pad.bButton.Set(1f); pad.leftStick.Set(new Vector2(-1f, 0f)); Console.WriteLine("B stops recording; stick full left"); }
            // The slider follows the clock: 2.00 at frame 64, capped at 4 from frame 128 on.
            slider.value = Mathf.Min(time, 4f);
            // The trigger ramps by 0.01 per frame: 0.49 at frame 49, then 0.50 at frame 50, which
            // crosses the 0.5 press point and records a press; it stays at 1 from frame 100.
            pad.rightTrigger.Set(Mathf.Min(1f, frame / 100f));
            // The key is pressed before this frame's PlayerLoop.Frame runs.
            if (frame == 200) Input.PressKey(KeyCode.Escape);
            PlayerLoop.Frame(FrameTime);
            // Reports land on whole seconds (frames 32, 64, 96 and so on) plus frames 45, 75 and
            // 92, each a few frames after a depth change; the overlay is printed only at frames 32
            // and 92.
            if (frame % 32 == 0 || frame == 45 || frame == 75 || frame == 92)
                Report(frame == 32 || frame == 92, time, flight, simple, avoidance, sparksEffect, cube, tweenTarget, sprite, label, sandboxTarget, attractorShader);
        }
        Console.WriteLine($"Escape pressed: the application quit at {Time.time:F2}s, cursor visible {Cursor.visible}");
    }

    static void Report(bool overlay, float time, GamepadFlightController flight, SimpleDepthCollisionAvoidance simple, DepthCollisionAvoidance avoidance,
        VisualEffect sparks, GameObject cube, GameObject tweenTarget, SpriteRenderer sprite, Text label, GameObject sandboxTarget, ComputeShader attractor)
    {
        Console.WriteLine($"--- {time:F2}s ---");
        if (overlay) Console.WriteLine("Overlay: " + string.Join(" | ", GUILayout.labels));
        Console.WriteLine($"Flight: position {flight.ControlledObject.position:F2}, speed {flight.CurrentSpeed:F2}, " +
            $"factor {flight.CurrentSpeedFactor:F2}, blocked {flight.IsBlocked}, tight {flight.IsInTightSpace}");
        var camera = flight.ControlledObject;
        // The requested velocity is 5 units along the camera's forward and 2 along its right,
        // taken after this frame's movement.
        var wanted = camera.forward * 5f + camera.right * 2f;
        var data = avoidance.GetCollisionData(wanted);
        Console.WriteLine($"DepthCollisionAvoidance: depth {data.linearDepth:F4}, max speed {data.maxAllowedSpeed:F2}, " +
            $"danger {data.isInDangerZone}, blocked {data.isBlocked}; 5 forward + 2 right is limited to {avoidance.ApplySpeedLimits(wanted):F2}; " +
            $"gizmo spheres at {string.Join(", ", Gizmos.drawn.Where(g => g.shape == "WireSphere").Select(g => (g.from - camera.position).magnitude.ToString("F1")))}");
        Console.WriteLine($"Mapper: cube x {cube.transform.localPosition.x:F2}, spark intensity {sparks.GetFloat("Intensity"):F2}");
        Console.WriteLine($"Attractor: {attractor.dispatches.Count} generations");
        Console.WriteLine($"Tweens: x {tweenTarget.transform.position.x:F2}, colour {sprite.color}, text {label.text}; " +
            $"sandbox target {sandboxTarget.transform.position:F2}");
    }

    /// <summary>
    /// Writes the same colour to every pixel, rgb 0 with the depth in alpha: 4096 writes for the 64
    /// by 64 texture.
    /// </summary>
    static void SetDepth(RenderTexture texture, float linearDepth)
    {
        for (int y = 0; y < texture.height; y++)
            for (int x = 0; x < texture.width; x++)
                texture.SetPixel(x, y, new Color(0, 0, 0, linearDepth));
    }
}
