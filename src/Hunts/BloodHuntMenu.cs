/*
 * Builds and runs the panel where the local player picks a blood hunt level at an altar and starts
 * it, and a separate claim or confirm button shown over the inventory once a hunt is finished.
 * Open creates the panel and blocks game input. Tick is meant to run every frame: it re-scales the
 * panel, closes it when the altar can no longer be used, and rewrites the status line from
 * BloodHuntClient state. RefreshResults and Select keep the level rows up to date, and Close and
 * Reset tear the UI down and release input. All state is held in static fields, so only one panel
 * can be open at a time.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Vampirizm.Hunts
{
    internal static class BloodHuntMenu
    {
        private static readonly Vector2 Center = new Vector2(0.5f, 0.5f);
        private static readonly Vector2 Bottom = new Vector2(0.5f, 0f);
        /// <summary>
        /// Upper limit on the panel scale; FitPanel may shrink it further on small screens.
        /// </summary>
        private const float MenuScale = 1.5f;
        /// <summary>
        /// Space kept clear on each side of the panel when it is fitted to its parent.
        /// </summary>
        private const float ScreenMargin = 16f;
        private static RectTransform _panel;
        private static Building.BloodAltarInteraction _altar;
        private static Button _start;
        private static Button _confirmResult;
        private static Button[] _rows;
        private static Text _status;
        /// <summary>
        /// Index of the chosen row; the start button and the cost text both read it when they are
        /// used.
        /// </summary>
        private static int _selected;
        /// <summary>
        /// Records whether this menu turned input blocking on, so that Close turns it off only
        /// once.
        /// </summary>
        private static bool _inputBlocked;

        internal static void Open(Building.BloodAltarInteraction altar)
        {
            // Does nothing if a panel is already open, no profile has arrived yet, or there is no
            // GUI root to attach to.
            if (_panel != null || BloodHuntClient.Profile == null || GUIManager.CustomGUIFront == null) return;
            _altar = altar;
            // One row per unlocked level plus the next one, clamped to the defined hunts. For
            // example, Unlocked 2 with 5 definitions gives 3 rows, and Unlocked 9 gives 5; the
            // highest row starts selected.
            var levels = Mathf.Clamp(BloodHuntClient.Profile.Unlocked + 1, 1, HuntDefinition.All.Length);
            _selected = levels - 1;
            // The height grows by 56 per row, matching the row spacing below. Three rows give 158
            // + 168 = 326.
            _panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, Center, Center, Vector2.zero, 520f, 158f + 56f * levels, false)
                .GetComponent<RectTransform>();
            FitPanel();
            var panel = _panel;
            var anchor = new Vector2(.5f, 1f);
            Label(BloodHuntClient.Text("title"), panel, anchor, -30f, 26, 420f);
            _rows = new Button[levels];
            for (var i = 0; i < levels; i++)
            {
                // Copies the loop index so that each click handler captures its own level and not
                // the final value of i.
                var level = i;
                _rows[i] = Button("", panel, anchor, new Vector2(0f, -76f - 56f * i), 450f, 52f, () => Select(level));
            }
            // Must run after _rows is filled, because it writes the text of every row.
            RefreshResults();
            _status = Label("", panel, Bottom, 77f, 16, 480f);
            _start = Button(BloodHuntClient.Text("start"), panel, Bottom, new Vector2(-105f, 35f), 195f, 40f,
                () => BloodHuntClient.Assign(_altar, _selected));
            Button(BloodHuntClient.Text("close"), panel, Bottom, new Vector2(105f, 35f), 195f, 40f, Close);
            GUIManager.BlockInput(true);
            _inputBlocked = true;
            // Colours and focuses the default row; this needs _rows to be complete.
            Select(_selected);
        }

        /// <summary>
        /// The scale is the smallest of MenuScale and the width and height ratios that fit inside
        /// the margins. On an 800x600 parent with a 520x326 panel, the ratios are 768/520 ≈ 1.48
        /// and 568/326 ≈ 1.74, so the scale is about 1.48.
        /// </summary>
        private static void FitPanel()
        {
            var parentRect = ((RectTransform)_panel.parent).rect;
            var panelRect = _panel.rect;
            var scale = Mathf.Min(MenuScale,
                Mathf.Min((parentRect.width - ScreenMargin * 2f) / panelRect.width,
                    (parentRect.height - ScreenMargin * 2f) / panelRect.height));
            _panel.localScale = Vector3.one * scale;
        }

        internal static void RefreshResults()
        {
            var profile = BloodHuntClient.Profile;
            // Can be called at any time; it is a no-op while the panel is closed.
            if (_panel == null || profile == null) return;
            for (var i = 0; i < _rows.Length; i++)
            {
                var result = profile.GetResult(i);
                // A level with no stored result shows zeros for best, last and attempts.
                var stats = BloodHuntClient.Text("stats", (result?.Best ?? 0).ToString(),
                    (result?.Last ?? 0).ToString(), (result?.Attempts ?? 0).ToString());
                SetButtonText(_rows[i], BloodHuntClient.Title(HuntDefinition.All[i]) + "\n" + stats);
            }
        }

        private static void Select(int selected)
        {
            _selected = selected;
            for (var i = 0; i < _rows.Length; i++)
            {
                var colors = _rows[i].colors;
                colors.normalColor = i == selected ? new Color(1f, .73f, .43f) : Color.white;
                _rows[i].colors = colors;
            }
            // Also moves UI focus to the chosen row, so keyboard or controller input follows the
            // highlight.
            EventSystem.current?.SetSelectedGameObject(_rows[selected].gameObject);
        }

        internal static bool IsOpen => _panel != null;

        internal static void Tick()
        {
            if (_panel == null)
            {
                // Input is still blocked but the panel is gone, for example because Unity
                // destroyed it without going through Close, so Close is called to release input.
                if (_inputBlocked) Close();
                return;
            }
            // Closes when the altar is gone or out of reach, or when the console or a text viewer
            // opens over the panel.
            if (_altar == null || !_altar.CanInteract(Player.m_localPlayer) || Console.IsVisible() ||
                TextViewer.instance?.IsVisible() == true)
            {
                Close();
                return;
            }
            FitPanel();
            var current = BloodHuntClient.Current;
            _start.interactable = BloodHuntClient.CanAssign;
            // The status text is chosen in this order: searching while assigning; with no hunt,
            // the level cost or a disabled notice; a finished hunt asks to claim or confirm; a
            // hunt in another world says so; then assigned; otherwise kills against the target
            // count.
            _status.text = BloodHuntClient.Assigning ? BloodHuntClient.Text("search") :
                current == null ? BloodHuntClient.ServerEnabled ? BloodHuntClient.Text("cost", HuntDefinition.ActivationCost(_selected).ToString()) :
                BloodHuntClient.Text("disabled") :
                current.Phase == HuntPhase.Finished ? BloodHuntClient.Text(BloodHuntClient.EssenceRemaining > 0 ? "claim_status" : "confirm_status") :
                !BloodHuntClient.Here ? BloodHuntClient.Text("other_world") :
                current.Phase == HuntPhase.Assigned ? BloodHuntClient.Text("assigned") : BloodHuntClient.Text("progress", current.Kills.ToString(), current.Definition.Count.ToString());
        }

        internal static void Inventory()
        {
            var state = BloodHuntClient.Current;
            var gui = GUIManager.CustomGUIFront;
            var player = Player.m_localPlayer;
            // The button shows only for a finished hunt, a living local player who is not
            // teleporting or in a cutscene, an open inventory, and no altar menu, main menu or
            // console.
            var show = state?.Phase == HuntPhase.Finished && gui != null && player != null && !player.IsDead() &&
                       !player.IsTeleporting() && !player.InCutscene() && InventoryGui.IsVisible() && !IsOpen &&
                       !Menu.IsVisible() && !Console.IsVisible();
            // The button is created on the first frame it is needed, then only shown or hidden
            // after that.
            if (_confirmResult == null && show)
            {
                _confirmResult = Button("", gui.transform, Bottom, new Vector2(0f, 100f), 310f, 52f, BloodHuntClient.ClaimRewards);
                _confirmResult.GetComponentInChildren<Text>().fontSize = 20;
            }
            if (_confirmResult == null) return;
            _confirmResult.gameObject.SetActive(show);
            if (show)
            {
                var reward = BloodHuntClient.EssenceRemaining;
                // Offers to claim while essence remains, and only to confirm when it is zero.
                SetButtonText(_confirmResult, reward > 0
                    ? BloodHuntClient.Text("claim", reward.ToString())
                    : BloodHuntClient.Text("confirm"));
            }
        }

        internal static void Reset()
        {
            Close();
            // Unlike Close, this also destroys the inventory button, so the next Inventory call
            // creates a new one.
            if (_confirmResult != null) Object.Destroy(_confirmResult.gameObject);
            _confirmResult = null;
        }

        internal static void Close()
        {
            if (_panel != null) Object.Destroy(_panel.gameObject);
            _panel = null; _altar = null;
            // Close can be called repeatedly; input is unblocked only if this menu blocked it.
            if (!_inputBlocked) return;
            _inputBlocked = false;
            GUIManager.BlockInput(false);
        }

        private static Text Label(string text, Transform parent, Vector2 anchor, float y, int size, float width)
        {
            var label = GUIManager.Instance.CreateText(text, parent, anchor, anchor, new Vector2(0f, y),
                GUIManager.Instance.AveriaSerifBold, size, Color.white, true, Color.black, width, 34f, false)
                .GetComponent<Text>();
            label.alignment = TextAnchor.MiddleCenter;
            // Labels ignore raycasts, so they never take clicks meant for the buttons placed near
            // them.
            label.raycastTarget = false;
            return label;
        }

        private static Button Button(string text, Transform parent, Vector2 anchor, Vector2 position,
            float width, float height, UnityEngine.Events.UnityAction click)
        {
            var button = GUIManager.Instance.CreateButton(text, parent, anchor, anchor, position, width, height)
                .GetComponent<Button>();
            button.onClick.AddListener(click);
            return button;
        }

        /// <summary>
        /// Handles buttons whose caption is either a legacy Text or a TextMeshPro component.
        /// </summary>
        private static void SetButtonText(Button button, string text)
        {
            var oldText = button.GetComponentInChildren<Text>();
            if (oldText != null) oldText.text = text;
            else
            {
                var tmp = button.GetComponentInChildren<TMPro.TMP_Text>();
                if (tmp != null) tmp.text = text;
            }
        }
    }
}
