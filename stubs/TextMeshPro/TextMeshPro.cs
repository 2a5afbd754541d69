// Stand-in for TextMeshPro (TMPro): text components and font assets that hold their values and draw nothing.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Justified, Midline }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public partial class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; set; }
    }

    public abstract partial class TMP_Text : Graphic
    {
        private TMP_FontAsset _font;
        private Material _sharedMaterial;

        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        // Setting a font also takes its material, as a font change does in TextMeshPro.
        public TMP_FontAsset font
        {
            get => _font;
            set { _font = value; if (value != null && value.material != null) _sharedMaterial = value.material; }
        }

        public Material fontSharedMaterial { get => _sharedMaterial; set => _sharedMaterial = value; }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
