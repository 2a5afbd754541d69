// Stand-in for the Unity engine's UI (UnityEngine.UI and EventSystems): components hold their values, layout is not computed.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public sealed partial class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }

        public RenderMode renderMode { get; set; }

        // Nothing is laid out or drawn here, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases() { }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public partial class BaseEventData
    {
    }

    public partial class EventSystem : UIBehaviour
    {
        private GameObject _selected;

        // The enabled event system that came last.
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => _selected;

        public void SetSelectedGameObject(GameObject selected) => _selected = selected;

        private void OnEnable() { current = this; }
        private void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        private Color _color = Color.white;

        public virtual Color color { get => _color; set => _color = value; }
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
    }

    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f)
        };
    }

    public partial class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public bool interactable { get; set; } = true;

        public virtual bool IsInteractable() => interactable;
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }

        // Not copied by Instantiate: a copy starts with no run-time listeners.
        private readonly ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick => m_OnClick;

        // A submit presses the button when it is active and interactable.
        public virtual void OnSubmit(BaseEventData eventData) => Press();

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public partial class Scrollbar : Selectable
    {
        public float value { get; set; }
    }

    public partial class ScrollRect : UIBehaviour
    {
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Vector2 velocity { get; set; }

        // The position is kept on the scroll bar when there is one, as the scroll rect reports it.
        private float _verticalNormalizedPosition = 1f;
        /// <summary>
        /// Unity derives this position from the content and viewport bounds. Here it is only a
        /// stored number, clamped to 0..1 when set.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get => verticalScrollbar != null ? verticalScrollbar.value : _verticalNormalizedPosition;
            set { _verticalNormalizedPosition = Mathf.Clamp01(value); if (verticalScrollbar != null) verticalScrollbar.value = _verticalNormalizedPosition; }
        }

        public void StopMovement() => velocity = Vector2.zero;
    }

    [Serializable]
    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public abstract partial class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get => _padding; set => _padding = value ?? new RectOffset(); }
        private RectOffset _padding = new RectOffset();
    }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
    }

    public partial class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public partial class Outline : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    }

    public static partial class LayoutRebuilder
    {
        // Layout is not computed here; sizes stay as set.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
