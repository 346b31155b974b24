using System;
using System.Collections.Generic;

namespace TwitchChat.Core.Chat;

/// <summary>
/// Badges by set and version, remembering the first badge added to each set as a stand-in.
/// </summary>
internal sealed class BadgeTable<T> where T : class
{
    private readonly Dictionary<string, T> _versions = new Dictionary<string, T>(StringComparer.Ordinal);
    private readonly Dictionary<string, T> _firstOfSet = new Dictionary<string, T>(StringComparer.Ordinal);

    public int Count => _versions.Count;

    public void TryAdd(string setId, string version, T badge)
    {
        if (_versions.TryAdd(Key(setId, version), badge))
            _firstOfSet.TryAdd(setId, badge);
    }

    public T Find(string setId, string version) =>
        _versions.TryGetValue(Key(setId, version), out var badge) ? badge : default;

    public T FindAnyInSet(string setId) =>
        _firstOfSet.TryGetValue(setId, out var badge) ? badge : default;

    /// <summary>
    /// Exact version from the channel, then from the global table; failing both, any badge of the
    /// set, again the channel's first.
    /// </summary>
    public static T Resolve(BadgeTable<T> channel, BadgeTable<T> @global, string setId, string version)
    {
        return channel?.Find(setId, version)
               ?? @global.Find(setId, version)
               ?? channel?.FindAnyInSet(setId)
               ?? @global.FindAnyInSet(setId);
    }

    private static string Key(string setId, string version) => setId + "/" + version;
}
