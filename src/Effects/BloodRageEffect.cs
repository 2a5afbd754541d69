/*
 * Gives players a timed "blood rage" status effect that carries an icon embedded in the assembly.
 * The status-effect object is built on the first Apply and reused for every later call. Presence
 * checks and removal find the effect by a hash of its name. Buffs reports which skills the rage
 * affects, and Clear destroys the template so the next Apply builds it again.
 */
using System;
using System.IO;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Vampirizm.Core;

namespace Vampirizm.Effects
{
    internal static class BloodRageEffect
    {
        internal const float Duration = 90f;
        internal const float Cost = 25f;
        internal const float SkillBonus = 20f;
        internal const string EffectName = "VampirizmBloodRage";
        /// <summary>
        /// Hash of EffectName, which is also the template's object name; IsActive and Remove find
        /// the effect on a player's SEMan through this value.
        /// </summary>
        internal static readonly int EffectHash = EffectName.GetStableHashCode();
        private static StatusEffect _template;

        internal static bool IsActive(Player player) => player.GetSEMan().HaveStatusEffect(EffectHash);
        internal static void Remove(Player player) => player.GetSEMan().RemoveStatusEffect(EffectHash, true);

        internal static bool Apply(Player player)
        {
            // The template is built only when none exists, so every player shares one instance
            // until Clear resets the field.
            if (_template == null)
            {
                _template = ScriptableObject.CreateInstance<StatusEffect>();
                _template.name = EffectName;
                _template.m_name = "$vampirizm_action_bloodrage";
                _template.m_tooltip = "$vampirizm_se_bloodrage_tooltip";
                _template.m_ttl = Duration;
                // HideAndDontSave keeps this runtime-created object out of the hierarchy and out
                // of saves, and stops Unity unloading it as unused.
                _template.hideFlags = HideFlags.HideAndDontSave;
                using var stream = typeof(BloodRageEffect).Assembly
                    .GetManifestResourceStream("Vampirizm.Assets.bloodrage.png");
                using var data = new MemoryStream();
                // A missing icon resource destroys the half-built template, so Apply adds nothing
                // and returns false, and the next call tries the build again.
                if (stream == null) { Clear(); return false; }
                stream.CopyTo(data);
                var texture = AssetUtils.LoadImage(data.ToArray());
                // The sprite covers the whole texture and has a centred pivot.
                _template.m_icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }
            // Returns true only when SEMan hands back an added instance.
            return player.GetSEMan().AddStatusEffect(_template, true) != null;
        }

        /// <summary>
        /// Exactly seven movement and unarmed skills count as buffed; every other skill type gives
        /// false.
        /// </summary>
        internal static bool Buffs(global::Skills.SkillType skill) =>
            skill == global::Skills.SkillType.Run || skill == global::Skills.SkillType.Jump || skill == global::Skills.SkillType.Dodge ||
            skill == global::Skills.SkillType.Blocking || skill == global::Skills.SkillType.Unarmed ||
            skill == global::Skills.SkillType.Swim || skill == global::Skills.SkillType.Sneak;

        internal static void Clear()
        {
            if (_template == null) return;
            // The texture and sprite were created here, so both are destroyed before the template
            // itself.
            if (_template.m_icon != null)
            {
                UnityEngine.Object.Destroy(_template.m_icon.texture);
                UnityEngine.Object.Destroy(_template.m_icon);
            }
            UnityEngine.Object.Destroy(_template);
            // Clearing the field lets the next Apply rebuild the template.
            _template = null;
        }
    }
}
