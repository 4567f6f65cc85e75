namespace Velocity.Code.EditorTools
{
    /// <summary>
    /// The gamepad input a QuickParameter reads: a stick, trigger or d-pad axis, or a face button.
    /// </summary>
    public enum GamepadAxis
    {
        LeftStickX,
        LeftStickY,
        RightStickX,
        RightStickY,
        LeftTrigger,
        RightTrigger,
        DPadX,
        DPadY,
        ButtonA,
        ButtonB,
        ButtonC,
        ButtonD
    }
}
