// Stand-in for Unity's TextCore glyph types (UnityEngine.TextCore): plain glyph data.
namespace UnityEngine.TextCore;

public class Glyph
{
    public uint index { get; set; }

    public GlyphMetrics metrics { get; set; }

    public GlyphRect glyphRect { get; set; }
}

public struct GlyphMetrics
{
    public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
    {
    }
}

public struct GlyphRect
{
    public GlyphRect(int x, int y, int width, int height)
    {
    }
}
