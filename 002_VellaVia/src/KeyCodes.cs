namespace VellaVia;

/// <summary>
/// Converts between the core's toolkit-free <see cref="KeyCode"/> and WinForms <see cref="Keys"/>.
/// Both use the Windows virtual-key numbers (modifier bits included), so each way is a plain cast.
/// </summary>
public static class KeyCodes
{
    public static Keys ToKeys(KeyCode key) => (Keys)(int)key;

    public static KeyCode ToKeyCode(Keys key) => (KeyCode)(int)key;
}
