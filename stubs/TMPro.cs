/*
 * STAND-IN for TextMesh Pro (TMPro). It cannot be had here, so this is a plain replacement with only
 * the members the plug-in and the game stand-in call. There is no renderer: a text's preferred width
 * is its visible characters (rich-text tags stripped) times the font size times a fixed factor.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4 }
    public enum TextAlignmentOptions { Left = 1, Center = 2, Right = 4 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : Graphic
    {
        // Width of one visible character per point of font size.
        private const float CharWidth = 0.6f;
        private static readonly Regex Tags = new Regex(@"<[^>]*>");

        public string text = "";
        public TMP_FontAsset? font;
        public Material? fontSharedMaterial;
        public float fontSize = 36f;
        public bool enableAutoSizing, enableWordWrapping = true, richText = true;
        public FontStyles fontStyle;
        public HorizontalAlignmentOptions horizontalAlignment = HorizontalAlignmentOptions.Left;
        public float lineSpacing, characterSpacing;
        public Vector4 margin;
        public TextOverflowModes overflowMode;

        public TextAlignmentOptions alignment
        {
            get => (TextAlignmentOptions)horizontalAlignment;
            set => horizontalAlignment = (HorizontalAlignmentOptions)value;
        }

        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = (richText ? Tags.Replace(text, "") : text).Split('\n');
            int widest = 0;
            foreach (string line in lines) widest = System.Math.Max(widest, line.Length);
            return new Vector2(widest * fontSize * CharWidth, lines.Length * fontSize);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public string text = "";
    }
}
