// Stand-in for Jotunn's GUIManager (a front GUI canvas, input blocking, wood panels, texts and buttons from UI components).
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        /// <summary>
        /// BlockInput only changes this count here and nothing reads it, so unlike Jotunn no game
        /// input is actually held back.
        /// </summary>
        private static int _inputBlocks;

        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The canvas (1920 x 1080) custom windows are put on; made when the game starts.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        /// <summary>Each BlockInput(true) needs its BlockInput(false).</summary>
        public static void BlockInput(bool block) => _inputBlocks = Mathf.Max(0, _inputBlocks + (block ? 1 : -1));

        internal void CreateGUI()
        {
            if (CustomGUIFront != null) return;
            CustomGUIFront = new GameObject("CustomGUIFront");
            Object.DontDestroyOnLoad(CustomGUIFront);
            var rect = CustomGUIFront.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(1920f, 1080f);
            var canvas = CustomGUIFront.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1;
        }

        /// <summary>
        /// This stub ignores draggable and uses a flat brown color in place of Jotunn's wood
        /// sprite. Jotunn adds a drag handler when draggable is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = CreateRect("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>().color = new Color(0.55f, 0.4f, 0.25f, 1f);
            return panel;
        }

        /// <summary>
        /// This stub ignores addContentSizeFitter, while Jotunn adds a ContentSizeFitter when it is
        /// true.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject label = CreateRect("Text", parent, anchorMin, anchorMax, position, width, height);
            Text component = label.AddComponent<Text>();
            component.text = text;
            component.font = font;
            component.fontSize = fontSize;
            component.color = color;
            if (outline) label.AddComponent<Outline>().effectColor = outlineColor;
            return label;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject button = CreateRect("Button", parent, anchorMin, anchorMax, position, width, height);
            Image image = button.AddComponent<Image>();
            button.AddComponent<Button>().targetGraphic = image;
            GameObject label = CreateRect("Text", button.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            Text component = label.AddComponent<Text>();
            component.text = text;
            component.font = AveriaSerifBold;
            component.fontSize = 16;
            component.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        private static GameObject CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name);
            var rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
