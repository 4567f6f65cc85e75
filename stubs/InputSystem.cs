// Stand-in for Unity's Input System package (UnityEngine.InputSystem): gamepads that a run adds
// with InputSystem.AddDevice and whose sticks, triggers, d-pad and buttons it sets. A button set
// down counts as pressed in the next frame only.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        public string displayName { get; internal set; }
    }

    public class Gamepad : InputDevice
    {
        internal static readonly List<Gamepad> devices = new List<Gamepad>();

        /// <summary>The gamepad added last.</summary>
        public static Gamepad current { get; internal set; }
        public static IReadOnlyList<Gamepad> all => devices;

        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl aButton => buttonSouth;
        public ButtonControl bButton => buttonEast;
    }

    public static class InputSystem
    {
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice { displayName = name ?? typeof(TDevice).Name };
            if (device is Gamepad gamepad)
            {
                Gamepad.devices.Add(gamepad);
                Gamepad.current = gamepad;
            }
            return device;
        }

        internal static void Reset()
        {
            Gamepad.devices.Clear();
            Gamepad.current = null;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl
    {
        float value;

        public float ReadValue() => value;

        /// <summary>Host side: the value the device reports from now on.</summary>
        public virtual void Set(float newValue) => value = newValue;
    }

    public class ButtonControl : AxisControl
    {
        int pressFrame = -1;

        public bool wasPressedThisFrame => pressFrame == Time.frameCount;

        public override void Set(float newValue)
        {
            if (ReadValue() < 0.5f && newValue >= 0.5f)
                pressFrame = Time.frameCount + 1;
            base.Set(newValue);
        }
    }

    public class Vector2Control
    {
        public AxisControl x { get; } = new AxisControl();
        public AxisControl y { get; } = new AxisControl();

        public Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());

        /// <summary>Host side.</summary>
        public void Set(Vector2 value)
        {
            x.Set(value.x);
            y.Set(value.y);
        }
    }

    /// <summary>
    /// A stick reads back exactly the values set in this stub, unlike Unity, whose gamepad sticks
    /// apply a stick deadzone processor that rescales the raw vector.
    /// </summary>
    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control { }
}
