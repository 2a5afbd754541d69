/*
 * Plays the blood-altar ritual on the player it is attached to, timed from ZNet's network time
 * against the offer's StartedAt. Observe adds the component to the recipient and calls Begin once
 * per ritual id. Begin stores the offer and builds the visuals, and LateUpdate drives the rest.
 * Before the start only the visuals run. From elapsed zero StartRitual ends the player's abilities
 * and, given a graphics device, builds the motes, light and animation overlay. After that each
 * frame lifts the model, blends the animation, steers the motes and flashes once at the strike,
 * until an abort or the end of the duration runs Cleanup.
 */
using UnityEngine;
using Vampirizm.Abilities;
using Vampirizm.Configuration;
using Vampirizm.Core;

namespace Vampirizm.Building;

internal sealed class BloodAltarRitualEffect : MonoBehaviour
{
    private Player _player;
    private Transform _rig;
    private Transform _chest;
    private Vector3 _original;
    private Vector3 _anchor;
    private Vector3 _root;
    private BloodAltarState _offer;
    private bool _active;
    private bool _flash;
    /// <summary>
    /// Ritual id last begun here; Cleanup leaves it set, so a ritual aborted early is not restarted
    /// by further Observe calls carrying the same id.
    /// </summary>
    private string _seen;
    private ParticleSystem _motes;
    private Light _light;
    /// <summary>
    /// Reused every frame for GetParticles; its 100 slots match the mote system's maxParticles.
    /// </summary>
    private readonly ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[100];
    private BloodAltarRitualVisuals _visuals;
    private BloodAltarRitualAnimation _animation;

    internal static bool IsPlaying(Player player) => player != null && player.GetComponent<BloodAltarRitualEffect>()?._active == true;
    internal static bool Locked => IsPlaying(Player.m_localPlayer);
    internal static void Cancel(Player player) => player?.GetComponent<BloodAltarRitualEffect>()?.Cleanup();

    internal static void Observe(BloodAltarInteraction altar, BloodAltarState offer)
    {
        if (ZNet.instance == null) return;
        double elapsed = ZNet.instance.GetTimeSeconds() - offer.StartedAt;
        // Up to one second before the start is accepted, so an offer whose start lies slightly
        // ahead still begins; finished rituals are ignored.
        if (elapsed < -1d || elapsed >= offer.Ritual.Duration) return;
        Player player = BloodAltarInteraction.Recipient(offer.Recipient);
        if (player == null || player.IsDead() || player.IsTeleporting()) return;
        BloodAltarRitualEffect effect = player.GetComponent<BloodAltarRitualEffect>() ?? player.gameObject.AddComponent<BloodAltarRitualEffect>();
        if (effect._seen == offer.RitualId) return;
        effect.Begin(player, altar.transform.position, offer);
    }

    private void Begin(Player player, Vector3 anchor, BloodAltarState offer)
    {
        Cleanup();
        _seen = offer.RitualId;
        _player = player;
        _offer = offer;
        _anchor = anchor;
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            _visuals = new BloodAltarRitualVisuals(anchor, offer.RitualId, (float)(ZNet.instance.GetTimeSeconds() - offer.StartedAt), offer.Ritual);
    }

    private void StartRitual(float elapsed)
    {
        _root = _player.transform.position;
        VampireController controller = _player.GetComponent<VampireController>();
        controller?.Drain?.End();
        controller?.Dash?.End();
        controller?.BatForm?.End(false);
        controller?.Invisibility?.End(false);
        controller?.BloodRage?.End();
        controller?.Orb?.End(false);
        _rig = _player.transform.Find("Visual");
        if (_rig != null) _original = _rig.localPosition;
        _active = true;
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        // Joining more than 0.32 s after the strike marks the flash as done, so the splash and its
        // sound are skipped rather than played late.
        _flash = elapsed > _offer.Ritual.StrikeAt + 0.32f;
        Animator animator = _player.GetComponentInChildren<Animator>();
        _animation = new BloodAltarRitualAnimation(animator);
        if (animator != null && animator.isHuman) _chest = animator.GetBoneTransform(HumanBodyBones.Chest);
        GameObject go = new GameObject("VampirizmAltarMotes");
        go.transform.position = _anchor + Vector3.up;
        _motes = go.AddComponent<ParticleSystem>();
        _motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = _motes.main;
        main.loop = true; main.startLifetime = 1.2f; main.startSpeed = 0.3f; main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
        main.startColor = new Color(0.8f, 0.005f, 0.04f); main.maxParticles = 100; main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = _motes.emission; emission.rateOverTime = 45f;
        var shape = _motes.shape; shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 0.65f; shape.rotation = new Vector3(90, 0, 0);
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = BloodSplashEffect.GetMaterial();
        GameObject lightGo = new GameObject("Ritual glow"); lightGo.transform.SetParent(go.transform, false);
        _light = lightGo.AddComponent<Light>(); _light.color = new Color(1f, 0.01f, 0.05f); _light.range = 7f; _light.shadows = LightShadows.None;
        _motes.Play();
        if (elapsed < _offer.Ritual.ChargeSeconds)
            EffectSpawner.SpawnLocalSound("sfx_greydwarf_shaman_heal", _anchor, 0.6f);
    }

    /// <summary>
    /// Unity runs Update before animation and LateUpdate after it, so last frame's overlay is
    /// removed here and Apply lays it on again once the animator has posed the bones.
    /// </summary>
    private void Update() => _animation?.Restore();

    private void LateUpdate()
    {
        if (_offer == null) return;
        // Aborts when the player is gone, dead or teleporting, has moved more than 2 m from where
        // the ritual started (squared distance over 4), or is the local player without an active
        // vampire state.
        if (_player == null || _player.IsDead() || _player.IsTeleporting() || ZNet.instance == null || _active && (_player.transform.position - _root).sqrMagnitude > 4f || _player == Player.m_localPlayer && VampireController.Local?.IsActiveVampire != true)
        { Cleanup(); return; }
        float elapsed = (float)(ZNet.instance.GetTimeSeconds() - _offer.StartedAt);
        AltarRitualConfig ritual = _offer.Ritual;
        if (elapsed < -1f || elapsed >= ritual.Duration) { Cleanup(); return; }
        // Up to one second early only the visuals run, held above the altar with zero lift and
        // strike.
        if (elapsed < 0f) { _visuals?.Update(elapsed, ritual, _anchor + Vector3.up, 0f, 0f); return; }
        if (!_active) StartRitual(elapsed);
        float lift = Mathf.SmoothStep(0, 1, (elapsed - ritual.ChargeSeconds) / ritual.LiftSeconds);
        float strike = Mathf.SmoothStep(0, 1, (elapsed - ritual.StrikeAt) / ritual.SettleSeconds);
        // The model rises by ModelLiftM as lift eases in and sinks back as strike eases in: lift 1
        // and strike 0.5 give half the height.
        if (_rig != null) _rig.localPosition = _original + Vector3.up * (ritual.ModelLiftM * lift * (1 - strike));
        _animation?.Apply(elapsed, ritual);
        // Without a humanoid chest bone the origin is estimated 1.3 m above the feet plus the
        // current model lift.
        Vector3 origin = _chest != null ? _chest.position : _player.transform.position + Vector3.up * (1.3f + ritual.ModelLiftM * lift * (1 - strike));
        float pulse = _visuals?.Update(elapsed, ritual, origin, lift, strike) ?? 0f;
        if (_light != null)
        {
            float flicker = 0.85f + 0.15f * Mathf.Sin(elapsed * (8f + lift * 5f));
            float strikeFlare = elapsed >= ritual.StrikeAt ? 10f * Mathf.Clamp01(1 - (elapsed - ritual.StrikeAt) / 0.4f) : 0;
            // With lift 1, strike 0, flicker 1 and no pulse this gives 4. A flare of 10 decays to
            // zero over the 0.4 s after the strike. Pulse turns the colour toward pink and reaches
            // it fully at 9.
            _light.intensity = (1 + lift * 3f) * (1 - strike) * flicker + pulse + strikeFlare;
            _light.color = Color.Lerp(new Color(1f, 0.01f, 0.05f), new Color(1f, 0.55f, 0.7f), pulse / 9f);
            _light.transform.position = Vector3.Lerp(_anchor + Vector3.up, origin, lift);
        }
        if (_motes != null)
        {
            int count = _motes.GetParticles(_particles);
            // Each mote is pulled toward the origin with a gain of 1.5, or 5 once the lift phase
            // has ended, and swirled around the vertical axis by the cross-product term.
            for (int i = 0; i < count; i++) _particles[i].velocity = (origin - _particles[i].position) * (elapsed >= ritual.ChargeSeconds + ritual.LiftSeconds ? 5f : 1.5f) + Vector3.Cross(Vector3.up, origin - _particles[i].position) * 2f;
            _motes.SetParticles(_particles, count);
        }
        if (!_flash && elapsed >= ritual.StrikeAt)
        {
            _flash = true;
            // Headless runs and late joins only mark the flash; the splash and sound play only
            // within 0.32 s of the strike.
            if (_motes != null && elapsed - ritual.StrikeAt < 0.32f)
            { BloodSplashEffect.PlayRitual(origin); EffectSpawner.SpawnLocalSound("sfx_perfectblock", origin, 0.8f); }
        }
    }

    private void Cleanup()
    {
        _animation?.Destroy(); _animation = null;
        if (_active && _rig != null) _rig.localPosition = _original;
        _active = false; _rig = null; _chest = null; _flash = false;
        if (_motes != null) Destroy(_motes.gameObject);
        _visuals?.Destroy(); _visuals = null;
        _motes = null; _light = null; _offer = null; _player = null;
    }

    private void OnDisable() => Cleanup();
    private void OnDestroy() => Cleanup();
}
