/*
 * Describes an emote sprite that may be static or an animated GIF. SetImageBytes checks the bytes
 * for a GIF signature and loads a static texture otherwise. For a GIF it decodes all frames
 * through UniGif. AdvanceFrame then steps through those frames by each frame's delay and swaps
 * CurrentTexture.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TwitchChat.Integration;
using UnityEngine;
using static UniGif;

namespace TwitchChat.Rendering.Graphics;

internal class EmoteDto : BaseSprite
{
    public bool animated { get; set; }
    public string code { get; set; }
    public int provider { get; set; }
    public List<EmoteUrlDto> urls { get; set; }
    public bool zero_width { get; set; }

    private List<GifTexture> _gifTextures;
    private int _gifTextureIndex;
    private float _lastFrameTime;

    public override string GetCode() => code;
    public override bool IsAnimated() => animated;

    public override bool AdvanceFrame()
    {
        // No frames or a single frame means there is nothing to animate.
        if (_gifTextures == null || _gifTextures.Count <= 1)
            return false;

        // The current frame stays until its own delay has passed since the last switch.
        if (Time.unscaledTime - _lastFrameTime < _gifTextures[_gifTextureIndex].m_delaySec)
            return false;

        // The index wraps around: with 3 frames, index 2 moves to 0.
        _gifTextureIndex = (_gifTextureIndex + 1) % _gifTextures.Count;
        _lastFrameTime = Time.unscaledTime;
        CurrentTexture = _gifTextures[_gifTextureIndex].m_texture2d;
        return true;
    }

    public override string GetSourceUrl()
    {
        if (urls == null || urls.Count == 0)
            return null;

        // Only the first URL is used. The .webp ending becomes .gif for an animated emote and .png
        // otherwise, so a/1.webp gives a/1.gif.
        return urls[0].url.Replace(".webp", animated ? ".gif" : ".png");
    }

    private static bool IsGif(byte[] bytes)
    {
        return bytes != null && bytes.Length >= 3 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F';
    }

    public override IEnumerator SetImageBytes(byte[] bytes)
    {
        // Trust the actual image data instead of the (incorrect) animated flag from the provider API.
        animated = IsGif(bytes);

        if (!animated)
        {
            LoadStaticImage(bytes);
            yield break;
        }

        // Old frames are released before decoding so their textures are not lost.
        ReleaseTextures();
        yield return GetTextureListCoroutine(bytes, (textures, _, _, _) =>
        {
            if (textures == null || textures.Count == 0)
            {
                LogManagerWrapper.LogWarning($"UniGif failed to decode GIF for emote {GetCode()}");
                // After a failed decode CurrentTexture stays null, and the caller treats that as a
                // failed download.
                return;
            }

            _gifTextures = textures;
            _gifTextureIndex = 0;
            _lastFrameTime = Time.unscaledTime;
            CurrentTexture = _gifTextures[0].m_texture2d;
            LogManagerWrapper.LogInfo($"Loaded animated emote {GetCode()} with {textures.Count} frames");
        }, FilterMode.Bilinear, TextureWrapMode.Clamp, false);
    }

    public override void ReleaseTextures()
    {
        if (_gifTextures != null)
        {
            foreach (var gifTexture in _gifTextures)
                Object.Destroy(gifTexture.m_texture2d);

            _gifTextures = null;
            // CurrentTexture points at one of the destroyed frames, and nulling it stops the base
            // call from destroying it a second time.
            CurrentTexture = null;
        }

        base.ReleaseTextures();
    }
}

public class EmoteUrlDto
{
    public string size { get; set; }
    public string url { get; set; }
}
