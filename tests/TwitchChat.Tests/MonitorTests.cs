/*
 * Tests the chat monitor on the map tool, both through scripted runs of the example game and
 * through direct engine calls. Scripts press keys, wait, inject IRC lines and network events, and
 * dump the screen. The output is then searched for label text, monitor paths, light colours and
 * logged Photon events. The static curve and the filter for incoming monitor events are also
 * tested alone, on a hand-built player, tool and light.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using Photon.Pun;
using TwitchChat.Integration;
using UnityEngine;
using Xunit;

namespace TwitchChat.Tests;

public class MonitorTests
{
    /// <summary>
    /// Prefixes of the dumped key-label line and of the monitor's UI paths.
    /// </summary>
    private const string Label = "Display/Twitch Chat Key Label: ";
    private const string Monitor = "[rt TwitchChatMonitor] TwitchChatMonitorView/Canvas/Safe Area/";

    [Fact]
    public void KeySwitchesTheToolScreenToMirroredChatAndBack()
    {
        string dir = ExampleRun.NewConnectedConfigDir();

        // The script takes four screens: after the first switch, after a chat message, after
        // switching back, and with chat set to show on screen.
        string output = ExampleRun.Run(dir, "scene Level", "wait 1", "map on",
            "press C", "frames 4", "show Twitch Chat Key Label", "frames 2", "show Twitch Chat Key Label",
            "wait 0.2", "press C", "wait 0.1", "screen",
            "irc :ann!ann@ann.tmi.twitch.tv PRIVMSG #somechannel :hello map", "wait 0.3", "show Display", "screen",
            "press C", "wait 0.3", "show Display", "screen",
            "map off", "press F11", "wait 0.1", "ui pick Show Chat On Screen", "map on", "wait 0.1", "press C", "wait 0.3", "show Display", "screen");

        // Each part holds the output up to one screen dump.
        var parts = output.Split("[screen] end");
        // The label flips at the switch's half-way point (0.0875 s): still the map after 5 frames, chat after 7.
        Assert.Equal(["[C] VIEW CHAT", "[C] VIEW MAP"], Regex.Matches(parts[0], "text = \"([^\"]*)\"").Select(m => m.Groups[1].Value));
        // The second press, 0.32 s after the first, is ignored: chat still shows.
        Assert.Contains(Label + "[C] VIEW MAP", parts[0]);
        // The header shows the connected channel, and the empty-chat text shows until a message
        // arrives.
        Assert.Contains(Monitor + "Header/Label: <color=#ff4d4d>●</color> twitch.tv/<noparse>somechannel</noparse>", parts[0]);
        Assert.Contains(Monitor + "Viewport/Empty: Waiting for chat...", parts[0]);
        Assert.Contains(Monitor + "Viewport/Messages/MessageContainer/Text: <color=#FFFFFF><noparse>ann</noparse></color>: <noparse>hello</noparse>", parts[1]);
        Assert.DoesNotContain("Waiting for chat", parts[1]);
        // The mesh uses the monitor material only while chat is on the tool.
        Assert.Contains("MeshRenderer: sharedMaterial = Material(Twitch Chat Monitor)", parts[1]);
        Assert.DoesNotContain("Twitch Chat Monitor", parts[2]);
        Assert.Contains(Label + "[C] VIEW CHAT", parts[2]);
        // Show Chat On = Screen: the key does nothing and the label hides.
        Assert.DoesNotContain("Twitch Chat Monitor", parts[3]);
        Assert.DoesNotContain(Label, parts[3]);
        // Every logged change to the map's active state, in order.
        Assert.Equal(["True", "False", "True", "False", "True"], Regex.Matches(output, @"\[Map\] active (\w+)").Select(m => m.Groups[1].Value));
    }

    [Fact]
    public void SwitchesReachOthersAndTheirEventLightsTheSendersTool()
    {
        // This config is not connected, so the header must offer the connect key.
        string dir = ExampleRun.NewConfigDir();

        // The script hosts a room, switches to chat, then puts the tool away and brings it back
        // before switching again. It then feeds an event from actor 2 that switches that player's
        // tool.
        string output = ExampleRun.Run(dir, "scene Level", "room host", "map on", "wait 0.1", "press C", "wait 0.4", "screen", "show Display Light",
            "map off", "wait 0.1", "map on", "wait 0.1", "press C",
            "event 2 177 TwitchChat.ChatMonitor True", "wait 0.4", "show Display Light");

        Assert.Contains(Monitor + "Header/Label: <color=#9a9a9a>●</color> Not connected  <size=75%><color=#d8d0e8>[F11] to connect</color></size>", output);
        // Every local switch is sent to the other players under event 177 with a flag, in this
        // order.
        Assert.Equal(["True", "True", "False"], Regex.Matches(output, @"\[Photon\] RaiseEvent 177 to Others: TwitchChat.ChatMonitor, (\w+)").Select(m => m.Groups[1].Value));
        var lights = Regex.Matches(output, @"Player (\w+)/.*/Display Light .*\n.*\n\[show\]   UnityEngine.Light: color = (RGBA\([^)]*\))")
            .Select(m => m.Groups[1].Value + " " + m.Groups[2].Value);
        // The two light colours as the dump prints them: one while chat shows, one for the map.
        const string Neon = "RGBA(0.72, 0.120000005, 1, 1)", Map = "RGBA(0.3, 0.9, 0.6, 1)";
        // At the first show only the host's tool is on chat. After the event from actor 2, that
        // player's light turns to the chat colour and the host's shows the map.
        Assert.Equal(["Host " + Neon, "Carl " + Map, "Host " + Map, "Carl " + Neon], lights);
    }

    [Fact]
    public void MessageStillLoadingWhenTheToolIsPutAwayLoadsWhenItComesBack()
    {
        using var web = new ImageTests.Server();
        const string Kappa = "static-cdn.jtvnw.net/emoticons/v2/25/default/dark/1.0";
        web.Files[Kappa] = ImageTests.Png(20, 0, 255, 0);
        // The image answer is held back 1 s, so the download is still running when the tool is put
        // away 0.2 s after the message.
        web.DelaysInMs[Kappa] = 1000;
        string dir = ExampleRun.NewConnectedConfigDir();

        string output = ExampleRun.Run(dir, new Dictionary<string, string> { ["WEB_MIRROR"] = web.Url },
            "scene Level", "wait 1", "map on", "press C", "wait 0.3",
            "irc @emotes=25:0-4 :ann!ann@ann.tmi.twitch.tv PRIVMSG #somechannel :Kappa", "wait 0.2", "map off", "wait 1.5",
            "map on", "wait 0.1", "screen");

        // After the tool comes back, the message shows the loaded sprite.
        Assert.Contains(Monitor + "Viewport/Messages/MessageContainer/Text: <color=#FFFFFF><noparse>ann</noparse></color>: <size=200%><sprite name=\"twitch-25\"> (ok)", output);
    }

    [Theory]
    [InlineData(-0.5f, 0f)]
    [InlineData(0.25f, 0.5f)]
    [InlineData(0.5f, 1f)]
    [InlineData(1.5f, 0f)]
    public void StaticRisesToFullAtHalfWayAndIsNoneOutside(float progress, float expected)
    {
        // Compared to four decimals: 0.25 gives 0.5, half-way gives 1, and values outside the
        // range give 0.
        Assert.Equal(expected, ChatMonitor.StaticAt(progress), 4);
    }

    [Theory]
    [InlineData(true, 2, 177, new object[] { "TwitchChat.ChatMonitor", true })]
    [InlineData(false, 3, 177, new object[] { "TwitchChat.ChatMonitor", true })]
    [InlineData(false, 2, 178, new object[] { "TwitchChat.ChatMonitor", true })]
    [InlineData(false, 2, 177, new object[] { "TwitchChat.ChatMonitor" })]
    [InlineData(false, 2, 177, new object[] { "Other", true })]
    [InlineData(false, 2, 177, new object[] { "TwitchChat.ChatMonitor", "True" })]
    public void OnlyTheMonitorEventLightsTheSendersTool(bool lights, int sender, byte code, object[] data)
    {
        EngineHost.Reset();
        MapToolController.instance = null;
        var player = new GameObject("Player");
        // The player's view belongs to actor 2, so only events from sender 2 should reach its
        // light.
        player.AddComponent<PhotonView>().OwnerActorNr = 2;
        var tool = new GameObject("Map Tool").AddComponent<MapToolController>();
        tool.transform.SetParent(player.transform, false);
        // The light sits under the tool's display spring, which is where the monitor looks for it.
        tool.displaySpringTransform = new GameObject("Display Spring").transform;
        tool.displaySpringTransform.SetParent(tool.transform, false);
        var light = new GameObject("Display Light").AddComponent<Light>();
        light.transform.SetParent(tool.displaySpringTransform, false);
        light.color = Color.green;
        var monitor = new GameObject("Monitor").AddComponent<ChatMonitor>();
        try
        {
            // Hands the event straight to the networking client, as if it had been received.
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Sender = sender, Code = code, CustomData = data });
            // Twenty frames give the light time to change.
            for (int i = 0; i < 20; i++) EngineHost.RunFrame();

            Assert.Equal(lights, !light.color.Equals(Color.green));
        }
        finally
        {
            // The monitor is destroyed and a frame is run, so it is gone before the next test.
            Object.Destroy(monitor.gameObject);
            EngineHost.RunFrame();
        }
    }
}
