using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TwitchChat.Core.Chat;

/// <summary>Makes arbitrary chat message content safe to display in Unity UI.</summary>
public static class ChatText
{
    private const int MaxLength = 256;
    // Thai vowel signs normally stack two high, so keep covering that case.
    private const int MaxMarksInARow = 2;

    private static readonly Regex LoneSurrogate = new(
        @"[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]",
        RegexOptions.Compiled);
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Drops glyphs the loaded fonts cannot draw, combining marks (apart from short Thai runs),
    /// unpaired surrogates, control, format, private-use and unassigned characters, and RTL characters,
    /// and caps the length.
    /// </summary>
    public static string Sanitize(string input, Func<int, bool> canDraw)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        // Lone surrogates are removed first because Normalize throws on invalid UTF-16.
        string normalized = LoneSurrogate.Replace(input, string.Empty).Normalize(NormalizationForm.FormC);
        StringBuilder sb = new(Math.Min(normalized.Length, MaxLength));
        int markRun = 0;

        for (int i = 0; i < normalized.Length;)
        {
            int width = char.IsSurrogatePair(normalized, i) ? 2 : 1;
            // The cap counts UTF-16 units and stops before a pair that would not fit whole, so a
            // surrogate pair is never cut in half.
            if (sb.Length + width > MaxLength)
            {
                break;
            }

            // Whitespace bypasses canDraw and ends a run of marks. Runs are collapsed to one space
            // at the end.
            if (char.IsWhiteSpace(normalized, i))
            {
                sb.Append(normalized[i]);
                markRun = 0;
            }
            else
            {
                int codePoint = char.ConvertToUtf32(normalized, i);
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(normalized, i);
                bool isMark = IsMark(category);
                // Only Thai marks survive, at most two in a row. A third mark is dropped and the
                // count stays at 2, so further marks are dropped until a non-mark is kept.
                if (CanKeep(codePoint, category) && (!isMark || IsThai(codePoint) && markRun != MaxMarksInARow)
                    && canDraw(codePoint))
                {
                    sb.Append(normalized, i, width);
                    markRun = isMark ? markRun + 1 : 0;
                }
            }

            i += width;
        }

        // Collapsing and trimming happen after the cap, so the result can be shorter than
        // MaxLength.
        return Whitespace.Replace(sb.ToString(), " ").Trim();
    }

    /// <summary>Rejects backslashes, control, format, private-use, unassigned and right-to-left characters.</summary>
    private static bool CanKeep(int codePoint, UnicodeCategory category)
    {
        if (codePoint == '\\')
        {
            // TMP treats backslash as the escape character and warns until a glyph follows it.
            return false;
        }

        if (category is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.PrivateUse
            or UnicodeCategory.OtherNotAssigned)
        {
            return false;
        }

        return !IsRightToLeft(codePoint);
    }

    private static bool IsMark(UnicodeCategory category)
    {
        return category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark;
    }

    private static bool IsThai(int codePoint)
    {
        return codePoint is >= 0x0E00 and <= 0x0E7F;
    }

    private static bool IsRightToLeft(int codePoint)
    {
        return codePoint is >= 0x0590 and <= 0x08FF
            or >= 0xFB1D and <= 0xFDFF
            or >= 0xFE70 and <= 0xFEFF
            or >= 0x10800 and <= 0x10FFF
            or >= 0x1E800 and <= 0x1EFFF;
    }

    /// <summary>Forces <c>&lt;</c> style tags in chat and usernames to render literally.</summary>
    public static string Literal(string text)
    {
        // Splitting "</" keeps the text from closing the noparse early. For example, "</noparse>"
        // becomes "< /noparse>".
        return "<noparse>" + (text ?? string.Empty).Replace("</", "< /") + "</noparse>";
    }

    /// <summary>Removes leading spaces, tabs, and slash (<c>/</c>) chars from a command.</summary>
    public static string WithoutCommandPrefix(string text)
    {
        // Any mix of these characters is stripped, so " //help" becomes "help".
        return (text ?? string.Empty).TrimStart(' ', '\t', '/');
    }
}
