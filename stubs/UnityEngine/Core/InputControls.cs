// Stand-in for Unity's Input System controls (UnityEngine.InputSystem.Controls): a key's state for this frame.
namespace UnityEngine.InputSystem.Controls;

public class ButtonControl
{
    internal ButtonControl(bool pressed)
    {
        wasPressedThisFrame = pressed;
    }

    public bool wasPressedThisFrame { get; }
}

public sealed class KeyControl : ButtonControl
{
    internal KeyControl(bool pressed) : base(pressed)
    {
    }
}
