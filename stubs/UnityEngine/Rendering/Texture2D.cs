// Stand-in for Unity's Texture2D, TextureFormat, ImageConversion.LoadImage, Sprite and SpriteMeshType (UnityEngine):
// textures keep their pixels (bottom row first, as Unity does); LoadImage decodes PNG/JPEG with StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine;

public enum TextureFormat
{
    RGBA32 = 4
}

public enum SpriteMeshType
{
    FullRect
}

public class Texture2D : Texture
{
    private Color32[] pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
    {
    }

    /// <summary>
    /// The format and mipChain arguments are ignored in this stub; in Unity they choose the
    /// texture's pixel format and whether it gets mipmaps.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        Resize(width, height);
    }

    internal void Resize(int newWidth, int newHeight)
    {
        width = newWidth;
        height = newHeight;
        pixels = null;
    }

    public void SetPixels32(Color32[] colors)
    {
        if (colors == null || colors.Length != width * height)
            throw new ArgumentException($"SetPixels32 needs {width * height} pixels for a {width}x{height} texture.");
        pixels = (Color32[])colors.Clone();
    }

    // Pixels never set read as transparent black.
    public Color32[] GetPixels32() => pixels != null ? (Color32[])pixels.Clone() : new Color32[width * height];

    // Nothing is uploaded anywhere; the pixels stay readable.
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
    }
}

public static class ImageConversion
{
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        var png = data is { Length: > 8 } && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
        var jpeg = data is { Length: > 3 } && data[0] == 0xFF && data[1] == 0xD8;
        if (!png && !jpeg)
            return false;
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;
        }
        if (image == null || image.Width <= 0 || image.Height <= 0)
            return false;

        var w = image.Width;
        var h = image.Height;
        var colors = new Color32[w * h];
        for (var y = 0; y < h; y++)
        {
            var row = (h - 1 - y) * w * 4; // the file stores the top row first
            for (var x = 0; x < w; x++)
            {
                var i = row + x * 4;
                colors[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            }
        }
        tex.Resize(w, h);
        tex.SetPixels32(colors);
        return true;
    }
}

public class Sprite : Object
{
    private Sprite()
    {
    }

    /// <summary>
    /// Only the texture's name is kept; Unity's sprite also keeps the texture, rect, pivot,
    /// pixelsPerUnit and border given here.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType,
        Vector4 border)
    {
        return new Sprite { name = texture != null ? texture.name : "" };
    }
}
