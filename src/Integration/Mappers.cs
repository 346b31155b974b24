/*
 * Turns TwitchChatAPI message, cheer and sub events into the mod's TwitchChatMessage, keeping
 * tags, username and channel and replacing a missing message body.
 */
using TwitchChat.Core;
using System.Collections.Generic;
using System.Linq;
using TwitchChatAPI.Objects;

namespace TwitchChat.Integration;

internal static class Mappers
{
    public static TwitchChatMessage ToTwitchChatMessage(this TwitchMessage e)
        => new(e.Tags, e.Message ?? string.Empty, e.User.Username, e.Channel);

    public static TwitchChatMessage ToTwitchChatMessage(TwitchCheerEvent e)
    {
        // Emote tags are dropped for cheers, compared without regard to case.
        Dictionary<string, string> tags = e.Tags
            .Where(tag => !string.Equals(tag.Key, "emotes", System.StringComparison.OrdinalIgnoreCase))
            .ToDictionary(tag => tag.Key, tag => tag.Value);

        // A cheer of 500 bits with no text becomes "cheered 500 bits!".
        string body = string.IsNullOrEmpty(e.Message) ? $"cheered {e.CheerAmount} bits!" : e.Message;
        return new TwitchChatMessage(tags, body, e.User.Username, e.Channel);
    }

    public static TwitchChatMessage ToTwitchChatMessage(TwitchSubEvent e)
        => TwitchChatMessage.CreateNotice(e.Tags, e.Message ?? string.Empty, e.User.Username, e.Channel);
}
