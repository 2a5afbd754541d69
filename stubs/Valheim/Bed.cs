// Stand-in for Valheim's Bed (a spawn point a player claims and lies down in to sleep, next to a fire) and Fireplace.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_spawnPoint == null) m_spawnPoint = transform;
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public long GetOwner() => Zdo?.GetLong("owner", 0L) ?? 0L;

    public string GetOwnerName() => Zdo?.GetString("ownerName", "") ?? "";

    private void SetOwner(long uid, string name)
    {
        Zdo.Set("owner", uid);
        Zdo.Set("ownerName", name);
    }

    /// <summary>
    /// The first use claims the bed as the player's spawn point. With a fire nearby and sleep
    /// allowed, the player lies down in it (attached, in bed); the game starts the sleep once
    /// everybody is in bed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player) || Zdo == null) return false;
        long id = player.GetPlayerID();
        long owner = GetOwner();
        if (owner != 0L && owner != id)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_bedownedby " + GetOwnerName());
            return false;
        }
        if (owner == 0L)
        {
            SetOwner(id, player.GetPlayerName());
            player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        }
        if (!CheckFire(player))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_bednofire");
            return false;
        }
        if (EnvMan.instance != null && !EnvMan.instance.CalculateCanSleep())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Whether a fire's heat reaches the bed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckFire(Player human) => EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 1f) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string owner = GetOwnerName();
        string text = owner == "" ? "$piece_bed_unclaimed" : "$piece_bed_owner " + owner;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance.Localize("$piece_bed");
}

/// <summary>A fire that burns its fuel down over time; its enabled object (heat area, light) shows while it burns.</summary>
public partial class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public GameObject m_enabledObject;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f)
            m_nview.GetZDO().Set("fuel", m_startFuel);
    }

    private void Update()
    {
        if (!m_infiniteFuel && m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set("fuel", Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
        if (m_enabledObject != null && m_enabledObject.activeSelf != IsBurning()) m_enabledObject.SetActive(IsBurning());
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", 0f) : m_startFuel;

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;
}
