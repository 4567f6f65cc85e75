using System.Linq;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

public class ComputeShaderTests : SceneTest
{
    /// <summary>
    /// Compares all 16 entries to four decimal places, so small float differences between the
    /// camera's matrix and the one the shader received don't fail the test; actual is the boxed
    /// value from the shader's value table.
    /// </summary>
    static void SameMatrix(Matrix4x4 expected, object actual)
    {
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++)
                Assert.Equal(expected[row, column], ((Matrix4x4)actual)[row, column], 4);
    }

    /// <summary>
    /// The default 1921 by 9 size is not a multiple of 8 either way, which the dispatch check below
    /// relies on; only the depth texture's random-write flag can be turned off.
    /// </summary>
    RaymarchingRenderer Raymarcher(ComputeShader shader, int width = 1921, int height = 9, bool randomWrite = true)
    {
        var cameraObject = new GameObject("Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>();
        var renderer = cameraObject.AddComponent<RaymarchingRenderer>();
        renderer.raymarchShader = shader;
        renderer.depthNormalTexture = new RenderTexture(width, height, 0) { enableRandomWrite = randomWrite };
        renderer.colorDataTexture = new RenderTexture(width, height, 0) { enableRandomWrite = true };
        return renderer;
    }

    [Fact]
    public void RaymarcherHandsTheCameraAndSettingsToItsKernelEachFrame()
    {
        var shader = new ComputeShader("Clear", "RayMarch");
        var renderer = Raymarcher(shader);
        var camera = renderer.GetComponent<Camera>();
        Frames(1);
        camera.transform.position = new Vector3(1, 2, 3);
        camera.transform.rotation = Quaternion.AngleAxis(30f, Vector3.up);
        Frames(1);

        // Kernel 1 is RayMarch, the second name given to the shader; 241 by 2 groups are 1921 / 8
        // = 240.125 and 9 / 8 = 1.125, each rounded up.
        Assert.Equal((1, 241, 2, 1), shader.dispatches[^1]);
        Assert.Equal(2, shader.dispatches.Count);
        SameMatrix(camera.cameraToWorldMatrix, shader.values["_CameraToWorld"]);
        // Entry (0, 3) is the x of the camera's translation, moved to 1 before the second frame,
        // so the matrix must be taken after the move.
        Assert.Equal(1f, ((Matrix4x4)shader.values["_CameraToWorld"])[0, 3], 4);
        SameMatrix(camera.projectionMatrix.inverse, shader.values["_CameraInverseProjection"]);
        SameMatrix(camera.projectionMatrix * camera.worldToCameraMatrix, shader.values["UNITY_MATRIX_VP"]);
        // The w of 0 comes from Vector3's implicit conversion to Vector4.
        Assert.Equal(new Vector4(1, 2, 3, 0), shader.values["_CameraPosition"]);
        Assert.Equal(new[] { 1921, 9 }, shader.values["_ScreenSize"]);
        Assert.Equal(100f, shader.values["_MaxDistance"]);
        Assert.Equal(64, shader.values["_MaxSteps"]);
        Assert.Equal(0.125f, shader.values["_Time"]);
        Assert.Same(renderer.GetDepthNormalTexture(), shader.kernelValues[(1, "_DepthNormalTexture")]);
        Assert.Same(renderer.GetColorDataTexture(), shader.kernelValues[(1, "_ColorDataTexture")]);
    }

    [Fact]
    public void RaymarcherChecksItsTexturesAndFallsBackToAnyCamera()
    {
        var shader = new ComputeShader("RayMarch");
        // The depth texture lacks random write and the camera is untagged, so Camera.main is null;
        // the one dispatch and the warning show that neither stops the frame.
        var renderer = Raymarcher(shader, 16, 16, randomWrite: false);
        renderer.gameObject.tag = "Untagged";
        Frames(1);
        Assert.Single(shader.dispatches);
        Assert.Contains((LogType.Warning, "DepthNormalTexture should have 'Enable Random Write' checked"), Logs);

        // A missing texture does stop the dispatch: the count stays at one.
        renderer.colorDataTexture = null;
        Frames(1);
        Assert.Single(shader.dispatches);

        var second = Raymarcher(new ComputeShader("RayMarch"));
        second.depthNormalTexture = null;
        Frames(1);
        Assert.Contains((LogType.Error, "Please assign RenderTextures in the inspector!"), Logs);
    }

    (AttractorGenerator, ComputeShader, VisualEffect) Attractor()
    {
        var gameObject = new GameObject("Attractor");
        var effect = gameObject.AddComponent<VisualEffect>();
        effect.visualEffectAsset = new VisualEffectAsset(
            new VFXExposedProperty { name = "AttractorBuffer", type = typeof(GraphicsBuffer) },
            new VFXExposedProperty { name = "AttractorSteps", type = typeof(int) });
        var shader = new ComputeShader("CSMain");
        var generator = gameObject.AddComponent<AttractorGenerator>();
        generator.attractorCompute = shader;
        generator.visualEffect = effect;
        return (generator, shader, effect);
    }

    [Fact]
    public void AttractorHandsLorenzParametersAndBufferToShaderAndEffect()
    {
        var (generator, shader, effect) = Attractor();
        generator.rho = 30f;
        generator.steps = 500;
        Frames(1);

        Assert.Equal((0, 1, 1, 1), shader.dispatches.Single());
        Assert.Equal(10f, shader.values["_Sigma"]);
        Assert.Equal(30f, shader.values["_Rho"]);
        Assert.Equal(8f / 3f, shader.values["_Beta"]);
        Assert.Equal(0.01f, shader.values["_DeltaTime"]);
        Assert.Equal(new Vector4(1, 1, 1, 0), shader.values["_SeedPosition"]);
        Assert.Equal(500, shader.values["_Steps"]);
        var buffer = (GraphicsBuffer)shader.kernelValues[(0, "_AttractorBuffer")];
        // Stride 12 is three 4-byte floats per element; the count follows the 500 steps.
        Assert.Equal((GraphicsBuffer.Target.Structured, 500, 12), (buffer.target, buffer.count, buffer.stride));
        Assert.Same(buffer, effect.GetGraphicsBuffer("AttractorBuffer"));
        Assert.Equal(500, effect.GetInt("AttractorSteps"));
        Assert.True(effect.playing);
        Assert.Equal(2, effect.playCount);
    }

    [Fact]
    public void AttractorRegeneratesOnItsIntervalAndFollowsTheStepCount()
    {
        var (generator, shader, effect) = Attractor();
        Frames(9, 0.25f);
        // Start at 0.25 s, then 1.25 s and 2.25 s.
        Assert.Equal(3, shader.dispatches.Count);

        // With interval 0 each frame regenerates, giving dispatches 4 and 5; playCount 6 is 2 from
        // the first generation plus 1 for each of the four later ones.
        generator.updateInterval = 0f;
        Frames(2, 0.25f);
        Assert.Equal(5, shader.dispatches.Count);
        Assert.Equal(6, effect.playCount);

        var oldBuffer = effect.GetGraphicsBuffer("AttractorBuffer");
        generator.steps = 50;
        generator.deltaTime = 0f;
        // OnValidate runs at once; the expected 100 and 0.001 mean 50 steps and a zero deltaTime
        // are raised to those floors, and the replaced buffer must be disposed.
        generator.SendMessage("OnValidate");
        Assert.Equal(6, shader.dispatches.Count);
        Assert.Equal(0.001f, shader.values["_DeltaTime"]);
        Assert.True(oldBuffer.disposed);
        var buffer = effect.GetGraphicsBuffer("AttractorBuffer");
        Assert.Equal(100, buffer.count);

        generator.updateInterval = 5f;
        // A direct call regenerates despite the 5-second interval; destroying the object must
        // dispose the current buffer.
        generator.GenerateAttractor();
        Assert.Equal(7, shader.dispatches.Count);
        Object.Destroy(generator.gameObject);
        Assert.True(buffer.disposed);
    }

    [Fact]
    public void AttractorWithoutItsReferencesDisablesItself()
    {
        var (generator, shader, _) = Attractor();
        generator.visualEffect = null;
        Frames(2);
        Assert.False(generator.enabled);
        Assert.Empty(shader.dispatches);
        Assert.Contains((LogType.Error, "Missing references! Please assign ComputeShader and VisualEffect."), Logs);
    }
}
