/*
 * Checks commands, speech and channel control. RunExample drives a scripted session of IRC, scene,
 * room and wait steps and matches its log by tags such as [MissionUI], [Enemies], [ChatManager]
 * and [IRC]. In-process tests build a level by hand through Level or Setup and read Console output
 * through Captured. StartApi binds TwitchChatAPI to a fresh config, and tests then read its
 * connection state and config file. Engine, config and API state is static, so each test resets
 * what it uses first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Photon.Pun;
using TwitchChat.Commands;
using TwitchChat.Commands.Game.Utils;
using TwitchChat.Commands.Twitch;
using TwitchChat.Core;
using TwitchChat.Integration;
using TwitchChatAPI;
using TwitchChatAPI.Enums;
using UnityEngine;
using Xunit;
using ConfigManager = TwitchChat.Integration.ConfigManager;

namespace TwitchChat.Tests;

public class CommandTests
{
    /// <summary>
    /// Extra tags must begin with ';', as in ";custom-reward-id=r1". The sender login is always v.
    /// </summary>
    private static string Chat(string text, string name = "Ann", string tags = "") =>
        $"irc @display-name={name}{tags} :v!v@v.tmi.twitch.tv PRIVMSG #somechannel :{text}";

    /// <summary>
    /// Writes TwitchChat.cfg into a config dir set to join somechannel, and prefixes every script
    /// with half a second of waiting.
    /// </summary>
    private static string RunExample(string chatConfig, params string[] commands)
    {
        string dir = ExampleRun.NewConnectedConfigDir();
        ExampleRun.WriteConfig(dir, "TwitchChat.cfg", chatConfig);
        return ExampleRun.Run(dir, ["wait 0.5", .. commands]);
    }

    /// <summary>
    /// As a client, or before scene Level, nothing happens. As host, plain !se, "shadow child"
    /// (spawned as Thin Man) and "tick" spawn, while "thin man" and "nothing" are not found. Only
    /// one of the later !rez and !revive revives Bob. Enemies appear only after the two-second
    /// mark, all at (4, 0, 7), and the first, random one is Thin Man or Ceiling Eye.
    /// </summary>
    [Fact]
    public void ViewersSpawnAndReviveOnlyInALevelAsHostOrAlone()
    {
        string output = RunExample("", Chat("!se"), Chat("!revive"), "wait 0.3", "scene Level", "room client", Chat("!se"),
            Chat("!rez"), "wait 0.3", "show before host", "room host", Chat("!se"), Chat("!se shadow child"),
            Chat("!se thin man"), Chat("!se nothing"), Chat("!se tick"), Chat("!rez"), "wait 0.3", Chat("!revive"),
            "wait 2", "show at two seconds", "wait 1.5");

        string beforeHost = output[..output.IndexOf("[show] before host", StringComparison.Ordinal)];
        Assert.DoesNotContain("[MissionUI]", beforeHost);
        Assert.DoesNotContain("[PlayerAvatar]", beforeHost);
        string[] mission = Regex.Matches(output, @"\[MissionUI\] (.*)").Select(m => m.Groups[1].Value.TrimEnd()).ToArray();
        Assert.Equal(["Ann spawned an enemy... Run...!", "Ann spawned an enemy... Run...!", "Could not find that enemy!",
            "Could not find that enemy!", "Ann spawned an enemy... Run...!", "Bob was revived by Ann!"], mission);
        Assert.Single(Regex.Matches(output, @"\[PlayerAvatar\] Bob revived"));
        Assert.DoesNotContain("[Enemies]", output[..output.IndexOf("[show] at two seconds", StringComparison.Ordinal)]);
        var spawned = Regex.Matches(output, @"\[Enemies\] spawned Enemy - (.*) at \(4, 0, 7\)").Select(m => m.Groups[1].Value.TrimEnd()).ToList();
        Assert.Equal(3, spawned.Count);
        Assert.Contains(spawned[0], new[] { "Thin Man", "Ceiling Eye" });
        Assert.Equal(["Thin Man", "Tick"], spawned.Skip(1));
    }

    /// <summary>
    /// Pat has no reward, so Require Channel Points ignores him, and revive is disabled. Ann's !se
    /// runs, which starts the 60 s cooldown. Cy's !se, although from another user, is then blocked.
    /// Channel Points TTS is off, so nothing is spoken.
    /// </summary>
    [Fact]
    public void ConfigFileGatesCommandsAndSpeech()
    {
        string output = RunExample("[Twitch Connection]\nRequire Channel Points = true\nChannel Points TTS = false\n\n" +
            "[Commands]\nRevive Command Enabled = false\nTwitch Command Cooldown Seconds = 60\n",
            "scene Level", Chat("!se", "Pat"), Chat("!revive", "Ann", ";custom-reward-id=r1"), Chat("!se", "Ann", ";custom-reward-id=r1"),
            Chat("!se", "Cy", ";custom-reward-id=r1"), "wait 0.3");

        Assert.Equal("Ann spawned an enemy... Run...!", Assert.Single(Regex.Matches(output, @"\[MissionUI\] (.*)")).Groups[1].Value.TrimEnd());
        Assert.DoesNotContain("[ChatManager]", output);
    }

    /// <summary>
    /// The reward message is spoken without its slash; "/not spoken" has no reward and is not. The
    /// sub's "//great stream" is spoken without slashes. Switching channel from the console sends a
    /// second NICK and then JOIN #otherchannel.
    /// </summary>
    [Fact]
    public void RewardsAndSubsAreSpokenAndConsoleSwitchesChannel()
    {
        string output = RunExample("", "scene Level", Chat("/hello there", "Ann", ";custom-reward-id=r1"), Chat("/not spoken"),
            "irc @display-name=Sue;msg-id=sub :tmi.twitch.tv USERNOTICE #somechannel ://great stream", "wait 0.3",
            "console channel otherchannel", "wait 1", "screen");

        Assert.Equal(["Host says: hello there", "Host says: great stream"],
            Regex.Matches(output, @"\[ChatManager\] (.*)").Select(m => m.Groups[1].Value.TrimEnd()));
        Assert.Equal(2, Regex.Matches(output, @"\[IRC\] > NICK ").Count);
        Assert.Contains("[IRC] > JOIN #otherchannel", output);
        Assert.Contains("Channel: otherchannel", output);
    }

    /// <summary>
    /// The empty key is never limited, and rl-b is independent of rl-a. rl-a is accepted at t=0
    /// with 10 s, so it is rejected at 6 s. It is accepted at 11 s because the rejected call did
    /// not restart the count. Had it done so, 11 s would be only 5 s later.
    /// </summary>
    [Fact]
    public void RateLimiterKeepsACooldownPerKeyFromTheLastAcceptedRun()
    {
        EngineHost.Reset();
        Assert.True(CommandRateLimiter.TryConsume("rl-a", 0f));
        Assert.True(CommandRateLimiter.TryConsume("", 10f));
        Assert.True(CommandRateLimiter.TryConsume("", 10f));
        Assert.True(CommandRateLimiter.TryConsume("rl-a", 10f));
        Assert.True(CommandRateLimiter.TryConsume("rl-b", 10f));
        EngineHost.RunFrame(6f);
        Assert.False(CommandRateLimiter.TryConsume("rl-a", 10f));
        EngineHost.RunFrame(5f);
        Assert.True(CommandRateLimiter.TryConsume("rl-a", 10f));
        Assert.False(CommandRateLimiter.TryConsume("rl-a", 10f));
    }

    /// <summary>
    /// "shadow child" is a viewer name for Thin Man. "thin man" fails because that game name has a
    /// listed viewer name, while the unlisted Big Bird matches its game name. Group setups never
    /// match. The 3.5 s frame lets the delayed spawn happen.
    /// </summary>
    [Theory]
    [InlineData("shadow child", "Thin Man")]
    [InlineData("thin man", null)]
    [InlineData("big bird", "Big Bird")]
    [InlineData("gnome", null)]
    public void EnemyNamesMatchViewerNamesFirstAndGameNamesOnlyWhenUnlisted(string request, string expected)
    {
        string output = Captured(() =>
        {
            Level("Enemy - Thin Man", "Enemy Group - Gnome", "Enemy - Big Bird");
            EnemyUtil.SpawnEnemy(request, "Ann");
            EngineHost.RunFrame(3.5f);
        });

        Assert.Contains(expected == null ? "[MissionUI] Could not find that enemy!" : $"[Enemies] spawned Enemy - {expected} at", output);
        Assert.Equal(expected == null ? 0 : 1, Regex.Matches(output, @"\[Enemies\]").Count);
    }

    /// <summary>
    /// Only a group and the unlisted Big Bird exist, so nothing qualifies for a random spawn.
    /// </summary>
    [Fact]
    public void RandomSpawnPicksOnlyListedSingleEnemies()
    {
        string output = Captured(() =>
        {
            Level("Enemy Group - Gnome", "Enemy - Big Bird");
            EnemyUtil.SpawnRandomEnemy("Ann");
            EngineHost.RunFrame(3.5f);
        });

        Assert.Contains("[MissionUI] No enemies to spawn here!", output);
        Assert.DoesNotContain("[Enemies]", output);
    }

    /// <summary>
    /// With "!revive !se" and SE enabled, the spawn wins over the revive, which appears earlier in
    /// the text. With SE off, the revive runs. Commands off block everything even with a reward.
    /// Require-rewards blocks a message whose reward id is "" and lets r1 through.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, "", "!revive !se", "Ann spawned an enemy... Run...!")]
    [InlineData(true, false, false, "", "!revive !se", "Bob was revived by Ann!")]
    [InlineData(false, false, true, "r1", "!se", null)]
    [InlineData(true, true, true, "", "!se", null)]
    [InlineData(true, true, true, "r1", "!se", "Ann spawned an enemy... Run...!")]
    public void ProcessorRunsTheFirstEnabledMatchAllowedBySettings(bool commands, bool requireRewards, bool se, string rewardId, string text, string expected)
    {
        string output = Captured(() =>
        {
            Setup("");
            ConfigManager.ChatCommandsEnabled = commands;
            ConfigManager.RequireChannelPoints = requireRewards;
            ConfigManager.SECommandEnabled = se;
            TwitchCommandProcessor.ProcessCommand(Message(text, rewardId));
        });

        Assert.Equal(expected == null ? [] : [expected], Regex.Matches(output, @"\[MissionUI\] (.*)").Select(m => m.Groups[1].Value.TrimEnd()));
    }

    /// <summary>
    /// ChatCommandsEnabled is off in every case, so speech does not depend on it. A reward is
    /// spoken only when ChannelPointsTTS is on, and a sub notice only when SubscriberTTS is on. A
    /// plain message with reward id "" is never spoken, despite its msg-id=sub tag.
    /// </summary>
    [Theory]
    [InlineData("r1", false, true, true, "hi there")]
    [InlineData("r1", false, false, true, null)]
    [InlineData("", true, true, true, "hi there")]
    [InlineData("", true, true, false, null)]
    [InlineData("", false, true, true, null)]
    public void RewardsAndSubsAreSpokenWithoutSlashesEvenWhenCommandsAreOff(string rewardId, bool sub, bool rewardTts, bool subTts, string spoken)
    {
        string output = Captured(() =>
        {
            Setup("");
            ConfigManager.ChatCommandsEnabled = false;
            ConfigManager.ChannelPointsTTS = rewardTts;
            ConfigManager.SubscriberTTS = subTts;
            var tags = new Dictionary<string, string> { ["display-name"] = "Ann", ["custom-reward-id"] = rewardId, ["msg-id"] = "sub" };
            TwitchCommandProcessor.ProcessCommand(sub ? TwitchChatMessage.CreateNotice(tags, " //hi there", "ann", "c") : new TwitchChatMessage(tags, "//hi there", "ann", "c"));
        });

        Assert.Equal(spoken == null ? "" : $"[ChatManager] Host says: {spoken}", output.Trim());
    }

    /// <summary>
    /// "hello" matches nothing and starts no cooldown, so the first !revive revives Bob. Bob is
    /// then marked dead again, and the second !revive falls in the 60 s cooldown and leaves him
    /// dead. !se still runs, because each command keeps its own cooldown.
    /// </summary>
    [Fact]
    public void CooldownStartsOnlyAfterAMatchAndIsKeptPerCommand()
    {
        PlayerAvatar bob = null;
        string output = Captured(() =>
        {
            bob = Setup("[Commands]\nTwitch Command Cooldown Seconds = 60\n");
            TwitchCommandProcessor.ProcessCommand(Message("hello", ""));
            TwitchCommandProcessor.ProcessCommand(Message("!revive", ""));
            bob.deadSet = true;
            TwitchCommandProcessor.ProcessCommand(Message("!revive", ""));
            TwitchCommandProcessor.ProcessCommand(Message("!se", ""));
        });

        Assert.Single(Regex.Matches(output, "was revived by"));
        Assert.True(bob.deadSet);
        Assert.Contains("Ann spawned an enemy", output);
    }

    /// <summary>
    /// When enabled, switching to the current channel reconnects, going Disconnected then
    /// Connecting. When disabled, there is no state change. Both times the channel and config keep
    /// somechannel. The finally block unhooks the handler and disconnects, so later tests see
    /// neither.
    /// </summary>
    [Theory]
    [InlineData(true, new[] { ConnectionState.Disconnected, ConnectionState.Connecting })]
    [InlineData(false, new ConnectionState[0])]
    public void SwitchingToTheCurrentChannelOnlyReconnects(bool enabled, ConnectionState[] states)
    {
        string file = StartApi(enabled, "somechannel");
        var seen = new List<ConnectionState>();
        Action<ConnectionState> record = seen.Add;
        API.OnConnectionStateChanged += record;
        try
        {
            TwitchConnection.SwitchChannel("somechannel");
        }
        finally
        {
            API.OnConnectionStateChanged -= record;
            API.Disconnect();
        }

        Assert.Equal(states, seen);
        Assert.Equal("somechannel", API.Channel);
        Assert.Contains("Channel = somechannel", File.ReadAllText(file));
    }

    /// <summary>
    /// SetEnabled acts on the API even when the setting already matches. With true it connects, and
    /// with false it disconnects, including after the manual Connect.
    /// </summary>
    [Fact]
    public void SetEnabledDrivesTheApiWhenTheSettingAlreadyMatches()
    {
        string file = StartApi(true, "");
        Assert.NotEqual(ConnectionState.Connecting, API.ConnectionState);
        TwitchConnection.SetEnabled(true);
        Assert.Equal(ConnectionState.Connecting, API.ConnectionState);
        TwitchConnection.SetEnabled(false);
        Assert.Equal(ConnectionState.Disconnected, API.ConnectionState);
        API.Connect("somechannel");
        TwitchConnection.SetEnabled(false);

        Assert.Equal(ConnectionState.Disconnected, API.ConnectionState);
        Assert.Contains("Enabled = false", File.ReadAllText(file));
    }

    /// <summary>
    /// The regex allows a '\r' so a CRLF file still shows an empty Channel line.
    /// </summary>
    [Fact]
    public void ClearChannelDisconnectsAndKeepsThePreference()
    {
        string file = StartApi(true, "somechannel");
        TwitchConnection.ClearChannel();

        Assert.Equal(ConnectionState.Disconnected, API.ConnectionState);
        Assert.Equal("", API.Channel);
        Assert.Matches(@"(?m)^Channel = \r?$", File.ReadAllText(file));
        Assert.Contains("Enabled = true", File.ReadAllText(file));
    }

    // TwitchChatAPI's plug-in bound to a fresh config; connections go to a closed loopback port.
    private static string StartApi(bool enabled, string channel)
    {
        EngineHost.Reset();
        // The API is static, so a connection left by an earlier test is closed first.
        API.Disconnect();
        Environment.SetEnvironmentVariable("TWITCH_CHAT_SERVER", "127.0.0.1:9");
        Paths.ConfigPath = ExampleRun.NewConfigDir();
        ExampleRun.WriteConfig(Paths.ConfigPath, "TwitchChatAPI.cfg", $"[Twitch Chat]\nEnabled = {enabled.ToString().ToLowerInvariant()}\nChannel = {channel}\n");
        new GameObject("API").AddComponent<TwitchChatAPIPlugin>();
        return Path.Combine(Paths.ConfigPath, "TwitchChatAPI.cfg");
    }

    private static TwitchChatMessage Message(string text, string rewardId) =>
        new(new Dictionary<string, string> { ["display-name"] = "Ann", ["custom-reward-id"] = rewardId }, text, "ann", "c");

    // The plug-in's settings from a fresh config file, and a level with host Host, dead Bob and a Thin Man setup; returns Bob.
    private static PlayerAvatar Setup(string chatConfig)
    {
        Level("Enemy - Thin Man");
        Paths.ConfigPath = ExampleRun.NewConfigDir();
        ExampleRun.WriteConfig(Paths.ConfigPath, "TwitchChat.cfg", chatConfig);
        ConfigManager.Configure(new GameObject("ConfigHost").AddComponent<ConfigHostPlugin>());
        // Index 1 is Bob, because Level adds the host first.
        return GameDirector.instance.PlayerList[1];
    }

    /// <summary>
    /// Resets the engine, marks a level running and leaves the player out of a room. It adds a
    /// Main-state director holding the host (as PlayerAvatar.instance) and a dead Bob with a death
    /// head, plus one EnemySetup per name. MissionUI and ChatManager are created so their output
    /// reaches the log.
    /// </summary>
    private static void Level(params string[] enemies)
    {
        EngineHost.Reset();
        SemiFunc.LevelRunning = true;
        PhotonNetwork.InRoom = false;
        var director = new GameObject("Game Director").AddComponent<GameDirector>();
        director.currentState = GameDirector.gameState.Main;
        PlayerAvatar.instance = new GameObject("Host").AddComponent<PlayerAvatar>();
        PlayerAvatar.instance.playerName = "Host";
        var bob = new GameObject("Bob").AddComponent<PlayerAvatar>();
        bob.playerName = "Bob";
        bob.deadSet = true;
        bob.playerDeathHead = new GameObject("Head").AddComponent<PlayerDeathHead>();
        director.PlayerList.AddRange([PlayerAvatar.instance, bob]);
        var enemyDirector = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        foreach (string name in enemies)
        {
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = name;
            enemyDirector.enemies.Add(setup);
        }
        new GameObject("Mission UI").AddComponent<MissionUI>();
        new GameObject("Chat Manager").AddComponent<ChatManager>();
    }

    /// <summary>
    /// Console.Out is restored and SemiFunc.LevelRunning cleared in finally, even if the action
    /// throws, so neither leaks into later tests.
    /// </summary>
    private static string Captured(Action action)
    {
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
            SemiFunc.LevelRunning = false;
        }
        return writer.ToString();
    }
}
