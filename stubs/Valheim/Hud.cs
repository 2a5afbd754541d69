// Stand-in for the game's HUD and menus (Hud, MessageHud, Minimap, EnemyHud, Menu, TextViewer, InventoryGui, GameCamera); messages are printed.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_healthBarRoot;
    public RectTransform m_healthPanel;
    public RectTransform m_gpRoot;
    public TextMeshProUGUI m_healthText;
    public TextMeshProUGUI m_hoverName;
    private float m_staminaFlashTime;
    private float m_eitrFlashTime;

    /// <summary>Builds the HUD root with its health panel, health bar, power icon and texts.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        m_healthPanel = Rect("HealthPanel", m_rootObject.transform, new Vector2(20f, 20f), new Vector2(200f, 60f));
        m_healthBarRoot = Rect("HealthBar", m_healthPanel, new Vector2(10f, 10f), new Vector2(150f, 20f));
        m_gpRoot = Rect("GuardianPower", m_rootObject.transform, new Vector2(-60f, 20f), new Vector2(50f, 50f));
        m_healthText = Rect("HealthText", m_healthBarRoot, Vector2.zero, new Vector2(150f, 20f)).gameObject.AddComponent<TextMeshProUGUI>();
        m_hoverName = Rect("HoverName", m_rootObject.transform, Vector2.zero, new Vector2(400f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateCrosshair(player, 0f);
        if (m_healthText != null && player != null) m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
    }

    /// <summary>Shows the hover text of what the player looks at; none without a player.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // bowDrawPercentage is ignored in this stub; the game uses it to show the bow's draw on
        // the crosshair.
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }

    /// <summary>
    /// Only the time is stored in this stub and no bar ever flashes, unlike the game, which flashes
    /// the empty stamina or eitr bar.
    /// </summary>
    public void StaminaBarEmptyFlash() => m_staminaFlashTime = Time.time;
    public void EitrBarEmptyFlash() => m_eitrFlashTime = Time.time;
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Prints the localized message, e.g. "[Center] Sacrifice accepted".</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // In this stub the type only labels the printed line and icon is ignored; the game shows
        // the message on screen, top-left messages with their icon.
        string shown = Localization.instance.Localize(text).Replace("\n", " ");
        if (amount > 1) shown += " x" + amount;
        System.Console.Out.WriteLine("[" + type + "] " + shown);
    }
}

public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_animate;
        public bool m_doubleSize;
        public float m_worldSize;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        // save and isChecked are ignored in this stub, unlike the game, whose pins keep both
        // flags.
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public partial class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    private readonly HashSet<Character> m_huds = new HashSet<Character>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Health bars are shown for characters near the local player.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        m_huds.RemoveWhere(c => c == null);
        if (player == null) return;
        // Characters are only collected in this stub and no health bar is ever drawn, unlike the
        // game's enemy HUD.
        foreach (Character character in Character.GetAllCharacters())
            if (character != player && Vector3.Distance(character.transform.position, player.transform.position) < 30f) m_huds.Add(character);
    }

    public void RemoveCharacterHud(Character character) => m_huds.Remove(character);
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    /// <summary>The controls page of the settings; hidden until activated.</summary>
    public Valheim.SettingsGui.KeyboardMouseSettings m_controls;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_controls = Valheim.SettingsGui.KeyboardMouseSettings.Create(transform, "Forward", "Backward", "Left", "Right", "Run",
            "Jump", "Crouch", "Use", "Hide", "Attack", "SecondaryAttack", "Block", "Inventory");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Escape opens and closes the pause menu.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Nothing in this stub sets m_visible, so the viewer always reports hidden; the game's viewer
    /// opens to show texts.
    /// </summary>
    public bool IsVisible() => m_visible;
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    /// <summary>Tab opens and closes the inventory (Escape closes it).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab)) m_visible = !m_visible;
        else if (m_visible && Input.GetKeyDown(KeyCode.Escape)) m_visible = false;
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    private float m_shakeIntensity;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Follows the local player from behind and above, looking where it looks.</summary>
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            Vector3 forward = player.transform.forward;
            transform.position = player.transform.position + Vector3.up * 2f - forward * m_distance;
            transform.rotation = Quaternion.LookRotation(forward);
        }
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - Time.deltaTime);
    }

    /// <summary>Shakes the camera when the point is within range.</summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance > range) return;
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - distance / range));
    }
}
