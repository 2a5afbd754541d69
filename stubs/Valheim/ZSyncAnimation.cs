// Stand-in for Valheim's ZSyncAnimation (sets animator parameters and triggers on every peer through RPCs).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    private ZNetView m_nview;
    private Animator m_animator;
    private float m_freezeTimer;
    private float m_speed = 1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_nview != null) m_nview.Register<string>("SetTrigger", RPC_SetTrigger);
    }

    private void Update()
    {
        if (m_freezeTimer <= 0f) return;
        m_freezeTimer -= Time.deltaTime;
        if (m_freezeTimer <= 0f && m_animator != null) m_animator.speed = m_speed;
    }

    public void SetTrigger(string name)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC(ZNetView.Everybody, "SetTrigger", name);
        else if (m_animator != null) m_animator.SetTrigger(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }

    public void SetBool(string name, bool value)
    {
        if (m_animator != null) m_animator.SetBool(name, value);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("anim_" + name, value);
    }

    /// <summary>
    /// Only the local animator is changed here. Valheim's ZSyncAnimation also stores float and int
    /// parameters on the object's ZDO, so that other peers follow them.
    /// </summary>
    public void SetFloat(string name, float value)
    {
        if (m_animator != null) m_animator.SetFloat(name, value);
    }

    public void SetInt(string name, int value)
    {
        if (m_animator != null) m_animator.SetInteger(name, value);
    }

    /// <summary>Animation playback speed (1 is normal).</summary>
    public void SetSpeed(float speed)
    {
        m_speed = speed;
        if (m_animator != null && m_freezeTimer <= 0f) m_animator.speed = speed;
    }

    /// <summary>Holds the animation still for a moment (hit stop).</summary>
    public void FreezeFrame(float delay)
    {
        m_freezeTimer = delay;
        if (m_animator != null) m_animator.speed = 0f;
    }
}
