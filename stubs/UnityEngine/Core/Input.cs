// Stand-in for Unity's Time, Screen, Debug and the legacy Input manager with KeyCode (UnityEngine).
// EngineHost advances time and sets the keys/mouse of each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static float realtimeSinceStartup { get; internal set; }
}

public static class Screen
{
    /// <summary>
    /// The screen size here starts at 1920 by 1080 and changes only when internal code sets it,
    /// whereas Unity reports the real window or display size.
    /// </summary>
    public static int width { get; internal set; } = 1920;
    public static int height { get; internal set; } = 1080;
}

public static class Debug
{
    /// <summary>
    /// In this stub LogError only prints one line to standard output, whereas Unity sends the
    /// message to its log and console with a stack trace.
    /// </summary>
    public static void LogError(object message) => Console.WriteLine($"[Error  : Unity] {message}");
}

public static class Input
{
    internal static readonly HashSet<KeyCode> Down = new();

    public static Vector3 mousePosition { get; internal set; }

    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

    public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);

    public static bool anyKeyDown => Down.Count > 0 || InputSystem.Keyboard.Down.Count > 0;
}

public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Tab = 9,
    Clear = 12,
    Return = 13,
    Pause = 19,
    Escape = 27,
    Space = 32,
    Exclaim = 33,
    DoubleQuote = 34,
    Hash = 35,
    Dollar = 36,
    Percent = 37,
    Ampersand = 38,
    Quote = 39,
    LeftParen = 40,
    RightParen = 41,
    Asterisk = 42,
    Plus = 43,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    Alpha0 = 48,
    Alpha1,
    Alpha2,
    Alpha3,
    Alpha4,
    Alpha5,
    Alpha6,
    Alpha7,
    Alpha8,
    Alpha9,
    Colon = 58,
    Semicolon,
    Less,
    Equals,
    Greater,
    Question,
    At,
    LeftBracket = 91,
    Backslash,
    RightBracket,
    Caret,
    Underscore,
    BackQuote,
    A = 97,
    B,
    C,
    D,
    E,
    F,
    G,
    H,
    I,
    J,
    K,
    L,
    M,
    N,
    O,
    P,
    Q,
    R,
    S,
    T,
    U,
    V,
    W,
    X,
    Y,
    Z,
    LeftCurlyBracket = 123,
    Pipe,
    RightCurlyBracket,
    Tilde,
    Delete = 127,
    Keypad0 = 256,
    Keypad1,
    Keypad2,
    Keypad3,
    Keypad4,
    Keypad5,
    Keypad6,
    Keypad7,
    Keypad8,
    Keypad9,
    KeypadPeriod,
    KeypadDivide,
    KeypadMultiply,
    KeypadMinus,
    KeypadPlus,
    KeypadEnter,
    KeypadEquals,
    UpArrow,
    DownArrow,
    RightArrow,
    LeftArrow,
    Insert,
    Home,
    End,
    PageUp,
    PageDown,
    F1,
    F2,
    F3,
    F4,
    F5,
    F6,
    F7,
    F8,
    F9,
    F10,
    F11,
    F12,
    F13,
    F14,
    F15,
    Numlock = 300,
    CapsLock,
    ScrollLock,
    RightShift,
    LeftShift,
    RightControl,
    LeftControl,
    RightAlt,
    LeftAlt,
    RightCommand,
    LeftCommand,
    LeftWindows,
    RightWindows,
    AltGr,
    Help = 315,
    Print,
    SysReq,
    Break,
    Menu,
    Mouse0 = 323,
    Mouse1,
    Mouse2,
    Mouse3,
    Mouse4,
    Mouse5,
    Mouse6
}
