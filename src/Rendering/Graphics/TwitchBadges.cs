using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TwitchChat.Core.Chat;
using TwitchChat.Core.Utils;
using TwitchChat.Integration;

namespace TwitchChat.Rendering.Graphics;

/// <summary>
/// Twitch's uploaded badge images, referenced as sprite assets so they show up inside messages.
/// </summary>
internal sealed class TwitchBadges : BaseGraphicProvider<BadgeDto>
{
    public static TwitchBadges Instance => _lazyInstance.Value;

    // IVR's badge catalogue.
    private const string ApiUrl = "https://api.ivr.fi/v2/twitch/badges/";

    private readonly BadgeTable<BadgeDto> _global = new BadgeTable<BadgeDto>();
    /// <summary>
    /// Keyed by the channel name exactly as passed to Load, so GetBadge must use the same casing;
    /// only the request URL is lower-cased.
    /// </summary>
    private readonly Dictionary<string, BadgeTable<BadgeDto>> _channels =
        new Dictionary<string, BadgeTable<BadgeDto>>();

    /// <summary>
    /// Set when a global refresh begins and cleared only on failure. A successful refresh is never
    /// repeated, and a failed one is retried by the next Load.
    /// </summary>
    private bool _globalRefreshStarted;

    private TwitchBadges()
    {
        // Runs before any download, so global badges resolve even when refreshing the global list
        // fails.
        foreach (var (setId, version, sprite) in TwitchBadgeCatalog.Entries)
            Add(_global, setId, version, BadgeImage.BaseUrl + sprite);
    }

    public override IEnumerator Load(string channelName = null)
    {
        if (string.IsNullOrEmpty(channelName))
        {
            // Anything already known keeps showing while the list refreshes.
            if (_globalRefreshStarted)
                yield break;
            _globalRefreshStarted = true;

            yield return Download(ApiUrl + "global", _global, onFailed: () => _globalRefreshStarted = false);
            yield break;
        }

        if (_channels.ContainsKey(channelName))
            yield break;

        // Registered before the download so an overlapping Load for the same channel returns at
        // once. It is removed on failure so a later call retries.
        var table = new BadgeTable<BadgeDto>();
        _channels[channelName] = table;

        var url = ApiUrl + "channel?login=" + Uri.EscapeDataString(channelName.ToLowerInvariant());
        yield return Download(url, table, onFailed: () => _channels.Remove(channelName));
    }

    /// <summary>
    /// Badge by set and version, the channel's before the global one. When that version is unknown,
    /// any badge of the same set stands in.
    /// </summary>
    internal BadgeDto GetBadge(string setId, string version, string channelName)
    {
        BadgeTable<BadgeDto> channel = null;
        if (channelName != null)
            _channels.TryGetValue(channelName, out channel);
        return BadgeTable<BadgeDto>.Resolve(channel, _global, setId, version);
    }

    private IEnumerator Download(string url, BadgeTable<BadgeDto> table, Action onFailed)
    {
        var result = new DownloadResult<List<BadgeSetDto>>();
        yield return NetworkUtils.DownloadMetadata(url, result);

        if (!result.IsSuccess || result.Result == null)
        {
            // No badges is a fine way to go on about one's business.
            LogManagerWrapper.LogWarning($"Could not download badges from {url}: {result.Error?.Message}");
            onFailed();
            yield break;
        }

        foreach (var set in result.Result)
        {
            // Sets or versions without ids are skipped. A missing image URL fails the pattern
            // check in Add and is logged there.
            if (set?.versions == null || set.set_id == null)
                continue;

            foreach (var version in set.versions)
                if (version?.id != null)
                    Add(table, set.set_id, version.id, version.image_url_1x);
        }
    }

    private void Add(BadgeTable<BadgeDto> table, string setId, string version, string imageUrl)
    {
        // Only the standard badge images are served as sprites; any odd URL simply goes without one.
        if (!BadgeImage.TryGetSpriteCode(imageUrl, out var code))
        {
            LogManagerWrapper.LogWarning($"Ignoring badge {setId}/{version} with unexpected image URL {imageUrl}");
            return;
        }

        // The same badge appears in a channel's files and again in the global ones; keeping one
        // graphic per image avoids registering its sprite multiple times.
        var badge = GetSprite(code);
        if (badge == null)
        {
            badge = new BadgeDto(code, imageUrl);
            AddSprites(new[] { badge });
        }

        // TryAdd keeps the first entry for a set and version, so seeded global badges win over
        // downloaded ones with the same key.
        table.TryAdd(setId, version, badge);
    }

    private static readonly Lazy<TwitchBadges> _lazyInstance = new Lazy<TwitchBadges>(() => new TwitchBadges());
}
