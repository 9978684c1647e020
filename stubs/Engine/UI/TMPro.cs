// Stand-in for TMPro's text components and font asset: plain text settings, nothing is laid out or drawn; the
// preferred size is a plain estimate (half the font size per character, 1.2 font sizes per line).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left,
        Center,
        Right,
        Bottom,
        BottomRight,
        MidlineLeft
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tag = new Regex("<[^>]*>");

        private string _text = "";

        public string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public float outlineWidth { get; set; }
        public Color outlineColor { get; set; } = Color.black;

        public bool enableWordWrapping
        {
            get => textWrappingMode != TextWrappingModes.NoWrap;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public float preferredWidth => GetPreferredValues(_text).x;

        public Vector2 GetPreferredValues(string text)
        {
            var shown = richText ? Tag.Replace(text ?? "", "") : text ?? "";
            var lines = shown.Split('\n');
            var longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
