using UnityEngine;
using UnityEngine.VFX;
using System.Collections.Generic;
using System.Linq;

namespace Velocity.Code.EditorTools
{
    /// <summary>
    /// Parameter handler for Unity Visual Effects Graph components
    /// Supports recording VFX exposed parameters and properties
    /// </summary>
    public class VFXParameterHandler : IParameterHandler
    {
        private readonly List<string> knownParameters = new List<string>();

        /// <summary>
        /// Check if this handler can handle VisualEffect components
        /// </summary>
        public bool CanHandle(Component component)
        {
            return component is VisualEffect;
        }
        
        /// <summary>
        /// Check if a VFX property is supported (exposed parameter or vector component of one)
        /// </summary>
        public bool IsPropertySupported(Component component, string propertyPath)
        {
            VisualEffect vfx = component as VisualEffect;
            if (vfx == null) return false;
            
            // Accepts an exposed float, int or bool name, or "Name.axis" where the axis exists on
            // that vector; a vector has no single value to read or write. Any exception from the
            // lookups counts as unsupported.
            try
            {
                // Check if it's an exposed property (most common for control)
                return vfx.HasFloat(propertyPath) || 
                       vfx.HasInt(propertyPath) || 
                       vfx.HasBool(propertyPath) ||
                       // Handle vector component properties (like BaseColor.x, BaseColor.y, etc.)
                       IsVectorSubProperty(vfx, propertyPath);
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Get VFX property value
        /// </summary>
        public float GetValue(Component component, string propertyPath)
        {
            VisualEffect vfx = component as VisualEffect;
            if (vfx == null) return 0f;
            
            try
            {
                // Handle vector component properties (like BaseColor.x, BaseColor.y, etc.)
                if (propertyPath.Contains('.'))
                {
                    // Any dotted path is read as "Name.axis" using only the first two parts. An
                    // axis the vector lacks, or a base name that is not a vector, gives 0 and
                    // never reaches the scalar lookups below.
                    string[] parts = propertyPath.Split('.');
                    string baseName = parts[0];
                    string componentAxis = parts[1];
                    
                    if (vfx.HasVector2(baseName))
                    {
                        Vector2 vec2 = vfx.GetVector2(baseName);
                        switch (componentAxis)
                        {
                            case "x": return vec2.x;
                            case "y": return vec2.y;
                            default: return 0f;
                        }
                    }
                    else if (vfx.HasVector3(baseName))
                    {
                        Vector3 vec3 = vfx.GetVector3(baseName);
                        switch (componentAxis)
                        {
                            case "x": return vec3.x;
                            case "y": return vec3.y;
                            case "z": return vec3.z;
                            default: return 0f;
                        }
                    }
                    else if (vfx.HasVector4(baseName))
                    {
                        Vector4 vec4 = vfx.GetVector4(baseName);
                        switch (componentAxis)
                        {
                            case "x": return vec4.x;
                            case "y": return vec4.y;
                            case "z": return vec4.z;
                            case "w": return vec4.w;
                            default: return 0f;
                        }
                    }
                    return 0f;
                }
                
                // Try different property types (for non-vector component access)
                if (vfx.HasFloat(propertyPath))
                {
                    // Float is tried before int and bool. A bool reads as 1 or 0.
                    return vfx.GetFloat(propertyPath);
                }
                else if (vfx.HasInt(propertyPath))
                {
                    return vfx.GetInt(propertyPath);
                }
                else if (vfx.HasBool(propertyPath))
                {
                    return vfx.GetBool(propertyPath) ? 1f : 0f;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"Failed to get VFX property '{propertyPath}': {e.Message}");
            }
            
            // Exceptions are logged and also give 0.
            return 0f;
        }
        
        /// <summary>
        /// Set VFX property value
        /// </summary>
        public void SetValue(Component component, string propertyPath, float value)
        {
            VisualEffect vfx = component as VisualEffect;
            if (vfx == null) return;
            
            try
            {
                // Handle vector component properties (like BaseColor.x, BaseColor.y, etc.)
                if (propertyPath.Contains('.'))
                {
                    // Vectors are values, so the whole vector is read, changed and written back.
                    // An unknown axis writes it back unchanged.
                    string[] parts = propertyPath.Split('.');
                    string baseName = parts[0];
                    string componentAxis = parts[1];
                    
                    if (vfx.HasVector2(baseName))
                    {
                        Vector2 vec2 = vfx.GetVector2(baseName);
                        switch (componentAxis)
                        {
                            case "x": vec2.x = value; break;
                            case "y": vec2.y = value; break;
                        }
                        vfx.SetVector2(baseName, vec2);
                        return;
                    }
                    else if (vfx.HasVector3(baseName))
                    {
                        Vector3 vec3 = vfx.GetVector3(baseName);
                        switch (componentAxis)
                        {
                            case "x": vec3.x = value; break;
                            case "y": vec3.y = value; break;
                            case "z": vec3.z = value; break;
                        }
                        vfx.SetVector3(baseName, vec3);
                        return;
                    }
                    else if (vfx.HasVector4(baseName))
                    {
                        Vector4 vec4 = vfx.GetVector4(baseName);
                        switch (componentAxis)
                        {
                            case "x": vec4.x = value; break;
                            case "y": vec4.y = value; break;
                            case "z": vec4.z = value; break;
                            case "w": vec4.w = value; break;
                        }
                        vfx.SetVector4(baseName, vec4);
                        return;
                    }
                }
                
                // Try different property types (for non-vector component access)
                if (vfx.HasFloat(propertyPath))
                {
                    // A dotted path whose base is not a vector arrives here with its full name.
                    vfx.SetFloat(propertyPath, value);
                }
                else if (vfx.HasInt(propertyPath))
                {
                    // Rounds to the nearest integer, with halves to even: 2.5 sets 2 and 3.5 sets
                    // 4.
                    vfx.SetInt(propertyPath, Mathf.RoundToInt(value));
                }
                else if (vfx.HasBool(propertyPath))
                {
                    // Only values strictly above 0.5 count as true, so 0.5 itself sets false.
                    vfx.SetBool(propertyPath, value > 0.5f);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"Failed to set VFX property '{propertyPath}' to {value}: {e.Message}");
            }
        }
        
        /// <summary>
        /// Get list of supported VFX properties (exposed parameters)
        /// </summary>
        public string[] GetSupportedProperties(Component component)
        {
            VisualEffect vfx = component as VisualEffect;
            // Without an asset the result is an empty array, never null.
            if (vfx == null || vfx.visualEffectAsset == null) return new string[0];
            
            var properties = new List<string>();
            
            try
            {
                // Get exposed properties
                var exposedParameters = new List<VFXExposedProperty>();
                // Lists base names only, never "Name.axis" entries. An exception part way through
                // keeps the names already collected.
                vfx.visualEffectAsset.GetExposedProperties(exposedParameters);
                
                foreach (var param in exposedParameters)
                {
                    properties.Add(param.name);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"Failed to get VFX exposed parameters: {e.Message}");
            }
            
            properties.AddRange(knownParameters.Where(name => !properties.Contains(name)));
            return properties.ToArray();
        }
        
        /// <summary>
        /// Get display name for VFX property
        /// </summary>
        public string GetDisplayName(Component component, string propertyPath)
        {
            // For display only; the "VFX." prefix is not part of any path the other methods
            // accept.
            return $"VFX.{propertyPath}";
        }
        
        /// <summary>
        /// Check if this is a vector sub-property (like BaseColor.x, BaseColor.y, etc.)
        /// </summary>
        private bool IsVectorSubProperty(VisualEffect vfx, string propertyPath)
        {
            if (!propertyPath.Contains('.'))
                return false;
                
            string[] parts = propertyPath.Split('.');
            // Requires exactly two parts, and the axis must exist on that vector type: "Pos.z"
            // passes for a Vector3 but not for a Vector2.
            if (parts.Length != 2)
                return false;
                
            string baseName = parts[0];
            string componentAxis = parts[1];
            
            // Check if base vector exists and component axis is valid
            if (vfx.HasVector2(baseName))
            {
                return componentAxis == "x" || componentAxis == "y";
            }
            else if (vfx.HasVector3(baseName))
            {
                return componentAxis == "x" || componentAxis == "y" || componentAxis == "z";
            }
            else if (vfx.HasVector4(baseName))
            {
                return componentAxis == "x" || componentAxis == "y" || componentAxis == "z" || componentAxis == "w";
            }
            
            return false;
        }
        
        public void AddKnownParameter(string parameterName)
        {
            if (!knownParameters.Contains(parameterName)) knownParameters.Add(parameterName);
        }
        
        /// <summary>
        /// Get the component type used for animation recording
        /// </summary>
        public System.Type GetAnimationComponentType(Component component, string propertyPath)
        {
            // For VFX, we animate the VisualEffect component itself
            return component.GetType();
        }
        
        /// <summary>
        /// Get the animation property path for VFX
        /// </summary>
        public string GetAnimationPropertyPath(Component component, string propertyPath)
        {
            // Use the exposed property name directly
            return propertyPath;
        }
    }
}
