// Stand-in for TextMeshPro's assets (TMPro): font assets that know which characters they draw (their source Font's),
// the bundled default font, sprite assets with their glyph/character tables, and the shader property names.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro;

public enum AtlasPopulationMode
{
    Static,
    Dynamic
}

public abstract class TMP_Asset : ScriptableObject
{
    public Material material;
    private string m_Version = "";
}

public class TMP_FontAsset : TMP_Asset
{
    public List<TMP_FontAsset> fallbackFontAssetTable = new();
    public float normalStyle;

    public Font sourceFontFile { get; private set; }

    public GlyphRenderMode atlasRenderMode { get; private set; }

    /// <summary>
    /// Sampling size, padding and population mode are ignored and the atlas stays blank, whereas
    /// TextMeshPro uses them to render glyphs into the atlas.
    /// </summary>
    public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
        int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode)
    {
        if (font == null)
            return null;
        var asset = CreateInstance<TMP_FontAsset>();
        asset.name = font.name + " SDF";
        asset.sourceFontFile = font;
        asset.atlasRenderMode = renderMode;
        var atlas = new Texture2D(atlasWidth, atlasHeight) { name = asset.name + " Atlas" };
        asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = asset.name + " Material", mainTexture = atlas };
        return asset;
    }

    internal bool HasCharacter(uint unicode) => sourceFontFile != null && sourceFontFile.HasCharacter((int)unicode);
}

public class TMP_Character
{
    internal TMP_Character()
    {
    }
}

public static class TMP_FontAssetUtilities
{
    /// <summary>
    /// Style and weight are ignored, and the returned character is empty, whereas TextMeshPro's
    /// carries the glyph.
    /// </summary>
    public static TMP_Character GetCharacterFromFontAsset(uint unicode, TMP_FontAsset sourceFontAsset, bool includeFallbacks,
        FontStyles fontStyle, FontWeight fontWeight, out bool isAlternativeTypeface)
    {
        isAlternativeTypeface = false;
        return Search(unicode, sourceFontAsset, includeFallbacks, new HashSet<TMP_FontAsset>());
    }

    private static TMP_Character Search(uint unicode, TMP_FontAsset asset, bool includeFallbacks, HashSet<TMP_FontAsset> seen)
    {
        if (asset == null || !seen.Add(asset))
            return null;
        if (asset.HasCharacter(unicode))
            return new TMP_Character();
        if (!includeFallbacks || asset.fallbackFontAssetTable == null)
            return null;
        foreach (var fallback in asset.fallbackFontAssetTable)
        {
            var found = Search(unicode, fallback, true, seen);
            if (found != null)
                return found;
        }
        return null;
    }
}

public static class TMP_Settings
{
    private static TMP_FontAsset defaultFont;

    // TMP's bundled Latin font: Basic Latin, Latin-1 Supplement and General Punctuation. Made again after a reset.
    public static TMP_FontAsset defaultFontAsset
    {
        get
        {
            if (defaultFont == null)
            {
                var font = new Font("LiberationSans", (0x20, 0x7E), (0xA0, 0xFF), (0x2000, 0x206F));
                defaultFont = TMP_FontAsset.CreateFontAsset(font, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024, AtlasPopulationMode.Static);
            }
            return defaultFont;
        }
    }
}

public class TMP_SpriteAsset : TMP_Asset
{
    public Texture spriteSheet;
    public List<TMP_SpriteGlyph> spriteGlyphTable = new();
    public List<TMP_SpriteCharacter> spriteCharacterTable = new();
    public List<TMP_SpriteAsset> fallbackSpriteAssets = new();

    // The tables are read directly, so there is no separate index to rebuild; this only drops empty entries.
    public void UpdateLookupTables()
    {
        spriteGlyphTable.RemoveAll(glyph => glyph == null);
        spriteCharacterTable.RemoveAll(character => character == null);
    }
}

public class TMP_SpriteGlyph : Glyph
{
}

public class TMP_SpriteCharacter
{
    /// <summary>
    /// Both arguments are ignored in this stub; in TextMeshPro they set the character's unicode and
    /// glyph.
    /// </summary>
    public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph)
    {
    }

    public string name { get; set; }
}

public static class ShaderUtilities
{
    public static readonly int ID_WeightNormal = Shader.PropertyId("_WeightNormal");
    public static readonly int ID_OutlineWidth = Shader.PropertyId("_OutlineWidth");
    public static readonly int ID_OutlineColor = Shader.PropertyId("_OutlineColor");
    public static readonly int ID_FaceDilate = Shader.PropertyId("_FaceDilate");
    public static readonly string Keyword_Outline = "OUTLINE_ON";
}
