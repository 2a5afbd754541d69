// Stand-in for Valheim's PlayerController (reads the local player's keys each frame and hands them to Player.SetControls).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    private Player m_character;
    private ZNetView m_nview;
    private bool m_autoRun;

    private void Awake()
    {
        m_character = GetComponent<Player>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer || m_nview != null && !m_nview.IsOwner()) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        // The keys' direction relative to the view (x to the right, z forward); the player turns it
        // into a world direction by where it looks.
        Vector3 input = Vector3.zero;
        if (ZInput.GetButton("Forward")) input += Vector3.forward;
        if (ZInput.GetButton("Backward")) input -= Vector3.forward;
        if (ZInput.GetButton("Right")) input += Vector3.right;
        if (ZInput.GetButton("Left")) input -= Vector3.right;
        if (ZInput.GetButtonDown("Forward") || ZInput.GetButtonDown("Backward")) m_autoRun = false;
        if (m_autoRun) input += Vector3.forward;
        Vector3 movedir = input.sqrMagnitude > 1f ? input.normalized : input;
        bool run = ZInput.GetButton("Run");
        bool attack = ZInput.GetButtonDown("Attack");
        bool attackHold = ZInput.GetButton("Attack");
        bool secondaryAttack = ZInput.GetButtonDown("SecondaryAttack");
        bool secondaryAttackHold = ZInput.GetButton("SecondaryAttack");
        bool block = ZInput.GetButtonDown("Block");
        bool blockHold = ZInput.GetButton("Block");
        bool jump = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");
        bool crouch = ZInput.GetButtonDown("Crouch") || ZInput.GetButtonDown("JoyCrouch");
        // Jumping while blocking is a dodge roll.
        bool dodge = blockHold && jump && movedir.sqrMagnitude > 0.01f;
        if (dodge) jump = false;
        m_character.SetControls(movedir, attack, attackHold, secondaryAttack, secondaryAttackHold, block, blockHold,
            jump, crouch, run, m_autoRun, dodge);
        // Shift held with Use is the alternative use (e.g. "Shift + Use" to cancel).
        bool alt = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (ZInput.GetButtonDown("Use")) m_character.Interact(m_character.GetHoverObject(), false, alt);
    }

    /// <summary>Whether the game lets keys through: no console, menu or inventory in the way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
        => !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !ZInput.s_IsRebindActive;
}
