/*
 * Describes an emoji sprite whose code and 72x72 color PNG URL both come from its hexcode, loaded
 * as a static texture with mipmaps.
 */
using System.Collections;

namespace TwitchChat.Rendering.Graphics;

internal class EmojiDto : BaseSprite
{
    public const string OpenMojiBaseUrl = "https://cdn.jsdelivr.net/gh/hfg-gmuend/openmoji@16.0.0";
    public string emoji { get; set; }
    public string hexcode { get; set; }
    public string annotation { get; set; }

    /// <summary>
    /// For a hexcode X this gives the code emoji-X and a URL ending in /color/72x72/X.png.
    /// </summary>
    public override string GetCode() => "emoji-" + hexcode;
    public override bool IsAnimated() => false;
    public override string GetSourceUrl() => $"{OpenMojiBaseUrl}/color/72x72/{hexcode}.png";

    public override IEnumerator SetImageBytes(byte[] bytes)
    {
        LoadStaticImage(bytes, true);
        yield break;
    }
}
