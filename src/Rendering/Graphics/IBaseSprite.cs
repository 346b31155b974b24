using System.Collections;
using UnityEngine;

namespace TwitchChat.Rendering.Graphics;

/// <summary>An emote, emoji or badge image that the sprite asset manager can load and draw.</summary>
public interface IBaseSprite
{
    string GetCode();
    bool IsAnimated();
    string GetSourceUrl();
    IEnumerator SetImageBytes(byte[] bytes);
    Texture2D GetCurrentTexture();
    bool AdvanceFrame();
    void ReleaseTextures();
}
