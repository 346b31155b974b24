namespace TwitchChat.Core.Chat;

/// <summary>
/// A piece of a message body: either plain text or an emote.
/// </summary>
public abstract class ChatBodyPart
{
}

public sealed class ChatPlainTextPart : ChatBodyPart
{
    public string Text { get; }

    public ChatPlainTextPart(string text)
    {
        // Null becomes empty, so Text is never null.
        Text = text ?? string.Empty;
    }
}

/// <summary>
/// <para>An emote in the message body: its code and, if Twitch tagged it, the Twitch emote id.</para>
/// </summary>
public sealed class ChatEmotePart : ChatBodyPart
{
    /// <summary>The body text of this emote, i.e. the sprite code to resolve.</summary>
    public string Code { get; }

    /// <summary>Empty for emotes that aren't Twitch-tagged.</summary>
    public string TwitchEmoteId { get; }

    /// <summary>
    /// Null arguments become empty. An untagged emote is recognized by an empty TwitchEmoteId,
    /// never a null one.
    /// </summary>
    public ChatEmotePart(string code, string twitchEmoteId)
    {
        Code = code ?? string.Empty;
        TwitchEmoteId = twitchEmoteId ?? string.Empty;
    }
}
