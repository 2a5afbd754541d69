/*
 * Runs the invisibility ability for one player. On the caster's client, Toggle checks the ability
 * rules and pays the blood cost, and UpdateLocal drains blood and ends the effect when a
 * requirement lapses. End starts the cooldown and clears the state published through
 * VampireNetwork. On other clients, UpdateRemote polls that flag and hides or shows the character,
 * while InvisibilityVisual gives the local player a see-through look.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Vampirizm.Networking;

namespace Vampirizm.Abilities
{
    internal sealed class InvisibilityAbility
    {
        /// <summary>
        /// Bound once by reflection through HarmonyLib to Character.SetVisible and shared by all
        /// instances.
        /// </summary>
        private static readonly Action<Character, bool> SetCharacterVisible =
            AccessTools.MethodDelegate<Action<Character, bool>>(
                AccessTools.Method(typeof(Character), "SetVisible"));

        private readonly Player _player;
        private readonly VampireController _controller;
        private readonly InvisibilityVisual _visual;
        private float _drainTimer;
        private float _syncTimer;
        /// <summary>
        /// Time.time at which the next cast is allowed; it is only set by End on the caster's
        /// client.
        /// </summary>
        private float _readyAt;
        private bool _active;
        /// <summary>
        /// Stays false until the first remote poll. A player who is already invisible when first
        /// seen therefore gets no puff.
        /// </summary>
        private bool _remoteSynced;

        internal InvisibilityAbility(Player player, VampireController controller)
        {
            _player = player;
            _controller = controller;
            _visual = new InvisibilityVisual(player);
        }

        internal bool Active => _active;
        internal bool OnCooldown => Time.time < _readyAt;

        internal void BeforeEquipmentUpdate()
        {
            _visual.BeforeEquipmentUpdate();
        }

        internal void UpdateVisual()
        {
            _visual.RecoverFrame();
        }

        internal void Toggle()
        {
            var settings = Plugin.Instance.Settings;
            if (_active)
            {
                End();
                _player.Message(MessageHud.MessageType.TopLeft,
                    "$vampirizm_invisibility_off");
                return;
            }

            // All rule checks run before any blood is spent, so a blocked cast costs nothing.
            // SpendBlood can still fail afterwards, and that is reported as missing blood.
            var block = AbilityRules.Check(_controller.IsActiveVampire,
                _controller.Level, settings.InvisibilityLevel.Value,
                !_controller.CanChange || IsBusy(), Time.time, _readyAt,
                _controller.State.Blood, settings.InvisibilityCost.Value);
            if (block == AbilityBlock.None && !_controller.SpendBlood(settings.InvisibilityCost.Value))
            {
                block = AbilityBlock.NoBlood;
            }
            if(block != AbilityBlock.None)
            {
                _player.Message(MessageHud.MessageType.TopLeft,
                    Message(block, settings.InvisibilityLevel.Value));
                return;
            }

            _active = true;
            _drainTimer = 0f;
            _visual.SetActive(true);
            VampireNetwork.SetInvisible(_player.GetComponent<ZNetView>(), true);
            Puff(true);
            _player.Message(MessageHud.MessageType.TopLeft,
                "$vampirizm_invisibility_on");
        }

        internal void UpdateLocal(float dt)
        {
            // Called every frame, so the visual follows _active even after End ran from elsewhere.
            _visual.SetActive(_active);
            if (!_active) return;
            if (!_controller.IsActiveVampire || !_controller.CanChange ||
                _player.IsDead() || IsBusy() || _controller.State.Blood <= 0f)
            {
                End();
                return;
            }
            float drain = Plugin.Instance.Settings.InvisibilityDrainPerMinute.Value;
            // A drain of zero or less makes invisibility free to keep, though it still ends on the
            // conditions above.
            if (drain <= 0f) return;
            _drainTimer += dt;
            // Drain is charged in chunks of at least one second; e.g. 30 per minute with 1.02 s
            // accumulated spends 30 × 1.02 / 60 = 0.51 blood.
            if (_drainTimer < 1f) return;
            var elapsed = _drainTimer;
            _drainTimer = 0f;
            if (!_controller.SpendBlood(drain * elapsed / 60f) ||
                _controller.State.Blood <= 0f)
            {
                End();
            }
        }

        internal void UpdateRemote()
        {
            _visual.SetActive(false);
            _syncTimer -= Time.unscaledDeltaTime;
            if (_syncTimer > 0f) return;
            // The network flag is read at most five times a second, on unscaled time so time
            // scaling does not change the rate.
            _syncTimer = 0.2f;
            bool invisible = VampireNetwork.IsInvisible(_player);
            bool previouslySynced = _remoteSynced;
            _remoteSynced = true;
            if (_active == invisible) return;
            _active = invisible;
            // Other players are hidden through the character itself; the local
            // player's look is handled by InvisibilityVisual.
            if (_player != Player.m_localPlayer)
                SetCharacterVisible(_player, !invisible);
            // Remote puffs pass false, so only non-networked effects play here; the networked ones
            // come from the caster.
            if (previouslySynced) Puff(false);
        }

        /// <summary>
        /// Pass effects false to end without the puff. The network flag is cleared on every call,
        /// even when the ability was not active, and remote characters are made visible again.
        /// </summary>
        internal void End(bool effects = true)
        {
            bool wasActive = _active;
            _active = false;
            // Only the local caster starts the cooldown.
            if (wasActive && _player == Player.m_localPlayer && Plugin.Instance != null)
            {
                _readyAt = Time.time + Plugin.Instance.Settings.InvisibilityCooldown.Value;
            }
            _drainTimer = 0f;
            _visual.SetActive(false);
            if (_player == null) return;
            VampireNetwork.SetInvisible(_player.GetComponent<ZNetView>(), false);
            if (effects && wasActive && _player == Player.m_localPlayer) Puff(true);
            if (_player != Player.m_localPlayer)
                SetCharacterVisible(_player, true);
        }

        private void Puff(bool local)
        {
            var settings = Plugin.Instance?.Settings;
            if (settings == null) return;
            var point = _player.GetCenterPoint();
            EffectSpawner.Spawn(settings.InvisibilityEffect.Value, point,
                Quaternion.identity, 1f, local);
            EffectSpawner.Spawn(settings.InvisibilitySound.Value, point,
                Quaternion.identity, 1f, local);
        }

        private bool IsBusy()
        {
            // Invisibility can neither start nor continue during the other four abilities, or
            // while attacking, dodging, staggering, attached, teleporting or in an emote.
            return _controller.BloodRage.Active || _controller.Drain.Active ||
                _controller.Dash.Active || _controller.BatForm.Active ||
                _player.InAttack() || _player.InDodge() || _player.IsStaggering() ||
                _player.IsAttached() || _player.IsTeleporting() || _player.InEmote();
        }

        private static string Message(AbilityBlock block, float level)
        {
            if(block == AbilityBlock.Cooldown) return "$vampirizm_invisibility_cooldown";
            if(block == AbilityBlock.NoBlood) return "$vampirizm_ability_no_blood";
            // The unlock level is rounded up for display, e.g. 4.2 shows as 5.
            if(block == AbilityBlock.Locked)
                return global::Localization.instance.Localize("$vampirizm_ability_locked",
                    global::Localization.instance.Localize("$vampirizm_action_invisibility"),
                    Mathf.CeilToInt(level).ToString());
            return "$vampirizm_unavailable";
        }
    }
}
