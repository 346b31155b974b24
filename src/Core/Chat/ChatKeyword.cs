/*
 * Scans a message word by word and reports the first word that equals any keyword, ignoring case,
 * along with the trimmed text after it.
 */
using System;
using System.Collections.Generic;

namespace TwitchChat.Core.Chat;

public static class ChatKeyword
{
    /// <summary>
    /// Finds a keyword as any whitespace-separated word of the message, ignoring case; the text
    /// after it becomes the arguments.
    /// </summary>
    public static bool TryFind(string text, IReadOnlyCollection<string> keywords, out string arguments)
    {
        // Set before any return, so a false result still leaves an empty string rather than null.
        arguments = string.Empty;

        if (string.IsNullOrEmpty(text))
            return false;

        var start = 0;
        while (start < text.Length)
        {
            if (char.IsWhiteSpace(text[start]))
            {
                start++;
                continue;
            }

            var end = start;
            while (end < text.Length && !char.IsWhiteSpace(text[end]))
                end++;

            var word = text.Substring(start, end - start);
            foreach (var keyword in keywords)
            {
                if (!string.Equals(word, keyword, StringComparison.OrdinalIgnoreCase))
                    continue;

                // For "hey !vote  a b " with the keyword "!VOTE", the arguments are "a b".
                arguments = text.Substring(end).Trim();
                return true;
            }

            start = end;
        }

        return false;
    }
}
