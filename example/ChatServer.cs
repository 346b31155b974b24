// Plays Twitch's chat server for the example: a loopback IRC server that answers the client's login, CAP REQ,
// JOIN and PING, prints every line a client sends, and sends raw lines on the `irc LINE` command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TwitchChat.Example;

/// <summary>
/// clients holds one writer per connected client and is shared by three kinds of thread: each
/// client's own thread adds and removes its writer, and the console thread broadcasts to all of
/// them; every access takes the list's lock.
/// </summary>
internal static class ChatServer
{
    private static readonly List<StreamWriter> clients = new();

    public static void Start()
    {
        // Port 0 lets the system pick a free port. The port is read back from the listener and put
        // in this process's TWITCH_CHAT_SERVER variable, which Program does before it loads the
        // plug-ins.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Environment.SetEnvironmentVariable("TWITCH_CHAT_SERVER", $"127.0.0.1:{port}");
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                // Each client gets its own background thread, so one silent client never holds up
                // accepting the next, and none of these threads keeps the process alive.
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true, Name = "ChatServer" }.Start();
    }

    /// <summary>
    /// Returns false for any command but irc, so Program can try its next handler. For irc the rest
    /// of the line goes out verbatim to every client: `irc PING :x` sends `PING :x`.
    /// </summary>
    public static bool Handle(string command, string rest)
    {
        if (command != "irc") return false;
        lock (clients)
        {
            if (clients.Count == 0) Console.WriteLine("[IRC] no client connected");
            foreach (StreamWriter client in clients) Send(client, rest);
        }
        return true;
    }

    private static void Serve(TcpClient tcp)
    {
        NetworkStream stream = tcp.GetStream();
        // UTF-8 with no byte-order mark and CRLF line ends, as IRC lines use; AutoFlush sends each
        // reply at once.
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        var reader = new StreamReader(stream, Encoding.UTF8);
        lock (clients) clients.Add(writer);
        // Replies use this nick until the client sends NICK.
        string nick = "justinfan";
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                Console.WriteLine("[IRC] > " + line);
                string[] words = line.Split(' ');
                string arg = words.Length > 1 ? words[1] : string.Empty;
                switch (words[0])
                {
                    case "NICK":
                        nick = arg;
                        Send(writer, $":tmi.twitch.tv 001 {nick} :Welcome, GLHF!");
                        break;
                    case "CAP" when arg == "REQ":
                        // Everything from the third word on is echoed back: `CAP REQ
                        // :twitch.tv/tags twitch.tv/commands` is acked with `:twitch.tv/tags
                        // twitch.tv/commands`.
                        Send(writer, ":tmi.twitch.tv CAP * ACK " + string.Join(" ", words, 2, words.Length - 2));
                        break;
                    case "JOIN":
                        Send(writer, $":{nick}!{nick}@{nick}.tmi.twitch.tv JOIN {arg}");
                        break;
                    case "PING":
                        // Keeps all text after PING, so `PING :tmi.twitch.tv` is answered with
                        // `PONG :tmi.twitch.tv`.
                        Send(writer, "PONG" + line.Substring(4));
                        break;
                }
            }
        }
        catch (IOException)
        {
            // the client went away
        }
        // Reached both when the stream ends and after an IOException, so a finished client is no
        // longer broadcast to.
        lock (clients) clients.Remove(writer);
        tcp.Close();
    }

    private static void Send(StreamWriter writer, string line)
    {
        // The lock stops a broadcast from the console thread and a reply from the client's thread
        // from mixing within one line. A write to a client that has gone away fails quietly.
        lock (writer)
        {
            try { writer.WriteLine(line); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
