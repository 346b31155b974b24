using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TwitchChat.Rendering.Graphics;

/// <summary>
/// Provides emote graphics and handles emote fetching, caching (and occasional cache purging).
/// </summary>
internal sealed class TwitchEmotes : BaseGraphicProvider<EmoteDto>
{
    public static TwitchEmotes Instance => _lazyInstance.Value;

    private const string apiHost = "https://emotes.api.example";

    /// <summary>
    /// Channel emotes stay out of the shared pool that AddSprites fills. They are reached only
    /// through GetSprite with the channel name.
    /// </summary>
    private readonly Dictionary<string, List<EmoteDto>> _channelSprites = new Dictionary<string, List<EmoteDto>>();

    // The same set indexed by code.
    private readonly Dictionary<string, Dictionary<string, EmoteDto>> _channelLookups =
        new Dictionary<string, Dictionary<string, EmoteDto>>();

    private string _lastChannel;
    /// <summary>
    /// Counts overlapping Load calls so IsLoading stays true until the last one finishes.
    /// </summary>
    private int _loadsRunning;
    /// <summary>
    /// Keeps a second Load from starting the same global download while the pool is still empty.
    /// </summary>
    private bool _globalListLoading;

    private TwitchEmotes()
    {
    }

    /// <summary>
    /// Fetches the given channel's emotes and caches them; the global emotes are fetched as well while none are cached.<br />
    /// If the channel has changed, unused sprites are released first.
    /// </summary>
    /// <param name="channelName">Name of the the channel being currently viewed.</param>
    /// <seealso cref="GetSprite" />
    public override IEnumerator Load(string channelName)
    {
        _loadsRunning++;
        IsLoading = true;

        if (_lastChannel != channelName)
        {
            _lastChannel = channelName;

            TMP_SpriteAssetManager.Instance?.ReleaseUnusedSprites(0f);
        }

        if (!string.IsNullOrEmpty(channelName) && !_channelSprites.ContainsKey(channelName))
        {
            var sprites = new List<EmoteDto>();
            var lookup = new Dictionary<string, EmoteDto>(StringComparer.Ordinal);
            // Registered before downloading, so an overlapping Load for this channel skips it
            // instead of fetching twice.
            _channelSprites[channelName] = sprites;
            _channelLookups[channelName] = lookup;

            // Platforms are fetched in this order and the lookup keeps the first code seen, so a
            // twitch emote wins over a 7tv one with the same code.
            foreach (var platformCode in new[] { "twitch", "7tv", "bttv", "ffz" })
            {
                var url = $"{apiHost}/v1/channel/{channelName}/{platformCode}";

                yield return DownloadAndProcessMetadata(url, results =>
                {
                    foreach (var emote in results.Where(IsUsableAsSpriteName))
                    {
                        sprites.Add(emote);
                        lookup.TryAdd(emote.GetCode(), emote);
                    }
                });
            }

            // Dropping a channel with no usable emotes lets the next Load fetch it again.
            if (sprites.Count == 0)
            {
                _channelSprites.Remove(channelName);
                _channelLookups.Remove(channelName);
            }
        }

        // Refetched only while the pool is empty, that is, until a global download has yielded at
        // least one usable emote.
        if (Sprites.Count == 0 && !_globalListLoading)
        {
            _globalListLoading = true;

            yield return DownloadAndProcessMetadata($"{apiHost}/v1/global/all", results =>
                AddSprites(results.Where(IsUsableAsSpriteName))
            );

            _globalListLoading = false;
        }

        _loadsRunning--;
        IsLoading = _loadsRunning > 0;
    }

    // The code becomes the sprite name, and those break a message out of the figure tag TMP fills it into.
    private static bool IsUsableAsSpriteName(EmoteDto emote) =>
        !string.IsNullOrEmpty(emote.code) && emote.code.IndexOfAny(CharsUnusableInSpriteName) < 0;

    /// <summary>
    /// Gets an emote by its code (name).<br />
    /// If the channel is given, it is first queried for channel-specific emotes.<br />
    /// Emote details must be cached with <see cref="Load" /> before querying; otherwise provider falls back to the global pool.
    /// </summary>
    /// <param name="spriteCode">Lookup emote code</param>
    /// <param name="channelName">Channel name used to identify channel-specific emotes</param>
    /// <returns>Emote instance if found, <c>null</c> otherwise.</returns>
    internal override EmoteDto GetSprite(string spriteCode, string channelName = null)
    {
        // The channel's emote wins over a global one with the same code. Otherwise the shared pool
        // is searched.
        if (channelName != null && _channelLookups.TryGetValue(channelName, out var channelEmotes)
                                && channelEmotes.TryGetValue(spriteCode, out var emote))
            return emote;

        return base.GetSprite(spriteCode, channelName);
    }

    private static readonly Lazy<TwitchEmotes> _lazyInstance = new Lazy<TwitchEmotes>(() => new TwitchEmotes());
    private static readonly char[] CharsUnusableInSpriteName = { '<', '>', '"' };
}
