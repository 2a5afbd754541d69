/*
 * Draws the feeding effects for one player who is drinking from a target. Each Update reads the
 * networked drink target and resolves it to a loaded, living Character. At fixed intervals it
 * plays a bite sound and blood splashes at the point on the victim nearest the drinker's head.
 * Timers reset whenever the target changes.
 */
using UnityEngine;
using Vampirizm.Networking;

namespace Vampirizm.Abilities
{
    internal sealed class DrainVisual
    {
        private const float SplatInterval = 0.45f;
        private const float SplatScale = 0.5f;
        private const float SplatJitter = 0.08f;
        // Particles using this material are stripped from the local splash copy.
        private const string GreenSplash = "slime";

        private readonly Player _player;
        private readonly ZNetView _view;
        private Character _victim;
        private float _nextSplat;
        private float _nextSound;
        private ZDOID _target = ZDOID.None;

        internal DrainVisual(Player player)
        {
            _player = player;
            _view = player.GetComponent<ZNetView>();
        }

        internal void Update()
        {
            var target = VampireNetwork.GetDrinkTarget(_view);
            // Track the ZDO currently being drunk from.
            if (target != _target)
            {
                _target = target;
                _victim = null;
                // Setting both timers to now makes the first bite sound and splash fire as soon as
                // the new victim is found.
                _nextSplat = _nextSound = Time.time;
            }
            if (_target.IsNone()) return;
            // The lookup is retried every frame while the target's instance is not loaded here or
            // is dead.
            if (_victim == null)
            {
                var found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_target) : null;
                _victim = found != null ? found.GetComponent<Character>() : null;
                if (_victim == null || _victim.IsDead()) { _victim = null; return; }
            }

            var settings = Plugin.Instance.Settings;
            var source = _player.GetHeadPoint();
            var collider = _victim.GetCollider();
            // The effect point is the spot on the victim's collider closest to the head, or its
            // centre point when it has no collider.
            var point = collider != null ? collider.ClosestPoint(source) : _victim.GetCenterPoint();
            var toVampire = source - point;
            // The rotation faces from the victim back toward the drinker. The tiny-length guard is
            // there because LookRotation needs a non-zero direction.
            var rotation = toVampire.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(toVampire)
                : Quaternion.identity;

            // Only the drinker's own client passes true. Networked bite prefabs are therefore
            // spawned once and replicated, while other clients spawn only non-networked ones.
            var localEffect = _player == Player.m_localPlayer;
            if (Time.time >= _nextSound)
            {
                _nextSound = Time.time + settings.BiteInterval.Value;
                EffectSpawner.Spawn(settings.BiteSound.Value, point, rotation, 1f, localEffect);
            }
            if (Time.time >= _nextSplat)
            {
                _nextSplat = Time.time + SplatInterval;
                // Jitter the local copy a little so repeated splashes do not
                // appear in exactly the same place.
                BloodSplashEffect.Play(point, rotation);
                EffectSpawner.SpawnLocalCopy(settings.BiteBloodEffect.Value,
                    GreenSplash, point + Random.insideUnitSphere * SplatJitter,
                    Random.rotation, SplatScale);
            }
        }
    }
}
