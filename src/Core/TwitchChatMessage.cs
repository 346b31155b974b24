/*
 * Wraps one chat line as a locally made system message, a Twitch chat message or a user notice,
 * keeping a case-insensitive copy of its IRC tags. Most properties read one tag on demand through
 * Tag, which unescapes the value and returns empty when the tag is missing. The full text, body
 * parts and badge list are each built on first access and then cached. Notices compose their text
 * from sub-plan and gift tags ahead of the user's words.
 */
using System;
using System.Collections.Generic;
using TwitchChat.Core.Chat;

namespace TwitchChat.Core;

/// <summary>
/// A twitch chat message
/// </summary>
public class TwitchChatMessage
{
    public Guid TraceId { get; } = Guid.NewGuid();

    public DateTime Timestamp { get; } = DateTime.Now;

    public TwitchChatMessage(string username, string text)
    {
        _kind = MessageKind.System;
        // System messages get an empty tag set, so every tag-based property reads empty or false
        // for them.
        _tags = new Dictionary<string, string>();

        _login = username ?? string.Empty;
        // Presetting _fullText means BuildFullText never runs for system messages.
        _fullText = text ?? string.Empty;
        UserText = _fullText;
        Channel = string.Empty;
    }

    public TwitchChatMessage(IReadOnlyDictionary<string, string> twitchTags, string body, string userLogin, string channel) : this(MessageKind.Chat, twitchTags, body, userLogin, channel)
    {
    }

    private TwitchChatMessage(MessageKind kind, IReadOnlyDictionary<string, string> tags, string userText, string login, string channel)
    {
        _kind = kind;
        // Keys are copied case-insensitively; a null tag set throws here rather than on a later
        // lookup.
        _tags = new Dictionary<string, string>(tags ?? throw new ArgumentNullException(nameof(tags)), StringComparer.OrdinalIgnoreCase);
        _login = login ?? string.Empty;
        UserText = userText ?? string.Empty;
        Channel = channel ?? string.Empty;
    }

    public static TwitchChatMessage CreateNotice(IReadOnlyDictionary<string, string> twitchTags, string userText, string userLogin, string channel)
    {
        return new TwitchChatMessage(MessageKind.Notice, twitchTags, userText, userLogin, channel);
    }

    private readonly MessageKind _kind;
    private readonly IReadOnlyDictionary<string, string> _tags;
    private readonly string _login;

    private string _fullText;
    private IReadOnlyList<ChatBodyPart> _bodyParts;
    private List<Badge> _badges;

    public string Channel { get; }
    public string UserText { get; }

    public bool IsUserNotice => _kind == MessageKind.Notice;

    public bool IsSystemMessage => _kind == MessageKind.System;

    public bool IsHighlightedMessage => Tag("msg-id") == "highlighted-message";

    public bool IsFirstMessage => Tag("first-msg") == "1";

    /// <summary>
    /// The or-pattern applies to the tag value before &amp;&amp; is evaluated, so this is true only
    /// for notices whose msg-id is one of the four sub kinds.
    /// </summary>
    public bool IsSubscriptionMessage => IsUserNotice && Tag("msg-id") is "sub" or "resub" or "subgift" or "submysterygift";

    public bool IsReplyMessage => !string.IsNullOrEmpty(Tag("reply-parent-msg-id"));
    public string ReplyParentDisplayName => Tag("reply-parent-display-name");

    public string CustomRewardId => Tag("custom-reward-id");

    /// <summary>
    /// User chosen chat name color
    /// </summary>
    public string Color => Tag("color");

    /// <summary>
    /// User's display name shown in the chat instead of login name
    /// </summary>
    public string DisplayName => Tag("display-name") is { Length: > 0 } displayName ? displayName : _login;

    /// <summary>
    /// The text comprising the whole message
    /// </summary>
    public string FullText => _fullText ??= BuildFullText();
    /// <summary>
    /// Chat messages use the raw user text without the reply prefix that FullText adds; other kinds
    /// use FullText.
    /// </summary>
    public string ChatMessageBody => _kind == MessageKind.Chat ? UserText : FullText;

    /// <summary>
    /// The message body split into plain text and emotes; for chat messages, the emotes Twitch
    /// tagged are taken into account.
    /// </summary>
    public IReadOnlyList<ChatBodyPart> GetBodyParts() =>
        _bodyParts ??= ChatSegmentBuilder.BuildParts(ChatMessageBody, _kind == MessageKind.Chat ? Tag("emotes") : null);

    /// <summary>
    /// Badges worn by the user, ordered as Twitch tagged them.
    /// </summary>
    public IReadOnlyList<Badge> Badges => _badges ??= ParseBadges();

    public override string ToString() => DisplayName + ": " + FullText;

    private string Tag(string key)
    {
        // Missing tags read as empty, never null, so callers can compare or check the length
        // directly.
        if (!_tags.TryGetValue(key, out var value))
            return string.Empty;

        // Tag values arrive IRC-escaped.
        return TwitchIrcTagDictionary.Unescape(value);
    }

    private List<Badge> ParseBadges()
    {
        var badges = new List<Badge>();

        // A missing badges tag splits into one empty entry, which has no slash and is skipped,
        // giving an empty list. "subscriber/12,premium/1" yields two badges.
        foreach (var entry in Tag("badges").Split(','))
        {
            var parts = entry.Split('/');
            // Entries with no slash or with more than one slash are dropped.
            if (parts.Length == 2)
                badges.Add(new Badge(parts[0], parts[1]));
        }

        return badges;
    }

    private string BuildFullText()
    {
        if (_kind == MessageKind.Notice)
        {
            // Any plan value other than Prime, 2000 or 3000, including a missing tag, reads as
            // Tier 1.
            var tier = Tag("msg-param-sub-plan") switch
            {
                "Prime" => "Prime",
                "2000" => "Tier 2",
                "3000" => "Tier 3",
                _ => "Tier 1"
            };

            // Unknown notice kinds fall back to the system-msg text that comes with the notice.
            var heading = Tag("msg-id") switch
            {
                "sub" => $"{DisplayName} subscribed with a {tier} sub!",
                "resub" => $"{DisplayName} resubscribed with a {tier} sub!",
                "subgift" => $"{DisplayName} gifted a {tier} sub to {Tag("msg-param-recipient-display-name")}!",
                "submysterygift" => $"{DisplayName} gifted {Tag("msg-param-mass-gift-count")} {tier} subs!",
                _ => Tag("system-msg")
            };

            // The user's own message, if any, follows the heading after one space.
            return UserText.Length > 0 ? heading + " " + UserText : heading;
        }

        // A reply gets the parent's display name in front, so parent "Mod" and text "ok" give
        // "Replying to Mod: ok".
        return IsReplyMessage ? $"Replying to {ReplyParentDisplayName}: {UserText}" : UserText;
    }

    private enum MessageKind
    {
        System,
        Chat,
        // Sub notices and the like.
        Notice
    }

    /// <summary>
    /// A badge the chatter wears, by set and version.
    /// </summary>
    public sealed class Badge
    {
        public string Id { get; }
        public string Version { get; }

        public Badge(string id, string version)
        {
            Id = id;
            Version = version;
        }
    }
}
