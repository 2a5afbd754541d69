/*
 * Runs a bat-flight form for a player, driving both the local flyer and the way other clients see
 * that player. Toggle checks the ability rules, pays blood, turns off gravity, swaps the player's
 * visual for a copied creature model and sets a network flag. After that, SetControls stores
 * input, Update drains blood and plays ambient sounds, and FixedStep turns the stored input into
 * rigidbody velocity. End reverses these steps and starts the cooldown. For non-local players,
 * Update and End instead follow the replicated flag to add or remove the bat visual.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Networking;

namespace Vampirizm.Abilities;
/// Lightweight bat form that temporarily changes movement semantics in the Update/FixedUpdate cycle.
internal sealed class BatFormAbility
{
    /// <summary>
    /// Harmony field refs reach the character's private rigidbody and stored peak air altitude,
    /// which the flight code writes directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private readonly Player _player;
    private readonly VampireController _controller;
    private GameObject? _humanVisual;
    private GameObject? _batVisual;
    private bool _active;
    private bool _oldGravity;
    private bool _rise;
    private bool _descend;
    private bool _sprint;
    private Vector3 _move;
    private float _drainTimer;
    private float _readyAt;
    private float _nextNoise;
    private float _nextFlap;
    private bool _remoteBat;
    private bool _remoteSynced;
    /// <summary>
    /// Input is on by default; when it is off, SetControls stores no movement, no sprint and no
    /// rise or descent.
    /// </summary>
    private bool _inputAllowed = true;
    internal bool Active => _active;
    internal bool OnCooldown => Time.time < _readyAt;
    internal BatFormAbility(Player player, VampireController controller) { _player = player; _controller = controller; }

    internal void Toggle()
    {
        if (_active) { End(true); return; }
        var cfg = Plugin.Instance.Settings;
        // AbilityRules.Check is given the unlock level, the busy state, the time until _readyAt
        // and the blood cost, and returns the first rule that blocks the form.
        var block = AbilityRules.Check(_controller.IsActiveVampire, _controller.Level, cfg.BatFormLevel.Value, IsBusy(), Time.time, _readyAt, _controller.State.Blood, cfg.BatFormCost.Value);
        // Blood is spent only after every other check passes. A failed spend is then shown as
        // NoBlood, so nothing is charged for a blocked attempt.
        if (block == AbilityBlock.None && !_controller.SpendBlood(cfg.BatFormCost.Value)) block = AbilityBlock.NoBlood;
        // Any block value that is not NoBlood, Cooldown or Locked falls through to the busy
        // message.
        if (block != AbilityBlock.None) { _player.Message(MessageHud.MessageType.TopLeft, block switch { AbilityBlock.NoBlood => "$vampirizm_ability_no_blood", AbilityBlock.Cooldown => "$vampirizm_batform_cooldown", AbilityBlock.Locked => global::Localization.instance.Localize("$vampirizm_ability_locked", global::Localization.instance.Localize("$vampirizm_action_batform"), Mathf.CeilToInt(cfg.BatFormLevel.Value).ToString()), _ => "$vampirizm_bat_busy" }); return; }
        _controller.Invisibility.End(true);
        // The old gravity setting is saved so End can put it back exactly.
        _active = true; _drainTimer = 0f; var body = Body(_player); _oldGravity = body.useGravity; body.useGravity = false;
        _humanVisual = _player.GetVisual(); _batVisual = CreateBatVisual();
        // The human model is hidden only when a bat model was made, so the player never ends up
        // with no visible model.
        if (_humanVisual != null && _batVisual != null) _humanVisual.SetActive(false);
        if (_batVisual == null) Plugin.Warn("Bat prefab/model is unavailable; flight will retain the player model.");
        VampireNetwork.SetBatForm(_player.GetComponent<ZNetView>(), true); PlayTransformation(true); ScheduleAmbient(); _player.Message(MessageHud.MessageType.TopLeft, "$vampirizm_batform_on");
    }

    /// Cache raw local input for the predicted fixed-step velocity.
    internal void SetInputAllowed(bool allowed) { _inputAllowed = allowed; }
    /// <summary>
    /// Only the horizontal part of movedir is kept. Rise and descend come from the jump and crouch
    /// buttons, read directly here.
    /// </summary>
    internal void SetControls(Vector3 movedir, bool run) { if (!_active) return; _move = _inputAllowed ? movedir : Vector3.zero; _move.y = 0f; _sprint = _inputAllowed && run; _rise = _inputAllowed && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")); _descend = _inputAllowed && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")); }

    internal void Update(float dt)
    {
        // When the form is not active locally, this instance only mirrors a remote player, and it
        // keeps that player's bat sounds playing while the replicated flag is on.
        if (!_active) { UpdateRemoteVisual(); if (_remoteBat) UpdateAmbient(false); return; }
        if (!_controller.IsActiveVampire || !_controller.CanChange || _player.IsDead() || _player.IsTeleporting() || _player.IsStaggering() || _player.IsSwimming()) { End(false); return; }
        // The per-minute drain setting is doubled. Example: a setting of 3 gives drainRate 6, and
        // a tick after 1.02 s spends 6 × 1.02 / 60 = 0.102 blood.
        float drainRate = Plugin.Instance.Settings.BatFormDrainPerMinute.Value * 2f;
        if (drainRate > 0f)
        {
            _drainTimer += dt;
            // Blood is charged in chunks of about one second rather than every frame. The actual
            // elapsed time is used, so no drain is lost.
            if (_drainTimer >= 1f)
            {
                float elapsed = _drainTimer; _drainTimer = 0f;
                if (!_controller.SpendBlood(drainRate * elapsed / 60f) || _controller.State.Blood <= 0f) { End(true); return; }
            }
        }
        else if (_controller.State.Blood <= 0f) { End(true); return; }
        UpdateAmbient(true);
    }

    internal void FixedStep()
    {
        if (!_active) return;
        var body = Body(_player);
        // Gravity is forced off on every step because other code may turn it back on.
        body.useGravity = false;
        body.angularVelocity = Vector3.zero;
        // The stored peak altitude is reset to the current height each step, so it tracks where
        // the bat is and not the highest point it reached.
        MaxAirAltitude(_player) = _player.transform.position.y;
        // While the drain ability runs, the bat hovers in place.
        if (_controller.Drain.Active) { body.linearVelocity = Vector3.zero; return; }

        var cfg = Plugin.Instance.Settings;
        float speed = cfg.BatFormSpeed.Value * (_sprint ? cfg.BatSprintMultiplier.Value : 1f);
        var forward = GameCamera.instance != null ? GameCamera.instance.transform.forward : _player.GetLookDir();
        forward.y = 0f;
        // When the camera looks almost straight up or down, the flattened forward vector is near
        // zero, so the player's own forward is used instead.
        if (forward.sqrMagnitude < 0.001f) forward = _player.transform.forward;
        forward.Normalize();
        // Example: a forward of (0,0,1) gives a right of (1,0,0). Pressing rise and descend
        // together gives a vertical value of 0.
        var right = Vector3.Cross(Vector3.up, forward);
        var horizontal = (forward * _move.z + right * _move.x) * speed;
        float vertical = (_rise ? 1f : 0f) - (_descend ? 1f : 0f);
        body.linearVelocity = new Vector3(horizontal.x, vertical * speed, horizontal.z);
    }

    internal void End(bool effect)
    {
        // Calling End while the form is not active only re-syncs the remote visual.
        if (!_active) { UpdateRemoteVisual(); return; }
        _controller.Drain.End();
        // The cooldown starts only when the plugin instance still exists, which lets End run
        // during teardown.
        _active = false; if (Plugin.Instance != null) _readyAt = Time.time + Plugin.Instance.Settings.BatFormCooldown.Value;
        _move = Vector3.zero; _rise = _descend = _sprint = false; _drainTimer = 0f;
        if (_player != null)
        {
            var body = Body(_player);
            // Horizontal speed is cleared, and any upward speed is capped at 0, so the player
            // falls from where the form ended.
            if (body != null) { body.useGravity = _oldGravity; body.linearVelocity = new Vector3(0f, Mathf.Min(0f, body.linearVelocity.y), 0f); }
            VampireNetwork.SetBatForm(_player.GetComponent<ZNetView>(), false);
            if (_humanVisual != null) _humanVisual.SetActive(true);
            if (_batVisual != null) UnityEngine.Object.Destroy(_batVisual);
            if (effect) PlayTransformation(true);
            if (effect) _player.Message(MessageHud.MessageType.TopLeft, "$vampirizm_batform_off");
        }
        _batVisual = null;
    }

    private void PlayTransformation(bool local)
    {
        BatTransformationEffect.Play(_player.transform.position);
        var cfg = Plugin.Instance?.Settings;
        if (cfg is not null)
            EffectSpawner.SpawnAll(cfg.BatTransformSounds.Value, _player.GetCenterPoint(), local);
    }

    private void ScheduleAmbient()
    {
        var cfg = Plugin.Instance.Settings;
        _nextNoise = Time.time + Jitter(cfg.BatNoiseInterval.Value);
        _nextFlap = Time.time + Jitter(cfg.BatFlapInterval.Value);
    }

    private void UpdateAmbient(bool local)
    {
        var cfg = Plugin.Instance.Settings;
        if (Time.time >= _nextNoise)
        {
            _nextNoise = Time.time + Jitter(cfg.BatNoiseInterval.Value);
            EffectSpawner.SpawnRandom(cfg.BatNoiseSounds.Value, _player.GetCenterPoint(), local);
        }
        if (Time.time >= _nextFlap)
        {
            _nextFlap = Time.time + Jitter(cfg.BatFlapInterval.Value);
            EffectSpawner.SpawnRandom(cfg.BatFlapSounds.Value, _player.GetCenterPoint(), local);
        }
    }

    /// <summary>
    /// Spreads each interval over 0.5 to 1.5 times its value. Example: 10 s becomes a delay between
    /// 5 and 15 s.
    /// </summary>
    private static float Jitter(float interval) => interval * UnityEngine.Random.Range(0.5f, 1.5f);

    private bool IsBusy() => !_controller.CanChange || _controller.BloodRage.Active ||
        _controller.Drain.Active || _controller.Dash.Active || _active ||
        _player.InAttack() || _player.InDodge() || _player.IsStaggering() || _player.IsAttached() ||
        _player.IsSwimming() || _player.IsTeleporting() || _player.InEmote() || _player.IsKnockedBack();

    private GameObject? CreateBatVisual()
    {
        if (ZNetScene.instance == null) return null;
        var prefab = ZNetScene.instance.GetPrefab("Bat");
        var source = FindVisual(prefab);
        if (source == null)
        {
            // If the Bat prefab has no usable model, the first other prefab whose name contains
            // "bat" (in any case) and that has a model is used.
            foreach (var candidate in ZNetScene.instance.m_prefabs)
            {
                if (candidate == null || candidate == prefab || candidate.name.IndexOf("bat", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                source = FindVisual(candidate);
                if (source != null) { Plugin.Warn($"Bat form: using creature prefab '{candidate.name}' for the bat visual."); break; }
            }
        }
        if (source == null)
        {
            string name = prefab != null ? prefab.name : "<missing>";
            Plugin.Warn($"Bat form: no Visual model found (Bat prefab: {name}).");
            return null;
        }
        var visual = UnityEngine.Object.Instantiate(source, _player.transform);
        visual.name = "VampirizmBatVisual";
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        // The copied model is parented to the player and drawn at twice its scale.
        visual.transform.localScale *= 2f;
        SetLayerRecursively(visual.transform, _player.gameObject.layer);
        visual.SetActive(true);
        // Colliders are turned off and rigidbodies removed, so the copy cannot collide or simulate
        // on its own. The player's body stays the only physics object.
        foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (var rigidbody in visual.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(rigidbody);
        foreach (var animator in visual.GetComponentsInChildren<Animator>(true)) animator.enabled = true;
        return visual;
    }

    private static GameObject? FindVisual(GameObject? prefab)
    {
        if (prefab == null) return null;
        var character = prefab.GetComponent<Character>();
        // The character's own visual is preferred. Otherwise the first child named "Visual" is
        // used, not counting the root.
        var visual = character != null ? character.GetVisual() : null;
        if (visual != null) return visual;
        foreach (var transform in prefab.GetComponentsInChildren<Transform>(true))
            if (transform != prefab.transform && transform.name == "Visual") return transform.gameObject;
        return null;
    }

    private static void SetLayerRecursively(Transform transform, int layer)
    {
        transform.gameObject.layer = layer;
        foreach (Transform child in transform) SetLayerRecursively(child, layer);
    }

    private void UpdateRemoteVisual()
    {
        // The local player's visual is handled by Toggle and End, so it is skipped here.
        if (_player == null || _player == Player.m_localPlayer) return;
        bool batForm = VampireNetwork.IsBatForm(_player);
        if (batForm != _remoteBat || !_remoteSynced)
        {
            // The first time the flag is observed, it is only recorded. Only later changes play
            // the transformation effect.
            if (_remoteSynced && Plugin.Instance != null) PlayTransformation(false);
            if (batForm && Plugin.Instance != null) ScheduleAmbient();
            _remoteBat = batForm;
            _remoteSynced = true;
        }
        // The model is rebuilt only when the flag and the presence of a bat model disagree.
        if (batForm == (_batVisual != null)) return;
        if (batForm)
        {
            _humanVisual = _player.GetVisual();
            _batVisual = CreateBatVisual();
            if (_humanVisual != null && _batVisual != null) _humanVisual.SetActive(false);
        }
        else
        {
            if (_humanVisual != null) _humanVisual.SetActive(true);
            if (_batVisual != null) UnityEngine.Object.Destroy(_batVisual);
            _batVisual = null;
        }
    }
}
