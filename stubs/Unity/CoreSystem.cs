// Stand-in for the Unity engine's system services (Debug, Input, KeyCode, Application, SystemInfo, attributes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Writes log lines to standard output.</summary>
    public static partial class Debug
    {
        /// <summary>
        /// These methods print plain lines to standard output, with a text prefix for warnings,
        /// errors and exceptions. Unity instead sends each entry to its own log and Console window,
        /// tagged with a log type.
        /// </summary>
        public static void Log(object message) => System.Console.Out.WriteLine(message);
        public static void LogWarning(object message) => System.Console.Out.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.Out.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => System.Console.Out.WriteLine("[Exception] " + exception);
    }

    /// <summary>Keyboard state that the host drives with <see cref="SetKey"/> between frames.</summary>
    public static partial class Input
    {
        private static readonly Dictionary<KeyCode, int> s_Pressed = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> s_Released = new Dictionary<KeyCode, int>();

        /// <summary>Presses or releases a key; GetKeyDown/GetKeyUp report it during the next frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down == s_Pressed.ContainsKey(key))
                return;
            if (down)
            {
                s_Pressed[key] = Time.frameCount + 1;
                s_Released.Remove(key);
            }
            else
            {
                s_Pressed.Remove(key);
                s_Released[key] = Time.frameCount + 1;
            }
        }

        public static bool GetKey(KeyCode key) => s_Pressed.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => s_Pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => s_Released.TryGetValue(key, out int frame) && frame == Time.frameCount;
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
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }

    public static partial class Application
    {
        /// <summary>
        /// This stub always returns false. Unity returns true when the player is started with the
        /// -batchmode command-line flag.
        /// </summary>
        public static bool isBatchMode => false;
    }

    public static partial class SystemInfo
    {
        /// <summary>A player's machine: a real graphics device, not a headless Null device.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Direct3D11;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }

        internal Type[] Types => new[] { m_Type0, m_Type1, m_Type2 };
    }

    /// <summary>Orders scripts in the frame loop (lower first, then in creation order).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGL2 = 0,
        Direct3D9 = 1,
        Direct3D11 = 2,
        Null = 4,
        OpenGLES2 = 8,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }
}
