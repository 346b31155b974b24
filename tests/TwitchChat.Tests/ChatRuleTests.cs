/*
 * Unit tests for the chat rules: splitting by emote ranges, sanitizing and quoting text, keyword
 * search, reading message and notice tags, mapping API events, tag unescaping, colour formatting,
 * composing rich text, the window's queue and the fade curve. Parts and Tags turn results and tag
 * strings into one-line forms, so each case fits an InlineData row. Tests that create game objects
 * or advance frames call EngineHost.Reset first, because that engine state is shared between
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TwitchChat.Core;
using TwitchChat.Core.Chat;
using TwitchChat.Integration;
using TwitchChat.Rendering.Graphics;
using TwitchChat.Rendering.UI;
using TwitchChatAPI.Objects;
using UnityEngine;
using Xunit;

namespace TwitchChat.Tests;

public class ChatRuleTests
{
    /// <summary>
    /// Emote parts print as id:code, and any other part is cast to ChatPlainTextPart, so an
    /// unexpected part type fails with InvalidCastException. Parts are joined with '|', as in
    /// "hello |25:Kappa".
    /// </summary>
    private static string Parts(IEnumerable<ChatBodyPart> parts) => string.Join("|", parts.Select(p =>
        p is ChatEmotePart e ? $"{e.TwitchEmoteId}:{e.Code}" : ((ChatPlainTextPart)p).Text));

    /// <summary>
    /// Splits on ';', skipping empty entries, and splits each entry at its first '=' only. Key case
    /// is kept ("Display-Name" below), and "badges=" gives an empty value. An entry without '=', or
    /// a repeated key, throws.
    /// </summary>
    private static Dictionary<string, string> Tags(string tags) =>
        tags.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Split('=', 2)).ToDictionary(t => t[0], t => t[1]);

    /// <summary>
    /// Ranges are inclusive indices: "25:6-10" covers indices 6 to 10 of "hello Kappa". A range
    /// overlapping the 0-4 one loses in either tag order. Ranges past the end, malformed ranges and
    /// reversed ranges are skipped, and null text gives no parts.
    /// </summary>
    [Theory]
    [InlineData("hello Kappa", "25:6-10", "hello |25:Kappa")]
    [InlineData("Kappa Kappa!", "25:0-4,6-10", "25:Kappa| |25:Kappa|!")]
    [InlineData("Kappa hi", "25:0-4/31:4-6", "25:Kappa| hi")]
    [InlineData("Kappa hi", "31:0-6/25:0-4", "25:Kappa| hi")]
    [InlineData("Kappa hi", "25:6-7/31:9-12", "Kappa |25:hi")]
    [InlineData("Kappa hi", "25:-1-3/x/:0-4/25:a-4", "Kappa hi")]
    [InlineData("Kappa hi", "25:4-0", "Kappa hi")]
    [InlineData("Kappa hi", "", "Kappa hi")]
    [InlineData(null, "", "")]
    public void SegmentsFollowTheEmoteRanges(string text, string tag, string expected)
    {
        Assert.Equal(expected, Parts(ChatSegmentBuilder.BuildParts(text, tag)));
    }

    /// <summary>
    /// Whitespace runs collapse to one space, the trailing space goes, and the bell, backslash,
    /// lone surrogate, zero-width space and private-use character are dropped. Hebrew goes although
    /// the predicate accepts it, and Japanese fails the predicate. x loses its marks while e keeps
    /// its accent, and the Thai cluster loses its third mark.
    /// </summary>
    [Theory]
    [InlineData("a \t  b\u0007\\c ", "a bc")]
    [InlineData("x\uD800y\u200Bz\uE000", "xyz")]
    [InlineData("שלום ok", "ok")]
    [InlineData("こんにちは ok", "ok")]
    [InlineData("x\u0301\u0302 e\u0301", "x é")]
    [InlineData("\u0E01\u0E34\u0E49\u0E48\u0E01", "\u0E01\u0E34\u0E49\u0E01")]
    public void SanitizeDropsWhatCannotBeShown(string input, string expected)
    {
        Assert.Equal(expected, ChatText.Sanitize(input, cp => cp < 0x3000));
    }

    /// <summary>
    /// 300 letters are cut to 256 UTF-16 units. With 255 letters, the emoji's surrogate pair would
    /// end at 257, so the whole pair is dropped, never half.
    /// </summary>
    [Fact]
    public void SanitizeCapsLengthWithoutSplittingAPair()
    {
        Assert.Equal(256, ChatText.Sanitize(new string('a', 300), _ => true).Length);
        Assert.Equal(new string('a', 255), ChatText.Sanitize(new string('a', 255) + "\U0001F600", _ => true));
        Assert.Equal("", ChatText.Sanitize(null, _ => true));
    }

    /// <summary>
    /// Literal turns an inner "&lt;/noparse&gt;" into "&lt; /noparse&gt;", so it cannot close the
    /// wrapper early. WithoutCommandPrefix drops leading whitespace and every leading slash, but a
    /// later "/me" stays.
    /// </summary>
    [Fact]
    public void LiteralAndCommandPrefix()
    {
        Assert.Equal("<noparse><b>< /noparse></noparse>", ChatText.Literal("<b></noparse>"));
        Assert.Equal("<noparse></noparse>", ChatText.Literal(null));
        Assert.Equal("help /me", ChatText.WithoutCommandPrefix(" \t//help /me"));
        Assert.Equal("", ChatText.WithoutCommandPrefix(null));
    }

    /// <summary>
    /// Matching ignores case ("!VOTE") and finds a keyword mid-text, but only as a whole word
    /// ("!voted" fails). Argument ends are trimmed while inner double spaces stay, and args is ""
    /// on a miss.
    /// </summary>
    [Theory]
    [InlineData("hey !VOTE a  b ", true, "a  b")]
    [InlineData("!poll", true, "")]
    [InlineData("!voted x", false, "")]
    [InlineData("", false, "")]
    public void KeywordIsAWholeWord(string text, bool found, string arguments)
    {
        Assert.Equal(found, ChatKeyword.TryFind(text, new[] { "!vote", "!poll" }, out string args));
        Assert.Equal(arguments, args);
        Assert.False(ChatKeyword.TryFind(text, Array.Empty<string>(), out _));
    }

    /// <summary>
    /// Keys match regardless of case, and values are unescaped (\s, \:). The malformed badges "bad"
    /// and "a/b/c" are dropped. The reply prefix joins FullText, yet emote range 0-4 still applies
    /// to the user's own text. msg-id=sub on a plain message is not a subscription.
    /// </summary>
    [Fact]
    public void ChatMessageReadsItsTags()
    {
        var message = new TwitchChatMessage(Tags("Display-Name=Ann\\sB;badges=broadcaster/1,bad,subscriber/12,a/b/c;msg-id=sub;"
            + "reply-parent-msg-id=1;reply-parent-display-name=Old\\:One;emotes=25:0-4;first-msg=1"), "Kappa hi", "ann", "chan");

        Assert.Equal("Ann B", message.DisplayName);
        Assert.Equal(new[] { "broadcaster/1", "subscriber/12" }, message.Badges.Select(b => b.Id + "/" + b.Version));
        Assert.Equal("Replying to Old;One: Kappa hi", message.FullText);
        Assert.Equal("25:Kappa| hi", Parts(message.GetBodyParts()));
        Assert.True(message.IsFirstMessage && message.IsReplyMessage);
        Assert.False(message.IsSubscriptionMessage || message.IsUserNotice || message.IsHighlightedMessage);

        // Without display-name the login "ann" is shown.
        var bare = new TwitchChatMessage(Tags("badges="), "hi", "ann", "chan");
        Assert.Equal("ann", bare.DisplayName);
        Assert.Empty(bare.Badges);
        Assert.Equal("hi", bare.FullText);
    }

    /// <summary>
    /// Plans 1000 to 3000 read as Tier 1 to 3, "Prime" stays a word, and a missing plan counts as
    /// Tier 1. Resub appends the user's text, and raid uses the unescaped system-msg. The emotes
    /// tag is ignored, so the body is FullText as one plain part.
    /// </summary>
    [Theory]
    [InlineData("msg-id=sub;msg-param-sub-plan=1000", "", "Ann subscribed with a Tier 1 sub!")]
    [InlineData("msg-id=resub;msg-param-sub-plan=2000", "hi there", "Ann resubscribed with a Tier 2 sub! hi there")]
    [InlineData("msg-id=subgift;msg-param-sub-plan=3000;msg-param-recipient-display-name=Bo", "", "Ann gifted a Tier 3 sub to Bo!")]
    [InlineData("msg-id=submysterygift;msg-param-sub-plan=Prime;msg-param-mass-gift-count=5", "", "Ann gifted 5 Prime subs!")]
    [InlineData("msg-id=sub", "", "Ann subscribed with a Tier 1 sub!")]
    [InlineData("msg-id=raid;system-msg=5\\sraiders", "", "5 raiders")]
    public void NoticeTextFollowsIdAndPlan(string tags, string text, string expected)
    {
        var notice = TwitchChatMessage.CreateNotice(Tags("display-name=Ann;emotes=25:0-1;" + tags), text, "ann", "chan");

        Assert.Equal(expected, notice.FullText);
        Assert.Equal(expected, Parts(notice.GetBodyParts()));
        Assert.Equal(!tags.Contains("raid"), notice.IsSubscriptionMessage);
    }

    /// <summary>
    /// The empty cheer gets its text from CheerAmount, and the cheer's Emotes tag is not applied.
    /// The sub names the user by Username, since no display-name is tagged.
    /// </summary>
    [Fact]
    public void MappersBuildCheersWithoutEmotesAndNoticesFromSubs()
    {
        var user = new TwitchUser { Username = "bo" };
        var empty = Mappers.ToTwitchChatMessage(new TwitchCheerEvent { User = user, Message = "", CheerAmount = 100, Tags = Tags("bits=100") });
        var cheer = Mappers.ToTwitchChatMessage(new TwitchCheerEvent { User = user, Message = "Kappa", CheerAmount = 1, Tags = Tags("Emotes=25:0-4") });
        var sub = Mappers.ToTwitchChatMessage(new TwitchSubEvent { User = user, Tags = Tags("msg-id=sub") });
        var chat = new TwitchMessage { User = user, Tags = Tags("emotes=25:0-4") }.ToTwitchChatMessage();

        Assert.Equal("cheered 100 bits!", empty.FullText);
        Assert.Equal("Kappa", Parts(cheer.GetBodyParts()));
        Assert.Equal("bo subscribed with a Tier 1 sub!", sub.FullText);
        Assert.Equal("", chat.FullText);
    }

    /// <summary>
    /// An unknown escape keeps its letter, a trailing lone backslash vanishes, and null stays null.
    /// </summary>
    [Theory]
    [InlineData("a\\:b\\sc\\\\d\\r\\n", "a;b c\\d\r\n")]
    [InlineData("x\\qy\\", "xqy")]
    [InlineData("plain", "plain")]
    [InlineData(null, null)]
    public void UnescapeReversesTagEscaping(string value, string expected)
    {
        Assert.Equal(expected, TwitchIrcTagDictionary.Unescape(value));
    }

    /// <summary>
    /// A trailing alpha pair is cut, a missing '#' is added with case kept, and any other length or
    /// null gives white.
    /// </summary>
    [Theory]
    [InlineData("#1E90FFCC", "#1E90FF")]
    [InlineData("1e90ff", "#1e90ff")]
    [InlineData("#12345", "#FFFFFF")]
    [InlineData(null, "#FFFFFF")]
    public void FormatColorKeepsSixHexDigits(string color, string expected)
    {
        Assert.Equal(expected, MessageUtilities.FormatColor(color));
    }

    /// <summary>
    /// Trace: only the ready badge-b is drawn. The bell-only name sanitizes away to "Anonymous",
    /// and "red" is not hex, so it becomes white. highlighted-message adds the orange star, and the
    /// reply sits in noparse so "&lt;i&gt;" stays literal. The unready twitch-25 shows its
    /// placeholder while the ready twitch-1 draws at the default 100%. The emoji has no FailedText,
    /// so it keeps "[grin]" when done.
    /// </summary>
    [Fact]
    public void FormatMessageTextComposesNameBadgesAndSprites()
    {
        EngineHost.Reset();
        var badges = new List<MessageToken> { new() { Sprite = new BadgeDto("badge-a", null) }, new() { Sprite = new BadgeDto("badge-b", null) } };
        var body = new List<MessageToken>
        {
            new() { Text = "hi", SpaceAfter = false },
            new() { Sprite = new EmoteDto { code = "twitch-25" }, SizePercent = 200, Placeholder = "[Kappa]", FailedText = "Kappa" },
            new() { Sprite = new EmoteDto { code = "twitch-1" }, Placeholder = "[x]", FailedText = "x" },
            new() { Sprite = new EmojiDto { hexcode = "1F600" }, Placeholder = "[grin]" },
        };
        var ready = new HashSet<string> { "badge-b", "twitch-1" };
        var message = new TwitchChatMessage(Tags("display-name=\u0007;color=red;msg-id=highlighted-message;reply-parent-msg-id=1;reply-parent-display-name=<i>"), "", "", "c");

        string loading = MessageUtilities.FormatMessageText(message, badges, body, ready, true);
        string done = MessageUtilities.FormatMessageText(message, badges, body, ready, false);
        var notice = TwitchChatMessage.CreateNotice(Tags("msg-id=sub"), "", "ann", "c");

        Assert.Equal("<sprite name=\"badge-b\"> <color=#FFFFFF><noparse>Anonymous</noparse></color> <color=#FFA500>★</color>: "
            + "<noparse>Replying to <i>: </noparse><noparse>hi</noparse><noparse>[Kappa]</noparse> "
            + "<size=100%><sprite name=\"twitch-1\"></size> <noparse>[grin]</noparse> ", loading);
        Assert.Equal(loading.Replace("[Kappa]", "Kappa"), done);
        Assert.Equal("", MessageUtilities.FormatMessageText(notice, new(), new(), ready, false));
    }

    /// <summary>
    /// The null message is ignored, and of 101 added the queue keeps 100, dropping m1. Sixty 0.1 s
    /// frames (6 s) drain it, and the window shows m77 to m101, the last 25.
    /// </summary>
    [Fact]
    public void WindowKeepsTheNewestHundredQueuedAndShowsTheLast25()
    {
        EngineHost.Reset();
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        var window = new GameObject("Window", typeof(RectTransform));
        window.transform.SetParent(canvas.transform, false);
        var chat = window.AddComponent<ChatWindow>();

        chat.AddMessage(null);
        for (int i = 1; i <= 101; i++)
            chat.AddMessage(new TwitchChatMessage(Tags(""), "m" + i, "u", "c"));
        Assert.Equal(100, chat.MessageQueueCount);

        for (int i = 0; i < 60; i++)
            EngineHost.RunFrame(0.1f);

        Assert.Equal(0, chat.MessageQueueCount);
        Assert.Equal(Enumerable.Range(77, 25).Select(i => "m" + i), chat.messageUIs.Select(m => m.twitchChatMessage.UserText));
        Assert.Equal(25, canvas.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Count(t => t.text.Contains(">m")));
    }

    /// <summary>
    /// Alpha falls linearly from 1 at ttl to 0 at ttl + 5, so age 32.5 with ttl 30 gives 1 - 2.5/5
    /// = 0.75. A ttl of 0 keeps alpha 1 even at age 100. The method is found by reflection, so
    /// renaming it fails with NullReferenceException.
    /// </summary>
    [Theory]
    [InlineData(100, 0, 1)]
    [InlineData(30, 30, 1)]
    [InlineData(32.5, 30, 0.75)]
    [InlineData(35, 30, 0)]
    public void FadeRunsFromTtlToTtlPlusFive(double age, float ttl, float alpha)
    {
        var fade = typeof(ChatWindow).GetMethod("FadeAlpha", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(alpha, (float)fade.Invoke(null, new object[] { age, ttl })!, 3);
    }
}
