/*
 * Fills a GPU structured buffer with one float3 per step by passing the parameters and seed to a
 * compute shader kernel, then gives that buffer and the step count to a VisualEffect and restarts
 * it. Start creates the buffer and runs the first generation. Update regenerates once
 * updateInterval seconds have passed since lastUpdateTime, and OnValidate regenerates after
 * inspector edits once data exists. The buffer is shared state: GenerateAttractor recreates it
 * when steps changes, and OnDestroy releases it.
 */
using UnityEngine;
using UnityEngine.VFX;

public class AttractorGenerator : MonoBehaviour
{
    [Header("References")]
    public ComputeShader attractorCompute;
    public VisualEffect visualEffect;
    
    [Header("Attractor Parameters")]
    public float sigma = 10f;
    public float rho = 28f;
    public float beta = 8f / 3f;
    public float deltaTime = 0.01f;
    public Vector3 seedPosition = new Vector3(1f, 1f, 1f);
    
    [Header("Generation Settings")]
    public int steps = 10000;
    [Range(0.1f, 5f)]
    public float updateInterval = 1f; // Update every second
    
    private GraphicsBuffer attractorBuffer;
    private bool isDataReady = false;
    private float lastUpdateTime;

    void Start()
    {
        // Without both references the component disables itself, so Update never runs and the
        // buffer stays null.
        if (attractorCompute == null || visualEffect == null)
        {
            Debug.LogError("Missing references! Please assign ComputeShader and VisualEffect.");
            enabled = false;
            return;
        }

        // Initialize buffer with size of float3 (12 bytes) per step
        attractorBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, steps, sizeof(float) * 3);
        
        // Initialize VFX
        visualEffect.Stop();
        GenerateAttractor();
    }

    void Update()
    {
        // Check if we should regenerate data
        if (updateInterval > 0 && Time.time - lastUpdateTime >= updateInterval)
        {
            GenerateAttractor();
        }
        else if (updateInterval == 0)
        {
            GenerateAttractor();
        }
    }

    [ContextMenu("Generate Attractor")]
    public void GenerateAttractor()
    {
        // Before Start has created the buffer, for example when called from the context menu
        // outside play mode, this returns without dispatching.
        if (attractorCompute == null || attractorBuffer == null)
            return;

        // Keep the buffer sized to the current step count
        if (attractorBuffer.count != steps)
        {
            // The old buffer is disposed before it is replaced so its GPU memory is released;
            // raising steps from 10000 to 20000 grows it from 120000 to 240000 bytes.
            attractorBuffer.Dispose();
            attractorBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, steps, sizeof(float) * 3);
        }

        // Set compute shader parameters
        attractorCompute.SetFloat("_Sigma", sigma);
        attractorCompute.SetFloat("_Rho", rho);
        attractorCompute.SetFloat("_Beta", beta);
        attractorCompute.SetFloat("_DeltaTime", deltaTime);
        attractorCompute.SetVector("_SeedPosition", seedPosition);
        attractorCompute.SetInt("_Steps", steps);

        // Set buffer and dispatch compute shader
        attractorCompute.SetBuffer(0, "_AttractorBuffer", attractorBuffer);
        attractorCompute.Dispatch(0, 1, 1, 1);

        // Update visual effect
        UpdateVisualEffect();
        
        // Recording the time here resets the Update countdown, whether the call came from Update,
        // OnValidate or the context menu.
        lastUpdateTime = Time.time;
    }

    private void UpdateVisualEffect()
    {
        // Update VFX with new data
        visualEffect.SetGraphicsBuffer("AttractorBuffer", attractorBuffer);
        visualEffect.SetInt("AttractorSteps", steps);

        // On the first call the effect is started and the flag is set, which also lets OnValidate
        // begin regenerating.
        if (!isDataReady)
        {
            visualEffect.Play();
            isDataReady = true;
        }
        
        // Stop then Play restarts the effect after every generation, including the first.
        visualEffect.Stop();
        visualEffect.Play();
    }

    void OnDestroy()
    {
        // Cleanup
        attractorBuffer?.Dispose();
    }

    void OnValidate()
    {
        // Ensure valid values
        steps = Mathf.Max(100, steps);
        deltaTime = Mathf.Max(0.001f, deltaTime);
        
        if (Application.isPlaying && isDataReady)
        {
            GenerateAttractor();
        }
    }
}
