/*
 * Drives sample components through PlayerLoop frames and checks their state at set times. Each
 * test wires a component's serialized fields by name with Inspector.Set before the first frame,
 * then asserts positions, colours, text, cursor visibility or quitting.
 */
using LitMotionSamples;
using UnityEngine;
using UnityEngine.UI;
using Velocity.Code.Util;
using Xunit;

public class TweenAndQuitTests : SceneTest
{
    [Fact]
    public void SampleTweensPositionColourAndTextOverFiveSeconds()
    {
        var target = new GameObject("Target");
        var sprite = target.AddComponent<SpriteRenderer>();
        var text = new GameObject("Label").AddComponent<Text>();
        var sample = new GameObject("Sample").AddComponent<Sample_0_CreateAndBind>();
        Inspector.Set(sample, "targetTransform", target.transform);
        Inspector.Set(sample, "targetSpriteRenderer", sprite);
        Inspector.Set(sample, "targetText", text);

        Frames(1);
        Assert.Equal(-5f, target.transform.position.x);
        Assert.Equal(Color.red, sprite.color);
        // 40 frames at 1/16 s are 2.5 s after the first, where x, colour and text are expected
        // halfway between their start and end values.
        Frames(40);
        Assert.Equal(0f, target.transform.position.x);
        Assert.Equal(new Color(0.5f, 0, 0.5f), sprite.color);
        Assert.Equal("5", text.text);
        // 48 more frames add 3 s, reaching 5.5 s, so only the end values are expected.
        Frames(48);
        Assert.Equal(5f, target.transform.position.x);
        Assert.Equal(Color.blue, sprite.color);
        Assert.Equal("10", text.text);
    }

    [Fact]
    public void SandboxSliderScrubsTheSequenceBothWays()
    {
        var target = new GameObject("Target").transform;
        var slider = new GameObject("Slider").AddComponent<Slider>();
        var sandbox = new GameObject("Sandbox").AddComponent<Sandbox>();
        Inspector.Set(sandbox, "target", target);
        Inspector.Set(sandbox, "slider", slider);
        Frames(1);
        Assert.Equal(4f, slider.maxValue);

        // Slider positions run forward to 4 and then back down to 0.25, checking that scrubbing in
        // either direction lands on the same positions.
        foreach (var (at, expected) in new[] {
            (0.25f, new Vector3(0, 0, -2)), (1f, new Vector3(5, 5, -2)), (1.5f, new Vector3(5, 5, 0)),
            (4f, Vector3.zero), (2.25f, new Vector3(2.5f, 5, 2)), (1f, new Vector3(5, 5, -2)), (0.25f, new Vector3(0, 0, -2)) })
        {
            slider.value = at;
            Frames(3);
            Near(expected, target.position);
        }
    }

    [Fact]
    public void EscapeQuitsAfterTheCursorIsHidden()
    {
        new GameObject("Quit").AddComponent<OnEscKillApplication>();
        // Cursor hiding is checked after two frames, before any key is pressed.
        Frames(2);
        Assert.False(Cursor.visible);
        Assert.False(Application.hasQuit);
        Input.PressKey(KeyCode.Escape);
        Frames(1);
        Assert.True(Application.hasQuit);
    }

    [Fact]
    public void StartKillerQuitsOnTheFirstFrame()
    {
        new GameObject("Quit").AddComponent<OnStartKillApplication>();
        Frames(1);
        Assert.True(Application.hasQuit);
    }
}
