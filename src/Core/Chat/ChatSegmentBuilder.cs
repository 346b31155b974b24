/*
 * Turns a chat message and its emotes tag into an ordered list of plain-text and emote parts.
 * BuildParts has ParseEmoteRanges read the tag into ranges, sorts them and drops overlaps, then
 * walks the message with a cursor. Each gap before a range becomes plain text and each valid range
 * becomes an emote part. Neighbouring plain parts are then merged. Everything is static and works
 * on lists created per call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TwitchChat.Core.Chat;

/// <summary>
/// Splits message text from Twitch IRC <c>emotes</c> tag ranges.
/// </summary>
public static class ChatSegmentBuilder
{
    /// <summary>
    /// <paramref name="emotesTag"/> is the raw tag value, e.g. <c>25:0-4,31:6-10/11:8-12</c>.
    /// Ranges are inclusive indices into <paramref name="messageText"/>.
    /// Overlapping ranges are dropped, keeping the earliest one. If <paramref name="emotesTag"/>
    /// is empty, returns one plain-text part for the entire message.
    /// </summary>
    public static IReadOnlyList<ChatBodyPart> BuildParts(string messageText, string emotesTag)
    {
        // A null message is treated as empty, so it yields no parts unless emotes are found.
        if (messageText == null)
        {
            messageText = string.Empty;
        }

        if (string.IsNullOrEmpty(emotesTag))
        {
            return messageText.Length > 0
                ? new ChatBodyPart[] { new ChatPlainTextPart(messageText) }
                : Array.Empty<ChatBodyPart>();
        }

        List<EmoteRange> ranges = ParseEmoteRanges(emotesTag);
        // A tag with no usable range, such as "25" with no colon, leaves the whole message as one
        // plain part.
        if (ranges.Count == 0)
        {
            return messageText.Length > 0
                ? new ChatBodyPart[] { new ChatPlainTextPart(messageText) }
                : Array.Empty<ChatBodyPart>();
        }

        ranges.Sort();
        // Keeps the earliest range in start order. With 0-4 and 3-6, the 3-6 range is dropped.
        RemoveOverlappingRanges(ranges);

        List<ChatBodyPart> parts = new List<ChatBodyPart>();
        int cursor = 0;
        int rangeIndex = 0;
        int len = messageText.Length;

        while (rangeIndex < ranges.Count)
        {
            EmoteRange r = ranges[rangeIndex];
            // Ranges that run past the message or are reversed are skipped. For example, 0-10 on a
            // five-character message produces no emote part.
            if (r.Start < 0 || r.End >= len || r.Start > r.End)
            {
                rangeIndex++;
                continue;
            }

            if (cursor < r.Start)
            {
                AppendPlain(parts, messageText, cursor, r.Start - 1);
                cursor = r.Start;
            }

            // Skips any range that begins before the cursor, so text already emitted is never
            // reused.
            if (cursor != r.Start)
            {
                rangeIndex++;
                continue;
            }

            // Bounds are inclusive, so the range 0-4 takes five characters.
            string raw = messageText.Substring(r.Start, r.End - r.Start + 1);
            parts.Add(new ChatEmotePart(raw, r.EmoteId));
            cursor = r.End + 1;
            rangeIndex++;
        }

        // Emits any text after the last emote.
        if (cursor < len)
        {
            AppendPlain(parts, messageText, cursor, len - 1);
        }

        MergeAdjacentPlainText(parts);
        return parts;
    }

    private static void AppendPlain(List<ChatBodyPart> parts, string messageText, int startIndex, int endIndexInclusive)
    {
        // An empty gap, where the start lies past the end, adds nothing.
        if (startIndex > endIndexInclusive)
        {
            return;
        }

        string slice = messageText.Substring(startIndex, endIndexInclusive - startIndex + 1);
        if (slice.Length == 0)
        {
            return;
        }

        parts.Add(new ChatPlainTextPart(slice));
    }

    private static void MergeAdjacentPlainText(List<ChatBodyPart> parts)
    {
        // Walks backwards so RemoveAt only shifts entries already visited. A run of "a", "b", "c"
        // collapses into "abc".
        for (int i = parts.Count - 1; i > 0; i--)
        {
            if (parts[i] is not ChatPlainTextPart later || parts[i - 1] is not ChatPlainTextPart earlier)
            {
                continue;
            }

            parts[i - 1] = new ChatPlainTextPart(earlier.Text + later.Text);
            parts.RemoveAt(i);
        }
    }

    private static List<EmoteRange> ParseEmoteRanges(string emotesRaw)
    {
        var list = new List<EmoteRange>();
        // For "25:0-4,6-10/11:8-12", '/' separates emotes, ':' splits the id from its ranges, ','
        // separates ranges and '-' splits the bounds.
        foreach (string spec in emotesRaw.Split('/'))
        {
            string[] colonParts = spec.Split(':');
            if (colonParts.Length < 2)
            {
                continue;
            }

            string emoteId = colonParts[0].Trim();
            if (string.IsNullOrEmpty(emoteId))
            {
                continue;
            }

            string[] rangeParts = colonParts[1].Split(',');
            foreach (string range in rangeParts)
            {
                // A bound with a minus sign, such as "-1-3", splits into three pieces and is
                // skipped.
                string[] bounds = range.Split('-');
                if (bounds.Length != 2)
                {
                    continue;
                }

                if (!int.TryParse(bounds[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int start))
                {
                    continue;
                }

                if (!int.TryParse(bounds[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int end))
                {
                    continue;
                }

                list.Add(new EmoteRange(start, end, emoteId));
            }
        }

        return list;
    }

    private static void RemoveOverlappingRanges(List<EmoteRange> ranges)
    {
        if (ranges.Count <= 1)
        {
            return;
        }

        ranges.Sort();
        var kept = new List<EmoteRange>(ranges.Count);
        foreach (EmoteRange r in ranges)
        {
            if (r.Start > r.End)
            {
                continue;
            }

            if (kept.Count > 0)
            {
                EmoteRange prev = kept[^1];
                // Overlap is tested only against the last kept range, and bounds are inclusive. So
                // 0-4 followed by 4-6 counts as overlapping, while 0-4 followed by 5-9 keeps both.
                if (r.Start <= prev.End)
                {
                    continue;
                }
            }

            kept.Add(r);
        }

        ranges.Clear();
        ranges.AddRange(kept);
    }

    /// <summary>
    /// Orders ranges by start and then by end, which both sorts rely on.
    /// </summary>
    private readonly struct EmoteRange : IComparable<EmoteRange>
    {
        public readonly int Start;
        public readonly int End;
        public readonly string EmoteId;

        public EmoteRange(int start, int end, string emoteId)
        {
            Start = start;
            End = end;
            // A null id is stored as an empty string.
            EmoteId = emoteId ?? string.Empty;
        }

        public int CompareTo(EmoteRange other)
        {
            int c = Start.CompareTo(other.Start);
            return c != 0 ? c : End.CompareTo(other.End);
        }
    }
}
