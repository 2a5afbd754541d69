/*
 * Holds a character's vampire status and blood pool, and drives them each frame on the client that
 * owns the character. VampireState is the plain data. Its conversion, cure, add, drain and spend
 * operations refuse non-vampires and non-finite or non-positive amounts. VampireController is a
 * component on the player. It builds the abilities in Awake and loads state from the player's
 * custom data on the first owned Update. After that it runs the abilities, reads input, and saves
 * and publishes state about once a second. Every mutating entry point checks CanPersist or
 * CanChange, and SaveState refuses to write once a save failed to read.
 */
using System;
using System.Collections.Generic;
using Vampirizm.Abilities;
using Vampirizm.Abilities.Orb;
using Vampirizm.Configuration;
using Vampirizm.Effects;
using Vampirizm.Feeding;
using Vampirizm.Controls;
using Vampirizm.Items;
using Vampirizm.Persistence;
using Vampirizm.Creatures;
using Vampirizm.Networking;
using Vampirizm.Building;
using Vampirizm.Skills;
using Vampirizm.Visuals;
using UnityEngine;

namespace Vampirizm.Core
{
    /// <summary>
    /// A non-vampire always holds zero blood: the constructor, Cure and Normalize all force it. The
    /// constructor drops non-finite blood and floors it at zero but applies no upper cap; Normalize
    /// applies capacity later.
    /// </summary>
    public sealed class VampireState
    {
        public bool IsVampire { get; private set; }
        public float Blood { get; private set; }
        public SacrificeProgression Sacrifices { get; internal set; } = new SacrificeProgression();
        internal BloodEssenceProgression Essences { get; set; } = new BloodEssenceProgression();
        public VampireState(bool isVampire = false, float blood = 0) { IsVampire = isVampire; Blood = isVampire && BloodRules.IsFinite(blood) ? Math.Max(0f, blood) : 0f; }
        /// <summary>
        /// Returns false for an existing vampire, so starting blood is set only on the first
        /// conversion.
        /// </summary>
        public bool Convert(float capacity, float initialFraction)
        { if (IsVampire) return false; IsVampire = true; Blood = BloodRules.Clamp(capacity * BloodRules.Clamp(initialFraction, 1f), capacity); return true; }
        public void Cure() { IsVampire = false; Blood = 0f; }
        public void Normalize(float capacity) { Blood = IsVampire ? BloodRules.Clamp(Blood, capacity) : 0f; }
        /// <summary>
        /// Returns the amount actually added, not the amount asked for.
        /// </summary>
        public float AddBlood(float amount, float capacity)
        {
            // Normalizing first means a capacity that shrank since the last call caps the pool
            // before anything is added.
            Normalize(capacity);
            if (!IsVampire || !BloodRules.IsFinite(amount) || amount <= 0f || !BloodRules.IsFinite(capacity)) return 0f;
            // Example: blood 90, capacity 100, amount 25 adds 10, leaves blood at 100 and returns
            // 10.
            float added = Math.Min(amount, Math.Max(0f, capacity - Blood)); Blood += added; return added;
        }
        /// <summary>
        /// Partial by design: blood 5 and amount 8 removes and returns 5, unlike TrySpend.
        /// </summary>
        public float Drain(float amount) { if (!IsVampire || !BloodRules.IsFinite(amount) || amount <= 0f) return 0f; float removed = Math.Min(amount, Blood); Blood -= removed; return removed; }
        /// <summary>
        /// Drains the share not kept: blood 80 with keptFraction 0.25 drains 60 and leaves 20.
        /// </summary>
        public float LoseOnDeath(float keptFraction) { return IsVampire ? Drain(Blood * (1f - BloodRules.Clamp(keptFraction, 1f))) : 0f; }
        /// <summary>
        /// All or nothing: blood 5 and amount 8 returns false and leaves blood unchanged.
        /// </summary>
        public bool TrySpend(float amount) { if (!IsVampire || !BloodRules.IsFinite(amount) || amount <= 0f || Blood < amount) return false; Blood -= amount; return true; }
    }

    public sealed class VampireController : MonoBehaviour
    {
        /// <summary>
        /// Unique key added by LoadState and Convert, checked before Ulv encounters run; Cure does
        /// not remove it.
        /// </summary>
        const string ConversionKey = "become_vampire";
        Player _player = null!;
        ZNetView _view = null!;
        readonly SunlightController _sun = new SunlightController();
        readonly SilverContactController _silver = new SilverContactController();
        readonly UlvEncounters _ulvEncounters = new UlvEncounters();
        internal VampireState State { get; private set; } = new VampireState();
        /// <summary>
        /// _loaded is set by LoadState; _preserveSave is set when the save read was Invalid or
        /// UnsupportedVersion, and then blocks every save for this session.
        /// </summary>
        bool _loaded;
        bool _preserveSave;
        /// <summary>
        /// Counts down unscaled time to the once-per-second SaveState in Update.
        /// </summary>
        float _refreshTimer;
        /// <summary>
        /// Accumulates food-tick time so TickFood heals once per 10 seconds.
        /// </summary>
        float _regenTimer;
        VampireAppearance _appearance = null!;
        internal DrainAbility Drain { get; private set; } = null!;
        internal DrainVisual DrainVisual { get; private set; } = null!;
        internal DashAbility Dash { get; private set; } = null!;
        internal InvisibilityAbility Invisibility { get; private set; } = null!;
        internal BatFormAbility BatForm { get; private set; } = null!;
        internal BloodRageAbility BloodRage { get; private set; } = null!;
        internal OrbCaster Orb { get; private set; } = null!;
        /// <summary>
        /// CanChange adds "alive and no altar ritual lock" on top of CanPersist. Convert,
        /// SpendBlood and SetLevel use it, while AddBlood and Cure use CanPersist with their own
        /// death check.
        /// </summary>
        internal bool CanPersist { get { return _loaded && !_preserveSave && IsLocalOwner; } }
        internal bool CanChange { get { return CanPersist && !_player.IsDead() && !BloodAltarRitualEffect.Locked; } }
        /// <summary>
        /// Gates all sacrifice and essence bonuses: Bonus and EssenceBonus return 0 for a
        /// non-vampire or a copy this client doesn't own.
        /// </summary>
        internal bool IsActiveVampire { get { return _loaded && State.IsVampire && IsLocalOwner && Plugin.Instance != null; } }
        internal float Level { get { return VampirismSkill.Level(_player); } }
        /// <summary>
        /// Includes the max_blood_flat sacrifice bonus, which only counts while the vampire is
        /// active.
        /// </summary>
        internal float Capacity { get { return Plugin.Instance.Settings.Capacity(Level) + Bonus("max_blood_flat"); } }
        internal float Bonus(string stat) { return IsActiveVampire ? State.Sacrifices.Bonus(stat) : 0f; }
        internal float EssenceBonus(BloodEssenceKind kind, float perJar) { return IsActiveVampire ? State.Essences.Bonus(kind, perJar, BloodRage.Active) : 0f; }
        /// <summary>
        /// During blood rage this is 1; otherwise each Asksvin essence adds 1%, so 3 essences give
        /// 1.03.
        /// </summary>
        internal float EssenceEitrMultiplier { get { return BloodRage.Active ? 1f : 1f + .01f * State.Essences.Count(BloodEssenceKind.Asksvin); } }
        internal bool SunExposed { get { return IsActiveVampire && _sun.Exposed; } }
        /// <summary>
        /// Null when there is no local player or it lacks this component.
        /// </summary>
        internal static VampireController? Local { get { return Player.m_localPlayer == null ? null : Player.m_localPlayer.GetComponent<VampireController>(); } }
        /// <summary>
        /// Only the local player's own, network-owned instance runs logic and writes saves.
        /// </summary>
        bool IsLocalOwner { get { return _player == Player.m_localPlayer && _view != null && _view.IsValid() && _view.IsOwner(); } }
        /// <summary>
        /// Reuses an existing component so repeated calls never add a second one.
        /// </summary>
        internal static VampireController Ensure(Player player)
        { return player.GetComponent<VampireController>() ?? player.gameObject.AddComponent<VampireController>(); }
        void Awake() { _player = GetComponent<Player>(); _view = GetComponent<ZNetView>(); _appearance = new VampireAppearance(_player); Drain = new DrainAbility(_player, this); DrainVisual = new DrainVisual(_player); Dash = new DashAbility(_player, this); Invisibility = new InvisibilityAbility(_player, this); BatForm = new BatFormAbility(_player, this); BloodRage = new BloodRageAbility(_player, this); Orb = new OrbCaster(_player, this); }
        /// <summary>
        /// OnDestroy also ends Drain, BatForm and Orb, which OnDisable leaves running.
        /// </summary>
        void OnDisable() { BloodAltarRitualEffect.Cancel(_player); BloodRage?.End(); _appearance?.Clear(); Dash?.End(); Invisibility?.End(false); }
        void OnDestroy() { BloodRage?.End(); _appearance?.Clear(); Drain?.End(null); Dash?.End(); Invisibility?.End(false); BatForm?.End(false); Orb?.End(true); }
        /// <summary>
        /// State is replaced by the parsed result even when reading fails. Invalid or
        /// UnsupportedVersion marks _preserveSave so the stored data is left untouched. Loaded or
        /// Migrated saves on the local player restore the conversion key. The owner clears the
        /// networked bat form and drink target and ends rage and invisibility, so a reload starts
        /// with them off.
        /// </summary>
        internal void LoadState()
        { var result = VampireSaveData.Read(_player.m_customData, out var parsed); State = parsed; _preserveSave = result == SaveReadResult.Invalid || result == SaveReadResult.UnsupportedVersion; _loaded = true; _ulvEncounters.Load(_player.m_customData); if (_player == Player.m_localPlayer && (result == SaveReadResult.Loaded || result == SaveReadResult.Migrated)) RecordConversion(); if (IsLocalOwner) { VampireNetwork.SetBatForm(_view, false); VampireNetwork.SetDrinkTarget(_view, ZDOID.None); BloodRage.End(); Invisibility.End(true); } if (_preserveSave) Plugin.Warn(string.Format("Vampirism save: {0}. Original data preserved; changes disabled for this character.", result)); }
        void Update()
        {
            if (Plugin.Instance == null) return;
            // Other players' copies only run remote and visual updates, and skip them while an
            // altar ritual is playing for this player.
            if (!IsLocalOwner) { if (BloodAltarRitualEffect.IsPlaying(_player)) return; BloodRage.UpdateRemote(); Invisibility.UpdateRemote(); BatForm.Update(Time.deltaTime); DrainVisual.Update(); return; }
            // Loading waits until ownership is confirmed here rather than happening in Awake.
            if (!_loaded) LoadState();
            // Invisibility advances on unscaled time, bat form on scaled time.
            Drain.Update(); DrainVisual.Update(); Dash.Update(); Invisibility.UpdateLocal(Time.unscaledDeltaTime); BatForm.Update(Time.deltaTime); Orb.Update(); BloodRage.UpdateLocal();
            // Input is ignored while the altar ritual lock holds.
            if (IsActiveVampire) { if (_player.HaveUniqueKey(ConversionKey)) _ulvEncounters.Update(_player, Time.deltaTime); if (!BloodAltarRitualEffect.Locked) ReadActions(); }
            // The timer starts at 0, so the first owned frame saves at once, then about once per
            // unscaled second.
            _refreshTimer -= Time.unscaledDeltaTime; if (_refreshTimer > 0) return; _refreshTimer = 1f; SaveState();
        }
        void LateUpdate() { Invisibility?.UpdateVisual(); if (Plugin.Instance != null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) { _appearance?.Update(); if (!BloodAltarRitualEffect.IsPlaying(_player)) BloodRage?.UpdateVisual(); } }
        void ReadActions()
        {
            if (VampireInput.Pressed(_player, VampireAction.BloodRage)) BloodRage.Toggle();
            if (VampireInput.Pressed(_player, VampireAction.Dash)) Dash.TryStart();
            if (VampireInput.Pressed(_player, VampireAction.Invisibility)) Invisibility.Toggle();
            if (VampireInput.Pressed(_player, VampireAction.BatForm)) BatForm.Toggle();
        }
        internal void SaveState()
        {
            if (!_loaded || _preserveSave || !IsLocalOwner || Plugin.Instance == null) return;
            // The record is written for vampires, or when the key already exists, so a cured
            // character overwrites the old record while a never-converted one gets no key. State
            // is published every call, with level 0 for non-vampires.
            if (State.IsVampire) State.Normalize(Capacity); if (State.IsVampire || _player.m_customData.ContainsKey("com.syrizo.vampirizm.state")) { _player.m_customData["com.syrizo.vampirizm.state"] = VampireSaveData.Serialize(State); _ulvEncounters.Save(_player.m_customData); } VampireNetwork.Publish(_view, State, State.IsVampire ? Level : 0f);
        }
        internal bool Convert()
        {
            if (!CanChange || State.IsVampire) return false;
            // Raising the skill to 1 first makes Capacity use at least level 1 when starting blood
            // is computed.
            if (Level < 1f) VampirismSkill.SetLevel(_player, 1f);
            State.Convert(Capacity, Plugin.Instance.Settings.InitialBloodFraction.Value);
            _player.ClearFood(); SaveState(); RecordConversion(); return true;
        }
        void RecordConversion()
        { if (!_player.HaveUniqueKey(ConversionKey)) _player.AddUniqueKey(ConversionKey); }
        /// <summary>
        /// Works under the ritual lock (it cancels the ritual itself), unlike CanChange paths.
        /// Every ability ends, slime protection is removed and the sun and silver trackers reset
        /// before the cured state is saved.
        /// </summary>
        internal bool Cure()
        { if (!CanPersist || _player.IsDead() || !State.IsVampire) return false; BloodAltarRitualEffect.Cancel(_player); BloodRage.End(); State.Cure(); Drain.End(null); Dash.End(); Invisibility.End(true); BatForm.End(false); Orb.End(false); SlimeProtection.Remove(_player); _sun.Reset(); _silver.Reset(); SaveState(); return true; }
        /// <summary>
        /// Non-positive amounts succeed without spending or saving, even though TrySpend would
        /// reject them.
        /// </summary>
        internal bool SpendBlood(float amount)
        { if (!CanChange || !State.IsVampire) return false; if (amount <= 0f) return true; if (!State.TrySpend(amount)) return false; SaveState(); return true; }
        /// <summary>
        /// Saves even when nothing was added; returns the amount actually added.
        /// </summary>
        internal float AddBlood(float amount)
        { if (!CanPersist || _player.IsDead()) return 0f; float added = State.AddBlood(amount, Capacity); SaveState(); return added; }
        internal void OnDeath()
        { if (!IsActiveVampire || !CanPersist) return; BloodAltarRitualEffect.Cancel(_player); BloodRage.End(); State.LoseOnDeath(Plugin.Instance.Settings.DeathBloodKept.Value); SaveState(); }
        internal void TickFood(float dt)
        {
            // Resetting the sun and silver trackers here keeps exposure from carrying over while
            // inactive or dead.
            if (!IsActiveVampire || !CanPersist || _player.IsDead()) { _sun.Reset(); _silver.Reset(); return; }
            SlimeProtection.Tick(_player); _sun.Tick(_player, dt); _silver.Tick(_player, dt); var settings = Plugin.Instance.Settings;
            TickVampireFood(dt, settings.FoodBurnMultiplier.Value);
            State.Drain(BloodRules.PassiveDrain(settings.DrainPerMinute.Value, dt, Game.m_foodRate));
            // Healing happens once per 10 seconds of accumulated tick time, then the timer
            // restarts from 0.
            _regenTimer += dt; if (_regenTimer < 10f) return; _regenTimer = 0f;
            float bonus = BloodRules.StatBonus(State.Blood, Capacity, settings.RegenPerBlood.Value); if (bonus <= 0f) return;
            // The multiplier starts at 1 and status effects adjust it, so the bonus follows the
            // same modifiers as normal health regen.
            float regenMultiplier = 1f; _player.GetSEMan().ModifyHealthRegen(ref regenMultiplier); _player.Heal(bonus * regenMultiplier, true);
        }
        /// <summary>
        /// Rewrap runs every tick, before the early return that applies when the burn multiplier is
        /// 1 or less.
        /// </summary>
        void TickVampireFood(float dt, float burnMultiplier)
        {
            VampireFood.Rewrap(_player);
            // Example: multiplier 1.5, dt 1 and food rate 1 give extra 0.5 seconds taken off each
            // ordinary food.
            var foods = _player.GetFoods(); float extra = dt * Game.m_foodRate * (burnMultiplier - 1f); if (extra <= 0f) return;
            foreach (var food in foods)
                if (food.m_name != "VampirizmBloodyStew" && !VampireFoods.IsFoodId(food.m_name)) food.m_time -= extra;
        }
        /// <summary>
        /// Flat sacrifice, blood, level and food bonuses are summed first. The Moose and Berserker
        /// essence multipliers then scale that whole total, including those flat bonuses.
        /// </summary>
        internal void ApplyFoodValues(ref float hp, ref float stamina, ref float eitr)
        {
            if (!IsActiveVampire) return; var settings = Plugin.Instance.Settings; float capacity = Capacity;
            hp += Bonus("max_health_flat"); stamina += Bonus("max_stamina_flat"); eitr += Bonus("max_eitr_flat");
            hp += BloodRules.StatBonus(State.Blood, capacity, settings.HealthPerBlood.Value);
            stamina += BloodRules.StatBonus(State.Blood, capacity, settings.StaminaPerBlood.Value);
            eitr += settings.MaxEitr(Level) + VampireFoods.EitrBonus(_player);
            hp *= 1f + EssenceBonus(BloodEssenceKind.Moose, .02f);
            stamina *= 1f + EssenceBonus(BloodEssenceKind.Berserker, .01f);
        }
        internal void ApplyEitrRegen()
        {
            if (!IsActiveVampire) return;
            var settings = Plugin.Instance.Settings;
            float regen = settings.EitrRegen(Level);
            // Falls back to the base regen when the level gives none but eitr exists from food or
            // sacrifice.
            if (regen <= 0f && (VampireFoods.EitrBonus(_player) > 0f || Bonus("max_eitr_flat") > 0f)) regen = settings.EitrRegenBase.Value;
            // Order matters: the food bonus multiplies, the flat sacrifice regen is added, then
            // the essence multiplier scales everything.
            regen *= 1f + VampireFoods.EitrRegenBonus(_player); regen += Bonus("eitr_regen_flat"); regen *= EssenceEitrMultiplier;
            _player.m_eiterRegen = EitrRules.VanillaRegenBase(regen, _player.GetEitr(), _player.GetMaxEitr());
        }
        internal bool SetLevel(float level)
        { if (!CanChange || !State.IsVampire) return false; VampirismSkill.SetLevel(_player, level); SaveState(); return true; }
    }
}
