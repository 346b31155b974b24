using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TwitchChat.Core.Chat;

namespace TwitchChat.Rendering.Graphics;

/// <summary>
/// Twitch passes chat emoji through as plain Unicode, so they are shown as graphics taken from the
/// OpenMoji set.
/// </summary>
internal sealed class TwitchEmojis : BaseGraphicProvider<EmojiDto>
{
    public static TwitchEmojis Instance => _lazyInstance.Value;

    // 16.0.0 is pinned instead of `latest`.
    private const string openMojiNamesUrl = "https://cdn.jsdelivr.net/gh/hfg-gmuend/openmoji@16.0.0/data/openmoji.json";

    private readonly Dictionary<string, EmojiDto> _byEmoji = new Dictionary<string, EmojiDto>(StringComparer.Ordinal);
    /// <summary>
    /// First characters of all known emoji, a cheap filter checked before any substring lookup.
    /// </summary>
    private readonly HashSet<char> _firstCharacters = new HashSet<char>();

    /// <summary>
    /// Longest key in characters, which bounds how many substrings MatchAt tries at each position.
    /// </summary>
    private int _longestEmoji;

    private TwitchEmojis()
    {
    }

    public override IEnumerator Load(string channelName = null)
    {
        // A table left empty by a failed download lets a later call try again.
        if (IsLoading || _byEmoji.Count > 0) yield break;
        IsLoading = true;

        yield return DownloadAndProcessMetadata(openMojiNamesUrl, results =>
        {
            AddSprites(results);

            foreach (var emoji in results)
            {
                // Keys are stored without the variation selector, as Split normalizes messages, so
                // a heart with or without U+FE0F finds the same entry.
                var text = Normalize(emoji.emoji);
                if (text.Length == 0) continue;

                _byEmoji.TryAdd(text, emoji);
                _firstCharacters.Add(text[0]);
                _longestEmoji = Math.Max(_longestEmoji, text.Length);
            }
        });

        IsLoading = false;
    }

    private static string Normalize(string text)
    {
        return text.Contains(VariationSelector) ? text.Replace(VariationSelector.ToString(), "") : text;
    }

    /// <summary>
    /// Splits text into plain text and emoji, keeping the original characters intact.
    /// </summary>
    public List<(string text, EmojiDto emoji)> Split(string text)
    {
        var parts = new List<(string text, EmojiDto emoji)>(1);

        // No emojis loaded (e.g. the above download got faulty or canceled) -> Nothing to render.
        if (_byEmoji.Count == 0)
        {
            parts.Add((text, null));
            return parts;
        }

        text = Normalize(text);

        var plainStart = 0;
        var i = 0;

        while (i < text.Length)
        {
            var match = MatchAt(text, i, out var length);
            if (match == null)
            {
                i++;
                continue;
            }

            if (i > plainStart)
                parts.Add((text.Substring(plainStart, i - plainStart), null));
            parts.Add((null, match));

            i += length;
            plainStart = i;
        }

        // With no emoji found, the whole string is reused rather than copied. Empty text gives an
        // empty list here, while the unloaded case above gives one empty part.
        if (plainStart < text.Length)
            parts.Add((plainStart == 0 ? text : text.Substring(plainStart), null));
        return parts;
    }

    private EmojiDto MatchAt(string text, int index, out int length)
    {
        length = 0;

        // Emoji always start with a non-ASCII character (or a keycap digit), letting the
        // overwhelming majority of the viewed text through with one comparison each.
        var first = text[index];
        if (!_firstCharacters.Contains(first)) return null;

        // An ASCII first character such as a digit counts only when the keycap mark follows
        // directly. Once selectors are stripped, digit, U+FE0F, U+20E3 reads as digit, U+20E3.
        if (first < 128 && (index + 1 >= text.Length || text[index + 1] != KeycapMark))
            return null;

        // Longest match first, so combined emoji win over their parts.
        var max = Math.Min(_longestEmoji, text.Length - index);
        for (var tryLength = max; tryLength >= 1; tryLength--)
        {
            if (_byEmoji.TryGetValue(text.Substring(index, tryLength), out var emoji))
            {
                length = tryLength;
                return emoji;
            }
        }

        // Unknown emoji sequence or just regular text.
        return null;
    }

    private const char VariationSelector = '\uFE0F';
    private const char KeycapMark = '\u20E3';

    private static readonly Lazy<TwitchEmojis> _lazyInstance = new Lazy<TwitchEmojis>(() => new TwitchEmojis());
}
