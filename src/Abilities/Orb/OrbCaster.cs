/*
 * Turns an orb use into a delayed bat-swarm cast and owns the swarm it controls. TryCast checks
 * the lock, the pending cast and OrbRules.CheckCast. It then pays eitr and durability, raises the
 * skill, ends invisibility, plays the interact animation and records a pending cast. Update
 * releases that cast once the configured delay has passed and ticks the swarm every frame. Release
 * starts a shield on the secondary use and a cone-targeted attack otherwise. Intercept lets shield
 * bats take hits meant for the wearer.
 */
using System.Globalization;
using UnityEngine;
using Vampirizm.Combat;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Vampirizm.Feeding;

namespace Vampirizm.Abilities.Orb
{
    internal sealed class OrbCaster
    {
        /// <summary>
        /// A successful cast locks further casts for 0.8 s, and blocked-cast messages are throttled
        /// to one per second.
        /// </summary>
        private const float CastLock = 0.8f;
        private const float MessageInterval = 1f;

        private readonly Player _player;
        private readonly VampireController _controller;

        private Animator _animator;
        private float _lockedUntil;
        private float _nextMessage;

        /// <summary>
        /// These capture the mode and orb quality at TryCast time, so Release uses them even if the
        /// held orb changes during the delay.
        /// </summary>
        private bool _pending;
        private float _releaseAt;
        private bool _secondary;
        private int _quality;

        internal OrbCaster(Player player, VampireController controller)
        {
            _player = player;
            _controller = controller;
            Swarm = new BatSwarm(player, controller);
        }

        internal BatSwarm Swarm { get; }

        internal bool TryCast(ItemDrop.ItemData orb, bool secondary)
        {
            // While a cast is pending, no new cast is accepted until Release has run.
            if (Time.time < _lockedUntil || _pending)
            {
                return false;
            }

            VampireConfig config = Plugin.Instance.Settings;
            float cost = OrbRules.EitrCost(
                config.OrbBaseEitr.Value,
                _player.GetSkillFactor(global::Skills.SkillType.BloodMagic),
                config.OrbSkillEitrReduction.Value);
            float maxEitr = _player.GetMaxEitr();

            OrbBlock block = OrbRules.CheckCast(
                _controller.IsActiveVampire,
                IsBusy(),
                Swarm.Mode,
                secondary,
                orb.m_durability,
                orb.m_shared.m_useDurability,
                _player.GetEitr(),
                maxEitr,
                cost);

            if (block != OrbBlock.Allowed)
            {
                Report(block, cost, maxEitr);
                return false;
            }

            if (cost > 0f)
            {
                _player.UseEitr(cost);
            }

            // Durability drains on each cast.
            if (orb.m_shared.m_useDurability)
            {
                // Drain is scaled by the game's durability rate and floored at zero.
                orb.m_durability = Mathf.Max(0f, orb.m_durability - orb.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
            }

            _player.RaiseSkill(global::Skills.SkillType.BloodMagic, config.OrbSkillPerCast.Value);
            _controller.Invisibility.End(true);

            _player.GetZAnim().SetTrigger("interact");
            _lockedUntil = Time.time + CastLock;

            _pending = true;
            _releaseAt = Time.time + config.OrbCastDelay.Value;
            _secondary = secondary;
            _quality = orb.m_quality;
            return true;
        }

        internal void Update()
        {
            if (_pending && Time.time >= _releaseAt)
            {
                _pending = false;
                Release();
            }

            Swarm.Update();
        }

        // While the shield is up, a hit from a non-player attacker is taken by the nearest ready bat.
        // Returns true when the hit is fully absorbed.
        internal bool Intercept(HitData hit)
        {
            // Hits during a dodge, or while no shield is up, pass through unchanged.
            if (hit == null || Swarm.Mode != SwarmMode.Shield || _player.IsDead() || _player.InDodge())
            {
                return false;
            }

            Character attacker = hit.GetAttacker();
            // Hits from players and from the swarm's own bats are never redirected.
            if (attacker == null || attacker is Player || attacker.GetComponent<SwarmBat>() != null)
            {
                return false;
            }

            // With no ready bat, the hit reaches the wearer untouched.
            SwarmBat bat = Swarm.TakeHit();
            if (bat == null)
            {
                return false;
            }

            // The hit is seen twice: through the bat the projectile strikes, and for the
            // share that passes through to the wearer.
            HitData toBat = hit.Clone();
            // The clone is moved to the bat and its collider cleared, so the bat takes the hit at
            // its own position.
            toBat.m_point = bat.Position;
            toBat.m_hitCollider = null;
            bat.Character.Damage(toBat);

            // When the fraction passed through is zero or less, the hit is fully absorbed.
            // Otherwise all damage is scaled by that fraction, so 40 damage at a fraction of 0.25
            // arrives as 10, and false tells the caller to apply the reduced hit.
            float through = OrbRules.PassThrough(Plugin.Instance.Settings.OrbShieldAbsorb.Value);
            if (through <= 0f)
            {
                return true;
            }

            hit.m_damage.Modify(through);
            return false;
        }

        /// <summary>
        /// Either way the pending cast is dropped. Immediate removes the bats on the spot, while
        /// the other path sends them flying off.
        /// </summary>
        internal void End(bool immediate)
        {
            _pending = false;
            if (immediate)
            {
                Swarm.Clear();
            }
            else
            {
                Swarm.LeaveAll();
            }
        }

        private void Release()
        {
            // Conditions are checked again because they may change during the delay. A cast
            // dropped here has already paid its eitr and durability in TryCast.
            if (!_controller.IsActiveVampire || _player.IsDead() || _controller.BloodRage.Active)
            {
                return;
            }

            Vector3 aim = _player.GetLookDir();
            Vector3 origin = OrbPoint();

            OrbEffects.Flash(origin);
            EffectSpawner.Spawn("sfx_skull_summon_skeleton", origin, Quaternion.identity, 1f, true);

            // Bats spawn 0.5 m ahead of the hand along the look direction.
            Vector3 fanOrigin = origin + aim * 0.5f;
            if (_secondary)
            {
                Swarm.StartShield(_quality, fanOrigin, aim);
            }
            else
            {
                VampireConfig config = Plugin.Instance.Settings;
                // The cone search starts at the eye point. A null result is still passed on, and
                // StartAttack turns it into a miss that scatters the bats.
                Character target = OrbTargeting.FindInCone(_player, _player.GetEyePoint(), aim, config.OrbRange.Value, config.OrbConeAngle.Value);
                Swarm.StartAttack(_quality, fanOrigin, aim, target);
            }
        }

        private Vector3 OrbPoint()
        {
            if (_animator == null)
            {
                // The animator is looked up once and cached.
                _animator = _player.GetComponentInChildren<Animator>();
            }

            // Only a humanoid rig has a right-hand bone. Otherwise the point falls back to 0.5 m
            // in front of the caster's centre.
            Transform hand = _animator != null && _animator.isHuman ? _animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
            if (hand != null)
            {
                return hand.position;
            }

            return _player.GetCenterPoint() + _player.transform.forward * 0.5f;
        }

        /// <summary>
        /// Any one of these conditions blocks casting; CheckCast decides which block is reported.
        /// </summary>
        private bool IsBusy()
        {
            return !_controller.CanChange
                || _controller.BloodRage.Active
                || _controller.BatForm.Active
                || _controller.Dash.Active
                || _controller.Drain.Active
                || _player.InAttack()
                || _player.InDodge()
                || _player.IsStaggering()
                || _player.IsAttached()
                || _player.IsSwimming()
                || _player.IsTeleporting()
                || _player.InEmote()
                || _player.IsKnockedBack();
        }

        /// <summary>
        /// An eitr shortfall always flashes the bar. The cost is shown as a whole number and the
        /// maximum with up to two decimals.
        /// </summary>
        private void Report(OrbBlock block, float cost, float maxEitr)
        {
            if (block == OrbBlock.NoEitr)
            {
                Hud.instance?.EitrBarEmptyFlash();

                // A shortfall within the maximum eitr is shown by the bar flash alone;
                // the message follows only when the cost exceeds the maximum.
                if (maxEitr >= cost)
                {
                    return;
                }
            }

            // Messages are throttled so that holding the cast input does not spam the HUD.
            if (Time.time < _nextMessage)
            {
                return;
            }
            _nextMessage = Time.time + MessageInterval;

            switch (block)
            {
                case OrbBlock.NotVampire:
                    _player.Message(MessageHud.MessageType.Center, "$vampirizm_orb_not_vampire");
                    break;
                case OrbBlock.SwarmBusy:
                    _player.Message(MessageHud.MessageType.TopLeft, "$vampirizm_orb_swarm_busy");
                    break;
                case OrbBlock.Broken:
                    _player.Message(MessageHud.MessageType.Center, "$vampirizm_orb_broken");
                    break;
                case OrbBlock.NoEitrBar:
                    _player.Message(MessageHud.MessageType.Center, "$hud_eitrrequired");
                    break;
                case OrbBlock.NoEitr:
                    _player.Message(MessageHud.MessageType.TopLeft, global::Localization.instance.Localize(
                        "$vampirizm_orb_eitr_capacity",
                        cost.ToString("0", CultureInfo.InvariantCulture),
                        maxEitr.ToString("0.##", CultureInfo.InvariantCulture)));
                    break;
                default:
                    _player.Message(MessageHud.MessageType.TopLeft, "$vampirizm_orb_busy");
                    break;
            }
        }
    }
}
