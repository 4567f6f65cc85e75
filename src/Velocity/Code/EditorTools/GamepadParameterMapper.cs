/*
 * Drives component values from a gamepad each frame and registers the driven objects with a
 * RealtimeAnimationRecorder. Start initializes every QuickParameter and picks a gamepad. It then
 * syncs recorder targets when useGamepadForRecording is set. Update lets the A and B buttons start
 * or stop recording, then reads each enabled, valid parameter's axis, applies the dead zone and
 * passes the result to QuickParameter.UpdateValue. SyncWithRecorder and SetupRecorderIntegration
 * both rebuild RecordingTargets per GameObject, the first with per-component paths such as
 * Transform.localPosition.x, the second with whole-property paths such as Transform.localPosition.
 * OnValidate re-syncs whenever a recorder is assigned, in edit mode too.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Velocity.Code.EditorTools
{
    /// <summary>
    /// Gamepad Parameter Mapper - Quickly map gamepad controls to object parameters
    /// Designed to work with RealtimeAnimationRecorder
    /// </summary>
    public class GamepadParameterMapper : MonoBehaviour
    {
        /// <summary>
        /// Index into Gamepad.all at lookup time; if fewer gamepads are connected, InitializeInput
        /// falls back to the first one.
        /// </summary>
        [Header("Input Settings")]
        public int gamepadIndex = 0;

        /// <summary>
        /// Absolute threshold applied to every axis and button reading: with 0.1, a reading of 0.07
        /// becomes 0 while -0.3 passes unchanged.
        /// </summary>
        public float deadZone = 0.1f;

        /// <summary>
        /// When false, Update skips both the recording buttons and the parameter updates.
        /// </summary>
        public bool enableInput = true;

        /// <summary>
        /// RemoveParameter, EnableParameter and SetParameterRange address entries by index, so
        /// removing one shifts the indices of all entries after it.
        /// </summary>
        [Header("Parameter Mappings")]
        public List<QuickParameter> parameters = new List<QuickParameter>();

        /// <summary>
        /// Both sync methods edit this recorder's RecordingTargets list in place; without a
        /// recorder, they and the button handling do nothing.
        /// </summary>
        [Header("Optional Integration")]
        public RealtimeAnimationRecorder recorder;

        /// <summary>
        /// Gates the A/B recording buttons and the sync in Start, but not the sync that OnValidate
        /// performs.
        /// </summary>
        public bool useGamepadForRecording = true;

        [Header("Debug")]
        public bool showDebugInfo = false;

        /// <summary>
        /// Null until a lookup finds a gamepad; after that it is only replaced by a later
        /// successful lookup and is never cleared.
        /// </summary>
        private Gamepad currentGamepad;

        void Start()
        {
            InitializeParameters();
            InitializeInput();

            if (recorder != null && useGamepadForRecording)
            {
                SyncWithRecorder();
            }
        }

        void Update()
        {
            if (!enableInput) return;

            // Recording controls return early without a gamepad; UpdateParameters then retries the
            // lookup through GetAxisValue, so a gamepad connected later is picked up only while
            // some parameter is enabled and valid.
            HandleRecordingControls();
            UpdateParameters();
        }

        /// <summary>
        /// When none is connected it only logs a warning and leaves currentGamepad as it was, so a
        /// previously found gamepad stays selected.
        /// </summary>
        void InitializeInput()
        {
            var gamepads = Gamepad.all;
            if (gamepads.Count > gamepadIndex)
            {
                currentGamepad = gamepads[gamepadIndex];
            }
            else if (gamepads.Count > 0)
            {
                currentGamepad = gamepads[0];
                Debug.LogWarning($"Gamepad index {gamepadIndex} not found, using first available gamepad");
            }
            else
            {
                Debug.LogWarning("No gamepads detected");
            }
        }

        /// <summary>
        /// Targets on the objects this mapper drives are removed first, as in
        /// SetupRecorderIntegration, so repeated calls keep one target per object.
        /// </summary>
        public void SyncWithRecorder()
        {
            if (recorder == null) return;

            // The removal below matches any target whose GameObject holds the component of any
            // parameter, disabled or invalid ones included, whoever added that target; only
            // enabled, valid parameters are added back.
            Debug.Log("[MAPPER] Starting sync with recorder");

            // Remove existing mapper targets
            recorder.RecordingTargets.RemoveAll(target =>
                target.GameObject != null &&
                parameters.Any(p => p.component != null && p.component.gameObject == target.GameObject));

            // Group parameters by GameObject for consolidated recording targets
            var groupedParams = parameters
                .Where(p => p.enabled && p.component != null && p.IsValid)
                .GroupBy(p => p.component.gameObject);

            // groupedParams is a deferred query, so this Count() and the foreach below each run
            // the filtering and grouping again.
            Debug.Log($"[MAPPER] Found {groupedParams.Count()} game objects with parameters");

            foreach (var group in groupedParams)
            {
                // One target per GameObject collects paths from every parameter on it, across
                // different components, with duplicates dropped; two parameters on localPosition
                // add its three paths once.
                var gameObject = group.Key;

                // Create one recording target per GameObject
                var recordingTarget = new RecordingTarget
                {
                    GameObject = gameObject,
                    PropertyPaths = new List<string>(),
                    IsExpanded = false
                };

                Debug.Log($"[MAPPER] Processing {gameObject.name} with {group.Count()} parameters");

                // Add property paths for all parameters to this GameObject
                foreach (var param in group)
                {
                    Debug.Log($"[MAPPER] Parameter: {param.displayName}, Component: {param.component.GetType().Name}, PropertyPath: {param.propertyPath}");

                    var propertyPaths = ConvertParameterToPropertyPaths(param);
                    Debug.Log($"[MAPPER] Converted to {propertyPaths.Count} property paths:");

                    foreach (var path in propertyPaths)
                    {
                        Debug.Log($"[MAPPER]   - {path}");
                        if (!recordingTarget.PropertyPaths.Contains(path))
                        {
                            recordingTarget.PropertyPaths.Add(path);
                        }
                    }
                }

                if (recordingTarget.PropertyPaths.Count > 0)
                {
                    recorder.RecordingTargets.Add(recordingTarget);
                    Debug.Log($"[MAPPER] Added recording target for {gameObject.name} with {recordingTarget.PropertyPaths.Count} properties");
                }
            }

            Debug.Log($"[MAPPER] Sync complete. Total recording targets: {recorder.RecordingTargets.Count}");
        }

        /// <summary>
        /// Picks the recorder path format by the component's exact type name, so a RectTransform,
        /// for instance, falls to the generic default branch rather than the Transform one.
        /// </summary>
        List<string> ConvertParameterToPropertyPaths(QuickParameter param)
        {
            var paths = new List<string>();

            if (param.component == null) return paths;

            var componentType = param.component.GetType().Name;
            var basePath = param.propertyPath;

            // Convert to RealtimeAnimationRecorder's expected format
            switch (componentType)
            {
                case "Transform":
                    paths.AddRange(ConvertTransformPropertyPaths(basePath));
                    break;

                case "VisualEffect":
                    // VisualEffect properties are usually direct property paths
                    paths.Add($"VisualEffect.{basePath}");
                    break;

                case "Light":
                    // Any path containing "color" (case-sensitive) expands to all four channels
                    // whatever else it names, so "color.r" still yields r, g, b and a.
                    if (basePath.Contains("color"))
                    {
                        // Color needs to be split into RGBA
                        paths.Add("Light.color.r");
                        paths.Add("Light.color.g");
                        paths.Add("Light.color.b");
                        paths.Add("Light.color.a");
                    }
                    else
                    {
                        paths.Add($"Light.{basePath}");
                    }
                    break;

                case "Camera":
                    paths.Add($"Camera.{basePath}");
                    break;

                case "AudioSource":
                    paths.Add($"AudioSource.{basePath}");
                    break;

                case "MeshRenderer":
                // Both mesh renderer types share the Renderer prefix.
                case "SkinnedMeshRenderer":
                    if (basePath.Contains("material"))
                    {
                        // Material properties might need special handling
                        paths.Add($"Renderer.{basePath}");
                    }
                    else
                    {
                        paths.Add($"Renderer.{basePath}");
                    }
                    break;

                default:
                    // Try generic format
                    paths.Add($"{componentType}.{basePath}");
                    break;
            }

            return paths;
        }

        /// <summary>
        /// Matching is case-insensitive and the world-space names map to the local properties, so
        /// "Position" yields localPosition.x, .y and .z. Rotation yields the four raw quaternion
        /// components, not Euler angles. Other names keep their original casing.
        /// </summary>
        List<string> ConvertTransformPropertyPaths(string propertyPath)
        {
            var paths = new List<string>();

            switch (propertyPath.ToLower())
            {
                case "position":
                case "localposition":
                    paths.Add("Transform.localPosition.x");
                    paths.Add("Transform.localPosition.y");
                    paths.Add("Transform.localPosition.z");
                    break;

                case "rotation":
                case "localrotation":
                    paths.Add("Transform.localRotation.x");
                    paths.Add("Transform.localRotation.y");
                    paths.Add("Transform.localRotation.z");
                    paths.Add("Transform.localRotation.w");
                    break;

                case "scale":
                case "localscale":
                    paths.Add("Transform.localScale.x");
                    paths.Add("Transform.localScale.y");
                    paths.Add("Transform.localScale.z");
                    break;

                default:
                    // Single property
                    paths.Add($"Transform.{propertyPath}");
                    break;
            }

            return paths;
        }

        void InitializeParameters()
        {
            foreach (var param in parameters)
            {
                param.Initialize();
            }
        }

        void UpdateParameters()
        {
            // Update parameter values based on gamepad input
            foreach (var param in parameters)
            {
                if (param.enabled && param.IsValid)
                {
                    var inputValue = GetAxisValue(param.controlAxis);

                    // Apply dead zone for analog sticks
                    if (Mathf.Abs(inputValue) < deadZone)
                    {
                        inputValue = 0f;
                    }

                    // Update parameter value
                    param.UpdateValue(inputValue);
                }
            }
        }

        /// <summary>
        /// With no gamepad it retries the lookup on each call and returns 0, so every call logs a
        /// warning while none is connected. Stick and D-pad axes span -1 to 1, triggers and buttons
        /// 0 to 1.
        /// </summary>
        float GetAxisValue(GamepadAxis axis)
        {
            if (currentGamepad == null)
            {
                InitializeInput();
                if (currentGamepad == null) return 0f;
            }

            // ButtonA and ButtonB also drive recording in HandleRecordingControls, so a parameter
            // mapped to them changes whenever recording is toggled. ButtonC and ButtonD read the
            // north and west face buttons.
            return axis switch
            {
                GamepadAxis.LeftStickX => currentGamepad.leftStick.x.ReadValue(),
                GamepadAxis.LeftStickY => currentGamepad.leftStick.y.ReadValue(),
                GamepadAxis.RightStickX => currentGamepad.rightStick.x.ReadValue(),
                GamepadAxis.RightStickY => currentGamepad.rightStick.y.ReadValue(),
                GamepadAxis.LeftTrigger => currentGamepad.leftTrigger.ReadValue(),
                GamepadAxis.RightTrigger => currentGamepad.rightTrigger.ReadValue(),
                GamepadAxis.DPadX => currentGamepad.dpad.x.ReadValue(),
                GamepadAxis.DPadY => currentGamepad.dpad.y.ReadValue(),
                // Button support for discrete controls
                GamepadAxis.ButtonA => currentGamepad.aButton.ReadValue(),
                GamepadAxis.ButtonB => currentGamepad.bButton.ReadValue(),
                GamepadAxis.ButtonC => currentGamepad.buttonNorth.ReadValue(), // Y button
                GamepadAxis.ButtonD => currentGamepad.buttonWest.ReadValue(),
                _ => 0f
            };
        }

        /// <summary>
        /// A toggles recording and B only stops it. B is checked after A's toggle and reads
        /// IsRecording afresh.
        /// </summary>
        void HandleRecordingControls()
        {
            if (!useGamepadForRecording || recorder == null) return;
            if (currentGamepad == null) return;

            // Use gamepad buttons to control recording
            // This gives you complete control over recording without needing to use the UI
            if (currentGamepad.aButton.wasPressedThisFrame)
            {
                if (recorder.IsRecording)
                {
                    recorder.StopRecording();
                    Debug.Log("Recording stopped via gamepad (A button)");
                }
                else
                {
                    recorder.StartRecording();
                    Debug.Log("Recording started via gamepad (A button)");
                }
            }

            // B button stops recording
            if (currentGamepad.bButton.wasPressedThisFrame && recorder.IsRecording)
            {
                recorder.StopRecording();
                Debug.Log("Recording stopped via gamepad (B button)");
            }
        }

        // Public methods for easy setup
        public void AddParameter(Component component, string propertyPath, GamepadAxis axis)
        {
            // component.name is the GameObject's name, so the display name reads like
            // "Cube.localPosition". The new entry is initialized at once, but recorder targets
            // change only when a sync runs.
            var newParam = new QuickParameter
            {
                displayName = $"{component.name}.{propertyPath}",
                component = component,
                propertyPath = propertyPath,
                controlAxis = axis
            };

            parameters.Add(newParam);
            newParam.Initialize();
        }

        /// <summary>
        /// Out-of-range indices are ignored. A later sync removes the removed entry's target only
        /// if another parameter still points at the same GameObject.
        /// </summary>
        public void RemoveParameter(int index)
        {
            if (index >= 0 && index < parameters.Count)
            {
                parameters.RemoveAt(index);
            }
        }

        public void EnableParameter(int index, bool enabled)
        {
            if (index >= 0 && index < parameters.Count)
            {
                parameters[index].enabled = enabled;
            }
        }

        public void SetParameterRange(int index, float min, float max)
        {
            if (index >= 0 && index < parameters.Count)
            {
                // Stored as x = min and y = max without ordering them.
                parameters[index].valueRange = new Vector2(min, max);
            }
        }

        // Debug GUI
        void OnGUI()
        {
            if (!showDebugInfo) return;

            GUILayout.BeginArea(new Rect(10, 10, 400, 500));
            GUILayout.Label("Gamepad Parameter Mapper Debug", GUI.skin.box);

            if (currentGamepad != null)
            {
                GUILayout.Label($"Gamepad: {currentGamepad.displayName} (Connected)", GUI.skin.label);
            }
            else
            {
                GUILayout.Label("No gamepad connected", GUI.skin.label);
            }

            GUILayout.Space(10);

            foreach (var param in parameters)
            {
                if (param.enabled && param.IsValid)
                {
                    // Shows the raw reading before the dead zone, so it can differ from what
                    // UpdateValue received; with no gamepad this also retries the lookup on every
                    // GUI call.
                    var inputValue = GetAxisValue(param.controlAxis);
                    GUILayout.Label($"{param.displayName}: {inputValue:F2}", GUI.skin.label);
                }
            }

            GUILayout.EndArea();
        }

        // Auto-setup methods for editor use
        public void SetupRecorderIntegration()
        {
            // Unlike SyncWithRecorder, it does not filter by IsValid, leaves IsExpanded unset and
            // adds one whole-property path per parameter.
            if (recorder == null) return;

            // Remove existing entries for this mapper
            recorder.RecordingTargets.RemoveAll(target =>
                target.GameObject != null &&
                parameters.Any(p => p.component != null && p.component.gameObject == target.GameObject));

            // Group parameters by GameObject for more efficient recording
            var groupedParams = parameters
                .Where(p => p.enabled && p.component != null)
                .GroupBy(p => p.component.gameObject);

            foreach (var group in groupedParams)
            {
                var gameObject = group.Key;
                var recordingTarget = new RecordingTarget
                {
                    GameObject = gameObject,
                    PropertyPaths = new List<string>()
                };

                foreach (var param in group)
                {
                    var propertyPath = ConvertToAnimationPropertyPath(param);
                    if (!string.IsNullOrEmpty(propertyPath) && !recordingTarget.PropertyPaths.Contains(propertyPath))
                    {
                        recordingTarget.PropertyPaths.Add(propertyPath);
                    }
                }

                if (recordingTarget.PropertyPaths.Count > 0)
                {
                    recorder.RecordingTargets.Add(recordingTarget);
                }
            }
        }

        /// <summary>
        /// Uses the same type-name switch as ConvertParameterToPropertyPaths, but without splitting
        /// into components or expanding Light color, and it also accepts a plain Renderer.
        /// </summary>
        string ConvertToAnimationPropertyPath(QuickParameter param)
        {
            if (param.component == null) return null;

            var componentType = param.component.GetType().Name;

            // Convert to Unity animation property paths
            switch (componentType)
            {
                case "Transform":
                    return ConvertTransformProperty(param.propertyPath);
                case "Light":
                    return $"Light.{param.propertyPath}";
                case "Camera":
                    return $"Camera.{param.propertyPath}";
                case "AudioSource":
                    return $"AudioSource.{param.propertyPath}";
                case "Renderer":
                case "MeshRenderer":
                case "SkinnedMeshRenderer":
                    return $"Renderer.{param.propertyPath}";
                default:
                    return $"{componentType}.{param.propertyPath}";
            }
        }

        /// <summary>
        /// Uses the same case-insensitive mapping as ConvertTransformPropertyPaths but returns the
        /// whole local property.
        /// </summary>
        string ConvertTransformProperty(string propertyPath)
        {
            switch (propertyPath.ToLower())
            {
                case "position":
                case "localposition":
                    return "Transform.localPosition";
                case "rotation":
                case "localrotation":
                    return "Transform.localRotation";
                case "scale":
                case "localscale":
                    return "Transform.localScale";
                default:
                    return $"Transform.{propertyPath}";
            }
        }

        // Utility method to refresh gamepad connection
        public void RefreshGamepadConnection()
        {
            InitializeInput();
        }

        // Get current gamepad info
        public string GetGamepadInfo()
        {
            if (currentGamepad != null)
            {
                return $"Connected: {currentGamepad.displayName}";
            }
            else
            {
                // Counts Gamepad.all afresh but selects none; RefreshGamepadConnection does that.
                var gamepads = Gamepad.all;
                return $"No gamepad connected. Available: {gamepads.Count}";
            }
        }

        void OnValidate()
        {
            // In play mode an Inspector edit re-initializes every parameter and looks the gamepad
            // up again.
            if (Application.isPlaying)
            {
                InitializeParameters();
                InitializeInput();
            }

            // Auto-sync with recorder in editor
            if (recorder != null)
            {
                // Runs on every Inspector edit, in edit mode too, rebuilding the recorder's
                // targets regardless of useGamepadForRecording.
                SyncWithRecorder();
            }
        }
    }
}
