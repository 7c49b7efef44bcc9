// Stand-in for TextMesh Pro's TMPro types (the Unity.TextMeshPro assembly is not available here): text components and font assets that hold their settings.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public partial class TMP_Asset : ScriptableObject { }

    public partial class TMP_FontAsset : TMP_Asset { }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Setting these only stores the value here. TextMesh Pro also marks the text for a new
        /// layout and mesh whenever one of them changes.
        /// </summary>
        public string text { get; set; } = string.Empty;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool enableAutoSizing { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TMP_InputField : Selectable { }
}
