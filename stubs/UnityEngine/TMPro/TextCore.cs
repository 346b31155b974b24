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
        this.width = width;
        this.height = height;
        horizontalBearingX = bearingX;
        horizontalBearingY = bearingY;
        horizontalAdvance = advance;
    }

    public float width { get; }
    public float height { get; }
    public float horizontalBearingX { get; }
    public float horizontalBearingY { get; }
    public float horizontalAdvance { get; }
}

public struct GlyphRect
{
    public GlyphRect(int x, int y, int width, int height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }

    public int x { get; }
    public int y { get; }
    public int width { get; }
    public int height { get; }
}
