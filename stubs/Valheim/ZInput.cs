// Stand-in for the game's ZInput (named buttons bound to keys; the host can press buttons for the next frame).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class ZInput
{
    public partial class ButtonDef
    {
        public string Name;
        public KeyCode m_key;
        internal bool m_held;
        internal int m_downFrame = -1;
        internal int m_upFrame = -1;

        public ButtonDef(string name, KeyCode key)
        {
            Name = name;
            m_key = key;
        }

        /// <summary>The input path of the bound key, e.g. "&lt;Keyboard&gt;/leftAlt"; "" when unbound.</summary>
        public string GetActionPath(bool effective) => KeyCodeToPath(m_key, false);

        public bool Held => m_held || m_key != KeyCode.None && Input.GetKey(m_key);
        public bool Down => m_downFrame == Time.frameCount || m_key != KeyCode.None && Input.GetKeyDown(m_key);
        public bool Up => m_upFrame == Time.frameCount || m_key != KeyCode.None && Input.GetKeyUp(m_key);
    }

    private static ZInput s_instance;
    /// <summary>True while the controls menu waits for a new key.</summary>
    public static bool s_IsRebindActive;
    /// <summary>Saved bindings (the stand-in's settings file).</summary>
    private static readonly Dictionary<string, KeyCode> s_saved = new Dictionary<string, KeyCode>();
    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static ZInput instance => s_instance ??= new ZInput();

    private ZInput()
    {
        AddButton("Forward", KeyCode.W);
        AddButton("Backward", KeyCode.S);
        AddButton("Left", KeyCode.A);
        AddButton("Right", KeyCode.D);
        AddButton("Jump", KeyCode.Space);
        AddButton("Crouch", KeyCode.LeftControl);
        AddButton("Run", KeyCode.LeftShift);
        AddButton("Use", KeyCode.E);
        AddButton("Attack", KeyCode.Mouse0);
        AddButton("Block", KeyCode.Mouse1);
        AddButton("SecondaryAttack", KeyCode.Mouse2);
        AddButton("Hide", KeyCode.R);
        AddButton("Inventory", KeyCode.Tab);
        AddButton("JoyJump", KeyCode.None);
        AddButton("JoyCrouch", KeyCode.None);
    }

    /// <summary>Adds a button (bound as last saved, if it was) or rebinds an existing one to the key.</summary>
    public ButtonDef AddButton(string name, KeyCode key)
    {
        if (m_buttons.TryGetValue(name, out ButtonDef def)) def.m_key = key;
        else m_buttons[name] = def = new ButtonDef(name, s_saved.TryGetValue(name, out KeyCode saved) ? saved : key);
        return def;
    }

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    public static bool GetButton(string name) => instance.GetButtonDef(name)?.Held ?? false;
    public static bool GetButtonDown(string name) => instance.GetButtonDef(name)?.Down ?? false;

    /// <summary>The host presses (true) or releases (false) a button; Down/Up show in the next frame.</summary>
    public static void SetButton(string name, bool down)
    {
        ButtonDef def = instance.GetButtonDef(name);
        if (def == null || def.m_held == down) return;
        def.m_held = down;
        if (down) def.m_downFrame = Time.frameCount + 1;
        else def.m_upFrame = Time.frameCount + 1;
    }

    /// <summary>Rebinds a button, as the controls menu does, and saves.</summary>
    public void Rebind(string name, KeyCode key)
    {
        ButtonDef def = GetButtonDef(name);
        if (def == null) return;
        def.m_key = key;
        Save();
    }

    /// <summary>Writes every binding to the settings.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Save()
    {
        foreach (ButtonDef def in m_buttons.Values) s_saved[def.Name] = def.m_key;
    }

    /// <summary>The input path of a key: "&lt;Mouse&gt;/leftButton", "&lt;Keyboard&gt;/a", "&lt;Keyboard&gt;/leftAlt"...;
    /// "" for None and keys without a keyboard or mouse path.</summary>
    private static string KeyCodeToPath(KeyCode key, bool isGamepad)
    {
        switch (key)
        {
            case KeyCode.None: return "";
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Mouse3: return "<Mouse>/backButton";
            case KeyCode.Mouse4: return "<Mouse>/forwardButton";
        }
        if (isGamepad || key >= KeyCode.JoystickButton0) return "";
        string name = key.ToString();
        if (name.StartsWith("Alpha")) return "<Keyboard>/" + name.Substring(5);
        if (name.StartsWith("Keypad") && name.Length == 7 && char.IsDigit(name[6])) return "<Keyboard>/numpad" + name[6];
        var path = new StringBuilder(name);
        path[0] = char.ToLowerInvariant(path[0]);
        return "<Keyboard>/" + path;
    }
}
