// Stand-in for TextMeshPro's text components (TMPro): TMP_Text, TextMeshPro (3D) and TextMeshProUGUI hold their text and
// settings; preferredHeight is a plain estimate. Also the text enums.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

/// <summary>
/// The enums keep only a few members, and TextAlignmentOptions here numbers them 0 to 3, unlike
/// TextMeshPro, whose values combine flags (TopLeft is 257).
/// </summary>
public enum TextAlignmentOptions
{
    TopLeft,
    Center,
    BottomLeft,
    MidlineLeft
}

public enum TextWrappingModes
{
    NoWrap,
    Normal,
    PreserveWhitespace
}

public enum TextOverflowModes
{
    Overflow,
    Ellipsis
}

[Flags]
public enum FontStyles
{
    Normal = 0,
    Bold = 1
}

public enum FontWeight
{
    Regular = 400
}

public abstract class TMP_Text : MaskableGraphic
{
    private static readonly Regex Tag = new("<[^<>]*>");
    private string content = "";
    private TMP_FontAsset fontAsset;
    private bool fontChosen;
    private Material sharedMaterial;

    public string text
    {
        get => content;
        set => content = value ?? "";
    }

    public float fontSize { get; set; } = 36f;

    public bool enableAutoSizing { get; set; }

    public float fontSizeMin { get; set; } = 18f;

    public float fontSizeMax { get; set; } = 72f;

    public float alpha
    {
        get => color.a;
        set
        {
            var c = color;
            c.a = value;
            color = c;
        }
    }

    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

    public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

    public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

    public bool richText { get; set; } = true;

    public FontStyles fontStyle { get; set; }

    public float characterSpacing { get; set; }

    // A new text uses the default font asset until another is set.
    public TMP_FontAsset font
    {
        get
        {
            if (!fontChosen)
            {
                fontAsset = TMP_Settings.defaultFontAsset;
                fontChosen = true;
            }
            return fontAsset;
        }
        set
        {
            fontAsset = value;
            fontChosen = true;
            sharedMaterial = null;
        }
    }

    // The font's material unless another was set.
    public Material fontSharedMaterial
    {
        get => sharedMaterial != null ? sharedMaterial : font != null ? font.material : null;
        set => sharedMaterial = value;
    }

    public TMP_SpriteAsset spriteAsset { get; set; }

    // Lines (breaks plus wrapping at the rect width, each character about half the font size wide) × 1.25 × font size.
    public float preferredHeight
    {
        // For example, 11 characters at font size 36 in a 100-wide wrapping rect give 198, so
        // ceil(1.98) = 2 lines and 2 × 36 × 1.25 = 90, where TextMeshPro measures real glyphs.
        get
        {
            if (content.Length == 0)
                return 0f;
            var shown = richText ? Tag.Replace(content, "") : content;
            var width = textWrappingMode is TextWrappingModes.Normal or TextWrappingModes.PreserveWhitespace && rectTransform != null
                ? rectTransform.rect.width
                : 0f;
            var lines = 0;
            foreach (var line in shown.Split('\n'))
            {
                var lineWidth = new StringInfo(line).LengthInTextElements * 0.5f * fontSize;
                lines += width > 0f && lineWidth > width ? (int)Math.Ceiling(lineWidth / width) : 1;
            }
            return lines * fontSize * 1.25f;
        }
    }
}

public class TextMeshPro : TMP_Text
{
}

public class TextMeshProUGUI : TMP_Text
{
}
