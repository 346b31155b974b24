using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using TwitchChat.Core.Chat;
using TwitchChat.Core.Utils;
using TwitchChat.Rendering.Graphics;
using UnityEngine;
using Xunit;

namespace TwitchChat.Tests;

public class ImageTests
{
    /// <summary>
    /// The badge image id, used both in the channel badge list and in its CDN path, so the sprite
    /// name badge-{Sub} can be asserted.
    /// </summary>
    private const string Sub = "11111111-2222-3333-4444-555555555555";
    /// <summary>
    /// Emote lists live under this prefix: channel lists at channel/&lt;name&gt;/&lt;source&gt;,
    /// globals at global/all.
    /// </summary>
    private const string Emotes = "emotes.api.example/v1/";
    private const string OpenMoji = "cdn.jsdelivr.net/gh/hfg-gmuend/openmoji@16.0.0/";

    [Fact]
    public void BadgesEmotesAndEmojiShowAsTheirImages()
    {
        using var web = new Server();
        // The channel list only holds subscriber version 12 and the global list is empty, so the
        // second badge in the tag must be found without any list served here.
        web.Add("api.ivr.fi/v2/twitch/badges/channel", Badges("subscriber", "12", Sub));
        web.Add("api.ivr.fi/v2/twitch/badges/global", "[]");
        web.Files[$"static-cdn.jtvnw.net/badges/v1/{Sub}/1"] = Png(18, 255, 0, 0);
        web.Files["static-cdn.jtvnw.net/badges/v1/9ef7e029-4cdf-4d4d-a0d5-e2b3fb2583fe/1"] = Png(18, 255, 0, 0);
        // Pog is in both the channel and the global list. The channel copy (28 px, blue) must win
        // over the global one (18 px, red). Dance is animated and is served as the GIF.
        web.Add(Emotes + "channel/somechannel/7tv", $"[{Emote("Pog", "chan")},{Emote("Dance", "dance", true)}]");
        // No file is served for Broken, so its image fails and the word must stay plain text.
        web.Add(Emotes + "global/all", $"[{Emote("Pog", "global")},{Emote("Broken", "broken")}]");
        // The lists give .webp URLs, yet the images are served as .png, or .gif when animated. The
        // code is expected to fetch those forms.
        web.Files["emotes.cdn/chan.png"] = Png(28, 0, 0, 255);
        web.Files["emotes.cdn/global.png"] = Png(18, 255, 0, 0);
        web.Files["emotes.cdn/dance.gif"] = Gif;
        // Kappa comes only from the IRC emotes tag: id 25 at characters 10-14 of "Pog Dance Kappa
        // Broken hi😀".
        web.Files["static-cdn.jtvnw.net/emoticons/v2/25/default/dark/1.0"] = Png(20, 0, 255, 0);
        web.Add(OpenMoji + "data/openmoji.json", """[{"emoji":"😀","hexcode":"1F600","annotation":"grinning face"}]""");
        web.Files[OpenMoji + "color/72x72/1F600.png"] = Png(20, 0, 255, 0);
        string dir = ExampleRun.NewConnectedConfigDir();

        // The 1.5 s wait lets the lists load. Screens taken 0.05 s apart then catch both 0.1 s GIF
        // frames.
        string output = ExampleRun.Run(dir, new Dictionary<string, string> { ["WEB_MIRROR"] = web.Url }, "wait 1.5",
            "irc @badges=subscriber/12,admin/1;display-name=Ann;emotes=25:10-14 :ann!ann@ann.tmi.twitch.tv PRIVMSG #somechannel :Pog Dance Kappa Broken hi😀",
            "wait 1", "screen", "wait 0.05", "screen", "wait 0.05", "screen", "wait 0.05", "screen",
            "irc :bob!bob@bob.tmi.twitch.tv PRIVMSG #somechannel :Broken", "wait 0.5", "screen");

        // The subscriber badge comes from the channel's list; the admin badge only from the catalogue.
        Assert.Contains($"Text: <sprite name=\"badge-{Sub}\"> (ok) [18x18 #FF0000] <sprite name=\"badge-9ef7e029-4cdf-4d4d-a0d5-e2b3fb2583fe\"> (ok)", output);
        Assert.Contains("<sprite name=\"Pog\"> (ok) [28x28 #0000FF]", output);
        // The GIF frames are 1×1, so the animated sprite shows at that size, red on one screen and
        // green on another.
        Assert.Contains("<sprite name=\"Dance\"> (ok) [1x1 #FF0000]", output);
        Assert.Contains("<sprite name=\"Dance\"> (ok) [1x1 #00FF00]", output);
        Assert.Contains("<sprite name=\"twitch-25\"> (ok) [20x20 #00FF00]", output);
        Assert.Contains("<noparse>hi</noparse><size=150%><sprite name=\"emoji-1F600\"> (ok) [20x20 #00FF00]", output);
        // In the second message the failed emote is still plain text.
        Assert.Contains("<noparse>bob</noparse></color>: <noparse>Broken</noparse>", output);
        // Two messages used the broken image, but only one request was made for it.
        Assert.Equal(1, web.HitsOf("emotes.cdn/broken.png"));
    }

    [Fact]
    public void BadgeResolvesExactVersionsBeforeAnyOfTheSetChannelFirst()
    {
        var channel = new BadgeTable<string>();
        var global = new BadgeTable<string>();
        channel.TryAdd("sub", "3", "channel sub 3");
        channel.TryAdd("sub", "1", "channel sub 1");
        global.TryAdd("sub", "1", "global sub 1");
        global.TryAdd("sub", "2", "global sub 2");
        global.TryAdd("vip", "1", "global vip 1");

        // Traces the lookup order. sub/1 exists in both tables and the channel wins. sub/2 is an
        // exact match only in global. sub/9 matches no version anywhere, so the channel's own sub
        // set is used. vip has no channel set. A null channel table leaves only global. An unknown
        // set gives null.
        Assert.Equal("channel sub 1", BadgeTable<string>.Resolve(channel, global, "sub", "1"));
        Assert.Equal("global sub 2", BadgeTable<string>.Resolve(channel, global, "sub", "2"));
        Assert.Equal("channel sub 3", BadgeTable<string>.Resolve(channel, global, "sub", "9"));
        Assert.Equal("global vip 1", BadgeTable<string>.Resolve(channel, global, "vip", "9"));
        Assert.Equal("global sub 1", BadgeTable<string>.Resolve(null, global, "sub", "9"));
        Assert.Null(BadgeTable<string>.Resolve(channel, global, "mod", "1"));
    }

    /// <summary>
    /// The uppercase id is lower-cased into the code and size 3 is accepted. Size 4, a trailing
    /// newline, plain http and null give no code.
    /// </summary>
    [Theory]
    [InlineData("https://static-cdn.jtvnw.net/badges/v1/ABCDEF01-2222-3333-4444-555555555555/3", "badge-abcdef01-2222-3333-4444-555555555555")]
    [InlineData("https://static-cdn.jtvnw.net/badges/v1/abcdef01-2222-3333-4444-555555555555/4", null)]
    [InlineData("https://static-cdn.jtvnw.net/badges/v1/abcdef01-2222-3333-4444-555555555555/1\n", null)]
    [InlineData("http://static-cdn.jtvnw.net/badges/v1/abcdef01-2222-3333-4444-555555555555/1", null)]
    [InlineData(null, null)]
    public void BadgeImageCodesOnlyTwitchBadgeUrls(string url, string code)
    {
        // The return value must be true exactly when a code is expected, and the out value must
        // match.
        Assert.Equal(code != null, BadgeImage.TryGetSpriteCode(url, out string actual));
        Assert.Equal(code, actual);
    }

    [Fact]
    public void EmojiSplitMatchesLongestIgnoringSelectorsAndKeycapsOnlyWithTheirMark()
    {
        var emojis = New<TwitchEmojis>();
        // Before Load no emoji are known, so the whole string comes back as one text part.
        Assert.Equal(new[] { "a😀" }, Parts(emojis.Split("a😀")));
        using var web = new Server();
        // The catalogue holds a single emoji, a heart with its selector, a keycap, a man, and a
        // family sequence that starts with the man.
        web.Add(OpenMoji + "data/openmoji.json", """
            [{"emoji":"😀","hexcode":"1F600"},{"emoji":"❤️","hexcode":"2764"},{"emoji":"1️⃣","hexcode":"0031-FE0F-20E3"},
             {"emoji":"👨","hexcode":"1F468"},{"emoji":"👨‍👩‍👧","hexcode":"FAMILY"}]
            """);
        RunAll(emojis.Load());

        // "❤" with or without its selector matches 2764. The keycap matches only as a whole, so a
        // bare "1" stays text. The family is taken as the longest match before the lone man.
        Assert.Equal(new[] { "a", "1F600", "b", "2764", "2764", "0031-FE0F-20E3", "1", "FAMILY", "1F468", "!" },
            Parts(emojis.Split("a😀b❤❤️1️⃣1👨‍👩‍👧👨!")));
        // An empty string gives no parts.
        Assert.Empty(emojis.Split(""));
    }

    [Fact]
    public void ChannelEmotesWinOverGlobalOnesTwitchFirst()
    {
        var emotes = New<TwitchEmotes>();
        using var web = new Server();
        web.Add(Emotes + "channel/chan/twitch", $"[{Emote("Pog", "twitch")}]");
        web.Add(Emotes + "channel/chan/7tv", $"[{Emote("Pog", "7tv")},{Emote("Bad<", "bad")}]");
        web.Add(Emotes + "global/all", $"[{Emote("Pog", "global")},{Emote("Only", "only")}]");
        RunAll(emotes.Load("chan"));

        // The channel's twitch list beats both its 7tv list and the global list.
        Assert.Equal("https://emotes.cdn/twitch.png", emotes.GetSprite("Pog", "chan").GetSourceUrl());
        // With another channel, or none, the global emote is used.
        Assert.Equal("https://emotes.cdn/global.png", emotes.GetSprite("Pog", "other").GetSourceUrl());
        Assert.Equal("https://emotes.cdn/global.png", emotes.GetSprite("Pog").GetSourceUrl());
        // A global-only emote is still found for a channel.
        Assert.Equal("https://emotes.cdn/only.png", emotes.GetSprite("Only", "chan").GetSourceUrl());
        // A code containing '<' gets no sprite even though a list has it.
        Assert.Null(emotes.GetSprite("Bad<", "chan"));
    }

    [Theory]
    [InlineData("404", 1, false)]
    [InlineData("500 500 500", 3, false)]
    [InlineData("429 200", 2, true)]
    [InlineData("0 200", 2, true)]
    public void DownloadsRetryOnlyTransientFailures(string statuses, int attempts, bool success)
    {
        using var web = new Server();
        web.Add("host/list", "[1]");
        // Every status except 200 is queued as a failure. Once the queue is empty, the server
        // serves the file.
        web.Failures["host/list"] = new Queue<int>(statuses.Split(' ').Select(int.Parse).Where(s => s != 200));
        var result = new DownloadResult<List<int>>();

        RunAll(NetworkUtils.DownloadMetadata("https://host/list", result));

        Assert.Equal(attempts, web.HitsOf("host/list"));
        Assert.Equal(success, result.IsSuccess);
        Assert.Equal(success ? new List<int> { 1 } : null, result.Result);
    }

    [Fact]
    public void GraphicDownloadsOfOneUrlShareOneRequestAndEmptyDataFails()
    {
        using var web = new Server();
        web.Files["host/a.png"] = Png(2, 1, 2, 3);
        web.Files["host/empty.png"] = Array.Empty<byte>();
        var first = new DownloadResult<byte[]>();
        var second = new DownloadResult<byte[]>();
        var empty = new DownloadResult<byte[]>();

        // All three downloads start together, so both requests for a.png are in flight at once.
        RunAll(NetworkUtils.DownloadGraphic("https://host/a.png", first), NetworkUtils.DownloadGraphic("https://host/a.png", second),
            NetworkUtils.DownloadGraphic("https://host/empty.png", empty));

        Assert.Equal(1, web.HitsOf("host/a.png"));
        Assert.Equal(web.Files["host/a.png"], first.Result);
        // Both results share one array, fetched by one request.
        Assert.Same(first.Result, second.Result);
        // A 200 answer with an empty body still counts as a failure.
        Assert.False(empty.IsSuccess);
    }

    [Fact]
    public void SpriteIsReleasedFiveMinutesAfterItsLastMessageGoes()
    {
        EngineHost.Reset();
        var manager = new GameObject("Sprites").AddComponent<TMP_SpriteAssetManager>();
        var badge = new BadgeDto("badge-x", "https://x/1") { CurrentTexture = new Texture2D(2, 2) };
        manager.CreateSpriteAsset("badge-x", badge.CurrentTexture);
        manager.TrackLoadedSprite(badge);
        TMP_SpriteAsset one = manager.GetNewSpriteAsset(), two = manager.GetNewSpriteAsset();
        manager.RegisterMessageEmote(one, "badge-x");
        manager.RegisterMessageEmote(one, "badge-x");
        manager.RegisterMessageEmote(two, "badge-x");

        manager.UnregisterMessageSpriteAsset(one);
        // The second message still holds the sprite, so even with 0 as the argument nothing is
        // released.
        Assert.Equal(0, manager.ReleaseUnusedSprites(0f));
        manager.UnregisterMessageSpriteAsset(two);
        // Nine frames of 30 s (270 s) after the last message goes, the sprite is still there. The
        // tenth frame reaches 300 s and releases it, clearing the badge texture.
        for (int i = 0; i < 9; i++)
            EngineHost.RunFrame(30f);
        Assert.True(manager.TryGetSpriteAsset("badge-x", out _));
        EngineHost.RunFrame(30f);

        Assert.False(manager.TryGetSpriteAsset("badge-x", out _));
        Assert.Null(badge.CurrentTexture);
    }

    [Fact]
    public void FailedImageIsNotFetchedAgainWithinAMinute()
    {
        EngineHost.Reset();
        new GameObject("Sprites").AddComponent<TMP_SpriteAssetManager>();
        var emotes = New<TwitchTaggedEmotes>();
        EmoteDto emote = emotes.GetEmote("7");
        using var web = new Server();
        string path = "static-cdn.jtvnw.net/emoticons/v2/7/default/dark/1.0";
        var got = new List<TMP_SpriteAsset>();

        // The first fetch gets a 404, because no file exists yet, and hands back null.
        RunAll(emotes.TryGetAsset(emote, got.Add));
        EngineHost.RunFrame(59f);
        // 59 s after the failure the server sees no new request, and the callback again gets null.
        RunAll(emotes.TryGetAsset(emote, got.Add));
        Assert.Equal(1, web.HitsOf(path));
        web.Files[path] = Png(2, 0, 0, 0);
        // At 61 s the file exists and the fetch runs again, so the third callback gets an asset.
        EngineHost.RunFrame(2f);
        RunAll(emotes.TryGetAsset(emote, got.Add));

        Assert.Equal(2, web.HitsOf(path));
        Assert.Equal(new[] { false, false, true }, got.Select(a => a != null));
    }

    /// <summary>
    /// Creates the type through its non-public constructor.
    /// </summary>
    private static T New<T>() => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;

    /// <summary>
    /// Turns each part into its emoji hexcode, or its text when it is not an emoji.
    /// </summary>
    private static string[] Parts(List<(string text, EmojiDto emoji)> parts) => parts.Select(p => p.emoji?.hexcode ?? p.text).ToArray();

    /// <summary>
    /// JSON for one badge set with one version, whose 1x image sits under the badge CDN path for
    /// the given id.
    /// </summary>
    private static string Badges(string set, string version, string id) =>
        $$"""[{"set_id":"{{set}}","versions":[{"id":"{{version}}","image_url_1x":"https://static-cdn.jtvnw.net/badges/v1/{{id}}/1"}]}]""";

    /// <summary>
    /// JSON for one emote with a single 1x .webp URL on the emote CDN.
    /// </summary>
    private static string Emote(string code, string file, bool animated = false) =>
        $$"""{"code":"{{code}}","animated":{{(animated ? "true" : "false")}},"urls":[{"size":"1x","url":"https://emotes.cdn/{{file}}.webp"}]}""";

    /// <summary>
    /// An empty behaviour that exists only to run coroutines.
    /// </summary>
    private sealed class Runner : MonoBehaviour
    {
    }

    // Runs the coroutines on the engine, frames of 0.5 s apart, until all have ended.
    private static void RunAll(params IEnumerator[] routines)
    {
        // Each Then wrapper lowers this count when its routine finishes.
        int running = routines.Length;
        var runner = new GameObject("Runner").AddComponent<Runner>();
        foreach (IEnumerator routine in routines)
            runner.StartCoroutine(Then(routine, () => running--));
        // At most 1000 frames, i.e. 500 s of game time. The short sleep gives the server tasks
        // real time to answer, and the final assert fails if a routine is still running.
        for (int i = 0; i < 1000 && running > 0; i++)
        {
            Thread.Sleep(5);
            EngineHost.RunFrame(0.5f);
        }
        Assert.Equal(0, running);
    }

    private static IEnumerator Then(IEnumerator routine, Action after)
    {
        // Yielding the enumerator runs it as a nested coroutine, so after() runs only once it has
        // ended.
        yield return routine;
        after();
    }

    // A square PNG of one colour, written by hand.
    internal static byte[] Png(int size, byte r, byte g, byte b)
    {
        // Each row is a filter byte 0 followed by opaque RGBA pixels, so a size of 2 gives rows of
        // 9 bytes. All rows go through one zlib stream, as IDAT data requires.
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
            for (int y = 0; y < size; y++)
                zlib.Write([0, .. Enumerable.Range(0, size).SelectMany(_ => new[] { r, g, b, (byte)255 })]);
        var png = new MemoryStream();
        // The fixed PNG signature.
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        // IHDR: width and height, then bit depth 8, colour type 6 (RGBA), and zero compression,
        // filter and interlace methods.
        Chunk(png, "IHDR", [.. BigEndian(size), .. BigEndian(size), 8, 6, 0, 0, 0]);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        // The CRC covers the chunk type and data, but not the length.
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        // A bitwise CRC-32 over the reflected polynomial, started at all ones and inverted when
        // written, as PNG defines it.
        uint crc = 0xFFFFFFFF;
        foreach (byte x in body)
        {
            crc ^= x;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        png.Write(BigEndian(data.Length));
        png.Write(body);
        png.Write(BigEndian((int)~crc));
    }

    private static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    // Two 1×1 frames of 0.1 s, red then green (a two-colour table; each frame's LZW data is clear, index, end).
    private static readonly byte[] Gif =
    [
        .. "GIF89a"u8, 1, 0, 1, 0, 0x80, 0, 0, 255, 0, 0, 0, 255, 0,
        0x21, 0xF9, 4, 0, 10, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0,
        0x21, 0xF9, 4, 0, 10, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x4C, 1, 0, 0x3B,
    ];

    // Serves Files over HTTP on a free loopback port (404 for others) and counts requests per path; a path's Failures come
    // first (status 0 breaks the connection off). WEB_MIRROR points this process's downloads at it while it lives.
    internal sealed class Server : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port. The Url reads it back.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private readonly ConcurrentDictionary<string, int> hits = new();
        public readonly ConcurrentDictionary<string, byte[]> Files = new();
        public readonly ConcurrentDictionary<string, Queue<int>> Failures = new();
        /// <summary>
        /// Per-path pause before answering, which lets tests keep a download in flight.
        /// </summary>
        public readonly ConcurrentDictionary<string, int> DelaysInMs = new();
        public string Url { get; }

        public Server()
        {
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            Environment.SetEnvironmentVariable("WEB_MIRROR", Url);
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        // Once Dispose stops the listener, the pending accept throws, and that
                        // ends the loop.
                        return;
                    }
                    // Each connection is answered on its own task, so a delayed path does not hold
                    // up the others.
                    _ = Task.Run(() => Answer(client));
                }
            });
        }

        public void Add(string path, string json) => Files[path] = Encoding.UTF8.GetBytes(json);

        public int HitsOf(string path) => hits.TryGetValue(path, out int n) ? n : 0;

        private void Answer(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // From a request line like "GET /host/a.png?x=1 HTTP/1.1" this takes host/a.png,
                // unescaped.
                string path = Uri.UnescapeDataString(reader.ReadLine()!.Split(' ')[1].Split('?')[0].TrimStart('/'));
                // Reads and drops the headers, up to the blank line.
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                // Every attempt is counted before any failure is applied, so retries show up in
                // HitsOf.
                hits.AddOrUpdate(path, 1, (_, n) => n + 1);
                if (DelaysInMs.TryGetValue(path, out int delay)) Thread.Sleep(delay);
                // Queue is not thread-safe, and two requests for one path could dequeue at the
                // same time.
                lock (Failures)
                {
                    // A queued failure is used first. With no queue, or an empty one, the answer
                    // is 200 if the file exists and 404 if not.
                    int status = Failures.TryGetValue(path, out var queue) && queue.TryDequeue(out int failure) ? failure
                        : Files.ContainsKey(path) ? 200 : 404;
                    byte[] body = status == 200 ? Files[path] : [];
                    // Status 0: the body breaks off, which the client meets as a dropped connection.
                    stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {(status == 0 ? 200 : status)} X\r\nContent-Length: {(status == 0 ? 9 : body.Length)}\r\nConnection: close\r\n\r\n"));
                    stream.Write(body);
                }
            }
        }

        public void Dispose()
        {
            // Clears the variable so later downloads in the process stop using this server.
            Environment.SetEnvironmentVariable("WEB_MIRROR", null);
            listener.Stop();
        }
    }
}
