/*
 * Each frame it sends the camera matrices, raymarch limits and scene parameters to the compute
 * shader's RayMarch kernel, then dispatches the kernel over the two assigned render textures,
 * which are bound as its outputs. Start finds the camera and the kernel and checks the textures.
 * Update skips any frame in which a required reference is missing. Other components read the
 * results through the two getters.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "RaymarchingRenderer", menuName = "Raymarching/Renderer")]
public class RaymarchingRenderer : MonoBehaviour
{
    [Header("Compute Shader")]
    public ComputeShader raymarchShader;
    
    [Header("Raymarching Settings")]
    [Range(0.0001f, 0.1f)]
    public float surfaceThreshold = 0.01f;
    [Range(10, 1024)]
    public int maxSteps = 64;
    [Range(10, 1000)]
    public float maxDistance = 100f;

    [Header("Output Textures - Assign these in Inspector")]
    public RenderTexture depthNormalTexture;
    public RenderTexture colorDataTexture;

    private Camera targetCamera;
    private int kernelHandle;
    [Range(0.01f, 100.0f)]
    public float Scale = 1;
    public Vector4 Seed = new Vector4(1,1,1,1);

    void Start()
    {
        targetCamera = Camera.main;
        if (targetCamera == null)
        {
            // If no camera is tagged MainCamera, any active camera found is used; if none exists,
            // Update returns early every frame.
            targetCamera = FindObjectOfType<Camera>();
        }

        // raymarchShader is not null-checked here, so it must be assigned before Start runs.
        kernelHandle = raymarchShader.FindKernel("RayMarch");
        ValidateTextures();
    }

    void ValidateTextures()
    {
        if (depthNormalTexture == null || colorDataTexture == null)
        {
            Debug.LogError("Please assign RenderTextures in the inspector!");
            return;
        }

        // Ensure the textures are set up correctly
        if (!depthNormalTexture.enableRandomWrite)
        {
            Debug.LogWarning("DepthNormalTexture should have 'Enable Random Write' checked");
        }
        if (!colorDataTexture.enableRandomWrite)
        {
            Debug.LogWarning("ColorDataTexture should have 'Enable Random Write' checked");
        }
    }

    void Update()
    {
        if (raymarchShader == null || targetCamera == null || 
            depthNormalTexture == null || colorDataTexture == null)
            return;

        Matrix4x4 worldToCameraMatrix = targetCamera.worldToCameraMatrix;
        Matrix4x4 projectionMatrix = targetCamera.projectionMatrix;
        // Projection times view maps world space to clip space, an order that follows Unity's
        // column-vector matrix convention.
        Matrix4x4 VP = projectionMatrix * worldToCameraMatrix;

        raymarchShader.SetMatrix("_CameraToWorld", targetCamera.cameraToWorldMatrix);
        raymarchShader.SetMatrix("_CameraInverseProjection", projectionMatrix.inverse);
        raymarchShader.SetMatrix("UNITY_MATRIX_VP", VP);
        raymarchShader.SetVector("_CameraPosition", targetCamera.transform.position);
        raymarchShader.SetFloat("_MaxDistance", maxDistance);
        raymarchShader.SetInt("_MaxSteps", maxSteps);
        raymarchShader.SetFloat("_SurfaceThreshold", surfaceThreshold);
        
        raymarchShader.SetTexture(kernelHandle, "_DepthNormalTexture", depthNormalTexture);
        raymarchShader.SetTexture(kernelHandle, "_ColorDataTexture", colorDataTexture);
        // Both textures share a dispatch sized from the depth-normal texture, so colorDataTexture
        // is expected to have the same size.
        raymarchShader.SetInts("_ScreenSize", new int[]{
            depthNormalTexture.width,
            depthNormalTexture.height
        });

        // _Time is set from Time.time each frame, so the kernel receives game time rather than a
        // frame count.
        raymarchShader.SetFloat("_Time", Time.time);
        raymarchShader.SetFloat("_Scale", Scale);
        raymarchShader.SetVector("_Seed", Seed);

        // The divisor 8 must match the kernel's thread group size; rounding up covers edge pixels,
        // so 1920x1080 gives 240 by 135 groups and a width of 1001 gives 126.
        int threadGroupsX = Mathf.CeilToInt(depthNormalTexture.width / 8.0f);
        int threadGroupsY = Mathf.CeilToInt(depthNormalTexture.height / 8.0f);
        raymarchShader.Dispatch(kernelHandle, threadGroupsX, threadGroupsY, 1);
    }

    public RenderTexture GetDepthNormalTexture()
    {
        return depthNormalTexture;
    }

    public RenderTexture GetColorDataTexture()
    {
        return colorDataTexture;
    }
}
