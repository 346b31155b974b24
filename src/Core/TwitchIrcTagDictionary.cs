using System.Text;

namespace TwitchChat.Core;

/// <summary>IRCv3 message-tag values, which Twitch sends escaped.</summary>
public static class TwitchIrcTagDictionary
{
    /// <summary>
    /// Reverses the tag escaping: \: is ';', \s a space, \\ a backslash, \r and \n CR and LF. A
    /// backslash before any other character, or at the end, is dropped.
    /// </summary>
    public static string Unescape(string value)
    {
        if (string.IsNullOrEmpty(value) || value.IndexOf('\\') < 0)
            return value;

        var result = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c != '\\')
            {
                result.Append(c);
                continue;
            }

            if (++i == value.Length)
                break;

            result.Append(value[i] switch
            {
                ':' => ";",
                's' => " ",
                '\\' => "\\",
                'r' => "\r",
                'n' => "\n",
                _ => value[i].ToString(),
            });
        }

        return result.ToString();
    }
}
