using UnityEngine;
using UnityEngine.InputSystem;

public class GamepadFlightController : MonoBehaviour
{
    [Header("Movement Settings")]
    [Range(1f, 100f)]
    public float moveSpeed = 10f;
    
    [Range(0.1f, 5f)]
    public float acceleration = 2f;
    
    [Range(0.1f, 5f)]
    public float deceleration = 3f;

    [Header("Rotation Settings")]
    [Range(10f, 180f)]
    public float pitchSpeed = 60f;
    
    [Range(10f, 180f)]
    public float yawSpeed = 60f;
    
    [Range(10f, 180f)]
    public float rollSpeed = 45f;
    
    [Range(0f, 45f)]
    public float maxRollAngle = 30f;

    [Header("Rotation Limits")]
    [Range(0f, 90f)]
    public float maxPitchAngle = 80f;

    [Header("Target GameObject")]
    [Tooltip("The GameObject to control. If not set, will control this GameObject.")]
    public Transform targetObject;

    [Header("Input Settings")]
    [Range(0f, 1f)]
    public float deadZone = 0.1f;
    
    public bool invertPitch = false;
    public bool invertYaw = false;

    [Header("Physics")]
    [Range(0f, 20f)]
    public float gravityForce = 9.81f;
    
    public bool useGravity = false;

    [Header("Simple Collision Avoidance")]
    [Tooltip("Enable simple depth-based collision avoidance")]
    public bool useCollisionAvoidance = true;
    [Tooltip("The collision avoidance component to use")]
    public SimpleDepthCollisionAvoidance collisionAvoidance;

    [Header("Debug")]
    public bool showDebugInfo = false;

    // Private variables
    private Vector3 currentVelocity = Vector3.zero;
    private Vector3 targetVelocity = Vector3.zero;
    private float currentRoll = 0f;
    private Transform controlledTransform;
    private Gamepad gamepad;
    private float accumulatedPitch = 0f;
    private float accumulatedYaw = 0f;
    private Quaternion initialRotation;
    
    // Debug data
    private SimpleDepthCollisionAvoidance.CollisionData lastCollisionData;
    
    [Tooltip("Enable full 360° rotation freedom (space-like flight)")]
    public bool fullRotationFreedom = false;

    private void Start()
    {
        // Determine which object to control
        controlledTransform = targetObject != null ? targetObject : transform;
        
        // Store initial rotation
        initialRotation = controlledTransform.rotation;
        
        // Initialize accumulated angles from current rotation
        Vector3 currentEuler = controlledTransform.rotation.eulerAngles;
        accumulatedYaw = currentEuler.y;
        accumulatedPitch = currentEuler.x;
        
        // Normalize pitch to -180 to 180 range
        if (accumulatedPitch > 180f)
            accumulatedPitch -= 360f;
        
        // Get gamepad reference
        gamepad = Gamepad.current;
        if (gamepad == null)
        {
            Debug.LogWarning("No gamepad detected");
        }

        // Auto-find collision avoidance if not assigned
        if (collisionAvoidance == null && useCollisionAvoidance)
        {
            collisionAvoidance = GetComponent<SimpleDepthCollisionAvoidance>();
            if (collisionAvoidance == null)
            {
                // Falls back to any instance in the scene, which may belong to a different camera
                // than the controlled object.
                collisionAvoidance = FindObjectOfType<SimpleDepthCollisionAvoidance>();
            }
        }
    }

    private void Update()
    {
        // Follows the current pad, so one that connects after start or replaces an unplugged one
        // takes over; no movement or rotation happens while there is none.
        gamepad = Gamepad.current;
        if (gamepad == null)
        {
            return;
        }

        // Get collision data if available
        HandleCollisionAvoidance();

        // Handle input for movement
        HandleInput();

        // Update movement
        UpdateMovement();

        // Update rotation
        UpdateRotation();
    }

    private void HandleCollisionAvoidance()
    {
        // Substitutes unlimited data so the debug readout and the blocked and tight-space
        // properties stay defined.
        if (!useCollisionAvoidance || collisionAvoidance == null)
        {
            // No collision avoidance - use full speed
            lastCollisionData = new SimpleDepthCollisionAvoidance.CollisionData
            {
                maxAllowedForwardSpeed = moveSpeed,
                maxAllowedLateralSpeed = moveSpeed,
                worldSpaceDistance = float.MaxValue,
                linearDepth = 1f,
                isBlocked = false,
                recommendedVelocity = Vector3.zero,
                speedFactor = 1f,
                isInLateralReductionZone = false
            };
            return;
        }

        // Get collision data from the SimpleDepthCollisionAvoidance script
        lastCollisionData = collisionAvoidance.GetCollisionData(targetVelocity);
    }

    private void HandleInput()
    {
        // Get gamepad input
        Vector2 leftStick = gamepad.leftStick.ReadValue();
        Vector2 rightStick = gamepad.rightStick.ReadValue();
        
        // Get triggers for up/down thrust
        float leftTrigger = gamepad.leftTrigger.ReadValue();
        float rightTrigger = gamepad.rightTrigger.ReadValue();
        
        // Apply dead zone
        leftStick = ApplyDeadzone(leftStick);
        rightStick = ApplyDeadzone(rightStick);
        // Triggers are only cut off below the dead zone, not rescaled, so they jump from 0
        // straight to the threshold value.
        leftTrigger = leftTrigger < deadZone ? 0f : leftTrigger;
        rightTrigger = rightTrigger < deadZone ? 0f : rightTrigger;

        // Calculate movement vector relative to controlled object
        // Movement input (left stick)
        Vector3 movementInput = Vector3.zero;
        movementInput.x = leftStick.x; // Strafe left/right
        movementInput.z = leftStick.y; // Forward/backward
        movementInput.y = rightTrigger - leftTrigger; // Up/down (triggers)

        // Transform movement to object's local space
        Vector3 worldMovement = controlledTransform.TransformDirection(movementInput);

        // Trigger input is added to the stick input before scaling, so diagonal input with the
        // triggers held can exceed moveSpeed. Full forward plus full climb gives about 1.41 times
        // moveSpeed.
        targetVelocity = worldMovement * moveSpeed;
        
        // Add gravity if enabled
        if (useGravity)
        {
            // Gravity is a constant downward velocity added after moveSpeed scaling, not an
            // acceleration, so falling speed never builds up.
            targetVelocity.y -= gravityForce;
        }

        // Rotation input (right stick)
        float pitchInput = invertPitch ? -rightStick.y : rightStick.y;
        float yawInput = invertYaw ? -rightStick.x : rightStick.x;
        
        // For roll, use left stick X inverted (when stick left, roll right/clockwise)
        float rollInput = -leftStick.x;

        // Apply rotation directly to accumulated angles
        ApplyRotationInput(pitchInput, yawInput, rollInput);
    }

    private Vector2 ApplyDeadzone(Vector2 input)
    {
        if (input.magnitude < deadZone)
            return Vector2.zero;
        
        // Rescales the part beyond the dead zone to 0-1 so output starts at zero. With a dead zone
        // of 0.1, a magnitude of 0.55 becomes 0.5. A dead zone of exactly 1 would divide by zero.
        return input.normalized * Mathf.Max(0f, (input.magnitude - deadZone) / (1f - deadZone));
    }

    private void UpdateMovement()
    {
        Vector3 allowedVelocity = targetVelocity;
        
        // Apply collision avoidance
        if (useCollisionAvoidance && collisionAvoidance != null)
        {
            // ApplySpeedLimits reads the depth image again, so each frame samples twice: once here
            // and once in HandleCollisionAvoidance.
            allowedVelocity = collisionAvoidance.ApplySpeedLimits(targetVelocity);
        }

        // Smooth velocity changes
        float accelerationRate = allowedVelocity.magnitude > currentVelocity.magnitude ? acceleration : deceleration;
        // Lerp uses rate times deltaTime as its fraction. With a deceleration of 3 at 60 fps, each
        // frame closes 5% of the gap, so the speed eases out rather than stopping in a fixed time.
        currentVelocity = Vector3.Lerp(currentVelocity, allowedVelocity, accelerationRate * Time.deltaTime);

        // Apply velocity to transform
        controlledTransform.position += currentVelocity * Time.deltaTime;
    }

    private void ApplyRotationInput(float pitch, float yaw, float roll)
    {
        // Apply yaw (unlimited horizontal rotation)
        accumulatedYaw += yaw * yawSpeed * Time.deltaTime;
        
        // Apply pitch with optional limits
        accumulatedPitch += pitch * pitchSpeed * Time.deltaTime;
        
        if (!fullRotationFreedom)
        {
            // The clamp works on the -180..180 pitch set up at start. Without that normalisation,
            // a downward-looking start of 350 degrees would be clamped to 80.
            accumulatedPitch = Mathf.Clamp(accumulatedPitch, -maxPitchAngle, maxPitchAngle);
        }
        
        // Apply roll (banking) towards the stick-driven target angle
        float targetRoll = roll * maxRollAngle;
        // A rate above 1 per second at normal frame rates makes roll nearly snap. At 45 and 60 fps
        // the fraction is 0.75 per frame, and Lerp clamps it to at most 1.
        currentRoll = Mathf.Lerp(currentRoll, targetRoll, rollSpeed * Time.deltaTime);
        
        // Apply rotations
        Quaternion yawRotation = Quaternion.AngleAxis(accumulatedYaw, Vector3.up);
        Quaternion pitchRotation = Quaternion.AngleAxis(accumulatedPitch, Vector3.right);
        Quaternion rollRotation = Quaternion.AngleAxis(currentRoll, Vector3.forward);
        
        // Combine rotations: Yaw (Y), then Pitch (X), then Roll (Z)
        controlledTransform.rotation = yawRotation * pitchRotation * rollRotation;
    }

    private void UpdateRotation()
    {
        // Rotation is applied directly in ApplyRotationInput
    }

    private void OnGUI()
    {
        if (!showDebugInfo)
            return;

        GUILayout.BeginArea(new Rect(10, 10, 300, 500));
        
        GUILayout.Label("Flight Controller Debug", GUI.skin.box);
        
        // Target info
        GUILayout.Label("Target: " + (controlledTransform != null ? controlledTransform.name : "None"));
        // Assumes Start has already run. controlledTransform is null until then.
        GUILayout.Label($"Position: {controlledTransform.position:F2}");
        GUILayout.Label($"Velocity: {currentVelocity:F2}");
        GUILayout.Label($"Speed: {currentVelocity.magnitude:F2}");
        GUILayout.Label($"Roll: {currentRoll:F1}°");
        GUILayout.Label($"Pitch: {accumulatedPitch:F1}°");
        GUILayout.Label($"Yaw: {accumulatedYaw:F1}°");
        GUILayout.Label($"Full Freedom: {fullRotationFreedom}");
        
        GUILayout.Space(10);
        
        // Collision avoidance status
        GUILayout.Label("Simple Collision Avoidance", GUI.skin.box);
        GUILayout.Label($"Enabled: {useCollisionAvoidance}");
        GUILayout.Label($"Component: {(collisionAvoidance != null ? "Connected" : "Missing")}");
        
        if (collisionAvoidance != null)
        {
            GUILayout.Label($"Forward Speed: {lastCollisionData.maxAllowedForwardSpeed:F1}");
            GUILayout.Label($"Lateral Speed: {lastCollisionData.maxAllowedLateralSpeed:F1}");
            GUILayout.Label($"World Distance: {lastCollisionData.worldSpaceDistance:F1} units");
            GUILayout.Label($"Linear Depth: {lastCollisionData.linearDepth:F6}");
            GUILayout.Label($"Speed Factor: {lastCollisionData.speedFactor:F3}");
            GUILayout.Label($"Movement Blocked: {lastCollisionData.isBlocked}");
            GUILayout.Label($"In Tight Space: {lastCollisionData.isInLateralReductionZone}");
            
            GUILayout.Space(5);
            
            // Visual indicators
            if (lastCollisionData.isBlocked)
            {
                GUI.color = Color.red;
                GUILayout.Label("🚫 BLOCKED", GUI.skin.box);
            }
            else if (lastCollisionData.isInLateralReductionZone)
            {
                GUI.color = Color.orange;
                GUILayout.Label("⚠\uFE0F TIGHT SPACE", GUI.skin.box);
            }
            else if (lastCollisionData.speedFactor < 0.5f)
            {
                GUI.color = Color.yellow;
                GUILayout.Label("⚡ SLOWING", GUI.skin.box);
            }
            else
            {
                GUI.color = Color.green;
                GUILayout.Label("✓ CLEAR", GUI.skin.box);
            }
            
            GUI.color = Color.white;
        }
        
        GUILayout.Space(10);
        
        if (gamepad != null)
        {
            GUILayout.Label("Gamepad: " + gamepad.displayName);
            Vector2 leftStick = gamepad.leftStick.ReadValue();
            Vector2 rightStick = gamepad.rightStick.ReadValue();
            GUILayout.Label($"Left Stick: {leftStick:F2}");
            GUILayout.Label($"Right Stick: {rightStick:F2}");
            GUILayout.Label($"Triggers: L{gamepad.leftTrigger.ReadValue():F2} R{gamepad.rightTrigger.ReadValue():F2}");
        }
        else
        {
            GUILayout.Label("No gamepad connected");
        }
        
        GUILayout.EndArea();
    }

    /// <summary>
    /// Set the target object to control
    /// </summary>
    /// <param name="newTarget">The new target transform</param>
    public void SetTarget(Transform newTarget)
    {
        targetObject = newTarget;
        controlledTransform = targetObject != null ? targetObject : transform;
        
        // Store initial rotation for new target
        initialRotation = controlledTransform.rotation;
        
        // Reinitialize angles for new target
        Vector3 currentEuler = controlledTransform.rotation.eulerAngles;
        accumulatedYaw = currentEuler.y;
        accumulatedPitch = currentEuler.x;
        
        // Normalize pitch to -180 to 180 range
        if (accumulatedPitch > 180f)
            accumulatedPitch -= 360f;
    }

    /// <summary>
    /// Get the currently controlled object
    /// </summary>
    /// <returns>The controlled transform</returns>
    public Transform ControlledObject => controlledTransform;

    /// <summary>
    /// Set movement speed
    /// </summary>
    /// <param name="speed">New movement speed</param>
    public void SetMoveSpeed(float speed)
    {
        moveSpeed = Mathf.Max(0f, speed);
    }

    /// <summary>
    /// Set rotation speeds
    /// </summary>
    /// <param name="pitch">Pitch rotation speed</param>
    /// <param name="yaw">Yaw rotation speed</param>
    /// <param name="roll">Roll rotation speed</param>
    public void SetRotationSpeeds(float pitch, float yaw, float roll)
    {
        pitchSpeed = Mathf.Max(0f, pitch);
        yawSpeed = Mathf.Max(0f, yaw);
        rollSpeed = Mathf.Max(0f, roll);
    }

    /// <summary>
    /// Reset velocity to zero
    /// </summary>
    public void ResetVelocity()
    {
        currentVelocity = Vector3.zero;
        targetVelocity = Vector3.zero;
    }

    /// <summary>
    /// Check if gamepad is connected
    /// </summary>
    /// <returns>True if gamepad is connected</returns>
    public bool HasGamepad => gamepad != null;

    /// <summary>
    /// Get current movement speed
    /// </summary>
    /// <returns>Current speed</returns>
    public float CurrentSpeed => currentVelocity.magnitude;

    /// <summary>
    /// Get current velocity
    /// </summary>
    /// <returns>Current velocity vector</returns>
    public Vector3 CurrentVelocity => currentVelocity;

    /// <summary>
    /// Set collision avoidance component
    /// </summary>
    /// <param name="avoidance">Collision avoidance component to use</param>
    public void SetCollisionAvoidance(SimpleDepthCollisionAvoidance avoidance)
    {
        collisionAvoidance = avoidance;
    }

    /// <summary>
    /// Check if collision avoidance is enabled and functional
    /// </summary>
    /// <returns>True if collision avoidance is active</returns>
    public bool IsCollisionAvoidanceEnabled => useCollisionAvoidance && collisionAvoidance != null;

    /// <summary>
    /// Get collision data from the collision avoidance component
    /// </summary>
    /// <returns>Collision data, or default if no collision avoidance</returns>
    public SimpleDepthCollisionAvoidance.CollisionData CollisionData => lastCollisionData;

    /// <summary>
    /// Check if movement is blocked by collision avoidance
    /// </summary>
    /// <returns>True if movement is blocked</returns>
    public bool IsBlocked => lastCollisionData.isBlocked;

    /// <summary>
    /// Check if in tight space (lateral reduction zone)
    /// </summary>
    /// <returns>True if in tight space</returns>
    public bool IsInTightSpace => lastCollisionData.isInLateralReductionZone;

    /// <summary>
    /// Get current speed factor from collision avoidance
    /// </summary>
    /// <returns>Speed factor (0-1)</returns>
    public float CurrentSpeedFactor => lastCollisionData.speedFactor;

    /// <summary>
    /// Emergency stop - immediately stop all movement
    /// </summary>
    public void EmergencyStop()
    {
        currentVelocity = Vector3.zero;
        targetVelocity = Vector3.zero;
    }

    /// <summary>
    /// Reset to initial rotation (pre-rotation orientation)
    /// </summary>
    public void ResetToOriginalRotation()
    {
        controlledTransform.rotation = initialRotation;
        
        // Reset accumulated angles to match original rotation
        Vector3 originalEuler = initialRotation.eulerAngles;
        accumulatedYaw = originalEuler.y;
        accumulatedPitch = originalEuler.x;
        
        // Normalize pitch
        if (accumulatedPitch > 180f)
            accumulatedPitch -= 360f;
        
        // Roll is not part of the stored angles. Clearing it prevents the next frame from
        // reapplying the old bank.
        currentRoll = 0f;
    }

    /// <summary>
    /// Get the original rotation
    /// </summary>
    /// <returns>Initial rotation quaternion</returns>
    public Quaternion InitialRotation => initialRotation;

    /// <summary>
    /// Get safe movement direction considering collision avoidance
    /// </summary>
    /// <param name="desiredMovement">Desired movement direction and speed</param>
    /// <returns>Safe movement direction and speed</returns>
    public Vector3 GetSafeMovement(Vector3 desiredMovement)
    {
        if (useCollisionAvoidance && collisionAvoidance != null)
        {
            return collisionAvoidance.ApplySpeedLimits(desiredMovement);
        }
        return desiredMovement;
    }
}
