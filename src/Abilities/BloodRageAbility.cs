/*
 * Handles Blood Rage for one player. The local owner runs a timed clock, and other clients follow
 * a replicated flag. Toggle checks the ability rules, applies the effect, pays blood, starts the
 * clock and combat, and publishes the flag and session. UpdateLocal ends the rage once its
 * conditions fail, and UpdateRemote clears combat and pose when the remote flag drops.
 * UpdateVisual first restores the pose and then reapplies animation, so each frame starts from a
 * clean pose.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Effects;
using Vampirizm.Networking;
using Vampirizm.Visuals;

namespace Vampirizm.Abilities;
/// Owns the local Blood Rage state machine and keeps every replayed client effect and animation in the
/// same fixed-order Update step.
internal sealed class BloodRageAbility
{
    private readonly Player _player;
    private readonly VampireController _controller;
    private readonly BloodRageVisual _visual;
    private readonly BloodRageRules _clock = new();
    private bool _remoteActive;

    internal BloodRageAbility(Player player, VampireController controller)
    {
        _player = player;
        _controller = controller;
        _visual = new BloodRageVisual(player);
        Combat = new BloodRageCombat(player, controller);
    }

    /// <summary>
    /// The local player's state comes from its own clock. Other players' state comes from the
    /// replicated flag that UpdateRemote reads.
    /// </summary>
    internal bool Active => _player == Player.m_localPlayer ? _clock.Active : _remoteActive;
    internal bool OnCooldown => Time.time < _clock.ReadyAt;
    internal BloodRageCombat Combat { get; }

    internal void Toggle()
    {
        if (Active) return;
        var cfg = Plugin.Instance.Settings;
        bool busy = !_controller.CanChange || _controller.BatForm.Active || _controller.Dash.Active ||
            _controller.Drain.Active || _player.InAttack() || _player.InDodge() || _player.IsStaggering() ||
            _player.IsAttached() || _player.IsSwimming() || _player.IsTeleporting() || _player.InEmote() ||
            _player.InPlaceMode();
        var block = AbilityRules.Check(_controller.IsActiveVampire, _controller.Level, cfg.BloodRageLevel.Value,
            busy, Time.time, _clock.ReadyAt, _controller.State.Blood, BloodRageRules.Cost);
        if (block != AbilityBlock.None) { _player.Message(MessageHud.MessageType.TopLeft, block == AbilityBlock.NoBlood ? "$vampirizm_ability_no_blood" : block == AbilityBlock.Cooldown ? "$vampirizm_bloodrage_cooldown" : block == AbilityBlock.Locked ? global::Localization.instance.Localize("$vampirizm_ability_locked", global::Localization.instance.Localize("$vampirizm_action_bloodrage"), Mathf.CeilToInt(cfg.BloodRageLevel.Value).ToString()) : "$vampirizm_bloodrage_busy"); return; }
        // The rage needs an unarmed weapon to modify, so without one Toggle returns before
        // anything changes.
        if (_player.m_unarmedWeapon == null) return;
        if (!BloodRageEffect.Apply(_player)) return;
        // The effect is applied before blood is spent. If spending fails, the effect is removed
        // again, so a failed toggle leaves nothing behind.
        if (!_controller.SpendBlood(BloodRageRules.Cost)) { BloodRageEffect.Remove(_player); return; }
        // Starting the rage ends invisibility and the orb.
        _controller.Invisibility.End(true); _controller.Orb.End(true); _clock.Begin(); Combat.Begin();
        VampireNetwork.SetBloodRage(_player.GetComponent<ZNetView>(), true);
        BloodRageNetwork.PublishSession(_player, Combat.Session);
    }

    /// Ends the rage once it can no longer run, then advances its combat.
    internal void UpdateLocal()
    {
        // The rage also ends when its effect has disappeared from the player, for example if it
        // was removed elsewhere.
        if (Active && (!_controller.IsActiveVampire || !_controller.CanChange || _player.IsDead() || _controller.BatForm.Active || _player.IsTeleporting() || !BloodRageEffect.IsActive(_player))) End();
        if (Active) Combat.Update();
    }

    /// Reads the replicated marker on every connected client.
    internal void UpdateRemote()
    {
        bool next = !_player.IsDead() && VampireNetwork.IsBloodRage(_player);
        // Cleanup runs only on the change from active to inactive. Death counts as inactive.
        if (_remoteActive && !next) { _visual.RestoreFingerPose(); Combat.Cancel(); }
        _remoteActive = next;
    }

    /// Animator's NetSync reload happens before LateUpdate, so this high-order pass cannot lose the pose.
    internal void UpdateVisual()
    {
        _visual.RestoreFingerPose(); Combat.RestorePose();
        _visual.Update(Active && !_player.IsDead(), Combat.Animate, Combat.UpdateTrails);
    }
    internal void OnJump() { if (Active) _visual.OnJump(); }

    internal void End()
    {
        bool wasActive = Active;
        if (_player == Player.m_localPlayer) _clock.End(Time.time);
        _remoteActive = false;
        BloodRageEffect.Remove(_player);
        VampireNetwork.SetBloodRage(_player.GetComponent<ZNetView>(), false);
        // A session of 0 is published only when a local rage was actually running, so repeated End
        // calls do not resend it.
        if (wasActive && _player == Player.m_localPlayer)
            BloodRageNetwork.PublishSession(_player, 0);
        _visual.Clear(); Combat.End();
    }
}
