using UnityEngine;

public class SimpleDepthCollisionAvoidance : MonoBehaviour
{
    [Header("Simple Settings")]
    [Range(0.0001f, 0.01f)]
    [Tooltip("Stop distance - never get closer than this")]
    public float stopDistance = 0.001f;
    
    [Range(0.1f, 50f)]
    [Tooltip("Maximum movement speed")]
    public float maxSpeed = 10f;
    
    [Range(0.1f, 1000f)]
    [Tooltip("Maximum raymarching distance (should match shader _MaxDistance)")]
    public float maxRaymarchDistance = 100f;
    
    [Header("Speed Control")]
    [Range(0.1f, 5f)]
    [Tooltip("Speed curve - how aggressively speed decreases near surfaces (1=linear, higher=more aggressive)")]
    public float speedCurve = 2f;
    
    [Range(0f, 1f)]
    [Tooltip("How much to reduce lateral movement when close to surfaces")]
    public float lateralSpeedReduction = 0.7f;
    
    [Header("Area Sampling")]
    [Range(5, 50)]
    [Tooltip("Sample radius in pixels to detect confined spaces")]
    public int sampleRadius = 15;
    
    [Header("Depth Texture")]
    [Tooltip("The render texture containing linear distance depth (0=near, 1=far)")]
    public RenderTexture depthTexture;
    
    [Header("Debug")]
    public bool showDebugInfo = false;

    // Private variables
    private float currentDepth = 1f;
    private float areaMinDepth = 1f; // Minimum depth in sampling area
    private Camera targetCamera;
    private Texture2D readbackTexture;

    private void Start()
    {
        // Get camera component
        targetCamera = GetComponent<Camera>();
        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }
        
        if (targetCamera == null)
        {
            Debug.LogError("SimpleDepthCollisionAvoidance: No camera found!");
            enabled = false;
            return;
        }

        // Create readback texture for sampling area
        if (depthTexture != null)
        {
            int textureSize = sampleRadius * 2 + 1;
            // The texture size is fixed here, so changing sampleRadius later depends on the
            // Reinitialize call in SampleAreaDepth. When no depth texture exists at start, the
            // first sample creates it.
            readbackTexture = new Texture2D(textureSize, textureSize, TextureFormat.RGBAFloat, false);
        }
    }

    /// <summary>
    /// Get collision avoidance data
    /// </summary>
    /// <param name="intendedVelocity">Intended velocity for next step checking</param>
    /// <returns>Collision avoidance data</returns>
    public CollisionData GetCollisionData(Vector3 intendedVelocity = default)
    {
        CollisionData data = new CollisionData();

        if (depthTexture == null)
        {
            // No depth texture - return safe defaults
            data.maxAllowedForwardSpeed = maxSpeed;
            data.maxAllowedLateralSpeed = maxSpeed;
            data.worldSpaceDistance = maxRaymarchDistance;
            data.linearDepth = 1f;
            data.isBlocked = false;
            data.recommendedVelocity = Vector3.zero;
            data.speedFactor = 1f;
            data.isInLateralReductionZone = false;
            data.areaMinDepth = 1f;
            return data;
        }

        // Sample area around center pixel
        SampleAreaDepth();

        float areaDepth = areaMinDepth;
        float worldDistance = areaDepth * maxRaymarchDistance;
        // The next-step check uses the centre pixel only, while the speed factor uses the whole
        // sample area, so a surface near the edge slows movement but never blocks it.
        bool isBlocked = CheckNextStepCollision(intendedVelocity, currentDepth);
        float speedFactor = CalculateSpeedFactor(areaDepth);
        
        // Use area minimum depth for tight space detection
        bool inLateralReductionZone = areaDepth < (stopDistance * 5f);
        
        // Calculate simple speeds
        float allowedForwardSpeed = speedFactor * maxSpeed;
        float allowedLateralSpeed = speedFactor * maxSpeed;
        
        // Apply lateral reduction in tight spaces
        if (inLateralReductionZone)
        {
            // A reduction of 0.7 keeps 30% of the lateral limit.
            allowedLateralSpeed *= (1f - lateralSpeedReduction);
        }
        
        // Block if next step would hit something
        if (isBlocked)
        {
            allowedForwardSpeed = 0f;
        }

        data.maxAllowedForwardSpeed = allowedForwardSpeed;
        data.maxAllowedLateralSpeed = allowedLateralSpeed;
        data.worldSpaceDistance = worldDistance;
        data.linearDepth = currentDepth; // Keep center depth for debug
        data.isBlocked = isBlocked;
        data.recommendedVelocity = Vector3.zero; // Not used in simple version
        data.speedFactor = speedFactor;
        data.isInLateralReductionZone = inLateralReductionZone;
        data.areaMinDepth = areaMinDepth;

        return data;
    }

    /// <summary>
    /// Sample depth from a small area around center pixel
    /// </summary>
    private void SampleAreaDepth()
    {
        if (depthTexture == null || !depthTexture.IsCreated())
        {
            currentDepth = 1f;
            areaMinDepth = 1f;
            return;
        }

        // Get center pixel from depth texture
        RenderTexture.active = depthTexture;
        int centerX = depthTexture.width / 2;
        int centerY = depthTexture.height / 2;
        
        // Sample small area around center pixel
        int textureSize = sampleRadius * 2 + 1;
        if (readbackTexture == null) readbackTexture = new Texture2D(textureSize, textureSize, TextureFormat.RGBAFloat, false);
        readbackTexture.Reinitialize(textureSize, textureSize);
        // Reads a (2r+1)-pixel square centred on the texture; with the default radius of 15 that
        // is 31x31 pixels starting 15 pixels left of and below the centre. The depth texture must
        // be at least that large.
        readbackTexture.ReadPixels(new Rect(centerX - sampleRadius, centerY - sampleRadius, textureSize, textureSize), 0, 0);
        readbackTexture.Apply();
        
        // Get center pixel depth
        Color centerDepthColor = readbackTexture.GetPixel(sampleRadius, sampleRadius);
        // Depth is read from the alpha channel; the value is taken as 0 at the camera and 1 at
        // maxRaymarchDistance.
        currentDepth = centerDepthColor.a; // 0-1, where 0 is closest
        
        // Find minimum depth in sampling area (closest surface)
        float minDepth = 1f;
        for (int x = 0; x < textureSize; x++)
        {
            for (int y = 0; y < textureSize; y++)
            {
                Color pixelDepthColor = readbackTexture.GetPixel(x, y);
                float pixelDepth = pixelDepthColor.a;
                if (pixelDepth < minDepth)
                {
                    minDepth = pixelDepth;
                }
            }
        }
        
        areaMinDepth = minDepth;
        // Clears the active render target so later rendering is not left pointed at the depth
        // texture.
        RenderTexture.active = null;
    }

    /// <summary>
    /// Check if next physics step would cause collision
    /// </summary>
    private bool CheckNextStepCollision(Vector3 intendedVelocity, float currentDepthAhead)
    {
        if (intendedVelocity.magnitude < 0.001f)
            return false;

        // Get camera transform for directional movement analysis
        Vector3 cameraForward = targetCamera.transform.forward;
        
        // Calculate movement components relative to camera
        float forwardMovement = Vector3.Dot(intendedVelocity, cameraForward);
        
        // Only check collision if moving towards the surface
        if (forwardMovement <= 0f)
            return false;

        // Calculate depth change over next physics step
        float distanceTraveled = forwardMovement * Time.deltaTime;
        // Converts world units travelled into the 0-1 depth scale. At 10 units per second, a 0.016
        // s frame and a distance of 100, the step is 0.16 units, or 0.0016 in depth.
        float depthChange = distanceTraveled / maxRaymarchDistance;
        
        // Predict depth after next step
        float predictedDepth = currentDepthAhead - depthChange;
        
        // Block if next step would put us within stop distance
        return predictedDepth < stopDistance;
    }

    /// <summary>
    /// Calculate speed factor based on immediate depth ahead
    /// </summary>
    private float CalculateSpeedFactor(float depthAhead)
    {
        // Simple: closer to surface = slower
        float normalizedDistance = Mathf.InverseLerp(stopDistance, 1f, depthAhead);
        // An exponent of 1/curve above 1 lifts the curve. With curve 2, a normalized distance of
        // 0.25 gives a factor of 0.5.
        return Mathf.Pow(normalizedDistance, 1f / speedCurve);
    }

    /// <summary>
    /// Apply speed limits to a desired velocity vector
    /// </summary>
    /// <param name="desiredVelocity">Desired movement velocity</param>
    /// <returns>Speed-limited velocity</returns>
    public Vector3 ApplySpeedLimits(Vector3 desiredVelocity)
    {
        CollisionData data = GetCollisionData(desiredVelocity);
        
        // Data is computed before the camera check, so a missing camera still triggers a readback.
        if (targetCamera == null)
            return desiredVelocity;

        Vector3 cameraForward = targetCamera.transform.forward;
        Vector3 cameraRight = targetCamera.transform.right;
        Vector3 cameraUp = targetCamera.transform.up;
        
        // Decompose movement relative to camera
        float forwardMovement = Vector3.Dot(desiredVelocity, cameraForward);
        float rightMovement = Vector3.Dot(desiredVelocity, cameraRight);
        float upMovement = Vector3.Dot(desiredVelocity, cameraUp);
        
        // Apply forward speed limit
        if (forwardMovement > 0f)
        {
            forwardMovement = Mathf.Min(forwardMovement, data.maxAllowedForwardSpeed);
        }
        
        // Apply lateral speed limits in tight spaces
        if (data.isInLateralReductionZone)
        {
            rightMovement = Mathf.Clamp(rightMovement, -data.maxAllowedLateralSpeed, data.maxAllowedLateralSpeed);
            upMovement = Mathf.Clamp(upMovement, -data.maxAllowedLateralSpeed, data.maxAllowedLateralSpeed);
        }
        
        // Reconstruct velocity
        return cameraForward * forwardMovement + cameraRight * rightMovement + cameraUp * upMovement;
    }

    /// <summary>
    /// Get current center linear depth
    /// </summary>
    public float CurrentDepth => currentDepth; // Linear depth 0-1

    /// <summary>
    /// Get area minimum depth (closest surface in sampling area)
    /// </summary>
    public float AreaMinDepth => areaMinDepth; // Linear depth 0-1

    /// <summary>
    /// Get current world space distance to surface
    /// </summary>
    public float WorldSpaceDistance => currentDepth * maxRaymarchDistance;

    /// <summary>
    /// Check if movement is currently blocked
    /// </summary>
    public bool IsBlocked => currentDepth < stopDistance;

    /// <summary>
    /// Get current speed factor (0-1)
    /// </summary>
    public float CurrentSpeedFactor => CalculateSpeedFactor(areaMinDepth);

    private void OnDestroy()
    {
        // Clean up resources
        if (readbackTexture != null)
        {
            // DestroyImmediate frees the runtime-created Texture2D as soon as this component goes
            // away.
            DestroyImmediate(readbackTexture);
        }
    }

    private void OnGUI()
    {
        if (!showDebugInfo)
            return;

        GUILayout.BeginArea(new Rect(Screen.width - 280, 10, 270, 280));
        
        GUILayout.Label("Simple Collision Avoidance", GUI.skin.box);
        
        CollisionData data = GetCollisionData();
        
        GUILayout.Label($"Center Depth: {data.linearDepth:F6}");
        GUILayout.Label($"Area Min Depth: {data.areaMinDepth:F6}");
        GUILayout.Label($"Distance: {data.worldSpaceDistance:F2}");
        // Runs a fresh GetCollisionData every OnGUI event, so the GPU readback repeats several
        // times per frame while the panel is shown.
        GUILayout.Label($"Speed Factor: {data.speedFactor:F3}");
        GUILayout.Label($"Forward Speed: {data.maxAllowedForwardSpeed:F1}");
        GUILayout.Label($"Lateral Speed: {data.maxAllowedLateralSpeed:F1}");
        GUILayout.Label($"Blocked: {data.isBlocked}");
        GUILayout.Label($"Tight Space: {data.isInLateralReductionZone}");
        
        GUILayout.Space(5);
        
        GUILayout.Label($"Stop Dist: {stopDistance:F6}");
        GUILayout.Label($"Max Speed: {maxSpeed:F1}");
        GUILayout.Label($"Curve: {speedCurve:F1}");
        GUILayout.Label($"Sample Radius: {sampleRadius}px");
        GUILayout.Label($"Lateral Reduction: {lateralSpeedReduction:F2}");
        
        GUILayout.Space(5);
        
        // Status indicators
        if (data.isBlocked)
        {
            GUI.color = Color.red;
            GUILayout.Label("🚫 BLOCKED");
        }
        else if (data.isInLateralReductionZone)
        {
            GUI.color = Color.orange;
            GUILayout.Label("⚠\uFE0F TIGHT");
        }
        else if (data.speedFactor < 0.5f)
        {
            GUI.color = Color.yellow;
            GUILayout.Label("⚡ SLOW");
        }
        else
        {
            GUI.color = Color.green;
            GUILayout.Label("✓ CLEAR");
        }
        
        GUI.color = Color.white;
        
        GUILayout.EndArea();
    }

    /// <summary>
    /// Struct to hold collision avoidance data
    /// </summary>
    public struct CollisionData
    {
        public float maxAllowedForwardSpeed;      // Speed along the camera's forward direction
        public float maxAllowedLateralSpeed;      // Speed sideways and up/down relative to the camera
        public float worldSpaceDistance;
        public float linearDepth;                 // Linear depth 0-1
        public bool isBlocked;
        public Vector3 recommendedVelocity;
        public float speedFactor;
        public bool isInLateralReductionZone;     // Whether in tight space
        public float areaMinDepth;                // Minimum depth in sampling area
    }
}
