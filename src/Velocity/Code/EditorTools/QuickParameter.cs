using System;
using UnityEngine;

namespace Velocity.Code.EditorTools
{
    /// <summary>
    /// Represents a quick parameter that can be automated by motion controls
    /// </summary>
    [Serializable]
    public class QuickParameter
    {
        [Header("Parameter Setup")]
        public string displayName = "New Parameter";
        public Component component;
        public string propertyPath = "";
        public Vector2 valueRange = new Vector2(0, 1);
        public AnimationCurve responseCurve = AnimationCurve.Linear(0, 0, 1, 1);
        
        [Header("Control Mapping")]
        public GamepadAxis controlAxis;
        public bool invertAxis = false;
        
        [Header("Options")]
        public bool enabled = true;
        public float smoothing = 0.1f;
        
        // Runtime state
        [NonSerialized] private float currentValue;
        [NonSerialized] private float targetValue;
        [NonSerialized] private bool isInitialized;
        [NonSerialized] private IParameterHandler handler;

        /// <summary>
        /// Initialize the parameter with the target component
        /// </summary>
        public void Initialize()
        {
            // Without a component or path the parameter stays uninitialized and UpdateValue does
            // nothing.
            if (component == null || string.IsNullOrEmpty(propertyPath))
            {
                isInitialized = false;
                return;
            }

            // Get the appropriate handler
            handler = ParameterHandlerRegistry.GetHandler(component);
            
            // Validate that the handler supports this property
            isInitialized = handler != null && handler.IsPropertySupported(component, propertyPath);
            
            if (isInitialized)
            {
                // The live value is read so smoothing starts from where the property already is,
                // not from 0.
                currentValue = GetCurrentValue();
                targetValue = currentValue;
            }
        }

        /// <summary>
        /// Update the parameter value based on input
        /// </summary>
        /// <param name="inputValue">Input value from -1 to 1</param>
        public void UpdateValue(float inputValue)
        {
            // Disabled or unset parameters ignore input entirely and never write to the component.
            if (!enabled || !isInitialized || handler == null) return;

            // Apply axis inversion
            if (invertAxis)
                inputValue = -inputValue;

            // Convert input to 0-1 range for response curve
            float normalizedInput = (inputValue + 1f) * 0.5f;
            
            // Apply response curve
            float responseValue = responseCurve.Evaluate(normalizedInput);
            
            // Map to value range
            targetValue = Mathf.Lerp(valueRange.x, valueRange.y, responseValue);
            
            // Apply smoothing
            if (smoothing > 0)
            {
                // Each frame moves the value by deltaTime / smoothing of the remaining gap; at 0.1
                // smoothing and 60 fps that is about one sixth.
                currentValue = Mathf.Lerp(currentValue, targetValue, Time.deltaTime / smoothing);
            }
            else
            {
                currentValue = targetValue;
            }
            
            // Apply to component using the appropriate handler
            handler.SetValue(component, propertyPath, currentValue);
        }

        /// <summary>
        /// Get the current value from the target property
        /// </summary>
        private float GetCurrentValue()
        {
            if (handler == null) return 0f;
            return handler.GetValue(component, propertyPath);
        }

        /// <summary>
        /// Whether the parameter is set up and ready to be driven
        /// </summary>
        public bool IsValid => component != null && !string.IsNullOrEmpty(propertyPath) && isInitialized && handler != null;
        
        /// <summary>
        /// Get display name with handler information
        /// </summary>
        public string GetDisplayName()
        {
            if (handler != null)
            {
                // Once a handler is found its name is used, so the user's displayName is shown
                // only before a handler is set.
                return handler.GetDisplayName(component, propertyPath);
            }
            return displayName;
        }
    }
}
