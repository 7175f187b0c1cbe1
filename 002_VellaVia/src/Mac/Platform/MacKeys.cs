using Avalonia.Input;

namespace VellaVia.Mac.Platform;

/// <summary>
/// Avalonia's keys as the shared <see cref="KeyCode"/> (Windows key numbers, with the WinForms
/// modifier bits: Shift, Control, Alt), and their Mac wording. ⌘ is stored as Control, so a key
/// set on a Mac means the same shortcut on Windows.
/// </summary>
public static class MacKeys
{
    private const int Shift = 0x10000, Control = 0x20000, Alt = 0x40000, KeyMask = 0xFFFF;

    /// <summary>The key pressed, with its modifiers; None for a modifier alone or a key with no number.</summary>
    public static KeyCode From(Key key, KeyModifiers mods)
    {
        // Avalonia gives some keys two names (Return and Enter, Oem1 and OemSemicolon): any of them may match.
        var code = key is Key.Enter ? KeyCode.Enter
            : Enum.GetNames<Key>().Where(n => Enum.Parse<Key>(n) == key).Select(Parse).FirstOrDefault(c => c != KeyCode.None);
        if (code == KeyCode.None) return KeyCode.None;
        return With(code, mods.HasFlag(KeyModifiers.Shift),
            mods.HasFlag(KeyModifiers.Meta) || mods.HasFlag(KeyModifiers.Control), mods.HasFlag(KeyModifiers.Alt));
    }

    /// <summary>A browser's KeyboardEvent.code ("KeyA", "Digit1", "ArrowUp", "NumpadAdd"…) from Script View.</summary>
    public static KeyCode FromBrowserCode(string code, bool shift, bool ctrl, bool alt)
    {
        code ??= "";
        KeyCode key = code switch
        {
            _ when code.StartsWith("Key") && code.Length == 4 => Parse(code.Substring(3)),
            _ when code.StartsWith("Digit") && code.Length == 6 => Parse("D" + code.Substring(5)),
            _ when code.StartsWith("Numpad") && code.Length == 7 && char.IsDigit(code[6]) => Parse("NumPad" + code.Substring(6)),
            _ when code.StartsWith("Arrow") => Parse(code.Substring(5)),
            "Enter" or "NumpadEnter" => KeyCode.Enter,
            "NumpadAdd" => KeyCode.Add, "NumpadSubtract" => KeyCode.Subtract, "NumpadMultiply" => KeyCode.Multiply,
            "NumpadDivide" => KeyCode.Divide, "NumpadDecimal" => KeyCode.Decimal,
            "Backspace" => KeyCode.Back, "ScrollLock" => KeyCode.Scroll,
            "Semicolon" => KeyCode.OemSemicolon, "Equal" => KeyCode.OemPlus, "Comma" => KeyCode.OemComma,
            "Minus" => KeyCode.OemMinus, "Period" => KeyCode.OemPeriod, "Slash" => KeyCode.OemQuestion,
            "Backquote" => KeyCode.OemTilde, "BracketLeft" => KeyCode.OemOpenBrackets, "Backslash" => KeyCode.OemPipe,
            "BracketRight" => KeyCode.OemCloseBrackets, "Quote" => KeyCode.OemQuotes,
            // Space, Tab, Escape, Home, End, PageUp, PageDown, Insert, Delete, Pause, F1–F24.
            _ => Parse(code),
        };
        return key == KeyCode.None ? KeyCode.None : With(key, shift, ctrl, alt);
    }

    /// <summary>The Mac wording: modifiers as ⌥⇧⌘, then the key ("⌥⌘I", "Space", "Num +").</summary>
    public static string Describe(KeyCode code)
    {
        int value = (int)code;
        var key = (KeyCode)(value & KeyMask);
        string name = key switch
        {
            >= KeyCode.D0 and <= KeyCode.D9 => ((char)('0' + (key - KeyCode.D0))).ToString(),
            >= KeyCode.NumPad0 and <= KeyCode.NumPad9 => "Num " + (key - KeyCode.NumPad0),
            KeyCode.Add => "Num +", KeyCode.Subtract => "Num −", KeyCode.Multiply => "Num ×",
            KeyCode.Divide => "Num ÷", KeyCode.Decimal => "Num .",
            KeyCode.Enter => "Return", KeyCode.Escape => "Esc", KeyCode.Back => "⌫", KeyCode.Delete => "⌦",
            KeyCode.Tab => "⇥", KeyCode.Left => "←", KeyCode.Up => "↑", KeyCode.Right => "→", KeyCode.Down => "↓",
            KeyCode.PageUp => "Page Up", KeyCode.PageDown => "Page Down", KeyCode.Scroll => "Scroll Lock",
            KeyCode.OemSemicolon => ";", KeyCode.OemPlus => "=", KeyCode.OemComma => ",", KeyCode.OemMinus => "-",
            KeyCode.OemPeriod => ".", KeyCode.OemQuestion => "/", KeyCode.OemTilde => "`",
            KeyCode.OemOpenBrackets => "[", KeyCode.OemPipe => "\\", KeyCode.OemCloseBrackets => "]", KeyCode.OemQuotes => "'",
            _ => Enum.IsDefined(key) ? key.ToString() : value.ToString(),
        };
        return ((value & Alt) != 0 ? "⌥" : "") + ((value & Shift) != 0 ? "⇧" : "") + ((value & Control) != 0 ? "⌘" : "") + name;
    }

    private static KeyCode Parse(string name) => Enum.TryParse<KeyCode>(name, out var k) && Enum.IsDefined(k) ? k : KeyCode.None;

    private static KeyCode With(KeyCode key, bool shift, bool ctrl, bool alt) =>
        (KeyCode)((int)key | (shift ? Shift : 0) | (ctrl ? Control : 0) | (alt ? Alt : 0));
}
