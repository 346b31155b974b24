using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using TwitchChat.Core;
using TwitchChat.Core.Chat;
using TwitchChat.Rendering.Graphics;

namespace TwitchChat.Rendering.UI;

/// <summary>
/// One part of a message: either plain text or a sprite with the function that loads
/// its asset and the text shown while it loads or when it fails.
/// </summary>
internal sealed class MessageToken {
    public string Text;
    public IBaseSprite Sprite;

    /// <summary>Size of the sprite tag in percent. Emotes 200, emoji 150, badges 100.</summary>
    public int SizePercent = 100;

    /// <summary>Whether a space is emitted after the token.</summary>
    public bool SpaceAfter = true;

    public Func<Action<TMP_SpriteAsset>, IEnumerator> LoadAsset;

    /// <summary>Framing while loading, e.g. <c>[emoteName]</c>. Null for badges and plain text.</summary>
    public string Placeholder;

    /// <summary>What an emote is left reading as if it fails. Null for badges and plain text.</summary>
    public string FailedText;
}

public static class MessageUtilities {
    private const int EmoteSizePercent = 200;

    private const int EmojiSizePercent = 150;

    /// <summary>
    /// Turns a message into its two ordered token lists: badges and body parts.
    /// </summary>
    internal static (List<MessageToken> Badges, List<MessageToken> Body) Tokenize(
        TwitchChatMessage message, string channel) {
        List<MessageToken> badges = new List<MessageToken>();
        foreach (TwitchChatMessage.Badge badge in message.Badges) {
            // Badges with no known sprite produce no token and are never shown.
            BadgeDto sprite = TwitchBadges.Instance.GetBadge(badge.Id, badge.Version, channel);
            if (sprite == null) {
                continue;
            }

            badges.Add(new MessageToken {
                Sprite = sprite,
                LoadAsset = done => TwitchBadges.Instance.TryGetAsset(sprite, done),
            });
        }

        List<MessageToken> body = new List<MessageToken>();
        foreach (ChatBodyPart part in message.GetBodyParts()) {
            if (part is ChatEmotePart emote) {
                EmoteDto sprite = TwitchTaggedEmotes.Instance.GetEmote(emote.TwitchEmoteId);
                body.Add(new MessageToken {
                    Sprite = sprite,
                    LoadAsset = done => TwitchTaggedEmotes.Instance.TryGetAsset(sprite, done),
                    SizePercent = EmoteSizePercent,
                    Placeholder = $"[{emote.Code}]",
                    FailedText = emote.Code,
                });
                continue;
            }

            if (part is ChatPlainTextPart text) {
                AddPlainTextTokens(body, text.Text, channel);
            }
        }

        return (badges, body);
    }

    /// <summary>
    /// Splits plain text into words; each word becomes an emote, or a run of emoji and
    /// sanitized text with a single space after the last of them.
    /// </summary>
    private static void AddPlainTextTokens(
        List<MessageToken> body, string text, string channel) {
        // Consecutive spaces produce empty entries, which are skipped. For example, "a  b" splits
        // into "a", "", "b".
        string[] words = text.Split(' ');
        foreach (string word in words) {
            if (word.Length == 0) {
                continue;
            }

            // A whole word matching a channel or global emote becomes a single token and is not
            // split into emoji.
            if (TwitchEmotes.Instance.GetSprite(word, channel) is { } emote) {
                body.Add(new MessageToken {
                    Sprite = emote,
                    LoadAsset = done => TwitchEmotes.Instance.TryGetAsset(emote, done, channel),
                    SizePercent = EmoteSizePercent,
                    Placeholder = $"[{word}]",
                    FailedText = word,
                });

                continue;
            }

            // This word's tokens start at this index. If sanitizing leaves none, no space is added
            // for the word. For example, "hi😀!" gives "hi", the emoji and "!", and only "!" gets
            // the trailing space.
            int firstToken = body.Count;
            foreach ((string glyph, EmojiDto emoji) in TwitchEmojis.Instance.Split(word)) {
                if (emoji != null) {
                    body.Add(new MessageToken {
                        Sprite = emoji,
                        LoadAsset = done => TwitchEmojis.Instance.TryGetAsset(emoji, done),
                        SizePercent = EmojiSizePercent,
                        Placeholder = $"[{emoji.annotation}]",
                        SpaceAfter = false,
                    });
                    continue;
                }

                string sanitized = ChatText.Sanitize(glyph, ChatFont.CanDraw);
                // Glyphs that sanitize to nothing produce no token.
                if (sanitized.Length > 0) {
                    body.Add(new MessageToken { Text = sanitized, SpaceAfter = false });
                }
            }

            if (body.Count > firstToken) {
                body[^1].SpaceAfter = true;
            }
        }
    }

    /// <summary>
    /// Composes the string shown for a message from its two token lists.
    /// </summary>
    /// <remarks>
    /// Badges whose asset is not yet usable are skipped rather than replaced by a placeholder.
    /// </remarks>
    internal static string FormatMessageText(
        TwitchChatMessage message, List<MessageToken> badges, List<MessageToken> body,
        HashSet<string> readySprites, bool stillLoading) {
        StringBuilder sb = new StringBuilder();
        foreach (MessageToken badge in badges) {
            string code = badge.Sprite.GetCode();
            // A badge that is not ready leaves no gap or placeholder.
            if (readySprites.Contains(code)) {
                sb.Append($"<sprite name=\"{code}\"> ");
            }
        }

        // The display name travels as text, so it is sanitized like any other.
        if (!message.IsSystemMessage && !message.IsUserNotice) {
            string name = ChatText.Sanitize(message.DisplayName, ChatFont.CanDraw);
            if (name.Length == 0) {
                name = "Anonymous";
            }

            // The colour passes through FormatColor, so only a six-digit hex value reaches the
            // tag.
            sb.Append($"<color={FormatColor(message.Color)}>{ChatText.Literal(name)}</color>");
            if (message.IsHighlightedMessage) {
                sb.Append(" <color=#FFA500>★</color>");
            }

            sb.Append(": ");
        }

        if (message.IsReplyMessage && !string.IsNullOrEmpty(message.ReplyParentDisplayName)) {
            sb.Append(ChatText.Literal(
                "Replying to " + ChatText.Sanitize(message.ReplyParentDisplayName, ChatFont.CanDraw) + ": "));
        }

        foreach (MessageToken token in body) {
            AppendToken(sb, token, readySprites, stillLoading);
            if (token.SpaceAfter) {
                // The last token also emits its trailing space when its flag is set.
                sb.Append(' ');
            }
        }

        return sb.ToString();
    }

    private static void AppendToken(
        StringBuilder sb, MessageToken token, HashSet<string> readySprites, bool stillLoading) {
        if (token.Sprite == null) {
            // Plain text was sanitized when it was tokenized.
            sb.Append(ChatText.Literal(token.Text));
            return;
        }

        // A ready sprite wins whatever the loading state is.
        if (readySprites.Contains(token.Sprite.GetCode())) {
            sb.Append($"<size={token.SizePercent}%><sprite name=\"{token.Sprite.GetCode()}\"></size>");
        } else if (stillLoading || token.FailedText == null) {
            sb.Append(ChatText.Literal(
                ChatText.Sanitize(token.Placeholder, ChatFont.CanDraw)));
        } else {
            sb.Append(ChatText.Literal(
                ChatText.Sanitize(token.FailedText, ChatFont.CanDraw)));
        }
    }

    // Accepts #RRGGBB with an optional alpha pair; only the six colour digits are kept.
    private static readonly Regex colorRegex = new Regex(
        "^#?([0-9A-Fa-f]{6})([0-9A-Fa-f]{2})?$", RegexOptions.Compiled);

    internal static string FormatColor(string color) {
        // Null becomes an empty string and falls back to white. For example, "#1E90FFCC" gives
        // "#1E90FF", "1E90FF" gives "#1E90FF", and "red" gives "#FFFFFF".
        Match match = colorRegex.Match(color ?? string.Empty);
        return match.Success ? "#" + match.Groups[1].Value : "#FFFFFF";
    }
}
