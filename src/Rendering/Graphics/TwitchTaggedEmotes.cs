using System;
using System.Collections;
using System.Collections.Generic;

namespace TwitchChat.Rendering.Graphics;

/// <summary>
/// Emotes exactly as Twitch tagged them in the message, served from Twitch's own image host.
/// </summary>
internal sealed class TwitchTaggedEmotes : BaseGraphicProvider<EmoteDto>
{
    public static TwitchTaggedEmotes Instance => _lazyInstance.Value;

    private const string TwitchEmoteUrl = "https://static-cdn.jtvnw.net/emoticons/v2/";

    /// <summary>
    /// Entries are never removed, so one emote per distinct id lives as long as the instance.
    /// </summary>
    private readonly Dictionary<string, EmoteDto> _emotesById = new Dictionary<string, EmoteDto>();

    private TwitchTaggedEmotes()
    {
    }

    public override IEnumerator Load(string channelName = null)
    {
        // Nothing to download: GetEmote creates emotes on demand.
        yield break;
    }

    /// <summary>
    /// Name of the sprite registered for an emote id, for a message figure tag to resolve.
    /// </summary>
    public static string SpriteName(string emoteId) => "twitch-" + emoteId;

    // Created once per id and reused for every message carrying it.
    internal EmoteDto GetEmote(string emoteId)
    {
        if (!_emotesById.TryGetValue(emoteId, out var emote))
        {
            // The id is escaped before going into the URL. Only the 1x dark-theme image is listed.
            emote = new EmoteDto
            {
                code = SpriteName(emoteId),
                urls = new List<EmoteUrlDto>
                {
                    new EmoteUrlDto { size = "1x", url = $"{TwitchEmoteUrl}{Uri.EscapeDataString(emoteId)}/default/dark/1.0" }
                }
            };
            _emotesById[emoteId] = emote;
        }

        return emote;
    }

    private static readonly Lazy<TwitchTaggedEmotes> _lazyInstance =
        new Lazy<TwitchTaggedEmotes>(() => new TwitchTaggedEmotes());
}
