// Stand-in for Valheim's CharacterAnimEvent (on the model: animation speed events and the head's look-at).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;
    private float m_lookAtWeight;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void LateUpdate()
    {
        if (m_animator != null && m_character != null) UpdateLookat();
    }

    /// <summary>An animation event that sets the playback speed of the running animation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale)
    {
        if (m_animator != null) m_animator.speed = speedScale;
    }

    /// <summary>Eases the head's look-at toward full weight (none while dead or attacking).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLookat()
    {
        float target = m_character.IsDead() || m_character.InAttack() ? 0f : 1f;
        m_lookAtWeight = Mathf.MoveTowards(m_lookAtWeight, target, Time.deltaTime * 2f);
        m_animator.SetLookAtWeight(m_lookAtWeight);
    }
}
