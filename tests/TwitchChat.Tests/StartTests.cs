/*
 * Starts the plugin in scripted runs and checks the config file it leaves behind: that the file
 * holds exactly the expected entries, and that saved values survive a restart while an obsolete
 * entry is removed.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TwitchChat.Tests;

public class StartTests
{
    private static readonly string[] BoundKeys =
    [
        "FontSize", "Opacity", "Preset", "Manual Position", "Width", "Height", "Buffer", "SettingsMenu", "ManualPosition",
        "ChatMonitor", "Show Chat On", "Visible", "Show Labels", "Background Opacity", "Message TTL", "Visual Filter",
        "Enable Logger", "Show Telemetry UI", "Channel Points TTS", "Subscriber TTS", "Chat Commands", "Require Channel Points",
        "SE Command Enabled", "Revive Command Enabled", "Twitch Command Cooldown Seconds",
    ];

    [Fact]
    public void PluginStartsWithItsWindowAndWritesEveryEntry()
    {
        string dir = ExampleRun.NewConfigDir();
        string output = ExampleRun.Run(dir, "wait 1", "screen");

        Assert.Contains("[F11] Connect to Twitch", output);
        string config = ExampleRun.ReadConfig(dir, "TwitchChat.cfg");
        // Takes the key of each "key = value" line, skipping comment lines (#) and section headers
        // ([). Both lists are sorted before comparing, so entries may appear in any order, but no
        // key may be missing or extra.
        var keys = Regex.Matches(config, @"^([^#\[=\r\n][^=\r\n]*?) = ", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(BoundKeys.OrderBy(k => k), keys.OrderBy(k => k));
    }

    [Fact]
    public void StartDropsTheObsoleteChannelAndKeepsSavedValues()
    {
        string dir = ExampleRun.NewConfigDir();
        // The old Channel entry under [Twitch Connection] must be removed, while Width = 500 stays
        // and is applied to the window.
        ExampleRun.WriteConfig(dir, "TwitchChat.cfg", "[Twitch Connection]\nChannel = oldchannel\n\n[Dimensions]\nWidth = 500\n\n[Logger]\nEnable Logger = true\n");

        string output = ExampleRun.Run(dir, "wait 1", "show ChatWindowContainer");

        Assert.Contains("Twitch Chat Window initialized successfully!!", output);
        string config = ExampleRun.ReadConfig(dir, "TwitchChat.cfg");
        Assert.DoesNotContain("oldchannel", config);
        Assert.Matches(@"(?m)^Width = 500\r?$", config);
        Assert.Contains("sizeDelta = (500, 300)", output);
    }
}
