/*
 * Creates the blood bar once, under the health panel or else under the health bar's parent. Each
 * LateUpdate resizes and moves it from the bounds of the health bar and the guardian power,
 * measured in the parent's space. It also copies the health text's font settings, fills the bar
 * upward by blood over capacity, and pulses the fill colour when blood is low. The drop icon is
 * drawn in code on first use and cached in a static field shared by all instances.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vampirizm.Configuration;
using Vampirizm.Core;

namespace Vampirizm.UI
{
    /// <summary>
    /// Draws the blood meter beside the health bar, matching its size and text style.
    /// </summary>
    internal sealed class BloodHud : MonoBehaviour
    {
        private static readonly Color FillColor = new Color(0.62f, 0.04f, 0.06f, 0.95f);
        private static readonly Color HungryColor = new Color(1f, 0.15f, 0.1f, 1f);
        /// <summary>
        /// This scratch buffer is reused by every Bounds call so that no array is allocated each
        /// frame.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Gap is measured from the health bar's right edge, PowerGap from the guardian power's
        /// right edge, IconDrop as a fraction of bar width, and Inset as the fill's padding inside
        /// the frame.
        /// </summary>
        private const float Gap = 6f, PowerGap = 14f, IconDrop = 0.45f, Inset = 2f;
        private const float IconScale = .8f;
        /// <summary>
        /// Below 20% of capacity the fill colour pulses.
        /// </summary>
        private const int IconResolution = 64; private const float HungryFraction = 0.2f;
        private static Sprite _dropSprite;
        private Hud _hud;
        private RectTransform _root, _fill;
        private Image _fillImage;
        private TextMeshProUGUI _text;
        private RectTransform _icon;
        /// <summary>
        /// The value -1 makes the first frame write the text for any non-negative blood.
        /// </summary>
        private int _shownBlood = -1;

        private void Awake()
        {
            _hud = GetComponent<Hud>();
            Build();
        }

        private void Build()
        {
            RectTransform parent = _hud.m_healthPanel != null
                ? _hud.m_healthPanel
                : _hud.m_healthBarRoot != null ? _hud.m_healthBarRoot.parent as RectTransform : null;
            // If neither a health panel nor a health bar parent exists yet, nothing is built and
            // LateUpdate retries.
            if (parent == null) return;
            _root = CreateRect("VampirizmBloodBar", parent);
            // The centre anchors mean anchoredPosition is measured from the parent's centre, which
            // is why LateUpdate subtracts parent.rect.center; the bottom-left pivot makes the
            // position the bar's lower-left corner.
            _root.anchorMin = _root.anchorMax = new Vector2(.5f, .5f); _root.pivot = new Vector2(0, 0);
            Image frame = _root.gameObject.AddComponent<Image>();
            frame.color = new Color(0f, 0f, 0f, .6f); frame.raycastTarget = false;
            _fill = CreateRect("Fill", _root);
            // The fill stretches inside a 2-unit inset, and LateUpdate later lowers its
            // anchorMax.y to the blood fraction so that it rises from the bottom.
            _fill.anchorMin = Vector2.zero; _fill.anchorMax = Vector2.one; _fill.offsetMin = new Vector2(Inset, Inset); _fill.offsetMax = new Vector2(-Inset, -Inset);
            _fillImage = _fill.gameObject.AddComponent<Image>(); _fillImage.color = FillColor; _fillImage.raycastTarget = false;
            RectTransform valueRect = CreateRect("Value", _root);
            valueRect.anchorMin = Vector2.zero; valueRect.anchorMax = Vector2.one; valueRect.offsetMax = valueRect.offsetMin = Vector2.zero;
            _text = valueRect.gameObject.AddComponent<TextMeshProUGUI>(); _text.alignment = TextAlignmentOptions.Center; _text.raycastTarget = false;
            _icon = CreateRect("Drop", _root);
            // The icon is anchored at the bar's bottom centre and is later pushed below it by
            // IconDrop.
            _icon.anchorMin = _icon.anchorMax = new Vector2(.5f, 0f); _icon.pivot = new Vector2(.5f, .5f);
            Image image = _icon.gameObject.AddComponent<Image>(); image.sprite = DropSprite(); image.preserveAspect = true; image.raycastTarget = false;
            _root.gameObject.SetActive(false);
        }
        private static RectTransform CreateRect(string name, Transform parent)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform as RectTransform;
            rect.SetParent(parent, false);
            return rect;
        }

        private void LateUpdate()
        {
            if (_root == null) Build();
            if (_root == null) return;
            VampireController controller = VampireController.Local;
            // The bar also needs the health bar root, because its size and position come from it.
            bool visible = controller != null && controller.IsActiveVampire && _hud.m_healthBarRoot != null;
            if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
            if (!visible) return;
            RectTransform parent = (RectTransform)_root.parent; Bounds(_hud.m_healthBarRoot, parent, out Vector2 healthMin, out Vector2 healthMax);
            // The bar starts at the larger of health right edge + 6 and power right edge + 14; for
            // example, edges of 100 and 95 give max(106, 109) = 109.
            float left = healthMax.x + Gap; if (_hud.m_gpRoot != null) { Bounds(_hud.m_gpRoot, parent, out _, out Vector2 powerMax); left = Mathf.Max(left, powerMax.x + PowerGap); }
            VampireConfig settings = Plugin.Instance.Settings; Vector2 size = healthMax - healthMin;
            // The bar is one unit wider than the health bar and just as tall.
            _root.sizeDelta = new Vector2(size.x + 1f, size.y);
            _root.anchoredPosition = new Vector2(left + settings.HudOffsetX.Value, healthMin.y + settings.HudOffsetY.Value) - parent.rect.center;
            // The icon is a square at 0.8 of the bar width, centred 0.45 widths below the bottom
            // edge; a 20-unit bar gives a 16-unit icon centred 9 units below.
            _icon.sizeDelta = new Vector2(size.x * IconScale, size.x * IconScale); _icon.anchoredPosition = new Vector2(0f, -size.x * IconDrop);
            if (_hud.m_healthText != null)
            {
                // Each property is assigned only when it differs from the health text's value.
                if (_text.font != _hud.m_healthText.font) _text.font = _hud.m_healthText.font;
                if (_text.fontSharedMaterial != _hud.m_healthText.fontSharedMaterial) _text.fontSharedMaterial = _hud.m_healthText.fontSharedMaterial;
                if (_text.fontSize != _hud.m_healthText.fontSize) _text.fontSize = _hud.m_healthText.fontSize;
                if (_text.fontStyle != _hud.m_healthText.fontStyle) _text.fontStyle = _hud.m_healthText.fontStyle;
                if (_text.color != _hud.m_healthText.color) _text.color = _hud.m_healthText.color;
            }
            float blood = controller.State.Blood, capacity = controller.Capacity;
            // A capacity of zero or less shows an empty bar; blood 30 with capacity 120 gives a
            // fraction of 0.25.
            float fraction = capacity > 0f ? Mathf.Clamp01(blood / capacity) : 0f;
            _fill.anchorMax = new Vector2(1f, fraction);
            // The fill is hidden once its height is 4 units or less, e.g. a fraction of 0.03 on a
            // 100-unit bar gives 3.
            _fillImage.enabled = fraction * size.y > 4f;
            // Below the hungry fraction the colour swings between FillColor and HungryColor with
            // sin(time × 6), a period of about 1.05 seconds.
            _fillImage.color = fraction < HungryFraction ? Color.Lerp(FillColor, HungryColor, .5f + Mathf.Sin(Time.time * 6f) * .5f) : FillColor;
            // Rounding up shows 0.2 blood as 1, so the text reads 0 only when blood is at or below
            // zero; the text is rebuilt only when the rounded value changes.
            int rounded = Mathf.CeilToInt(blood);
            if (rounded != _shownBlood) { _shownBlood = rounded; _text.text = rounded.ToString(); }
        }

        /// <summary>
        /// Returns the axis-aligned box around the rect's four world corners, expressed in the
        /// given space's local coordinates, so it also holds under rotation or scaling.
        /// </summary>
        private static void Bounds(RectTransform rect, Transform space, out Vector2 min, out Vector2 max)
        {
            rect.GetWorldCorners(Corners); min = max = space.InverseTransformPoint(Corners[0]);
            for (int i = 1; i < Corners.Length; i++) { Vector2 point = space.InverseTransformPoint(Corners[i]); min = Vector2.Min(min, point); max = Vector2.Max(max, point); }
        }

        /// <summary>
        /// The sprite is built once and cached statically for every BloodHud; nothing here destroys
        /// it.
        /// </summary>
        private static Sprite DropSprite()
        {
            if (_dropSprite != null) return _dropSprite;
            // The drop is a circle of radius 0.3 centred at y 0.36, plus a point at y 0.96, 0.6
            // above the centre. The tangent lines touch the circle at y 0.36 + 0.09 / 0.6 = 0.51,
            // and their half-width grows by 0.3 / √0.27 ≈ 0.577 per unit of height; since texture
            // y runs upward, the point faces up.
            const float w = .96f - .36f; const float top = 0.36f + 0.09f / w; float tangent = 0.3f / Mathf.Sqrt(w * w - 0.09f);
            Color outline = new Color(0.95f, 0.25f, 0.25f), fill = new Color(0.45f, 0.01f, 0.03f);
            Texture2D texture = new Texture2D(IconResolution, IconResolution, TextureFormat.RGBA32, false) { name = "vampirizm_blood_drop" };
            texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[IconResolution * IconResolution];
            for (int y = 0; y < IconResolution; y++)
            {
                for (int x = 0; x < IconResolution; x++)
                {
                    // A 4x4 supersample anti-aliases the outline.
                    int inside = 0;
                    for (int sy = 0; sy < 4; sy++)
                    for (int sx = 0; sx < 4; sx++)
                    {
                        // In samples x is centred on zero across −0.5 to 0.5, while y runs from 0
                        // to 1.
                        float sampleX = (x + (sx + .5f) / 4f) / IconResolution - .5f;
                        float sampleY = (y + (sy + .5f) / 4f) / IconResolution;
                        bool bulb = sampleX * sampleX + (sampleY - .36f) * (sampleY - .36f) <= .09f;
                        bool tip = sampleY >= top && sampleY <= .96f && Mathf.Abs(sampleX) <= (.96f - sampleY) * tangent;
                        if (bulb || tip) inside++;
                    }
                    float nx = (x + .5f) / IconResolution - .5f, ny = (y + .5f) / IconResolution;
                    // Upper-left light, then a small white specular dot.
                    float shade = Mathf.Clamp01(.55f - nx * .9f + (ny - .36f) * .6f);
                    Color color = Color.Lerp(fill, outline, shade);
                    // The highlight is centred at (−0.11, 0.42). It is at full strength within
                    // 0.04, fades to nothing at 0.07, and blends at most 80% white.
                    float highlight = new Vector2(nx + .11f, ny - .42f).magnitude;
                    color = Color.Lerp(color, Color.white, Mathf.Clamp01((.07f - highlight) / .03f) * .8f);
                    // Alpha is the share of the 16 subsamples inside the shape, so edge pixels are
                    // partly transparent.
                    color.a = inside / 16f;
                    pixels[y * IconResolution + x] = color;
                }
            }
            texture.SetPixels(pixels); texture.Apply();
            _dropSprite = Sprite.Create(texture, new Rect(0, 0, IconResolution, IconResolution), new Vector2(.5f, .5f));
            _dropSprite.name = texture.name;
            return _dropSprite;
        }
    }
}
