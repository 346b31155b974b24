/*
 * Represents a chat badge sprite by its code and image URL and turns downloaded bytes into one
 * static texture, alongside the shapes of badge sets and their versions, which carry set ids and
 * 1x image URLs.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using TwitchChat.Core.Utils;
using TwitchChat.Integration;
using UnityEngine;

namespace TwitchChat.Rendering.Graphics;

internal class BadgeDto : BaseSprite
{
    public string spriteCode { get; set; }
    public string badgeUrl { get; set; }

    public BadgeDto(string code, string url)
    {
        spriteCode = code;
        badgeUrl = url;
    }

    public override string GetCode() => spriteCode;
    public override bool IsAnimated() => false;
    public override string GetSourceUrl() => badgeUrl;

    /// <summary>
    /// Finishes in one step, because a static image is loaded at once with no frames to wait for.
    /// </summary>
    public override IEnumerator SetImageBytes(byte[] bytes)
    {
        LoadStaticImage(bytes);
        yield break;
    }
}

internal class BadgeSetDto
{
    public string set_id { get; set; }
    public List<BadgeVersionDto> versions { get; set; }
}

internal class BadgeVersionDto
{
    public string id { get; set; }
    public string image_url_1x { get; set; }
}
