/*
 * Reads, writes and lists the float-valued parameters of the effects in a Volume's profile,
 * addressed by paths of the form "Effect.parameter" with an optional third channel part. Each
 * path-taking method casts the component to Volume and rejects a missing profile. It then splits
 * the path and finds the effect through GetVolumeComponent, fetching the parameter object through
 * a public instance field of that name. Reads and writes then go through the parameter's "value"
 * property, via the float conversion and channel helpers for Vector2, Vector3, Vector4 and Color
 * values. The handler keeps no state of its own, and failures are logged and turned into a default
 * result rather than thrown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Velocity.Code.EditorTools
{
    /// <summary>
    /// Handler for HDRP Volume components and their volume parameters
    /// </summary>
    public class HDRPVolumeParameterHandler : IParameterHandler
    {
        /// <summary>
        /// Matches Volume and any type derived from it, so the registry hands every Volume to this
        /// handler.
        /// </summary>
        public bool CanHandle(Component component)
        {
            return component is Volume;
        }

        public bool IsPropertySupported(Component component, string propertyPath)
        {
            var volume = component as Volume;
            // A Volume without a profile has no effects, so no path on it can resolve.
            if (volume == null || volume.profile == null) return false;

            try
            {
                // Property path format: "EffectName.parameterName" or "EffectName.parameterName.subProperty"
                var parts = propertyPath.Split('.');
                // A bare effect name such as "Bloom" splits into one part and is rejected; parts
                // after the third are ignored, so "Bloom.tint.r.extra" is read as channel "r".
                if (parts.Length < 2) return false;

                string effectName = parts[0];
                string parameterName = parts[1];
                string subProperty = parts.Length > 2 ? parts[2] : null;

                // Find the volume component
                VolumeComponent volumeComponent = GetVolumeComponent(volume, effectName);
                // The effect name is compared with the short type name of each profile entry, so
                // it must match exactly, including case.
                if (volumeComponent == null) return false;

                // Find the parameter field
                var field = volumeComponent.GetType().GetField(parameterName, 
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                
                // Only public instance fields are found; a parameter exposed as a property or
                // private field gives null here and the path is unsupported.
                if (field != null)
                {
                    var parameter = field.GetValue(volumeComponent);
                    // A sub-property must be one of the channels listed for the parameter's value,
                    // so "Bloom.intensity.q" and "Bloom.tint.q" are unsupported.
                    var channels = new List<string>();
                    // With an empty base path the channel names come out with a leading dot, for
                    // example ".r", ".g", ".b", ".a" for a Color parameter.
                    AddSubProperties(channels, "", parameter);
                    // For "Bloom.tint.r" with a Color tint, "r" becomes ".r", which is in the
                    // list, so the path passes; a path without a channel only needs the field to
                    // hold a volume parameter.
                    return IsValidVolumeParameter(parameter, subProperty) && (subProperty == null || channels.Contains("." + subProperty));
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure makes the property count as unsupported rather than
                // propagating.
                Debug.LogWarning($"Error checking property support for '{propertyPath}': {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Resolves the path the same way as IsPropertySupported, then reads the parameter's value
        /// as a float.
        /// </summary>
        public float GetValue(Component component, string propertyPath)
        {
            var volume = component as Volume;
            // Every failure path returns 0, which callers cannot tell apart from a parameter whose
            // value really is 0.
            if (volume == null || volume.profile == null) return 0f;

            try
            {
                var parts = propertyPath.Split('.');
                if (parts.Length < 2) return 0f;

                string effectName = parts[0];
                string parameterName = parts[1];
                string subProperty = parts.Length > 2 ? parts[2] : null;

                VolumeComponent volumeComponent = GetVolumeComponent(volume, effectName);
                if (volumeComponent == null) return 0f;

                var field = volumeComponent.GetType().GetField(parameterName, 
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (field != null)
                {
                    var parameter = field.GetValue(volumeComponent);
                    // A null subProperty reads the whole value through ConvertToFloat; otherwise a
                    // single channel is read.
                    return ExtractFloatValue(parameter, subProperty);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"Failed to get HDRP Volume value '{propertyPath}': {ex.Message}");
            }

            return 0f;
        }

        /// <summary>
        /// Writes one float into the parameter at the path; nothing is returned, and failures only
        /// log a warning.
        /// </summary>
        public void SetValue(Component component, string propertyPath, float value)
        {
            var volume = component as Volume;
            if (volume == null || volume.profile == null) return;

            try
            {
                var parts = propertyPath.Split('.');
                if (parts.Length < 2) return;

                string effectName = parts[0];
                string parameterName = parts[1];
                string subProperty = parts.Length > 2 ? parts[2] : null;

                VolumeComponent volumeComponent = GetVolumeComponent(volume, effectName);
                if (volumeComponent == null) return;

                var field = volumeComponent.GetType().GetField(parameterName, 
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (field != null)
                {
                    // GetValue on the field returns the parameter object that the component holds.
                    var parameter = field.GetValue(volumeComponent);
                    // SetFloatValue writes the new value and override flag into that object and
                    // returns it, or null if it could not.
                    var newValue = SetFloatValue(parameter, subProperty, value);
                    
                    if (newValue != null)
                    {
                        // The object written back is the same parameter SetFloatValue changed, so
                        // the field ends up holding the updated parameter.
                        field.SetValue(volumeComponent, newValue);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the path so a bad binding can be traced from the
                // console.
                Debug.LogWarning($"Failed to set HDRP Volume value '{propertyPath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Builds every path this handler can drive on the given Volume, in profile order, for use
        /// by selection UI or validation.
        /// </summary>
        public string[] GetSupportedProperties(Component component)
        {
            var volume = component as Volume;
            
            if (volume == null)
            {
                Debug.LogWarning("Component is not a Volume");
                // Both early exits return an empty array instead of null, so callers can enumerate
                // the result directly.
                return new string[0];
            }
            
            if (volume.profile == null)
            {
                Debug.LogWarning("Volume profile is null - make sure to assign a Volume Profile to your Volume component");
                return new string[0];
            }

            // Filled as fields are examined, so a failure part way through still returns what was
            // found before it.
            var properties = new List<string>();
            
            try
            {
                // Iterate through all volume components in the profile
                Debug.Log($"Volume profile has {volume.profile.components.Count} components");
                
                // Entries are visited in profile order, which is also the index order
                // GetAnimationPropertyPath uses for the same effects.
                foreach (var volumeComponent in volume.profile.components)
                {
                    // Null entries are skipped here just as GetVolumeComponent skips them when
                    // resolving paths.
                    if (volumeComponent == null) 
                    {
                        Debug.LogWarning("Found null volume component in profile");
                        continue;
                    }

                    // The short type name becomes the first path part, matching the comparison
                    // GetVolumeComponent makes.
                    string componentName = volumeComponent.GetType().Name;
                    Debug.Log($"Processing volume component: {componentName}");

                    // Get all public instance fields that may be volume parameters
                    var fields = volumeComponent.GetType().GetFields(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    Debug.Log($"Found {fields.Length} public fields in {componentName}");

                    // Public fields that do not hold a volume parameter are filtered out by
                    // IsValidVolumeParameter below.
                    foreach (var field in fields)
                    {
                        // A per-field try lets one field that throws be skipped without losing the
                        // rest of the effect's fields.
                        try
                        {
                            var value = field.GetValue(volumeComponent);
                            Debug.Log($"Field {field.Name}: type={field.FieldType.Name}, value type={value?.GetType().Name ?? "null"}");
                            
                            if (IsValidVolumeParameter(value, null))
                            {
                                // For example a field "intensity" on an effect type "Bloom" yields
                                // "Bloom.intensity".
                                string propertyPath = $"{componentName}.{field.Name}";
                                properties.Add(propertyPath);
                                Debug.Log($"✓ Added property: {propertyPath}");
                                
                                // Add sub-properties for complex types
                                AddSubProperties(properties, propertyPath, value);
                            }
                            else
                            {
                                Debug.Log($"✗ Skipped {field.Name} - not a valid volume parameter");
                            }
                        }
                        catch (Exception fieldEx)
                        {
                            Debug.LogWarning($"Error processing field {field.Name} in {componentName}: {fieldEx.Message}");
                        }
                    }
                }
                
                Debug.Log($"Total properties found: {properties.Count}");
                
                // An empty result is warned about but still returned as an empty array.
                if (properties.Count == 0)
                {
                    Debug.LogWarning("No properties found! Make sure your Volume Profile has effects added and enabled.");
                }
            }
            catch (Exception ex)
            {
                // The outer catch logs the stack trace and keeps whatever paths were already
                // collected.
                Debug.LogError($"Failed to get HDRP Volume properties: {ex.Message}\n{ex.StackTrace}");
            }

            return properties.ToArray();
        }

        public string GetDisplayName(Component component, string propertyPath)
        {
            // Only prefixes the path, for example "Bloom.intensity" becomes
            // "HDRP.Bloom.intensity".
            return $"HDRP.{propertyPath}";
        }

        /// <summary>
        /// Find a volume component by name in the volume's profile
        /// </summary>
        private VolumeComponent GetVolumeComponent(Volume volume, string effectName)
        {
            // Returns the first entry whose type name matches, so if two entries share a type name
            // the later one cannot be addressed.
            foreach (var component in volume.profile.components)
            {
                if (component != null && component.GetType().Name == effectName)
                {
                    return component;
                }
            }
            return null;
        }

        /// <summary>
        /// Check if an object is a valid volume parameter
        /// </summary>
        private bool IsValidVolumeParameter(object parameter, string subProperty)
        {
            // A null field value is treated as not a parameter.
            if (parameter == null) 
            {
                Debug.Log("Parameter is null");
                return false;
            }

            // The runtime type is checked, not the declared field type, so a field declared as a
            // base type still qualifies by what it holds.
            var type = parameter.GetType();
            Debug.Log($"Checking parameter type: {type.FullName}");
            
            // Check if it's any volume parameter (inherits from VolumeParameter)
            if (typeof(VolumeParameter).IsAssignableFrom(type))
            {
                // Any subclass of VolumeParameter passes here, which covers the parameter types
                // listed in the generic check below as well.
                Debug.Log($"✓ {type.Name} is a VolumeParameter");
                return true;
            }
            
            // Also check for generic parameter types
            if (type.IsGenericType)
            {
                // Reached only for generic types that are not VolumeParameter subclasses; each is
                // compared against the listed types both as a definition and directly.
                var genericTypeDef = type.GetGenericTypeDefinition();
                
                // Check for known volume parameter types
                var knownTypes = new[] { 
                    typeof(FloatParameter), typeof(IntParameter), typeof(BoolParameter), 
                    typeof(Vector2Parameter), typeof(Vector3Parameter), typeof(Vector4Parameter), 
                    typeof(ColorParameter)
                };
                
                foreach (var knownType in knownTypes)
                {
                    if (genericTypeDef == knownType || type == knownType)
                    {
                        Debug.Log($"✓ {type.Name} matches known parameter type {knownType.Name}");
                        return true;
                    }
                }
            }

            // Plain values such as bools or strings on the effect end here and are excluded.
            Debug.Log($"✗ {type.Name} is not a recognized volume parameter type");
            return false;
        }

        /// <summary>
        /// Extract float value from a volume parameter
        /// </summary>
        private float ExtractFloatValue(object parameter, string subProperty)
        {
            // Both reading helpers go through a property literally named "value", looked up by
            // reflection on the runtime type.
            if (parameter == null) return 0f;

            try
            {
                var type = parameter.GetType();
                var valueProp = type.GetProperty("value");
                if (valueProp == null) 
                {
                    Debug.LogWarning($"No 'value' property found on {type.Name}");
                    return 0f;
                }

                var value = valueProp.GetValue(parameter);
                // A null value, such as an unset reference-typed parameter, reads as 0.
                if (value == null) return 0f;

                // Handle direct float values
                if (string.IsNullOrEmpty(subProperty))
                {
                    // Without a channel the whole value is converted, so a Vector or Color value
                    // with no channel reads as 0 through ConvertToFloat's default case.
                    return ConvertToFloat(value);
                }

                // Handle sub-properties (e.g., Vector2.x, Vector3.y, Color.r)
                return GetSubPropertyValue(value, subProperty);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"Error extracting float value: {ex.Message}");
                return 0f;
            }
        }

        /// <summary>
        /// Set float value to a volume parameter
        /// </summary>
        private object SetFloatValue(object parameter, string subProperty, float newValue)
        {
            if (parameter == null) return null;

            try
            {
                // Mirrors ExtractFloatValue but returns the changed parameter object, or null to
                // tell SetValue to skip its write-back.
                var type = parameter.GetType();
                var valueProp = type.GetProperty("value");
                // A read-only value property cannot take the new value, so the write is abandoned.
                if (valueProp == null || !valueProp.CanWrite) return null;

                var currentValue = valueProp.GetValue(parameter);
                // The current value supplies both the target type and the untouched channels of a
                // composite value.
                if (currentValue == null) return null;

                object newValueTyped;
                if (!string.IsNullOrEmpty(subProperty))
                {
                    // Builds a new struct with one channel replaced, for example Vector3 (1, 2, 3)
                    // with "y" set to 5 gives (1, 5, 3).
                    newValueTyped = SetSubPropertyValue(currentValue, subProperty, newValue);
                }
                else
                {
                    // Whole values are converted to the value's runtime type, so an int parameter
                    // set to 2.6 receives 3.
                    newValueTyped = ConvertFromFloat(newValue, currentValue.GetType());
                }

                // Set the value back to the parameter and turn its override on, since the volume
                // ignores a parameter whose override is off
                valueProp.SetValue(parameter, newValueTyped);
                // The null-conditional call leaves types without an overrideState property
                // unchanged instead of throwing.
                type.GetProperty("overrideState")?.SetValue(parameter, true);
                // Returning the same object lets SetValue store it back into the effect's field.
                return parameter;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"Error setting float value: {ex.Message}");
                // Any failure, including a value the property rejects, reports null so nothing is
                // written back.
                return null;
            }
        }

        /// <summary>
        /// Add sub-properties for complex volume parameter types
        /// </summary>
        private void AddSubProperties(List<string> properties, string basePath, object parameter)
        {
            // Adds one path per channel of the parameter's current value; scalar values add
            // nothing, so they only accept channel-free paths.
            if (parameter == null) return;

            try
            {
                var type = parameter.GetType();
                var valueProp = type.GetProperty("value");
                if (valueProp == null) return;

                var value = valueProp.GetValue(parameter);
                if (value == null) return;

                // Add sub-properties based on the value type
                if (value is Vector2)
                {
                    // Each channel path is the base path plus a dot and the channel letter, for
                    // example "Effect.center.x".
                    properties.Add($"{basePath}.x");
                    properties.Add($"{basePath}.y");
                    Debug.Log($"Added Vector2 sub-properties for {basePath}");
                }
                else if (value is Vector3)
                {
                    properties.Add($"{basePath}.x");
                    properties.Add($"{basePath}.y");
                    properties.Add($"{basePath}.z");
                    Debug.Log($"Added Vector3 sub-properties for {basePath}");
                }
                else if (value is Vector4)
                {
                    properties.Add($"{basePath}.x");
                    properties.Add($"{basePath}.y");
                    properties.Add($"{basePath}.z");
                    properties.Add($"{basePath}.w");
                    Debug.Log($"Added Vector4 sub-properties for {basePath}");
                }
                else if (value is Color)
                {
                    properties.Add($"{basePath}.r");
                    properties.Add($"{basePath}.g");
                    properties.Add($"{basePath}.b");
                    properties.Add($"{basePath}.a");
                    Debug.Log($"Added Color sub-properties for {basePath}");
                }
            }
            catch (Exception ex)
            {
                // Failures here only drop the channel paths; the base path added by the caller
                // stays in the list.
                Debug.LogWarning($"Error adding sub-properties for {basePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Get sub-property value (e.g., Vector2.x, Color.r)
        /// </summary>
        private float GetSubPropertyValue(object value, string subProperty)
        {
            // Pattern matching on the boxed value picks the struct type; a channel letter that
            // type lacks reads as 0.
            switch (value)
            {
                case Vector2 v2:
                    return subProperty switch
                    {
                        "x" => v2.x,
                        "y" => v2.y,
                        _ => 0f
                    };
                case Vector3 v3:
                    return subProperty switch
                    {
                        "x" => v3.x,
                        "y" => v3.y,
                        "z" => v3.z,
                        _ => 0f
                    };
                case Vector4 v4:
                    return subProperty switch
                    {
                        "x" => v4.x,
                        "y" => v4.y,
                        "z" => v4.z,
                        "w" => v4.w,
                        _ => 0f
                    };
                case Color color:
                    return subProperty switch
                    {
                        "r" => color.r,
                        "g" => color.g,
                        "b" => color.b,
                        "a" => color.a,
                        _ => 0f
                    };
                default:
                    // Values of other types have no channels here and read as 0.
                    return 0f;
            }
        }

        /// <summary>
        /// Set sub-property value
        /// </summary>
        private object SetSubPropertyValue(object value, string subProperty, float newValue)
        {
            // Structs are copied, so every case builds and returns a new value instead of changing
            // the boxed one in place.
            switch (value)
            {
                case Vector2 v2:
                    return subProperty switch
                    {
                        "x" => new Vector2(newValue, v2.y),
                        "y" => new Vector2(v2.x, newValue),
                        _ => v2
                    };
                case Vector3 v3:
                    return subProperty switch
                    {
                        "x" => new Vector3(newValue, v3.y, v3.z),
                        "y" => new Vector3(v3.x, newValue, v3.z),
                        "z" => new Vector3(v3.x, v3.y, newValue),
                        _ => v3
                    };
                case Vector4 v4:
                    return subProperty switch
                    {
                        "x" => new Vector4(newValue, v4.y, v4.z, v4.w),
                        "y" => new Vector4(v4.x, newValue, v4.z, v4.w),
                        "z" => new Vector4(v4.x, v4.y, newValue, v4.w),
                        "w" => new Vector4(v4.x, v4.y, v4.z, newValue),
                        _ => v4
                    };
                case Color color:
                    return subProperty switch
                    {
                        "r" => new Color(newValue, color.g, color.b, color.a),
                        "g" => new Color(color.r, newValue, color.b, color.a),
                        "b" => new Color(color.r, color.g, newValue, color.a),
                        "a" => new Color(color.r, color.g, color.b, newValue),
                        _ => color
                    };
                default:
                    // Unknown types and unknown channel letters return the value unchanged, and
                    // SetFloatValue still writes it back and turns the override on.
                    return value;
            }
        }

        /// <summary>
        /// Convert any numeric type to float
        /// </summary>
        private float ConvertToFloat(object value)
        {
            // For example int 3 gives 3f and bool true gives 1f; a double is narrowed to float
            // precision.
            switch (value)
            {
                case float f: return f;
                case int i: return i;
                case double d: return (float)d;
                case bool b: return b ? 1f : 0f;
                // Enums, vectors, colors and other types all read as 0.
                default: return 0f;
            }
        }

        /// <summary>
        /// Convert float back to original type
        /// </summary>
        private object ConvertFromFloat(float value, Type targetType)
        {
            // Only the first matching type applies; the checks mirror the cases in ConvertToFloat.
            if (targetType == typeof(float)) return value;
            // Rounded to the nearest integer, so 2.6 becomes 3 and 2.4 becomes 2.
            if (targetType == typeof(int)) return Mathf.RoundToInt(value);
            if (targetType == typeof(double)) return (double)value;
            // Strictly greater than 0.5 means true, so 0.5 itself gives false and 0.51 gives true.
            if (targetType == typeof(bool)) return value > 0.5f;
            // For any other type the float is passed on unchanged.
            return value;
        }

        /// <summary>
        /// Get the component type used for animation bindings of HDRP volume parameters
        /// </summary>
        public Type GetAnimationComponentType(Component component, string propertyPath)
        {
            // Bindings always target the Volume itself, which is why the path built in
            // GetAnimationPropertyPath starts from its profile field.
            return typeof(Volume);
        }

        /// <summary>
        /// Convert our property path to HDRP animation property path
        /// </summary>
        public string GetAnimationPropertyPath(Component component, string propertyPath)
        {
            // Returns null whenever a binding path cannot be built, so callers must check before
            // creating a binding.
            var volume = component as Volume;
            if (volume == null || volume.profile == null) return null;

            try
            {
                var parts = propertyPath.Split('.');
                // The same splitting rules as the other methods apply, so "Bloom" alone gives no
                // path.
                if (parts.Length < 2) return null;

                string effectName = parts[0];
                // A channel follows the parameter's value, so "Bloom.tint.r" gives "tint.value.r".
                string parameterName = parts[1];
                // The leading dot is added here so a path without a channel ends at ".value" with
                // nothing after it.
                string channel = parts.Length > 2 ? "." + parts[2] : "";

                // Find the effect index in the profile
                for (int i = 0; i < volume.profile.components.Count; i++)
                {
                    // The index counts null entries too, so it matches the entry's position in the
                    // profile's serialized array.
                    var profileComponent = volume.profile.components[i];
                    // For "Bloom.tint.r" with Bloom at position 2 the result is
                    // "profile.components.Array.data[2].tint.value.r".
                    if (profileComponent != null && profileComponent.GetType().Name == effectName)
                    {
                        // HDRP volume profile animation path format: "profile.components.Array.data[0].parameterName.value.channel"
                        return $"profile.components.Array.data[{i}].{parameterName}.value{channel}";
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"Failed to get animation property path for '{propertyPath}': {ex.Message}");
            }

            // Also reached when no profile entry has the requested type name.
            return null;
        }
    }
}
