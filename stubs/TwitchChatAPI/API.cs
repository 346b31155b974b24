// Stand-in for TwitchChatAPI's API (TwitchChatAPI): an anonymous Twitch IRC client over TCP. A background thread
// reads lines and queues them; the plug-in's Update dispatches them as events on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using TwitchChatAPI.Enums;
using TwitchChatAPI.Objects;

namespace TwitchChatAPI;

public static class API
{
    private const string ErrorMark = "\0error", ClosedMark = "\0closed";
    private static readonly ConcurrentQueue<(int gen, string line)> inbox = new();
    private static int generation;
    private static TcpClient client;
    private static StreamWriter writer;
    private static readonly object writeLock = new();

    internal static ManualLogSource Log;

    public static string Channel { get; private set; } = string.Empty;
    public static ConnectionState ConnectionState { get; private set; } = ConnectionState.None;

    public static event Action<TwitchMessage> OnMessage;
    public static event Action<TwitchCheerEvent> OnCheer;
    public static event Action<TwitchSubEvent> OnSub;
    public static event Action<ConnectionState> OnConnectionStateChanged;
    public static event Action OnConnect;

    public static void Connect() => Connect(Channel);

    public static void Connect(string channel)
    {
        Stop(true);
        Channel = (channel ?? string.Empty).Trim().TrimStart('#');
        int gen = ++generation;
        SetState(ConnectionState.Connecting);
        new Thread(() => Run(gen, Channel.ToLowerInvariant())) { IsBackground = true, Name = "TwitchChatAPI IRC" }.Start();
    }

    public static void Disconnect() => Stop(true);

    // Follows the plug-in's config: reconnects to the configured channel when enabled and a channel is set.
    internal static void ApplyConfig()
    {
        Stop(true);
        Channel = ConfigManager.TwitchChat_Channel.Value ?? string.Empty;
        if (ConfigManager.TwitchChat_Enabled.Value && Channel.Trim().Length > 0) Connect();
    }

    internal static void Stop(bool raise)
    {
        generation++;
        lock (writeLock)
        {
            client?.Close();
            client = null;
            writer = null;
        }
        if (ConnectionState is ConnectionState.Connecting or ConnectionState.Connected or ConnectionState.Error)
        {
            if (raise) SetState(ConnectionState.Disconnected);
            else ConnectionState = ConnectionState.Disconnected;
        }
    }

    private static void Run(int gen, string channel)
    {
        try
        {
            string server = Environment.GetEnvironmentVariable("TWITCH_CHAT_SERVER");
            if (string.IsNullOrEmpty(server)) server = "irc.chat.twitch.tv:6667";
            int colon = server.LastIndexOf(':');
            var tcp = new TcpClient();
            tcp.Connect(server.Substring(0, colon), int.Parse(server.Substring(colon + 1)));
            var stream = tcp.GetStream();
            lock (writeLock)
            {
                if (gen != generation)
                {
                    tcp.Close();
                    return;
                }
                client = tcp;
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            }
            Send(gen, "CAP REQ :twitch.tv/tags twitch.tv/commands");
            Send(gen, "PASS SCHMOOPIIE");
            Send(gen, "NICK justinfan" + new Random().Next(10000, 99999));
            var reader = new StreamReader(stream, Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith("PING")) Send(gen, "PONG" + line.Substring(4));
                else if (line.Split(' ') is { Length: > 1 } w && w[0].StartsWith(":") && w[1] == "001" && channel.Length > 0) Send(gen, "JOIN #" + channel);
                inbox.Enqueue((gen, line));
            }
            inbox.Enqueue((gen, ClosedMark));
        }
        catch (Exception e)
        {
            inbox.Enqueue((gen, ErrorMark + e.Message));
        }
    }

    private static void Send(int gen, string line)
    {
        lock (writeLock)
        {
            if (gen == generation) writer?.WriteLine(line);
        }
    }

    // Main thread: hands queued lines of the current connection to the events.
    internal static void Dispatch()
    {
        while (inbox.TryDequeue(out var item))
        {
            if (item.gen != generation) continue;
            if (item.line == ClosedMark) Stop(true);
            else if (item.line.StartsWith(ErrorMark))
            {
                if (ConnectionState == ConnectionState.Connecting)
                {
                    Log?.LogError("Twitch chat connection failed: " + item.line.Substring(ErrorMark.Length));
                    Stop(false);
                    SetState(ConnectionState.Error);
                }
                else Stop(true);
            }
            else Handle(item.line);
        }
    }

    private static void Handle(string line)
    {
        var tags = new Dictionary<string, string>();
        string rest = line;
        if (rest.StartsWith("@"))
        {
            int sp = rest.IndexOf(' ');
            foreach (string tag in rest.Substring(1, sp < 0 ? rest.Length - 1 : sp - 1).Split(';'))
            {
                int eq = tag.IndexOf('=');
                if (eq < 0) tags[tag] = string.Empty;
                else tags[tag.Substring(0, eq)] = tag.Substring(eq + 1);
            }
            rest = sp < 0 ? string.Empty : rest.Substring(sp + 1);
        }
        string nick = string.Empty;
        if (rest.StartsWith(":"))
        {
            int sp = rest.IndexOf(' ');
            string prefix = rest.Substring(1, (sp < 0 ? rest.Length : sp) - 1);
            nick = prefix.Split('!')[0];
            rest = sp < 0 ? string.Empty : rest.Substring(sp + 1);
        }
        string text = null;
        int colon = rest.IndexOf(" :", StringComparison.Ordinal);
        if (colon >= 0)
        {
            text = rest.Substring(colon + 2);
            rest = rest.Substring(0, colon);
        }
        string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        string channel = args.Length > 1 ? args[1].TrimStart('#') : Channel;
        var user = new TwitchUser { Username = tags.TryGetValue("login", out string login) && login.Length > 0 ? login : nick };

        switch (args[0])
        {
            case "001":
                SetState(ConnectionState.Connected);
                Raise(OnConnect);
                break;
            case "PRIVMSG" when tags.TryGetValue("bits", out string bits):
                int.TryParse(bits, out int amount);
                Raise(OnCheer, new TwitchCheerEvent { Channel = channel, User = user, Message = text ?? string.Empty, Tags = tags, CheerAmount = amount });
                break;
            case "PRIVMSG":
                Raise(OnMessage, new TwitchMessage { Channel = channel, User = user, Message = text ?? string.Empty, Tags = tags });
                break;
            case "USERNOTICE" when tags.TryGetValue("msg-id", out string id) && id is "sub" or "resub" or "subgift" or "submysterygift":
                Raise(OnSub, new TwitchSubEvent { Channel = channel, User = user, Message = text ?? string.Empty, Tags = tags });
                break;
        }
    }

    private static void SetState(ConnectionState state)
    {
        if (ConnectionState == state) return;
        ConnectionState = state;
        Raise(OnConnectionStateChanged, state);
    }

    // A throwing handler is logged and does not stop the others or the dispatch loop.
    private static void Raise(Delegate handlers, params object[] args)
    {
        if (handlers == null) return;
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try { handler.DynamicInvoke(args); }
            catch (Exception e) { Log?.LogError($"Error in {handler.Method.Name}: {(e.InnerException ?? e).Message}"); }
        }
    }
}
