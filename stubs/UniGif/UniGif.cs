// Stand-in for the UniGif decoder (global UniGif): decodes every frame of a GIF, with its delay, into Texture2Ds
// using StbImageSharp's animated-GIF reader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using UnityEngine;

public static class UniGif
{
    public class GifTexture
    {
        public Texture2D m_texture2d;
        public float m_delaySec;

        public GifTexture(Texture2D texture2d, float delaySec)
        {
            m_texture2d = texture2d;
            m_delaySec = delaySec;
        }
    }

    // callback(textures, loopCount, width, height); textures is null when the bytes are not a readable GIF.
    // StbImageSharp does not report the loop count, so it is given as 0 (loop forever).
    public static IEnumerator GetTextureListCoroutine(byte[] bytes, Action<List<GifTexture>, int, int, int> callback,
        FilterMode filterMode, TextureWrapMode wrapMode, bool debugLog)
    {
        var textures = new List<GifTexture>();
        int width = 0, height = 0;
        try
        {
            using var stream = new MemoryStream(bytes ?? Array.Empty<byte>());
            foreach (AnimatedFrameResult frame in ImageResult.AnimatedGifFramesFromStream(stream, ColorComponents.RedGreenBlueAlpha))
            {
                width = frame.Width;
                height = frame.Height;
                // GIF rows run top to bottom, Unity's bottom to top.
                var pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int i = ((height - 1 - y) * width + x) * 4;
                        pixels[y * width + x] = new Color32(frame.Data[i], frame.Data[i + 1], frame.Data[i + 2], frame.Data[i + 3]);
                    }
                }
                var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { filterMode = filterMode, wrapMode = wrapMode };
                texture.SetPixels32(pixels);
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                textures.Add(new GifTexture(texture, frame.DelayInMs / 1000f));
            }
        }
        catch (Exception e)
        {
            if (debugLog) Console.WriteLine("UniGif: " + e.Message);
            foreach (GifTexture t in textures) UnityEngine.Object.Destroy(t.m_texture2d);
            textures = null;
        }
        if (debugLog && textures != null) Console.WriteLine($"UniGif: {textures.Count} frames, {width}x{height}");
        callback?.Invoke(textures?.Count > 0 ? textures : null, 0, width, height);
        yield break;
    }
}
