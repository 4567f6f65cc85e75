/*
 * Samples chosen component values on a set of GameObjects at a fixed rate of game time while
 * recording is on, and writes them into a new AnimationClip as float curves. StartRecording
 * creates the clip and one empty curve per target property. Each curve is keyed by the object's
 * path below this object plus the property path. Update then calls RecordFrame, which reads each
 * value through a registered IParameterHandler or, failing that, through reflection, converts it
 * to a float and adds a key. StopRecording runs FinalizeClip, which thins redundant keys, asks the
 * handler for the animated type and property name, and sets each curve on the clip before
 * OnClipCreated fires. Recording can be driven by keys, by RecordOnStart or by the public methods,
 * and GamepadParameterMappers that point at this recorder are synced first.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;
using System.Collections;
using UnityEngine.Rendering;
using UnityEngine.VFX;
using LitMotion;
using LitMotion.Extensions;

namespace Velocity.Code.EditorTools
{
    /// <summary>
    /// Targets are addressed by their path below this object, and FinalizeClip finds them again
    /// with transform.Find. A target outside this hierarchy gets a path that cannot be found, so
    /// its curves are left out of the clip with a warning.
    /// </summary>
    public class RealtimeAnimationRecorder : MonoBehaviour
    {
        [Header("Recording Settings")]
        public string ClipName = "RecordedClip";
        /// <summary>
        /// Sets both the minimum gap between samples (1/FrameRate seconds, about 0.033 s at 30) and
        /// the clip's frame rate. At 0 the gap is infinite and no keys are ever added. A negative
        /// value makes the gap negative, so every Update adds a key.
        /// </summary>
        public float FrameRate = 30f;
        public bool RecordOnStart = false;
        
        [Header("Recording Targets")]
        public List<RecordingTarget> RecordingTargets = new List<RecordingTarget>();
        
        [Header("Runtime Controls")]
        public KeyCode StartRecordingKey = KeyCode.R;
        public KeyCode StopRecordingKey = KeyCode.T;
        
        private bool _isRecording = false;
        /// <summary>
        /// Time.time at the moment recording started; key times are measured from here, so every
        /// clip starts at time 0.
        /// </summary>
        private float _recordingStartTime = 0f;
        /// <summary>
        /// Elapsed time of the last key added. It is reset to 0 on start, so the first key waits
        /// one full interval.
        /// </summary>
        private float _lastFrameTime = 0f;
        private AnimationClip _currentClip;
        /// <summary>
        /// Keys have the form "relativePath:Component.property". FinalizeClip splits them on ':',
        /// so a key whose object path or property path contains ':' does not give exactly two parts
        /// and is left out of the clip.
        /// </summary>
        private readonly Dictionary<string, AnimationCurve> _curves = new Dictionary<string, AnimationCurve>();
        
        public event Action OnRecordingStarted;
        public event Action OnRecordingStopped;
        /// <summary>
        /// Raised after FinalizeClip has set the curves, so receivers get the finished clip. The
        /// clip stays in _currentClip until the next StartRecording replaces it.
        /// </summary>
        public event Action<AnimationClip> OnClipCreated;
        
        void Start()
        {
            // Sync with any GamepadParameterMappers in the scene
            SyncWithGamepadMappers();
            
            if (RecordOnStart)
            {
                // The coroutine syncs the mappers again one frame later and starts recording then,
                // so targets from mappers whose Start runs after this one are in the clip.
                StartCoroutine(StartRecordingDelayed());
            }
        }
        
        /// <summary>
        /// Input is handled before sampling. On the frame a key press starts recording, RecordFrame
        /// sees an elapsed time of 0, which is below the interval, so no key is added at time 0.
        /// </summary>
        void Update()
        {
            HandleInput();
            
            if (_isRecording)
            {
                RecordFrame();
            }
        }
        
        private void HandleInput()
        {
            // Start is checked before stop. If both settings use the same key, one press starts
            // recording and then stops it in the same frame, giving a clip with empty curves.
            if (Input.GetKeyDown(StartRecordingKey)) StartRecording();
            if (Input.GetKeyDown(StopRecordingKey)) StopRecording();
        }
        
        /// <summary>
        /// Does nothing while already recording. Curves are created here and RecordFrame only adds
        /// keys to curves that already exist. Targets or property paths added after this call are
        /// therefore not recorded until the next start.
        /// </summary>
        public void StartRecording()
        {
            if (_isRecording) return;
            
            _isRecording = true;
            _recordingStartTime = Time.time;
            _lastFrameTime = 0f;
            _currentClip = new AnimationClip();
            // Appends a local timestamp with one-second resolution, so recordings started in
            // different seconds get distinct clip names.
            _currentClip.name = ClipName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            _currentClip.frameRate = FrameRate;
            
            // Initialize curves dictionary
            _curves.Clear();
            InitializeCurves();
            // GetPropertyValue returns a float, so the boxed value is never null and every
            // property path gets an entry, holding 0 when the read failed.
            StoreInitialValues();
            
            OnRecordingStarted?.Invoke();
            Debug.Log($"Started recording: {_currentClip.name}");
        }
        
        private IEnumerator StartRecordingDelayed()
        {
            // Yielding null resumes the coroutine on the next frame, after objects whose Start ran
            // later in the first frame.
            yield return null; // Wait one frame
            SyncWithGamepadMappers();
            StartRecording();
        }
        
        /// <summary>
        /// Searches the scene on each call and calls SyncWithRecorder only on mappers whose
        /// recorder field refers to this instance.
        /// </summary>
        private void SyncWithGamepadMappers()
        {
            GamepadParameterMapper[] mappers = FindObjectsOfType<GamepadParameterMapper>();
            foreach (var mapper in mappers)
            {
                if (mapper.recorder == this)
                {
                    mapper.SyncWithRecorder();
                }
            }
        }
        
        /// <summary>
        /// Does nothing when not recording. The clip is finalized before either event fires, so the
        /// curves are already set when subscribers receive it.
        /// </summary>
        public void StopRecording()
        {
            if (!_isRecording) return;
            
            _isRecording = false;
            FinalizeClip();
            
            OnRecordingStopped?.Invoke();
            OnClipCreated?.Invoke(_currentClip);
            
            Debug.Log($"Stopped recording: {_currentClip.name}");
        }
        
        /// <summary>
        /// Objects with a null GameObject get no curves. Two entries for the same object and
        /// property map to the same key: the later one replaces the curve with another empty one,
        /// and RecordFrame then samples that key once per entry.
        /// </summary>
        private void InitializeCurves()
        {
            foreach (var target in RecordingTargets)
            {
                if (target.GameObject == null) continue;
                
                string targetPath = GetRelativePath(target.GameObject);
                
                foreach (var propertyPath in target.PropertyPaths)
                {
                    string curveKey = targetPath + ":" + propertyPath;
                    _curves[curveKey] = new AnimationCurve();
                }
            }
        }
        
        private void StoreInitialValues()
        {
            foreach (var target in RecordingTargets)
            {
                if (target.GameObject == null) continue;
                
                target.LastValues.Clear();
                foreach (var propertyPath in target.PropertyPaths)
                {
                    object value = GetPropertyValue(target.GameObject, propertyPath);
                    if (value != null)
                    {
                        target.LastValues[propertyPath] = value;
                    }
                }
            }
        }
        
        /// <summary>
        /// Example at FrameRate 30: if updates come at 0.02 s and 0.04 s, the first is skipped and
        /// the second adds keys at 0.04. The next key then needs an elapsed time of at least about
        /// 0.073 s. Frame timing therefore decides key times, not exact multiples of the interval.
        /// </summary>
        private void RecordFrame()
        {
            float currentTime = Time.time - _recordingStartTime;
            float frameInterval = 1f / FrameRate;
            
            if (currentTime - _lastFrameTime < frameInterval) return;
            _lastFrameTime = currentTime;
            
            foreach (var target in RecordingTargets)
            {
                if (target.GameObject == null) continue;
                
                // The path is rebuilt on every sample, so it reflects renames or reparenting
                // during recording. A changed path no longer matches the key created at start, and
                // that property's samples are skipped.
                string targetPath = GetRelativePath(target.GameObject);
                
                foreach (var propertyPath in target.PropertyPaths)
                {
                    object value = GetPropertyValue(target.GameObject, propertyPath);
                    if (value == null) continue;
                    
                    string curveKey = targetPath + ":" + propertyPath;
                    
                    // Only keys created in StartRecording are filled, which is why targets added
                    // during a recording are ignored.
                    if (_curves.ContainsKey(curveKey))
                    {
                        // The value is already a boxed float, so ConvertToFloat returns it
                        // unchanged.
                        float floatValue = ConvertToFloat(value);
                        _curves[curveKey].AddKey(currentTime, floatValue);
                    }
                }
            }
        }
        
        /// <summary>
        /// A curve whose object, component, handler or handler info cannot be resolved is logged
        /// and skipped. The clip then contains only the curves that could be mapped to an
        /// animatable type and property name.
        /// </summary>
        private void FinalizeClip()
        {
            foreach (var kvp in _curves)
            {
                string[] keyParts = kvp.Key.Split(':');
                if (keyParts.Length != 2) continue;
                
                string relativePath = keyParts[0];
                string propertyPath = keyParts[1];
                AnimationCurve curve = kvp.Value;
                
                // Optimize curves (reduce keyframes)
                OptimizeCurve(curve);

                Debug.Log($"[RECORDER] Setting curve: relativePath='{relativePath}', propertyPath='{propertyPath}'");

                string[] pathParts = propertyPath.Split('.');
                if (pathParts.Length < 2) 
                {
                    Debug.LogWarning($"Invalid property path: {propertyPath}");
                    continue;
                }
                string componentName = pathParts[0];
                
                // An empty relative path means the recorder's own GameObject, matching what
                // GetRelativePath returns for it.
                GameObject targetObject = relativePath == "" ? gameObject : transform.Find(relativePath)?.gameObject;
                if (targetObject == null) 
                {
                    Debug.LogWarning($"Target object not found for path: {relativePath}");
                    continue;
                }

                Component component = GetComponentByName(targetObject, componentName);
                if (component == null) 
                {
                    Debug.LogWarning($"Component {componentName} not found on {targetObject.name}");
                    continue;
                }

                // There is no reflection fallback here. Properties sampled through
                // GetStandardPropertyValue on a component without a handler are recorded but not
                // written to the clip.
                IParameterHandler handler = ParameterHandlerRegistry.GetHandler(component);
                if (handler == null)
                {
                    Debug.LogWarning($"No parameter handler found for {component.GetType().Name}");
                    continue;
                }

                // Example: "VisualEffect.BaseColor.x" gives componentName "VisualEffect" and
                // specificProperty "BaseColor.x".
                string specificProperty = string.Join(".", pathParts.Skip(1));
                Type animType = handler.GetAnimationComponentType(component, specificProperty);
                string animPath = handler.GetAnimationPropertyPath(component, specificProperty);
                
                if (animType == null || string.IsNullOrEmpty(animPath))
                {
                    Debug.LogWarning($"Handler could not provide animation info for {propertyPath}");
                    continue;
                }

                Debug.Log($"[RECORDER] Using animation path: {animPath} on {animType.Name}");
                // SetCurve binds the curve to the object at relativePath, the component type
                // animType and the property name animPath returned by the handler.
                _currentClip.SetCurve(relativePath, animType, animPath, curve);
            }
        }

        /// <summary>
        /// Check if the component is a volume component type
        /// </summary>
        private bool IsVolumeProperty(string componentName)
        {
            // Matches exact, case-sensitive simple type names: "Bloom" is true, while "bloom" and
            // namespace-qualified names are false.
            return new[] { "Bloom", "ChromaticAberration", "ColorAdjustments", "ColorCurves", 
                          "DepthOfField", "Exposure", "FilmGrain", "LensDistortion", "LiftGammaGain", 
                          "MotionBlur", "PaniniProjection", "Tonemapping", "Vignette", "WhiteBalance",
                          "ShadowsMidtonesHighlights", "SplitToning", "ChannelMixer",
                          // Additional Volume components
                          "Fog", "VolumetricFog", "VisualEnvironment", "HDRISky", "GradientSky", 
                          "PhysicallyBasedSky", "GlobalIllumination", "ScreenSpaceAmbientOcclusion",
                          "ScreenSpaceReflection", "ContactShadows" }
                          .Contains(componentName);
        }
        
        /// <summary>
        /// Find the index of a volume component in the profile
        /// </summary>
        private int GetVolumeComponentIndex(VolumeProfile profile, string componentName)
        {
            // Returns the index of the first component whose runtime type's simple name equals
            // componentName, skipping null entries. Returns -1 when there is no match.
            for (int i = 0; i < profile.components.Count; i++)
            {
                if (profile.components[i] != null && 
                    profile.components[i].GetType().Name == componentName)
                {
                    return i;
                }
            }
            return -1;
        }
        
        /// <summary>
        /// Builds a slash-separated path from just below this object down to the target. For
        /// example, a child "Arm" under "Body" under the recorder gives "Body/Arm", and the
        /// recorder itself gives "".
        /// </summary>
        private string GetRelativePath(GameObject target)
        {
            if (target == gameObject) return "";
            
            string path = target.name;
            Transform parent = target.transform.parent;
            
            // The loop stops at the recorder's object. For a target outside this hierarchy it
            // climbs to the scene root and includes the root's name.
            while (parent != null && parent.gameObject != gameObject)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            
            return path;
        }
        
        /// <summary>
        /// Reads one value as a float. A property path needs at least "Component.property", and
        /// every failure returns 0, so a failed read cannot be told apart from a real 0.
        /// </summary>
        private float GetPropertyValue(GameObject gameObject, string propertyPath)
        {
            Debug.Log($"[RECORDER] Getting property value for: {propertyPath} on {gameObject.name}");
            
            string[] parts = propertyPath.Split('.');
            if (parts.Length < 2) 
            {
                Debug.LogWarning($"[RECORDER] Invalid property path format: {propertyPath}");
                return 0f;
            }
            
            string componentName = parts[0];
            // Example: "Transform.position.y" gives the component "Transform" and the remaining
            // chain "position.y".
            string specificProperty = string.Join(".", parts.Skip(1));
            
            Debug.Log($"[RECORDER] Component: {componentName}, Property: {specificProperty}");
            
            // Get component
            Component component = GetComponentByName(gameObject, componentName);
            if (component == null) 
            {
                Debug.LogWarning($"[RECORDER] Component {componentName} not found on {gameObject.name}");
                return 0f;
            }
            
            Debug.Log($"[RECORDER] Found component: {component.GetType().Name}");
            
            // Check if there's a specific parameter handler for this component
            IParameterHandler handler = ParameterHandlerRegistry.GetHandler(component);
            if (handler != null)
            {
                Debug.Log($"[RECORDER] Using parameter handler: {handler.GetType().Name}");
                
                // A handler that does not support the property does not end the lookup; control
                // falls through to reflection below.
                if (handler.IsPropertySupported(component, specificProperty))
                {
                    float value = handler.GetValue(component, specificProperty);
                    Debug.Log($"[RECORDER] Handler returned value: {value}");
                    return value;
                }
                else
                {
                    Debug.LogWarning($"[RECORDER] Handler says property '{specificProperty}' not supported");
                }
            }
            else
            {
                Debug.LogWarning($"[RECORDER] No parameter handler found for {component.GetType().Name}");
            }
            
            // Fallback to original implementation for backwards compatibility
            Debug.Log("[RECORDER] Falling back to standard property access");
            return GetStandardPropertyValue(component, specificProperty);
        }
        
        /// <summary>
        /// Get a value from a VisualEffectAsset property using the VFX API
        /// Note: This method is now deprecated, use VFXParameterHandler instead
        /// </summary>
        private float GetVisualEffectValue(VisualEffect vfx, string propertyName)
        {
            // Reads an exposed VFX parameter by trying float, int, bool, then Vector2, Vector3 and
            // Vector4 in that order. Vectors collapse to their magnitude, bools to 1 or 0, and any
            // exception gives 0.
            if (vfx == null)
            {
                Debug.LogWarning("VisualEffect component is null");
                return 0f;
            }
            
            try
            {
                // Check if the property exists as a field and get its value
                if (vfx.HasFloat(propertyName))
                {
                    float floatValue = vfx.GetFloat(propertyName);
                    Debug.Log($"VFX Float property {propertyName} = {floatValue}");
                    return floatValue;
                }
                else if (vfx.HasInt(propertyName))
                {
                    int intValue = vfx.GetInt(propertyName);
                    Debug.Log($"VFX Int property {propertyName} = {intValue}");
                    return intValue;
                }
                else if (vfx.HasBool(propertyName))
                {
                    bool boolValue = vfx.GetBool(propertyName);
                    Debug.Log($"VFX Bool property {propertyName} = {boolValue}");
                    return boolValue ? 1f : 0f;
                }
                else if (vfx.HasVector2(propertyName))
                {
                    Vector2 vec2Value = vfx.GetVector2(propertyName);
                    Debug.Log($"VFX Vector2 property {propertyName} = {vec2Value} (returning magnitude)");
                    return vec2Value.magnitude;
                }
                else if (vfx.HasVector3(propertyName))
                {
                    Vector3 vec3Value = vfx.GetVector3(propertyName);
                    Debug.Log($"VFX Vector3 property {propertyName} = {vec3Value} (returning magnitude)");
                    return vec3Value.magnitude;
                }
                else if (vfx.HasVector4(propertyName))
                {
                    Vector4 vec4Value = vfx.GetVector4(propertyName);
                    Debug.Log($"VFX Vector4 property {propertyName} = {vec4Value} (returning magnitude)");
                    return vec4Value.magnitude;
                }
                else
                {
                    // When the name matches no type, the asset's exposed parameters are logged to
                    // show which names exist.
                    Debug.LogWarning($"VFX property '{propertyName}' not found. Available properties:");
                    
                    // List available exposed properties for debugging
                    if (vfx.visualEffectAsset != null)
                    {
                        var exposedProperties = new List<VFXExposedProperty>();
                        vfx.visualEffectAsset.GetExposedProperties(exposedProperties);
                        foreach (var prop in exposedProperties)
                        {
                            Debug.Log($"  - {prop.name} ({prop.type})");
                        }
                    }
                    
                    return 0f;
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Error getting VFX property {propertyName}: {ex.Message}");
                return 0f;
            }
        }
        
        /// <summary>
        /// Original implementation for standard Unity components
        /// </summary>
        private float GetStandardPropertyValue(Component component, string propertyPath)
        {
            // Walks the dot-separated chain by reflection, hop by hop. For "position.y" on a
            // Transform, the public property position gives a Vector3 and its public field y gives
            // a float, which is then converted.
            try
            {
                object current = component;
                string[] fields = propertyPath.Split('.');
                
                foreach (string field in fields)
                {
                    if (current == null) 
                    {
                        Debug.LogWarning($"Null object encountered while accessing {field}");
                        return 0f;
                    }
                    
                    Type type = current.GetType();
                    
                    // Try for property first
                    PropertyInfo property = type.GetProperty(field, BindingFlags.Public | BindingFlags.Instance);
                    // Public instance properties are tried before fields of the same name, and
                    // write-only properties are passed over.
                    if (property != null && property.CanRead)
                    {
                        current = property.GetValue(current);
                        continue;
                    }
                    
                    // If no property found, try for field
                    FieldInfo fieldInfo = type.GetField(field, BindingFlags.Public | BindingFlags.Instance);
                    if (fieldInfo != null)
                    {
                        current = fieldInfo.GetValue(current);
                        continue;
                    }
                    
                    // An unknown member logs every public property and field on the current type,
                    // then returns 0.
                    Debug.LogWarning($"Property/Field '{field}' not found on {type.Name}");
                    // Debug: Print available properties and fields
                    var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                    var fieldsArray = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
                    Debug.Log($"Available properties on {type.Name}:");
                    foreach (var p in props)
                    {
                        Debug.Log($"  - {p.Name} ({p.PropertyType.Name})");
                    }
                    Debug.Log($"Available fields on {type.Name}:");
                    foreach (var f in fieldsArray)
                    {
                        Debug.Log($"  - {f.Name} ({f.FieldType.Name})");
                    }
                    return 0f;
                }
                
                if (current == null) return 0f;
                return ConvertToFloat(current);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error getting standard property {component.GetType().Name}.{propertyPath}: {ex.Message}");
                return 0f;
            }
        }
        
        /// <summary>
        /// Reduces supported types to one number in the order checked. For example, a Vector3 (3,
        /// 4, 0) becomes 5, true becomes 1, and a Color becomes its grayscale. Other types log a
        /// warning and return 0.
        /// </summary>
        private float ConvertToFloat(object value)
        {
            if (value == null) return 0f;
            
            if (value is float f) return f;
            if (value is int i) return i;
            if (value is bool b) return b ? 1f : 0f;
            if (value is double d) return (float)d;
            if (value is Vector2 v2) return v2.magnitude;
            if (value is Vector3 v3) return v3.magnitude;
            if (value is Vector4 v4) return v4.magnitude;
            if (value is Color color) return color.grayscale;
            
            Debug.LogWarning($"Cannot convert {value.GetType().Name} to float, returning 0");
            return 0f;
        }
        
        /// <summary>
        /// Resolves a type name to a component on the object. Returns null, with a warning, when
        /// nothing matches.
        /// </summary>
        private Component GetComponentByName(GameObject gameObject, string componentName)
        {
            // Common component lookups
            switch (componentName)
            {
                // The named cases use GetComponent, which also returns subclasses, so "Renderer"
                // finds a MeshRenderer.
                case "Transform": return gameObject.transform;
                case "Light": return gameObject.GetComponent<Light>();
                case "Camera": return gameObject.GetComponent<Camera>();
                case "AudioSource": return gameObject.GetComponent<AudioSource>();
                case "Renderer": return gameObject.GetComponent<Renderer>();
                case "VisualEffect": return gameObject.GetComponent<VisualEffect>();
                // Other names must equal the component's simple runtime type name exactly, and the
                // first match in component order wins.
                default:
                    // Try to find any component with matching type name
                    Component[] components = gameObject.GetComponents<Component>();
                    foreach (Component comp in components)
                    {
                        if (comp.GetType().Name == componentName)
                            return comp;
                    }
                    Debug.LogWarning($"Component type {componentName} not found on {gameObject.name}");
                    return null;
            }
        }
        
        /// <summary>
        /// Maps the first segment of a path to a Type and falls back to Transform when nothing
        /// matches.
        /// </summary>
        private Type GetComponentType(string propertyPath)
        {
            string componentName = propertyPath.Split('.')[0];
            switch (componentName)
            {
                case "Transform": return typeof(Transform);
                case "Rigidbody": return typeof(Rigidbody);
                case "Renderer": return typeof(Renderer);
                case "Light": return typeof(Light);
                case "Camera": return typeof(Camera);
                case "VisualEffect": return typeof(VisualEffect);
                default: 
                    // Type.GetType with a name that is not assembly-qualified only searches the
                    // calling assembly and the core library, so this lookup returns null for many
                    // types.
                    Type foundType = Type.GetType("UnityEngine." + componentName);
                    if (foundType != null) return foundType;
                    
                    return typeof(Transform);
            }
        }
        
        /// <summary>
        /// Examples: "Light.color.r" gives "color", "VisualEffect.A.B" keeps "A.B", and a path
        /// without a dot is returned as is.
        /// </summary>
        private string GetPropertyName(string propertyPath)
        {
            string[] parts = propertyPath.Split('.');
            if (parts.Length >= 2)
            {
                // For VisualEffect, keep the full property name after "VisualEffect."
                if (parts[0] == "VisualEffect")
                {
                    return string.Join(".", parts.Skip(1));
                }
                return parts[1];
            }
            return propertyPath;
        }
        
        /// <summary>
        /// Removes each inner key whose value approximately equals both neighbours, keeping the
        /// first and last key. Values are compared only by value, not by time or tangents. Curves
        /// with fewer than three keys are left unchanged.
        /// </summary>
        private void OptimizeCurve(AnimationCurve curve)
        {
            // Remove redundant keyframes
            for (int i = curve.keys.Length - 2; i > 0; i--)
            {
                // Walking backwards means a removal at i only shifts keys after it. The next step,
                // at i-1, then compares against the key that moved into slot i. For example,
                // values 5,5,5,5 lose index 2 and then index 1, leaving 5,5.
                Keyframe prev = curve.keys[i - 1];
                Keyframe current = curve.keys[i];
                Keyframe next = curve.keys[i + 1];
                
                if (Mathf.Approximately(prev.value, current.value) && 
                    Mathf.Approximately(current.value, next.value))
                {
                    curve.RemoveKey(i);
                }
            }
        }
        
        // Public API for runtime management
        public void AddRecordingTarget(GameObject target, List<string> properties)
        {
            // Copies the property list, so later changes to the caller's list do not affect the
            // target.
            RecordingTarget newTarget = new RecordingTarget
            {
                GameObject = target,
                PropertyPaths = new List<string>(properties)
            };
            RecordingTargets.Add(newTarget);
        }
        
        public void RemoveRecordingTarget(GameObject target)
        {
            // Removes every entry for the object. If called during a recording, that object's
            // curves stay in _curves with the keys gathered so far and are still written on stop.
            RecordingTargets.RemoveAll(rt => rt.GameObject == target);
        }
        
        public bool IsRecording => _isRecording;
        
        /// <summary>
        /// Seconds since StartRecording in game time, or 0 when not recording.
        /// </summary>
        public float RecordingTime => _isRecording ? Time.time - _recordingStartTime : 0f;
    }
}
