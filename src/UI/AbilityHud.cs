/*
 * Shows a HUD row of four ability icons, attached next to the game's Hud component. Build creates
 * a root under the Hud's root object and one Slot per ability. LateUpdate shows the row only while
 * the local controller is an active vampire that CanChange. Each Slot then shows itself only if
 * unlocked at the current level, takes the next position from a shared counter, and switches
 * between a full-colour sprite and a grey cooldown sprite. Each Slot loads its PNG from embedded
 * resources and builds the cooldown sprite by darkening a greyscale copy of its pixels.
 */
using System.IO;
using TMPro;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Vampirizm.Abilities;

namespace Vampirizm.UI
{
    internal sealed class AbilityHud : MonoBehaviour
    {
        /// <summary>
        /// Each visible icon sits at index × (32 + 8), so the third visible icon starts at x = 80.
        /// </summary>
        private const float IconSize = 32f;
        private const float Gap = 8f;
        private Hud _hud; private RectTransform _root;
        /// <summary>
        /// Slot names double as the embedded resource names of the icons.
        /// </summary>
        private Slot _dash, _invisibility, _bat, _rage;

        private void Awake() { _hud = GetComponent<Hud>(); Build(); }
        private void Build()
        {
            // When the Hud has no root object yet, Build returns without creating anything, and
            // LateUpdate retries each frame until it can.
            if (_hud.m_rootObject == null) return;
            _root = CreateRect("VampirizmAbilities", _hud.m_rootObject.transform);
            // CreateRect gives zero anchors and pivot, so this offset is measured from the
            // bottom-left corner; a width of 152 fits 4 × 32 icons plus 3 × 8 gaps.
            _root.anchoredPosition = new Vector2(24f, 22f); _root.sizeDelta = new Vector2(152f, IconSize);
            _dash = new Slot("dash", _root); _invisibility = new Slot("invisibility", _root);
            _bat = new Slot("bat", _root); _rage = new Slot("bloodrage_gui", _root);
            // The row starts hidden until LateUpdate decides whether it is visible.
            _root.gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            if (_root == null) Build();
            if (_root == null) return;
            var v = Core.VampireController.Local;
            bool visible = v != null && v.IsActiveVampire && v.CanChange;
            if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
            if (!visible) return;
            var settings = Plugin.Instance.Settings; float level = v.Level; int visibleSlots = 0;
            // The call order sets the left-to-right order: dash, invisibility, blood rage, bat.
            // Locked slots take no index, so no gaps are left.
            _dash.Update(AbilityRules.IsUnlocked(level, settings.DashLevel.Value), v.Dash.OnCooldown, ref visibleSlots);
            _invisibility.Update(AbilityRules.IsUnlocked(level, settings.InvisibilityLevel.Value), v.Invisibility.OnCooldown, ref visibleSlots);
            _rage.Update(AbilityRules.IsUnlocked(level, settings.BloodRageLevel.Value), v.BloodRage.OnCooldown, ref visibleSlots);
            _bat.Update(AbilityRules.IsUnlocked(level, settings.BatFormLevel.Value), v.BatForm.OnCooldown, ref visibleSlots);
        }
        private void OnDestroy()
        { _dash?.Destroy(); _invisibility?.Destroy(); _bat?.Destroy(); _rage?.Destroy(); if (_root != null) Destroy(_root.gameObject); }
        private static RectTransform CreateRect(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform as RectTransform;
            rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero; return rect;
        }

        private sealed class Slot
        {
            private readonly RectTransform _rect; private readonly Image _image;
            private readonly Sprite _ready, _cooldown;
            internal Slot(string name, Transform parent)
            {
                _rect = CreateRect(name, parent); _rect.sizeDelta = new Vector2(IconSize, IconSize);
                _image = _rect.gameObject.AddComponent<Image>(); _image.preserveAspect = true; _image.raycastTarget = false;
                using Stream stream = typeof(AbilityHud).Assembly.GetManifestResourceStream($"{nameof(Vampirizm)}.Assets.{name}.png");
                using MemoryStream copy = new MemoryStream();
                // With a missing or unreadable icon the image is disabled and both sprites stay
                // null, but Update still shows, hides and positions the slot.
                if (stream == null) { Plugin.Warn($"Ability icon resource is missing: {name}."); _image.enabled = false; return; }
                stream.CopyTo(copy); Texture2D source = AssetUtils.LoadImage(copy.ToArray());
                if (source == null) { _image.enabled = false; Plugin.Warn($"Could not load ability icon: {name}."); return; }
                _ready = CreateSprite(source, name);
                Color[] pixels = source.GetPixels();
                // Each pixel becomes grey at 65% of its greyscale value and keeps its alpha, so
                // pure white turns into 0.65 grey.
                for (int i = 0; i < pixels.Length; i++) { float fill = pixels[i].grayscale * 0.65f; pixels[i] = new Color(fill, fill, fill, pixels[i].a); }
                Texture2D muted = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false); muted.SetPixels(pixels); muted.Apply(false, true);
                // The source is made non-readable only after GetPixels has copied it, because
                // GetPixels needs a readable texture; both textures then drop their CPU-side
                // copies.
                _cooldown = CreateSprite(muted, name + "_cooldown"); source.Apply(false, true);
                _image.sprite = _ready;
            }
            internal void Update(bool unlocked, bool onCooldown, ref int index)
            {
                if (_rect.gameObject.activeSelf != unlocked) _rect.gameObject.SetActive(unlocked);
                if (!unlocked) return;
                // The shared index advances only for unlocked slots, which packs the visible icons
                // from the left.
                _rect.anchoredPosition = new Vector2(index++ * (IconSize + Gap), 0f);
                Sprite expected = onCooldown ? _cooldown : _ready;
                if (_image.sprite != expected) _image.sprite = expected;
            }
            internal void Destroy() { DestroySprite(_ready); DestroySprite(_cooldown); }
            private static Sprite CreateSprite(Texture2D texture, string name)
            {
                texture.name = "vampirizm_" + name; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
                sprite.name = texture.name; return sprite;
            }
            /// <summary>
            /// The texture is destroyed along with the sprite, since each Slot created its own
            /// textures.
            /// </summary>
            private static void DestroySprite(Sprite sprite) { if (sprite == null) return; Object.Destroy(sprite.texture); Object.Destroy(sprite); }
        }
    }
}
