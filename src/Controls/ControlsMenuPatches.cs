/*
 * Inserts extra key-binding rows into Valheim's keyboard and mouse settings panel and keeps the
 * panel scrollable. A prefix on Initialize clones existing row cells for each binding not yet in
 * the key list. Some clones continue the first column, the rest are appended at the end, and the
 * stored row count is then rewritten. A postfix starts a coroutine that waits until the panel is
 * active and then resizes its scroll content. The reflected accessors for the key list and the row
 * and column counts are shared by both paths, and a separate postfix on ZInput.Save mirrors
 * rebinds.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace Vampirizm.Controls
{
    /// <summary>
    /// Adds a real row per binding. Valheim groups rows into two-cell columns, so a third cell
    /// would translate alone and overlap the next action.
    /// </summary>
    [HarmonyPatch]
    internal static class ControlsMenuPatches
    {
        /// <summary>
        /// Field accessors bound by name to private members. Rows is both read and written back by
        /// the prefix, and Columns is read again when the scroll content is sized.
        /// </summary>
        private static readonly AccessTools.FieldRef<KeyboardMouseSettings, List<KeySetting>> Keys =
            AccessTools.FieldRefAccess<KeyboardMouseSettings, List<KeySetting>>("m_keys");
        private static readonly AccessTools.FieldRef<KeyboardMouseSettings, int> Rows =
            AccessTools.FieldRefAccess<KeyboardMouseSettings, int>("m_keyRows");
        private static readonly AccessTools.FieldRef<KeyboardMouseSettings, int> Columns =
            AccessTools.FieldRefAccess<KeyboardMouseSettings, int>("m_keyCols");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.Save))]
        private static void AfterInputSave()
        {
            // Valheim persists Jotunn rebinds at startup, before Awake reads BepInEx.
            VampireInput.MirrorRebinds();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(KeyboardMouseSettings), nameof(KeyboardMouseSettings.Initialize))]
        private static void BeforeInitialize(KeyboardMouseSettings __instance)
        {
            var keys = Keys(__instance);
            // The append path takes the last two entries as template and spacing reference, so
            // fewer than two keys leaves nothing to measure from.
            if (keys == null || keys.Count < 2) return;

            var pending = new List<VampireBinding>();
            foreach (var binding in VampireInput.Bindings)
            {
                // Bindings whose button name already appears as a row are skipped, so a repeated
                // Initialize adds no duplicate rows.
                if (!keys.Exists(key => key.m_keyName == binding.Button.Name))
                    pending.Add(binding);
            }
            if (pending.Count == 0) return;

            int columns = Mathf.Max(1, Columns(__instance));
            int rows = Mathf.Clamp(Rows(__instance), 1, keys.Count);
            // How many new rows the first column grows by. For example, 20 keys, 3 pending, 2
            // columns and 10 rows give ceil(23/2) - 10 = 2: two clones go below row 10 and one is
            // appended at the end. The clamp keeps the result between 0 and pending.Count.
            int continuedInFirstColumn = Mathf.Clamp(
                Mathf.CeilToInt((keys.Count + pending.Count) / (float)columns) - rows,
                0, pending.Count);
            // The first column's bottom row is the template. The row above it sets the step, and
            // with a single row both are the same key.
            var lastRowKey = keys[rows - 1];
            var rowAboveTemplate = keys[Mathf.Max(0, rows - 2)];

            for (int i = 0; i < continuedInFirstColumn; i++)
            {
                // Offset i + 1 moves each clone one step further down and one sibling further on.
                // Inserting at rows + i keeps the list order matching the screen order.
                var clone = CloneRow(lastRowKey, rowAboveTemplate, pending[i], i + 1);
                if (clone != null) keys.Insert(rows + i, clone);
            }
            for (int i = continuedInFirstColumn; i < pending.Count; i++)
            {
                // The current last two entries are read on each pass, so every appended clone
                // continues the spacing from the one added before it.
                var clone = CloneRow(keys[keys.Count - 1], keys[keys.Count - 2], pending[i], 1, true);
                if (clone != null) keys.Add(clone);
            }
            // Rows is recomputed from the final count, for example 23 keys in 2 columns give 12.
            Rows(__instance) = Mathf.CeilToInt(keys.Count / (float)columns);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(KeyboardMouseSettings), nameof(KeyboardMouseSettings.Initialize))]
        private static void AfterInitialize(KeyboardMouseSettings __instance)
        {
            // The coroutine needs a MonoBehaviour host, and this static class has none, so it runs
            // on the plugin instance and is skipped without one.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(ScrollAfterLayout(__instance));
        }

        /// <summary>
        /// Copies the template cell under the same parent, places it offset steps past the
        /// template, and relabels it. The returned KeySetting carries the binding's button name. It
        /// returns null when either transform is missing, and callers then add nothing.
        /// </summary>
        private static KeySetting CloneRow(
            KeySetting template, KeySetting previous, VampireBinding binding, int offset,
            bool appendAtEnd = false)
        {
            var originalCell = template.m_keyTransform;
            var previousCell = previous.m_keyTransform;
            if (originalCell == null || previousCell == null) return null;

            var step = originalCell.anchoredPosition - previousCell.anchoredPosition;
            var copy = Object.Instantiate(originalCell.gameObject, originalCell.parent);
            copy.name = "VampirizmControl_" + binding.Action;
            var cell = (RectTransform)copy.transform;
            // For example, a template at y -300 and a previous row at -270 give a step of -30, so
            // offset 2 places the clone at -360.
            cell.anchoredPosition = originalCell.anchoredPosition + step * offset;
            if (appendAtEnd)
            {
                // Vanilla emulates a table inside each column. After a full column, preserve it.
                cell.SetAsLastSibling();
            }
            else
            {
                // This sibling index follows the template by offset, matching the list position
                // the caller inserts at.
                cell.SetSiblingIndex(originalCell.GetSiblingIndex() + offset);
            }

            var button = copy.GetComponentInChildren<Button>(true);
            foreach (var text in copy.GetComponentsInChildren<TMP_Text>(true))
            {
                // The first text outside the key's button is the row's label.
                bool insideButton = button != null && text.transform.IsChildOf(button.transform);
                if (insideButton) continue;
                // Only the first label outside the button gets the localized token, and the loop
                // then stops. If every text sits inside the button, nothing is relabeled.
                text.text = global::Localization.instance.Localize(binding.LabelToken);
                break;
            }

            return new KeySetting
            {
                m_keyName = binding.Button.Name,
                m_keyTransform = cell,
                m_blockedButtons = template.m_blockedButtons ?? new KeyCode[0]
            };
        }

        /// <summary>
        /// Waits frame by frame until the panel is active in the hierarchy, ending if it is
        /// destroyed. After one more frame it sizes the content, then sizes it again at the end of
        /// that frame, after that frame's layout has run.
        /// </summary>
        private static IEnumerator ScrollAfterLayout(KeyboardMouseSettings settings)
        {
            while (settings != null && !settings.gameObject.activeInHierarchy)
                yield return null;
            if (settings == null) yield break;
            yield return null;

            Canvas.ForceUpdateCanvases();
            MakeScrollable(settings);
            yield return new WaitForEndOfFrame();
            if (settings != null) MakeScrollable(settings);
        }

        private static void MakeScrollable(KeyboardMouseSettings settings)
        {
            var keys = Keys(settings);
            var firstCell = keys != null && keys.Count > 0 ? keys[0].m_keyTransform : null;
            if (firstCell == null) return;

            // Sizing targets the ScrollRect content above the first cell when there is one,
            // otherwise the cell's parent.
            var scroll = firstCell.GetComponentInParent<ScrollRect>();
            var content = scroll != null
                ? scroll.content
                : firstCell.parent as RectTransform;
            if (content == null) return;

            float stride = 1f;
            float naturalHeight = content.rect.height;
            var grid = content.GetComponent<GridLayoutGroup>();
            if (grid != null)
            {
                // The stride is one row of height plus spacing, at least 1.
                stride = Mathf.Max(1f, grid.cellSize.y + grid.spacing.y);
                // Counts only active children that the grid lays out. For example, 23 of them in 2
                // columns make 12 rows; with 30-unit cells, 4 spacing and 10 padding that is 10 +
                // 360 + 44 = 414.
                int visibleKeys = 0;
                for (int i = 0; i < content.childCount; i++)
                {
                    Component child = content.GetChild(i);
                    var layout = child.GetComponent<LayoutElement>();
                    if (child.gameObject.activeSelf &&
                        (layout == null || !layout.ignoreLayout))
                        visibleKeys++;
                }

                int columns = Mathf.Max(1, Columns(settings));
                int rows = Mathf.CeilToInt(visibleKeys / (float)columns);
                naturalHeight = grid.padding.vertical + rows * grid.cellSize.y +
                                Mathf.Max(0, rows - 1) * grid.spacing.y;
            }

            // Keep one row of overflow, not a viewport of empty black space.
            float viewportHeight = scroll != null && scroll.viewport != null
                ? scroll.viewport.rect.height
                : content.rect.height;
            content.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical,
                Mathf.Max(naturalHeight, viewportHeight + stride));

            if (scroll == null) return;
            scroll.enabled = true;
            scroll.vertical = true;
            // Sensitivity is raised to at least one stride and never lowered.
            scroll.scrollSensitivity = Mathf.Max(scroll.scrollSensitivity, stride);
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            if (scroll.verticalScrollbar != null)
            {
                // Moved last so it draws above its siblings.
                scroll.verticalScrollbar.transform.SetAsLastSibling();
                scroll.verticalScrollbar.gameObject.SetActive(true);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            Canvas.ForceUpdateCanvases();
            // Stops any leftover motion and jumps to the top, which is a normalized position of 1.
            scroll.StopMovement();
            scroll.verticalNormalizedPosition = 1f;
        }
    }

    /// <summary>
    /// Holds one action with its Jotunn button, BepInEx key entry and label token. The button name
    /// is what the rows are matched on, and the token is the row label.
    /// </summary>
    internal sealed class VampireBinding
    {
        internal VampireAction Action { get; }
        internal Jotunn.Configs.ButtonConfig Button { get; }
        internal BepInEx.Configuration.ConfigEntry<KeyCode> Key { get; }
        internal string LabelToken { get; }

        internal VampireBinding(
            VampireAction action, Jotunn.Configs.ButtonConfig button,
            BepInEx.Configuration.ConfigEntry<KeyCode> key, string labelToken)
        {
            Action = action;
            Button = button;
            Key = key;
            LabelToken = labelToken;
        }
    }
}
