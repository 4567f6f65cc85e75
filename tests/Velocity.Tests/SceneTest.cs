/*
 * Gives xunit tests a shared setup: the constructor resets PlayerLoop and starts recording
 * Application log messages, Dispose stops recording, and helpers step frames, build uniform-depth
 * textures and compare vectors. Test parallelization is disabled for the assembly since PlayerLoop
 * and Application are static state every test shares.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from an empty scene at time 0 and sees the messages logged while it runs.
/// </summary>
public abstract class SceneTest : IDisposable
{
    /// <summary>
    /// Filled in arrival order; stack traces are dropped.
    /// </summary>
    protected readonly List<(LogType type, string message)> Logs = new List<(LogType, string)>();

    protected SceneTest()
    {
        PlayerLoop.Reset();
        Application.logMessageReceived += Record;
    }

    public void Dispose() => Application.logMessageReceived -= Record;

    void Record(string message, string stackTrace, LogType type) => Logs.Add((type, message));

    /// <summary>
    /// Each frame advances deltaTime, so the default 1/16 s makes 16 frames one second.
    /// </summary>
    protected static void Frames(int count, float deltaTime = 1f / 16f)
    {
        for (int i = 0; i < count; i++) PlayerLoop.Frame(deltaTime);
    }

    /// <summary>A created depth image of one linear depth (alpha) everywhere.</summary>
    protected static RenderTexture DepthImage(float linearDepth, int size = 64)
    {
        var texture = new RenderTexture(size, size, 0);
        texture.Create();
        Fill(texture, linearDepth);
        return texture;
    }

    /// <summary>
    /// precision is the number of decimal places each component must match.
    /// </summary>
    protected static void Near(Vector3 expected, Vector3 actual, int precision = 3)
    {
        Assert.Equal(expected.x, actual.x, precision);
        Assert.Equal(expected.y, actual.y, precision);
        Assert.Equal(expected.z, actual.z, precision);
    }

    protected static void Fill(RenderTexture texture, float linearDepth)
    {
        for (int y = 0; y < texture.height; y++)
            for (int x = 0; x < texture.width; x++)
                texture.SetPixel(x, y, new Color(0, 0, 0, linearDepth));
    }
}
