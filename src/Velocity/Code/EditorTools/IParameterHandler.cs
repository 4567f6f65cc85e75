using System;
using UnityEngine;

namespace Velocity.Code.EditorTools
{
    /// <summary>
    /// Reads, writes and lists the animatable parameters of one kind of component, and names the
    /// animation binding for each. ParameterHandlerRegistry picks the first handler that can
    /// handle a component.
    /// </summary>
    public interface IParameterHandler
    {
        bool CanHandle(Component component);
        bool IsPropertySupported(Component component, string propertyPath);
        float GetValue(Component component, string propertyPath);
        void SetValue(Component component, string propertyPath, float value);
        string[] GetSupportedProperties(Component component);
        string GetDisplayName(Component component, string propertyPath);
        Type GetAnimationComponentType(Component component, string propertyPath);
        string GetAnimationPropertyPath(Component component, string propertyPath);
    }
}
