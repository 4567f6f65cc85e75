/*
 * Flies a camera with GamepadFlightController and SimpleDepthCollisionAvoidance from a virtual
 * gamepad, stepping frames and checking position, velocity and rotation. Build puts the camera,
 * the avoidance (with a uniform depth image) and the controller on one MainCamera-tagged object,
 * and adds a pad unless told not to. One test instead splits them over two objects, to show that
 * the controller finds the avoidance elsewhere in the scene. The avoidance tests near the end
 * trace speed factors from the sampled square of depths, the look-ahead block, and the clamp on
 * sideways motion in tight space.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class FlightTests : SceneTest
{
    GameObject cameraObject;
    SimpleDepthCollisionAvoidance avoidance;
    GamepadFlightController flight;
    Gamepad pad;

    /// <summary>
    /// Puts the camera, the avoidance with a uniform depth image of the given value, and the
    /// controller on one object tagged MainCamera; withPad false leaves the scene without a
    /// gamepad.
    /// </summary>
    void Build(float depth, bool withPad = true)
    {
        cameraObject = new GameObject("Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>();
        avoidance = cameraObject.AddComponent<SimpleDepthCollisionAvoidance>();
        avoidance.depthTexture = DepthImage(depth);
        flight = cameraObject.AddComponent<GamepadFlightController>();
        if (withPad) pad = InputSystem.AddDevice<Gamepad>();
    }

    /// <summary>With acceleration 4 and quarter-second frames the velocity reaches its target in
    /// one frame.</summary>
    Vector3 VelocityAfterOneFrame()
    {
        flight.acceleration = flight.deceleration = 4f;
        PlayerLoop.Frame(0.25f);
        return flight.CurrentVelocity;
    }

    [Fact]
    public void FliesForwardInOpenSpace()
    {
        // Depth 1 leaves the speed factor at 1, so after 32 frames of full forward stick the speed
        // has almost reached 10, with no sideways drift.
        Build(1f);
        pad.leftStick.Set(new Vector2(0, 1));
        Frames(32);

        var position = cameraObject.transform.position;
        Assert.True(position.z > 10f, $"moved {position}");
        Assert.Equal(0f, position.x, 3);
        Assert.InRange(flight.CurrentSpeed, 9.5f, 10f);
        Assert.True(flight.IsCollisionAvoidanceEnabled);
        Assert.Equal(1f, flight.CurrentSpeedFactor);
    }

    [Fact]
    public void NearWallStopsForwardWhileStrafingStillMoves()
    {
        // Depth 0.0012 blocks forward motion: z stays at 0 while the x part of the stick still
        // strafes, and both flags show in the overlays.
        Build(0.0012f);
        avoidance.showDebugInfo = flight.showDebugInfo = true;
        pad.leftStick.Set(new Vector2(1, 1));
        Frames(32);

        var position = cameraObject.transform.position;
        Assert.Equal(0f, position.z, 4);
        Assert.True(new Vector2(position.x, position.y).magnitude > 0.01f, $"strafed {position}");
        Assert.True(flight.IsBlocked);
        Assert.True(flight.IsInTightSpace);
        Assert.Contains("🚫 BLOCKED", GUILayout.labels);
        Assert.Contains("⚠\uFE0F TIGHT", GUILayout.labels);
    }

    [Fact]
    public void StartsWithoutGamepadAndPicksOneUpLater()
    {
        // Without a pad the controller warns and keeps running; a pad added later is picked up
        // within a few frames and flies the camera forward.
        Build(1f, withPad: false);
        Frames(3);
        Assert.Contains((LogType.Warning, "No gamepad detected"), Logs);
        Assert.False(flight.HasGamepad);

        pad = InputSystem.AddDevice<Gamepad>();
        pad.leftStick.Set(new Vector2(0, 1));
        Frames(4);
        Assert.True(flight.HasGamepad);
        Assert.True(cameraObject.transform.position.z > 0f);
    }

    [Fact]
    public void DeadZoneRescalesSticksCutsTriggersAndGravityAddsAConstantFall()
    {
        Build(1f);
        flight.useCollisionAvoidance = false;
        // The stick is rescaled past a dead zone of 0.1: (0.55 - 0.1) / 0.9 = 0.5, and times 10
        // that gives z 5. The trigger is not rescaled, so 0.3 x 10 gives y 3.
        pad.leftStick.Set(new Vector2(0, 0.55f));
        pad.rightTrigger.Set(0.3f);
        Near(new Vector3(0, 3, 5), VelocityAfterOneFrame());

        // Both inputs sit inside the dead zone and drop to 0, so gravity alone sets y to -9.81
        // within the one frame.
        pad.leftStick.Set(new Vector2(0, 0.05f));
        pad.rightTrigger.Set(0.05f);
        flight.useGravity = true;
        Near(new Vector3(0, -9.81f, 0), VelocityAfterOneFrame());
    }

    [Fact]
    public void RightStickPitchIsClampedUnlessFullFreedomAndStartsFromTheOwnRotation()
    {
        Build(1f);
        // -10 degrees about right reads as euler 350, and an idle frame keeps it there, so pitch
        // starts from the object's own rotation.
        cameraObject.transform.rotation = Quaternion.AngleAxis(-10f, Vector3.right);
        PlayerLoop.Frame(0.25f);
        Assert.Equal(350f, cameraObject.transform.rotation.eulerAngles.x, 3);

        // Two seconds of full stick carry the pitch from -10 up to the clamp at 80.
        pad.rightStick.Set(new Vector2(0, 1));
        Frames(8, 0.25f);
        Assert.Equal(80f, cameraObject.transform.rotation.eulerAngles.x, 2);

        // Inverted, three seconds swing the pitch to the lower clamp, -80, which reads as 280.
        flight.invertPitch = true;
        Frames(12, 0.25f);
        Assert.Equal(280f, cameraObject.transform.rotation.eulerAngles.x, 2);

        // One second here adds 60 degrees, so pitch turns at 60 degrees per second, which is
        // enough to cover the 90- and 160-degree swings above.
        flight.fullRotationFreedom = true;
        Frames(4, 0.25f);
        // 60 more degrees up from -80: over the top, so forward points back and up.
        var forward = cameraObject.transform.forward;
        Assert.Equal(-MathF.Sin(-140f * Mathf.Deg2Rad), forward.y, 3);
        Assert.True(forward.z < 0f);
    }

    [Fact]
    public void LeftStickBanksAndRightStickYaws()
    {
        Build(1f);
        flight.useCollisionAvoidance = false;
        pad.leftStick.Set(new Vector2(-1, 0));
        pad.rightStick.Set(new Vector2(1, 0));
        flight.invertYaw = true;
        PlayerLoop.Frame(0.25f);

        // In one 0.25 s frame the left stick at -1 banks 30 degrees about forward and the inverted
        // yaw turns -15 degrees (60 per second); the yaw applies about world up after the bank.
        var expected = Quaternion.AngleAxis(-15f, Vector3.up) * Quaternion.AngleAxis(30f, Vector3.forward);
        Near(expected * Vector3.forward, cameraObject.transform.forward);
        Near(expected * Vector3.up, cameraObject.transform.up);
    }

    [Fact]
    public void PublicCallsSteerAndStopAnotherTarget()
    {
        Build(1f);
        // The drone, facing +x, is controlled instead of the camera, which stays at the origin
        // while the drone flies along its own forward.
        var drone = new GameObject("Drone").transform;
        drone.rotation = Quaternion.AngleAxis(90f, Vector3.up);
        flight.targetObject = drone;
        pad.leftStick.Set(new Vector2(0, 1));
        pad.rightStick.Set(new Vector2(1, 0));
        Frames(8);

        Assert.Same(drone, flight.ControlledObject);
        Assert.Equal(0f, cameraObject.transform.position.magnitude);
        Assert.True(drone.position.x > 0f, $"flew {drone.position}");
        // Resetting restores the rotation captured when the drone became the target, undoing the
        // yaw from the right stick.
        flight.ResetToOriginalRotation();
        Near(Vector3.right, drone.forward);

        // EmergencyStop zeroes the speed at once, and a negative move speed is clamped to 0.
        flight.EmergencyStop();
        Assert.Equal(0f, flight.CurrentSpeed);
        flight.SetMoveSpeed(-3f);
        Assert.Equal(0f, flight.moveSpeed);

        var other = new GameObject("Other").transform;
        // SetTarget captures the new object's rotation, here the identity, as its initial
        // rotation.
        flight.SetTarget(other);
        Assert.Same(other, flight.ControlledObject);
        Assert.Equal(1f, flight.InitialRotation.w);
    }

    [Fact]
    public void FindsAvoidanceElsewhereInTheSceneAndLimitsOnlyWhileEnabled()
    {
        // The avoidance sits on a separate camera object, and the controller on Pilot finds it in
        // the scene after one frame.
        var eye = new GameObject("Eye") { tag = "MainCamera" };
        eye.AddComponent<Camera>();
        avoidance = eye.AddComponent<SimpleDepthCollisionAvoidance>();
        avoidance.depthTexture = DepthImage(0.25f);
        flight = new GameObject("Pilot").AddComponent<GamepadFlightController>();
        Frames(1);

        var wanted = new Vector3(0, 0, 10);
        Assert.True(flight.IsCollisionAvoidanceEnabled);
        // While avoidance is enabled, GetSafeMovement gives the same z as the avoidance itself,
        // and depth 0.25 pulls it under 10; switched off, the velocity passes through unchanged.
        Assert.Equal(avoidance.ApplySpeedLimits(wanted).z, flight.GetSafeMovement(wanted).z);
        Assert.True(flight.GetSafeMovement(wanted).z < 10f);

        flight.useCollisionAvoidance = false;
        Assert.False(flight.IsCollisionAvoidanceEnabled);
        Assert.Equal(10f, flight.GetSafeMovement(wanted).z);
    }

    [Fact]
    public void SpeedFactorFollowsTheNearestDepthInTheSquareButOnlyTheCentreBlocks()
    {
        Build(1f);
        // Radius 5 samples an 11x11 square, 27..37 on each axis: (37, 27) is its corner and
        // counts, while (38, 32) is one pixel outside, so its 0.0001 is ignored.
        avoidance.sampleRadius = 5;
        var image = avoidance.depthTexture;
        image.SetPixel(32 + 5, 32 - 5, new Color(0, 0, 0, 0.25f));
        image.SetPixel(32 + 6, 32, new Color(0, 0, 0, 0.0001f));
        // The depth image is handed over only after Start.
        avoidance.depthTexture = null;
        Frames(1);
        avoidance.depthTexture = image;

        var data = avoidance.GetCollisionData(new Vector3(0, 0, 1000));
        // The nearest depth, 0.25, gives (0.25 - 0.001) / (1 - 0.001), and the default curve takes
        // its square root; speedCurve 1 keeps it linear. linearDepth still reports the centre
        // pixel's 1, while the distance uses the nearest depth: 0.25 x 100 = 25.
        Assert.Equal(MathF.Sqrt(0.249f / 0.999f), data.speedFactor, 4);
        Assert.Equal(data.speedFactor * 10f, data.maxAllowedForwardSpeed, 4);
        Assert.Equal(1f, data.linearDepth);
        Assert.Equal(25f, data.worldSpaceDistance, 3);
        Assert.False(data.isBlocked);

        avoidance.speedCurve = 1f;
        Assert.Equal(0.249f / 0.999f, avoidance.GetCollisionData().speedFactor, 4);

        // With every pixel at 0.0015, a far forward path is blocked but a backward one is not.
        Fill(image, 0.0015f);
        Assert.True(avoidance.GetCollisionData(new Vector3(0, 0, 1000)).isBlocked);
        Assert.False(avoidance.GetCollisionData(new Vector3(0, 0, -1000)).isBlocked);

        // A RenderTexture as the image gives a factor of 1, and with no image at all the forward
        // limit is the full 10.
        avoidance.depthTexture = new RenderTexture(64, 64, 0);
        Assert.Equal(1f, avoidance.GetCollisionData().speedFactor);
        avoidance.depthTexture = null;
        Assert.Equal(10f, avoidance.GetCollisionData().maxAllowedForwardSpeed);
    }

    [Fact]
    public void TightSpaceClampsSidewaysButNotBackwards()
    {
        Build(0.003f);
        Frames(1);
        float lateral = MathF.Sqrt(0.002f / 0.999f) * 10f * 0.3f;

        // Depth 0.003 gives a factor of sqrt(0.002 / 0.999), so sideways and vertical speed are
        // held to factor x 10 x 0.3, about 0.13, while the backward z of -5 keeps its value.
        var limited = avoidance.ApplySpeedLimits(new Vector3(5, -5, -5));
        Assert.Equal(lateral, limited.x, 4);
        Assert.Equal(-lateral, limited.y, 4);
        Assert.Equal(-5f, limited.z, 4);

        // At 0.3 the space is no longer tight: x keeps its 5, and only forward z is scaled, to
        // sqrt(0.299 / 0.999) x 10.
        Fill(avoidance.depthTexture, 0.3f);
        limited = avoidance.ApplySpeedLimits(new Vector3(5, -5, 50));
        Assert.Equal(5f, limited.x, 4);
        Assert.Equal(MathF.Sqrt(0.299f / 0.999f) * 10f, limited.z, 4);
    }

    [Fact]
    public void AvoidanceWithoutACameraDisablesItself()
    {
        // An avoidance on an object with no Camera disables itself after one frame and logs an
        // error.
        var avoider = new GameObject("Blind").AddComponent<SimpleDepthCollisionAvoidance>();
        Frames(1);
        Assert.False(avoider.enabled);
        Assert.Contains((LogType.Error, "SimpleDepthCollisionAvoidance: No camera found!"), Logs);
    }
}
