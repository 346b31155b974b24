/*
 * Base for downloadable sprites that hold one current texture, with default behavior for static
 * images: no frame advance, plus a shared way to load and release a single texture.
 */
using System.Collections;
using Newtonsoft.Json;
using TMPro;
using TwitchChat.Core.Utils;
using TwitchChat.Integration;
using UnityEngine;

namespace TwitchChat.Rendering.Graphics;

internal abstract class BaseSprite : IBaseSprite
{
    /// <summary>
    /// Kept out of JSON handling, so only the metadata fields are serialized or read.
    /// </summary>
    [JsonIgnore]
    public Texture2D CurrentTexture;

    public abstract string GetCode();
    public abstract bool IsAnimated();
    public abstract string GetSourceUrl();
    public abstract IEnumerator SetImageBytes(byte[] bytes);

    public virtual bool AdvanceFrame() => false;
    public virtual Texture2D GetCurrentTexture() => CurrentTexture;

    public virtual void ReleaseTextures()
    {
        if (CurrentTexture != null)
            Object.Destroy(CurrentTexture);

        CurrentTexture = null;
    }

    protected void LoadStaticImage(byte[] bytes, bool mipmaps = false)
    {
        // The old texture is destroyed first, so if loading fails CurrentTexture stays null.
        ReleaseTextures();
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);

        if (texture.LoadImage(bytes, true))
        {
            CurrentTexture = texture;
            return;
        }

        Object.Destroy(texture);
        LogManagerWrapper.LogError($"Failed to load image from byte array for {GetCode()}");
    }
}
