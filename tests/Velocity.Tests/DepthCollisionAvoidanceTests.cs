/*
 * Checks that DepthCollisionAvoidance, on a square camera with a 90-degree field of view, turns
 * the depths in a 64x64 depth image into speed limits and blocking. Each test fills the image or
 * sets single pixels, then steps frames with the base class helpers. It compares the velocity or
 * collision data that come back with values traced from the thresholds. The constructor builds the
 * camera, the component and a depth image of 1 for every test. The last tests cover threshold
 * validation, the debug overlay and gizmos, and the component turning itself off when it finds no
 * camera.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class DepthCollisionAvoidanceTests : SceneTest
{
    readonly GameObject cameraObject;
    readonly DepthCollisionAvoidance avoidance;

    /// <summary>
    /// xUnit builds a fresh instance per test, so each test starts with this camera and a depth
    /// image filled with 1, which is far enough that nothing is limited.
    /// </summary>
    public DepthCollisionAvoidanceTests()
    {
        cameraObject = new GameObject("Camera");
        var camera = cameraObject.AddComponent<Camera>();
        camera.fieldOfView = 90f;
        camera.aspect = 1f;
        avoidance = cameraObject.AddComponent<DepthCollisionAvoidance>();
        avoidance.depthTexture = DepthImage(1f);
    }

    [Fact]
    public void SurfaceAheadSlowsThenBlocksForwardMotionWhileSidewaysStays()
    {
        // The depth image is handed over only after Start.
        var depth = avoidance.depthTexture;
        avoidance.depthTexture = null;
        Frames(1);
        avoidance.depthTexture = depth;
        var wanted = new Vector3(2, 0, 10);
        // With depth 1 everywhere nothing is near, so the wanted velocity comes back as it was.
        Near(wanted, avoidance.ApplySpeedLimits(wanted));

        // 0.2 sits between the hard threshold 0.05 and the speed-limit threshold 0.3 traced in the
        // next test, so forward z is cut down but not to zero, and x keeps its 2.
        Fill(avoidance.depthTexture, 0.2f);
        Frames(1);
        var slowed = avoidance.ApplySpeedLimits(wanted);
        Assert.InRange(slowed.z, 0.2f, 9.9f);
        Assert.Equal(2f, slowed.x, 4);

        // 0.03 is under 0.05, so forward z drops to 0 and IsBlocked is set, while motion away from
        // the surface (z -10) passes through unchanged.
        Fill(avoidance.depthTexture, 0.03f);
        Frames(1);
        Near(new Vector3(2, 0, 0), avoidance.ApplySpeedLimits(wanted));
        Assert.True(avoidance.IsBlocked);
        Near(new Vector3(2, 0, -10), avoidance.ApplySpeedLimits(new Vector3(2, 0, -10)));
    }

    [Fact]
    public void SpeedCurvesBetweenTheThresholdsFromTheCentreSquareMinimum()
    {
        Frames(1);
        // Half size round(0.05 * 64 / 2) = 2 pixels: a 5x5 square around (32, 32).
        avoidance.depthTexture.SetPixel(34, 30, new Color(0, 0, 0, 0.05f + 0.25f * 0.5f));
        // (35, 32) is one pixel outside the 30..34 square, so its much nearer 0.01 is never
        // sampled; (34, 30) is a corner inside the square and gives the minimum of 0.175.
        avoidance.depthTexture.SetPixel(35, 32, new Color(0, 0, 0, 0.01f));

        var data = avoidance.GetCollisionData();
        // t = (0.175 - 0.05) / (0.3 - 0.05) = 0.5, so the speed is 0.1 + 0.125 x 9.9 = 1.3375, and
        // the recommended velocity points straight ahead at that speed.
        Assert.Equal(0.175f, data.linearDepth, 5);
        // World distance is linear depth times 100, the same scale that gives the 100 below when
        // there is no image.
        Assert.Equal(17.5f, data.worldSpaceDistance, 3);
        // t = 0.5 on the curve 3 gives 0.125, an eighth of the way from 0.1 to 10.
        Assert.Equal(1.3375f, data.maxAllowedSpeed, 3);
        Assert.True(data.isSpeedLimited);
        Assert.False(data.isInDangerZone);
        Near(new Vector3(0, 0, 1.3375f), data.recommendedVelocity);

        // 0.04 at the centre is under the hard threshold, so the speed falls to 0 and the danger
        // flag is raised.
        avoidance.depthTexture.SetPixel(32, 32, new Color(0, 0, 0, 0.04f));
        data = avoidance.GetCollisionData();
        Assert.Equal(0f, data.maxAllowedSpeed);
        Assert.True(data.isInDangerZone);

        // At exactly 0.3 the curve is at its end and the full 10 is allowed.
        Fill(avoidance.depthTexture, 0.3f);
        Assert.Equal(10f, avoidance.GetCollisionData().maxAllowedSpeed);

        // With no image the data report no limit: a speed of 10 and the full 100 units of
        // distance.
        avoidance.depthTexture = null;
        data = avoidance.GetCollisionData(new Vector3(0, 0, 10));
        Assert.Equal(10f, data.maxAllowedSpeed);
        Assert.Equal(100f, data.worldSpaceDistance);
    }

    [Fact]
    public void LookAheadBlocksOnlyWhereThePathProjectsOntoANearPixel()
    {
        // Turned to look along +x from (10, 0, 0): its right is -z.
        cameraObject.transform.position = new Vector3(10, 0, 0);
        cameraObject.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up);
        Frames(1);
        // Forward 10 and right 5: every look-ahead point sits at viewport (0.75, 0.5), pixel (48, 32).
        var ahead = new Vector3(10, 0, -5);
        Assert.False(avoidance.GetCollisionData(ahead).isBlocked);

        // Pixel (48, 32) lies outside the centre square, so linearDepth stays 1, but the
        // look-ahead lands on it and blocks with speed 0.
        avoidance.depthTexture.SetPixel(48, 32, new Color(0, 0, 0, 0.01f));
        var data = avoidance.GetCollisionData(ahead);
        Assert.True(data.isBlocked);
        Assert.Equal(0f, data.maxAllowedSpeed);
        Assert.Equal(1f, data.linearDepth);
        // Five to the left instead projects to viewport 0.25, which is pixel (16, 32) and still
        // holds depth 1.
        Assert.False(avoidance.GetCollisionData(new Vector3(10, 0, 5)).isBlocked);

        // A wall 5.2 units ahead is past the hard threshold of 5 now, but not after 0.05 s at 10.
        Fill(avoidance.depthTexture, 0.052f);
        Assert.True(avoidance.GetCollisionData(new Vector3(10, 0, 0)).isBlocked);

        // With every pixel at 0.01, each of these three stays unblocked only because its path
        // leaves the image, points backwards, or runs with hard blocking off.
        Fill(avoidance.depthTexture, 0.01f);
        Assert.False(avoidance.GetCollisionData(new Vector3(1, 0, -30)).isBlocked, "off screen");
        Assert.False(avoidance.GetCollisionData(new Vector3(-10, 0, 0)).isBlocked, "backwards");
        avoidance.enableHardBlocking = false;
        Assert.False(avoidance.GetCollisionData(ahead).isBlocked);
    }

    [Fact]
    public void OnValidateKeepsThresholdsAndSpeedsOrdered()
    {
        // The limit is below the hard threshold and the max speed is below the min, so OnValidate
        // lifts the limit to hard + 0.05 = 0.55 and raises the max speed to the min of 3.
        avoidance.hardCollisionThreshold = 0.5f;
        avoidance.speedLimitThreshold = 0.4f;
        avoidance.minForwardSpeed = 3f;
        avoidance.maxForwardSpeed = 2f;
        avoidance.SendMessage("OnValidate");
        Assert.Equal(0.55f, avoidance.speedLimitThreshold, 5);
        Assert.Equal(3f, avoidance.maxForwardSpeed);

        // A hard threshold of 1.5 is clamped to 1, and the limit is pushed to 1 + 0.05.
        avoidance.hardCollisionThreshold = 1.5f;
        avoidance.SendMessage("OnValidate");
        Assert.Equal(1f, avoidance.hardCollisionThreshold);
        Assert.Equal(1.05f, avoidance.speedLimitThreshold, 5);
    }

    [Fact]
    public void OverlayAndGizmosShowTheThresholdsAndTheCurrentDistance()
    {
        // 0.2 gives 20 units at the scale of 100, and 25 valid samples is the whole 5x5 centre
        // square.
        avoidance.showDebugInfo = avoidance.showDetailedDebug = avoidance.visualizeCollisionArea = true;
        Fill(avoidance.depthTexture, 0.2f);
        Frames(1);

        Assert.Contains("Linear Depth: 0.2000", GUILayout.labels);
        Assert.Contains("World Distance: 20.00 units", GUILayout.labels);
        Assert.Contains("Valid Samples: 25", GUILayout.labels);
        Assert.Contains("Texture: 64x64", GUILayout.labels);

        // In drawing order the spheres give 5 (hard threshold 0.05 x 100), 30 (limit 0.3 x 100),
        // the current 20 and the far 100. The first one, the hard threshold, is red, and exactly
        // one line is drawn.
        var spheres = Gizmos.drawn.Where(g => g.shape == "WireSphere").ToList();
        Assert.Equal(new[] { 5f, 30f, 20f, 100f }, spheres.Select(g => (float)Math.Round(g.from.z, 3)));
        Assert.Equal(Color.red, spheres[0].color);
        Assert.Single(Gizmos.drawn, g => g.shape == "Line");
    }

    [Fact]
    public void WithoutAnyCameraItDisablesItself()
    {
        // The component goes on an object with no Camera, and one frame later it must be disabled
        // and must have logged the error.
        PlayerLoop.Reset();
        var lone = new GameObject("Lone").AddComponent<DepthCollisionAvoidance>();
        Frames(1);
        Assert.False(lone.enabled);
        Assert.Contains((LogType.Error, "DepthCollisionAvoidance: No camera found!"), Logs);
    }
}
