/*
 * Reads and writes single float values on any component's public instance fields and properties
 * through reflection, addressing them as "name" or "name.sub" paths. IsPropertySupported gates
 * both GetValue and SetValue, so an unsupported path reads as 0 and writes nothing. Supported
 * types are float, int, bool and enums as whole values, and Vector2, Vector3, Vector4, Color and
 * Quaternion either whole or one component at a time. Because those vector types are structs,
 * SetValue reads the current value, builds a changed copy and writes the whole value back.
 * Reflection errors in the value paths are caught and become false, 0 or no change; the property
 * listing logs a warning instead.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Velocity.Code.EditorTools
{
    /// <summary>
    /// Default parameter handler that supports common Unity components
    /// </summary>
    public class DefaultParameterHandler : IParameterHandler
    {
        /// <summary>
        /// Accepts every non-null component except those IsSpecializedComponent singles out, so
        /// this handler serves as the fallback for everything else.
        /// </summary>
        public bool CanHandle(Component component)
        {
            if (component == null) return false;

            // Handle any component that's not specifically handled by other handlers
            return !IsSpecializedComponent(component);
        }

        private bool IsSpecializedComponent(Component component)
        {
            // Matches on the simple type name only, so any class named VisualEffect is excluded
            // whatever its namespace, while a subclass with another name is not.
            var componentType = component.GetType().Name;
            // Skip components that are typically handled by specialized handlers
            return componentType == "VisualEffect";
        }

        /// <summary>
        /// Only the first two dot-separated segments count, so "position.x.y" is checked as
        /// "position.x". A public field wins over a public property of the same name, so a field
        /// whose type is not animatable gives false without the property being tried.
        /// </summary>
        public bool IsPropertySupported(Component component, string propertyPath)
        {
            if (component == null || string.IsNullOrEmpty(propertyPath)) return false;

            // Lookups that throw, such as GetProperty on an ambiguous name, land in the empty
            // catch and report the path as unsupported.
            try
            {
                var pathParts = propertyPath.Split('.');
                var mainProperty = pathParts[0];

                var componentType = component.GetType();
                var field = componentType.GetField(mainProperty, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var prop = componentType.GetProperty(mainProperty, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (field != null)
                {
                    // For a vector type the second segment must be one of GetSubProperties' names,
                    // so "position.q" on a Vector3 gives false.
                    return IsAnimatableType(field.FieldType, pathParts.Length > 1 ? pathParts[1] : null);
                }
                else if (prop != null)
                {
                    return IsAnimatableType(prop.PropertyType, pathParts.Length > 1 ? pathParts[1] : null);
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Runs the support check first, then reads the member and either converts it whole or
        /// picks one component, e.g. "localScale.y" on a scale of (1, 2, 3) returns 2.
        /// </summary>
        public float GetValue(Component component, string propertyPath)
        {
            if (!IsPropertySupported(component, propertyPath)) return 0f;

            try
            {
                var pathParts = propertyPath.Split('.');
                var mainProperty = pathParts[0];
                var subProperty = pathParts.Length > 1 ? pathParts[1] : null;

                var value = GetMainValue(component, mainProperty);
                // Null arises when the member is a write-only property, because GetMainValue only
                // reads readable ones.
                if (value == null) return 0f;

                if (string.IsNullOrEmpty(subProperty))
                {
                    // Direct value
                    return ConvertToFloat(value);
                }
                else
                {
                    // Sub-property (e.g., position.x)
                    return GetSubPropertyValue(value, subProperty);
                }
            }
            catch { return 0f; }
        }

        /// <summary>
        /// A write is read-modify-write: the current value supplies both the target type for
        /// ConvertFromFloat and the untouched components of a vector.
        /// </summary>
        public void SetValue(Component component, string propertyPath, float value)
        {
            if (!IsPropertySupported(component, propertyPath)) return;

            try
            {
                var pathParts = propertyPath.Split('.');
                var mainProperty = pathParts[0];
                var subProperty = pathParts.Length > 1 ? pathParts[1] : null;

                var currentValue = GetMainValue(component, mainProperty);
                // A write-only property yields null here and so can never be set; a read-only
                // property gets past this step, but SetMainValue then skips it.
                if (currentValue == null) return;

                // The conversion uses the runtime type of the boxed current value, so an enum
                // member converts back to that enum rather than to int.
                if (string.IsNullOrEmpty(subProperty))
                {
                    // Direct value
                    SetMainValue(component, mainProperty, ConvertFromFloat(value, currentValue.GetType()));
                }
                else
                {
                    // Sub-property
                    var modifiedValue = SetSubPropertyValue(currentValue, subProperty, value);
                    // SetSubPropertyValue returns a new struct, and only this write-back makes the
                    // change visible on the component; e.g. position (1, 2, 3) with "position.y"
                    // set to 5 writes (1, 5, 3).
                    SetMainValue(component, mainProperty, modifiedValue);
                }
            }
            catch { }
        }

        /// <summary>
        /// Lists public fields first, then readable public properties. If an exception occurs
        /// midway, it is logged and the entries gathered so far are still returned.
        /// </summary>
        public string[] GetSupportedProperties(Component component)
        {
            if (component == null) return new string[0];

            var properties = new System.Collections.Generic.List<string>();
            var componentType = component.GetType();

            try
            {
                // Get animatable fields
                var fields = componentType.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var props = componentType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                foreach (var field in fields)
                {
                    AddPropertiesForType(properties, field.Name, field.FieldType);
                }

                foreach (var prop in props)
                {
                    // Write-only properties are left out because GetValue could not read them
                    // back.
                    if (prop.CanRead)
                    {
                        AddPropertiesForType(properties, prop.Name, prop.PropertyType);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Failed to get properties for {componentType.Name}: {e.Message}");
            }

            return properties.ToArray();
        }

        public string GetDisplayName(Component component, string propertyPath)
        {
            return $"{component.GetType().Name}.{propertyPath}";
        }

        /// <summary>
        /// A vector member is itself animatable, so it yields both the whole name and its parts: a
        /// Vector3 named "position" adds "position", "position.x", "position.y" and "position.z".
        /// </summary>
        private void AddPropertiesForType(System.Collections.Generic.List<string> properties, string propertyName, Type propertyType)
        {
            if (IsAnimatableType(propertyType))
            {
                properties.Add(propertyName);
            }

            // Add vector sub-properties
            if (IsVectorType(propertyType))
            {
                var subProps = GetSubProperties(propertyType);
                foreach (var subProp in subProps)
                {
                    properties.Add($"{propertyName}.{subProp}");
                }
            }
        }

        /// <summary>
        /// Field lookup takes precedence, as in IsPropertySupported, so both agree on which member
        /// a name means. Value-type results arrive boxed, so changing them does not touch the
        /// component. Unknown names and write-only properties give null.
        /// </summary>
        private object GetMainValue(Component component, string propertyName)
        {
            var componentType = component.GetType();
            var field = componentType.GetField(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            var prop = componentType.GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            if (field != null)
            {
                return field.GetValue(component);
            }
            else if (prop != null && prop.CanRead)
            {
                return prop.GetValue(component);
            }

            return null;
        }

        /// <summary>
        /// Does nothing for unknown names and read-only properties. The value must already match
        /// the member's type; a mismatch throws, and the calling SetValue catches it.
        /// </summary>
        private void SetMainValue(Component component, string propertyName, object value)
        {
            var componentType = component.GetType();
            var field = componentType.GetField(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            var prop = componentType.GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            if (field != null)
            {
                field.SetValue(component, value);
            }
            else if (prop != null && prop.CanWrite)
            {
                prop.SetValue(component, value);
            }
        }

        /// <summary>
        /// Enums count as animatable through their underlying number, which ConvertToFloat and
        /// ConvertFromFloat read and write.
        /// </summary>
        private bool IsAnimatableType(Type type, string subProperty = null)
        {
            // Basic animatable types
            if (type == typeof(float) || type == typeof(int) || type == typeof(bool) || type.IsEnum)
                return true;

            // Vector types (animate individual components)
            if (IsVectorType(type))
            {
                // With no sub-name the whole vector counts; otherwise the name must belong to that
                // type, e.g. "r" is accepted for Color but not for Vector3.
                return string.IsNullOrEmpty(subProperty) || GetSubProperties(type).Contains(subProperty);
            }

            return false;
        }

        private bool IsVectorType(Type type)
        {
            // Color and Quaternion are grouped with vectors because both are handled as four float
            // components.
            return type == typeof(Vector2) || type == typeof(Vector3) ||
                   type == typeof(Vector4) || type == typeof(Color) ||
                   type == typeof(Quaternion);
        }

        /// <summary>
        /// These names must match the cases in GetSubPropertyValue and SetSubPropertyValue. Any
        /// other type gets an empty array and contributes no sub-paths.
        /// </summary>
        private string[] GetSubProperties(Type type)
        {
            if (type == typeof(Vector2)) return new[] { "x", "y" };
            if (type == typeof(Vector3)) return new[] { "x", "y", "z" };
            if (type == typeof(Vector4)) return new[] { "x", "y", "z", "w" };
            if (type == typeof(Color)) return new[] { "r", "g", "b", "a" };
            // These are the raw quaternion components, not Euler angles.
            if (type == typeof(Quaternion)) return new[] { "x", "y", "z", "w" };

            return new string[0];
        }

        /// <summary>
        /// Unrecognised component names and non-vector values read as 0 instead of throwing.
        /// </summary>
        private float GetSubPropertyValue(object mainValue, string subProp)
        {
            switch (mainValue)
            {
                case Vector2 v2:
                    return subProp switch
                    {
                        "x" => v2.x,
                        "y" => v2.y,
                        _ => 0f
                    };
                case Vector3 v3:
                    return subProp switch
                    {
                        "x" => v3.x,
                        "y" => v3.y,
                        "z" => v3.z,
                        _ => 0f
                    };
                case Vector4 v4:
                    return subProp switch
                    {
                        "x" => v4.x,
                        "y" => v4.y,
                        "z" => v4.z,
                        "w" => v4.w,
                        _ => 0f
                    };
                case Color color:
                    return subProp switch
                    {
                        "r" => color.r,
                        "g" => color.g,
                        "b" => color.b,
                        "a" => color.a,
                        _ => 0f
                    };
                case Quaternion quat:
                    return subProp switch
                    {
                        "x" => quat.x,
                        "y" => quat.y,
                        "z" => quat.z,
                        "w" => quat.w,
                        _ => 0f
                    };
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Builds a fresh struct with one component replaced. An unrecognised name returns the
        /// value unchanged, so the following write-back leaves the member as it was.
        /// </summary>
        private object SetSubPropertyValue(object mainValue, string subProp, float value)
        {
            switch (mainValue)
            {
                case Vector2 v2:
                    return subProp switch
                    {
                        "x" => new Vector2(value, v2.y),
                        "y" => new Vector2(v2.x, value),
                        _ => v2
                    };
                case Vector3 v3:
                    return subProp switch
                    {
                        "x" => new Vector3(value, v3.y, v3.z),
                        "y" => new Vector3(v3.x, value, v3.z),
                        "z" => new Vector3(v3.x, v3.y, value),
                        _ => v3
                    };
                case Vector4 v4:
                    return subProp switch
                    {
                        "x" => new Vector4(value, v4.y, v4.z, v4.w),
                        "y" => new Vector4(v4.x, value, v4.z, v4.w),
                        "z" => new Vector4(v4.x, v4.y, value, v4.w),
                        "w" => new Vector4(v4.x, v4.y, v4.z, value),
                        _ => v4
                    };
                case Color color:
                    return subProp switch
                    {
                        "r" => new Color(value, color.g, color.b, color.a),
                        "g" => new Color(color.r, value, color.b, color.a),
                        "b" => new Color(color.r, color.g, value, color.a),
                        "a" => new Color(color.r, color.g, color.b, value),
                        _ => color
                    };
                case Quaternion quat:
                    return subProp switch
                    {
                        "x" => new Quaternion(value, quat.y, quat.z, quat.w),
                        "y" => new Quaternion(quat.x, value, quat.z, quat.w),
                        "z" => new Quaternion(quat.x, quat.y, value, quat.w),
                        "w" => new Quaternion(quat.x, quat.y, quat.z, value),
                        _ => quat
                    };
                default:
                    return mainValue;
            }
        }

        /// <summary>
        /// Puts values on one float scale: bool as 1 or 0, and enums by their underlying number
        /// through Convert.ToSingle, so an enum member whose value is 2 reads as 2.
        /// </summary>
        private float ConvertToFloat(object value)
        {
            return value switch
            {
                float f => f,
                int i => i,
                double d => (float)d,
                bool b => b ? 1f : 0f,
                Enum e => Convert.ToSingle(e),
                _ => 0f
            };
        }

        /// <summary>
        /// int and enums round to the nearest integer, e.g. 2.6 becomes 3; bool is true only above
        /// 0.5. Any other type gets the raw float back, which the setter may reject.
        /// </summary>
        private object ConvertFromFloat(float value, Type targetType)
        {
            if (targetType == typeof(float)) return value;
            // Halfway values go to the even integer, so 2.5 becomes 2 and 3.5 becomes 4.
            if (targetType == typeof(int)) return Mathf.RoundToInt(value);
            if (targetType == typeof(double)) return (double)value;
            // The test is strictly above 0.5, so the 1 and 0 that ConvertToFloat produces for bool
            // round-trip, while exactly 0.5 gives false.
            if (targetType == typeof(bool)) return value > 0.5f;
            // Enum.ToObject also accepts numbers with no named member, so 7.2 on a three-member
            // enum stores 7.
            if (targetType.IsEnum) return Enum.ToObject(targetType, Mathf.RoundToInt(value));

            return value;
        }

        /// <summary>
        /// Reports the component's own concrete type and returns the path unchanged, so callers
        /// animate exactly the member this handler reads and writes.
        /// </summary>
        public Type GetAnimationComponentType(Component component, string propertyPath)
        {
            // Most common case: animate the property directly on the component
            return component.GetType();
        }

        public string GetAnimationPropertyPath(Component component, string propertyPath)
        {
            return propertyPath;
        }
    }
}
