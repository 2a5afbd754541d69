// Stand-in for the game's controls settings page (Valheim.SettingsGui: KeyboardMouseSettings and its KeySetting rows).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    /// <summary>One row of the controls page: a button name and its cell.</summary>
    [Serializable]
    public partial class KeySetting
    {
        public string m_keyName;
        public RectTransform m_keyTransform;
        public KeyCode[] m_blockedButtons = new KeyCode[0];
    }

    /// <summary>The keyboard and mouse page: cells laid out in m_keyCols columns of m_keyRows, listed
    /// column by column. Showing the page (activating it) initializes it.</summary>
    public partial class KeyboardMouseSettings : MonoBehaviour
    {
        private const float CellWidth = 250f, CellHeight = 40f, Spacing = 5f;
        private List<KeySetting> m_keys = new List<KeySetting>();
        private int m_keyRows;
        private int m_keyCols = 2;

        private void OnEnable() => Initialize();

        /// <summary>Shows each row's current binding on its key button.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            foreach (KeySetting key in m_keys)
            {
                ZInput.ButtonDef def = ZInput.instance.GetButtonDef(key.m_keyName);
                Button button = key.m_keyTransform != null ? key.m_keyTransform.GetComponentInChildren<Button>(true) : null;
                TMP_Text label = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
                if (label != null) label.text = def != null ? def.m_key.ToString() : "";
            }
        }

        /// <summary>Builds the (hidden) page under the parent: a scroll view whose grid holds one cell
        /// (label and key button) per given button.</summary>
        internal static KeyboardMouseSettings Create(Transform parent, params string[] buttons)
        {
            var page = new GameObject("KeyboardMouseSettings", typeof(RectTransform));
            page.SetActive(false);
            page.transform.SetParent(parent, false);
            var settings = page.AddComponent<KeyboardMouseSettings>();
            ScrollRect scroll = page.AddComponent<ScrollRect>();
            scroll.viewport = Rect("Viewport", page.transform, Vector2.zero, new Vector2(2 * CellWidth, 400f));
            scroll.content = Rect("Content", scroll.viewport, Vector2.zero, new Vector2(2 * CellWidth, 400f));
            GridLayoutGroup grid = scroll.content.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(CellWidth, CellHeight);
            grid.spacing = new Vector2(Spacing, Spacing);
            settings.m_keyRows = Mathf.CeilToInt(buttons.Length / (float)settings.m_keyCols);
            for (int i = 0; i < buttons.Length; i++)
            {
                int column = i / settings.m_keyRows, row = i % settings.m_keyRows;
                RectTransform cell = Rect("Key_" + buttons[i], scroll.content,
                    new Vector2(column * (CellWidth + Spacing), -row * (CellHeight + Spacing)), new Vector2(CellWidth, CellHeight));
                Rect("Label", cell, Vector2.zero, new Vector2(CellWidth / 2f, CellHeight)).gameObject.AddComponent<TextMeshProUGUI>().text = buttons[i];
                RectTransform key = Rect("Key", cell, new Vector2(CellWidth / 2f, 0f), new Vector2(CellWidth / 2f, CellHeight));
                key.gameObject.AddComponent<Button>();
                Rect("Text", key, Vector2.zero, new Vector2(CellWidth / 2f, CellHeight)).gameObject.AddComponent<TextMeshProUGUI>();
                settings.m_keys.Add(new KeySetting { m_keyName = buttons[i], m_keyTransform = cell });
            }
            return settings;
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }
    }
}
