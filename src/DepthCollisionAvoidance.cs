using System;
using UnityEngine;

/// <summary>
/// Samples a linear depth image around screen centre and turns the nearest value into a forward
/// speed limit and an optional hard block.
/// </summary>
[Serializable]
public class DepthCollisionAvoidance : MonoBehaviour
{
    [Header("Collision Detection")]
    [Range(0f, 1f), Tooltip("Linear depth threshold - NEVER go closer than this (0=camera, 1=maxDistance)")]
    public float hardCollisionThreshold = 0.05f;
    [Range(0f, 1f), Tooltip("Linear depth where speed limiting begins")]
    public float speedLimitThreshold = 0.3f;
    [Range(0f, 0.5f), Tooltip("Size of the center sample area (0-1 screen space)")]
    public float sampleRadius = 0.05f;
    
    [Header("Movement Blocking")]
    [Tooltip("Completely block movement when collision detected")]
    public bool enableHardBlocking = true;
    [Range(0.01f, 1f), Tooltip("How far ahead to check for absolute blocking (in seconds)")]
    public float blockingLookahead = 0.05f;
    [Range(1, 5), Tooltip("Steps to check for movement blocking")]
    public int blockingSteps = 3;
    
    [Header("Speed Control")]
    [Range(0.1f, 50f), Tooltip("Maximum forward speed in world units per second")]
    public float maxForwardSpeed = 10f;
    [Range(0.01f, 5f), Tooltip("Minimum forward speed (prevents complete stopping)")]
    public float minForwardSpeed = 0.1f;
    [Range(1f, 20f), Tooltip("How aggressively to limit speed near obstacles")]
    public float speedLimitCurve = 3f;
    
    [Header("World Space Mapping")]
    [Range(0.1f, 1000f), Tooltip("Maximum raymarching distance (should match shader _MaxDistance)")]
    public float maxRaymarchDistance = 100f;
    
    [Header("Depth Texture Settings")]
    [Tooltip("The render texture containing linear distance depth (0=near, 1=far)")]
    public RenderTexture depthTexture;
    
    [Header("Debug")]
    public bool showDebugInfo = false;
    public bool showDetailedDebug = false;
    public bool visualizeCollisionArea = false;

    // Camera and texture references
    private Camera targetCamera;
    private Texture2D readbackTexture;
    
    // Depth data storage
    private float currentLinearDepth = 1f;
    private float currentWorldDistance = 0f;
    /// <summary>
    /// Lowest accepted alpha from the last centre sample, reset on every sample pass; shown in the
    /// detailed debug readout.
    /// </summary>
    private float minSampledDepth = 1f;
    private bool isBlocked = false;
    /// <summary>
    /// Count of pixels whose alpha fell inside 0..1 in the last centre sample.
    /// </summary>
    private int validSamples = 0;

    void Start()
    {
        // Prefers a camera on this object and falls back to Camera.main; with neither, the
        // component disables itself.
        targetCamera = GetComponent<Camera>();
        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }
        
        if (targetCamera == null)
        {
            Debug.LogError("DepthCollisionAvoidance: No camera found!");
            enabled = false;
            return;
        }

        InitializeReadbackTexture();
    }

    void InitializeReadbackTexture()
    {
        if (depthTexture != null)
        {
            // Starts at 1x1 and is resized with Reinitialize before each read, so a single texture
            // serves both the centre region and single-pixel probes.
            readbackTexture = new Texture2D(1, 1, TextureFormat.RGBAFloat, false);
        }
    }

    /// <summary>
    /// With no depth texture, returns full speed and maximum distance and leaves
    /// recommendedVelocity at zero.
    /// </summary>
    public CollisionData GetCollisionData(Vector3 intendedVelocity = default)
    {
        var data = new CollisionData();
        
        if (depthTexture == null)
        {
            data.maxAllowedSpeed = maxForwardSpeed;
            data.worldSpaceDistance = maxRaymarchDistance;
            data.linearDepth = 1f;
            data.isInDangerZone = false;
            data.isSpeedLimited = false;
            data.isBlocked = false;
            return data;
        }

        // Also covers a depth texture assigned after Start.
        if (readbackTexture == null) InitializeReadbackTexture();

        float linearDepth = SampleDepthTexture();
        currentLinearDepth = linearDepth;
        
        // Convert linear depth to world-space distance
        currentWorldDistance = LinearDepthToWorldDistance(linearDepth);
        
        // Check if movement should be completely blocked
        bool shouldBlock = false;
        // Blocking is only tested for a nonzero velocity, so the parameterless call from OnGUI
        // never reports a block.
        if (enableHardBlocking && intendedVelocity.magnitude > 0.001f)
        {
            shouldBlock = CheckMovementBlocking(intendedVelocity);
        }
        
        // Calculate allowed speed based on linear depth
        float allowedSpeed = CalculateAllowedSpeed(linearDepth, shouldBlock);
        
        data.maxAllowedSpeed = allowedSpeed;
        data.worldSpaceDistance = currentWorldDistance;
        data.linearDepth = linearDepth;
        data.isInDangerZone = linearDepth < hardCollisionThreshold;
        // Flags a limit only below 95% of max speed; with max 10, anything under 9.5 counts.
        data.isSpeedLimited = allowedSpeed < (maxForwardSpeed * 0.95f);
        data.isBlocked = shouldBlock;
        data.recommendedVelocity = shouldBlock ? Vector3.zero : targetCamera.transform.forward * allowedSpeed;
        
        // Cached for the IsBlocked accessor; the other accessors read the depth fields set earlier
        // in this call.
        isBlocked = shouldBlock;
        
        return data;
    }

    /// <summary>
    /// Probes points along the path one lookahead apart in equal steps; true when any point is
    /// within the hard threshold of the surface on the pixel it projects onto.
    /// </summary>
    bool CheckMovementBlocking(Vector3 intendedVelocity)
    {
        if (targetCamera == null || intendedVelocity.magnitude < 0.001f)
            return false;
            
        // Only block forward movement
        Vector3 forward = targetCamera.transform.forward;
        // Sideways or backward motion never blocks.
        if (Vector3.Dot(intendedVelocity, forward) <= 0)
            return false;
            
        Vector3 cameraPos = targetCamera.transform.position;
        // With defaults, 0.05 s / 3 steps probes at roughly 0.0167, 0.033 and 0.05 s ahead.
        float stepTime = blockingLookahead / blockingSteps;
        
        // Check multiple points along the intended movement path
        for (int step = 1; step <= blockingSteps; step++)
        {
            float time = step * stepTime;
            Vector3 checkPos = cameraPos + intendedVelocity * time;
            
            // Depth left at the predicted position: the surface on its pixel less the distance
            // travelled to get there
            float predictedDepth = SampleDepthAtWorldPosition(checkPos) - (intendedVelocity * time).magnitude / maxRaymarchDistance;
            
            // If any point along the path is too close, block movement
            if (predictedDepth < hardCollisionThreshold)
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Projects a world point into the viewport and reads the single depth pixel there; points
    /// behind the camera or off screen count as farthest (1).
    /// </summary>
    float SampleDepthAtWorldPosition(Vector3 worldPos)
    {
        if (targetCamera == null || depthTexture == null)
            return 1f;
            
        // Project world position to screen
        Vector3 screenPos = targetCamera.WorldToViewportPoint(worldPos);
        
        // Check if position is behind camera or outside screen
        if (screenPos.z < 0 || screenPos.x < 0 || screenPos.x > 1 || screenPos.y < 0 || screenPos.y > 1)
            return 1f; // Outside view, treat as max distance
            
        // Convert to texture coordinates
        int x = Mathf.Clamp(Mathf.RoundToInt(screenPos.x * depthTexture.width), 0, depthTexture.width - 1);
        int y = Mathf.Clamp(Mathf.RoundToInt(screenPos.y * depthTexture.height), 0, depthTexture.height - 1);
        
        // ReadPixels reads from the active render target, so the depth texture must be bound first
        // and unbound afterwards.
        RenderTexture.active = depthTexture;
        readbackTexture.Reinitialize(1, 1);
        readbackTexture.ReadPixels(new Rect(x, y, 1, 1), 0, 0);
        readbackTexture.Apply();
        
        Color pixelColor = readbackTexture.GetPixel(0, 0);
        RenderTexture.active = null;
        
        // Only the alpha channel carries depth; the other channels are ignored.
        return pixelColor.a; // Linear depth stored in alpha
    }

    /// <summary>
    /// Example: 0.05 with a range of 100 gives 5 world units.
    /// </summary>
    float LinearDepthToWorldDistance(float linearDepth)
    {
        // Convert from shader's linear distance (0-1) back to world units
        return linearDepth * maxRaymarchDistance;
    }

    /// <summary>
    /// Speed is zero at or inside the hard threshold, curves from min to max between the two
    /// thresholds and is max beyond them.
    /// </summary>
    float CalculateAllowedSpeed(float linearDepth, bool isBlocked)
    {
        if (isBlocked)
            return 0f;
            
        // Don't allow movement if within hard collision threshold
        if (linearDepth < hardCollisionThreshold)
            return 0f;
            
        // Apply speed limiting if below speed limit threshold
        if (linearDepth < speedLimitThreshold)
        {
            // Normalize between hard threshold and speed limit threshold
            float t = Mathf.InverseLerp(hardCollisionThreshold, speedLimitThreshold, linearDepth);
            
            // Apply curve to make speed reduction more gradual near the hard threshold
            t = Mathf.Pow(t, speedLimitCurve);
            
            // Interpolate between min and max speed
            return Mathf.Lerp(minForwardSpeed, maxForwardSpeed, t);
        }
        
        // No restrictions beyond speed limit threshold
        return maxForwardSpeed;
    }

    /// <summary>
    /// Returns the smallest valid alpha in a square around the screen centre, meaning the closest
    /// surface; 1 if the texture is missing or not created.
    /// </summary>
    float SampleDepthTexture()
    {
        if (depthTexture == null || !depthTexture.IsCreated())
            return 1f;

        RenderTexture.active = depthTexture;

        // Sample center region for collision detection
        int centerX = depthTexture.width / 2;
        int centerY = depthTexture.height / 2;
        float minDepth = 1f;
        
        // Half-size in pixels from the radius and width; radius 0.05 on a 1024-wide texture gives
        // 26, a 53x53 square. At least 1 keeps the region from collapsing.
        int sampleHalfSizePx = Mathf.Max(1, Mathf.RoundToInt(sampleRadius * depthTexture.width * 0.5f));
        int startX = Mathf.Max(0, centerX - sampleHalfSizePx);
        int startY = Mathf.Max(0, centerY - sampleHalfSizePx);
        // Clamping to the texture edges keeps the ReadPixels rectangle in bounds.
        int endX = Mathf.Min(depthTexture.width - 1, centerX + sampleHalfSizePx);
        int endY = Mathf.Min(depthTexture.height - 1, centerY + sampleHalfSizePx);
        
        int sampleWidth = endX - startX + 1;
        int sampleHeight = endY - startY + 1;
        
        // Resized to the clamped region so GetPixels returns exactly the sampled pixels.
        readbackTexture.Reinitialize(sampleWidth, sampleHeight);
        readbackTexture.ReadPixels(new Rect(startX, startY, sampleWidth, sampleHeight), 0, 0);
        readbackTexture.Apply();
        
        // Reset debug counters
        minSampledDepth = 1f;
        validSamples = 0;
        
        // Sample all pixels in the center region and find minimum DISTANCE (closest object)
        Color[] centerPixels = readbackTexture.GetPixels();
        for (int i = 0; i < centerPixels.Length; i++)
        {
            float depth = centerPixels[i].a;
            
            // Depth is LINEAR DISTANCE here (0=near, 1=far)
            // 0 = close to camera, 1 = far from camera
            if (depth >= 0f && depth <= 1f)
            {
                minDepth = Mathf.Min(minDepth, depth);
                minSampledDepth = Mathf.Min(minSampledDepth, depth);
                validSamples++;
            }
        }

        RenderTexture.active = null;
        return minDepth; // Return linear DISTANCE (0=closest, 1=farthest)
    }

    // This method applies depth-based movement restrictions to any movement
    public Vector3 ApplySpeedLimits(Vector3 desiredVelocity)
    {
        var collisionData = GetCollisionData(desiredVelocity);
        
        // If blocked, return no movement
        if (collisionData.isBlocked)
        {
            Vector3 forward = targetCamera.transform.forward;
            float forwardSpeed = Vector3.Dot(desiredVelocity, forward);
            
            // Allow only non-forward movement when blocked
            if (forwardSpeed > 0)
            {
                // Only the part along the camera's forward axis is removed, so strafing still
                // works.
                return desiredVelocity - forward * forwardSpeed;
            }
        }
        
        // Apply speed limits to forward movement only
        Vector3 forwardDir = targetCamera.transform.forward;
        float currentForwardSpeed = Vector3.Dot(desiredVelocity, forwardDir);
        
        if (currentForwardSpeed > 0)
        {
            // Only limit forward movement
            float limitedForwardSpeed = Mathf.Min(currentForwardSpeed, collisionData.maxAllowedSpeed);
            Vector3 limitedForwardVelocity = forwardDir * limitedForwardSpeed;
            Vector3 nonForwardVelocity = desiredVelocity - forwardDir * currentForwardSpeed;
            return limitedForwardVelocity + nonForwardVelocity;
        }
        
        return desiredVelocity; // No restrictions on non-forward movement
    }
    
    // Public accessors for debugging
    public float CurrentLinearDepth => currentLinearDepth;
    public float WorldSpaceDistance => currentWorldDistance;
    /// <summary>
    /// These recompute from the last sampled depth and can differ from CollisionData, whose
    /// isSpeedLimited uses the 95% speed test.
    /// </summary>
    public bool IsSpeedLimited => currentLinearDepth < speedLimitThreshold;
    public bool IsInDangerZone => currentLinearDepth < hardCollisionThreshold;
    public bool IsBlocked => isBlocked;
    
    public struct CollisionData
    {
        public float maxAllowedSpeed;
        public float worldSpaceDistance;
        public float linearDepth;
        public bool isInDangerZone;
        public bool isSpeedLimited;
        public bool isBlocked;
        public Vector3 recommendedVelocity;
    }
    
    private void OnDestroy()
    {
        if (readbackTexture != null)
        {
            DestroyImmediate(readbackTexture);
        }
    }
    
    // Inspector helper
    void OnValidate()
    {
        // Keeps the thresholds ordered so InverseLerp in CalculateAllowedSpeed never gets an empty
        // range; speedLimitThreshold can end above 1 when the hard threshold is near 1.
        hardCollisionThreshold = Mathf.Clamp01(hardCollisionThreshold);
        speedLimitThreshold = Mathf.Clamp01(speedLimitThreshold);
        
        // Ensure speed limit threshold is higher than hard collision threshold
        if (speedLimitThreshold <= hardCollisionThreshold)
        {
            speedLimitThreshold = hardCollisionThreshold + 0.05f;
        }
        
        // Max speed is raised to at least min speed so the Lerp never runs downward.
        maxForwardSpeed = Mathf.Max(maxForwardSpeed, minForwardSpeed);
    }
    
    // Runtime debug display
    void OnGUI()
    {
        if (!showDebugInfo) return;
        
        GUILayout.BeginArea(new Rect(Screen.width - 320, 10, 310, 400));
        
        GUILayout.Label("Linear Depth Collision Avoidance", GUI.skin.box);
        // Samples the depth texture again on every GUI event, separately from any movement call,
        // and keeps the IsBlocked flag that the last movement call cached.
        bool blockedByMovement = isBlocked;
        var collisionData = GetCollisionData();
        isBlocked = blockedByMovement;
        GUILayout.Label($"Linear Depth: {collisionData.linearDepth:F4}");
        GUILayout.Label($"World Distance: {collisionData.worldSpaceDistance:F2} units");
        GUILayout.Label($"Max Allowed Speed: {collisionData.maxAllowedSpeed:F2}");
        GUILayout.Label($"Speed Limited: {collisionData.isSpeedLimited}");
        GUILayout.Label($"Danger Zone: {collisionData.isInDangerZone}");
        GUILayout.Label($"Movement Blocked: {collisionData.isBlocked}");
        
        GUILayout.Space(5);
        GUILayout.Label($"Hard Threshold: {hardCollisionThreshold:F3}");
        GUILayout.Label($"Speed Limit Threshold: {speedLimitThreshold:F3}");
        GUILayout.Label($"Max Raymarch Distance: {maxRaymarchDistance:F1}");
        
        if (showDetailedDebug)
        {
            GUILayout.Space(5);
            GUILayout.Label("--- Detailed Debug ---");
            GUILayout.Label($"Valid Samples: {validSamples}");
            GUILayout.Label($"Min Sampled Depth: {minSampledDepth:F4}");
            GUILayout.Label($"Hard Blocking: {enableHardBlocking}");
            GUILayout.Label($"Blocking Lookahead: {blockingLookahead:F3}s");
            
            if (depthTexture != null)
            {
                GUILayout.Label($"Texture: {depthTexture.width}x{depthTexture.height}");
            }
        }
        
        GUILayout.EndArea();
    }
    
    // Scene view gizmos
    void OnDrawGizmos()
    {
        if (!visualizeCollisionArea || targetCamera == null) return;
        
        Vector3 camPos = targetCamera.transform.position;
        Vector3 camForward = targetCamera.transform.forward;
        
        // Draw hard collision threshold distance
        Gizmos.color = Color.red;
        // Same linear-to-world mapping as LinearDepthToWorldDistance, drawn along the camera's
        // forward axis.
        float hardThresholdWorldDist = hardCollisionThreshold * maxRaymarchDistance;
        Vector3 hardThresholdPos = camPos + camForward * hardThresholdWorldDist;
        Gizmos.DrawWireSphere(hardThresholdPos, 0.2f);
        Gizmos.DrawLine(camPos, hardThresholdPos);
        
        // Draw speed limit threshold distance
        Gizmos.color = Color.yellow;
        float speedThresholdWorldDist = speedLimitThreshold * maxRaymarchDistance;
        Vector3 speedThresholdPos = camPos + camForward * speedThresholdWorldDist;
        Gizmos.DrawWireSphere(speedThresholdPos, 0.5f);
        
        // Draw current detected distance
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(camPos + camForward * currentWorldDistance, 0.1f);
        
        // Draw maximum raymarch distance
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(camPos + camForward * maxRaymarchDistance, 0.3f);
    }
}
