/*
 * Drives the plugin's settings through scripted runs and direct component setups, and checks where
 * the chat window sits and how the settings page behaves. The ExampleRun.Run tests feed a list of
 * commands to a run and read back the text it prints. `show MARKn` commands split that text into
 * stretches that Part picks out. They then check the config files written to the run's directory.
 * The other tests build one ChatWindow or settings field by hand after EngineHost.Reset, so state
 * set up by earlier tests does not carry over.
 */
using System;
using System.Reflection;
using BepInEx;
using MenuLib;
using MenuLib.MonoBehaviors;
using TwitchChat.Integration;
using TwitchChat.Rendering.UI;
using UnityEngine;
using Xunit;
using ApiConfig = TwitchChatAPI.ConfigManager;

namespace TwitchChat.Tests;

public class SettingsTests
{
    // The text printed between two `show MARKn` commands (each prints "[show] MARKn: not found").
    private static string Part(string output, int n) =>
        output.Split("[show] MARK")[n];

    [Fact]
    public void SettingsButtonJoinsTheColumnAndThePageMovesTheWindow()
    {
        // The window starts hidden, so until it is shown the container reports a height of 0.
        string dir = ExampleRun.NewConnectedConfigDir();
        ExampleRun.WriteConfig(dir, "TwitchChat.cfg", "[Chat Window]\nVisible = false\n");

        // The commands run in order: open settings, change position and size, change the channel,
        // switch the connection off and on, reset, and finally close the page with F11.
        string output = ExampleRun.Run(dir, "wait 1", "settings", "frames 2",
            "show Menu Button - Language", "show Button - Twitch Overlay", "show Menu Button - Back",
            "ui click Twitch Overlay", "frames 2", "screen", "show MARK1",
            "ui pick Position Preset Top-left", "ui slide Width 500", "ui slide Height 200", "frames 2", "show ChatWindowContainer",
            "ui type Channel otherchan", "wait 1", "screen", "show MARK2",
            "ui toggle Enabled", "frames 2", "screen", "show MARK3",
            "ui toggle Enabled", "wait 1", "screen", "show ChatWindowContainer", "show MARK4",
            "ui click Reset to Default Settings", "frames 2", "screen", "show ChatWindowContainer", "show MARK5",
            "frames 15", "press F11", "frames 2", "screen");

        string column = Part(output, 0);
        // The overlay button is placed between Language and Back: Language moves up to y 20, and
        // the new button takes y -20 and links up to Language and down to Back.
        Assert.Contains("navigation = Explicit (up Menu Button - Gamepad, down Button - Twitch Overlay)", column);
        Assert.Contains("localPosition = (0, 20, 0)", column);
        Assert.Contains("navigation = Explicit (up Menu Button - Language, down Menu Button - Back)", column);
        Assert.Contains("localPosition = (0, -20, 0)", column);
        Assert.Contains("originalButtonPosition = (0, -20, 0)", column);
        Assert.Contains("navigation = Explicit (up Button - Twitch Overlay, down none)", column);
        Assert.Contains("[Menu] open Menu Page - Twitch Chat Settings", column);
        foreach (string section in new[] { "Window Settings", "Message Settings", "Chat Display", "TTS", "Key Bindings", "Debug Settings" })
            Assert.Contains($"/Label - {section}/Label: {section}", column);
        Assert.Contains("Connection Status:   <color=#00FF00>Connected</color>", column);

        // With Top-left and a buffer of 40, x is 40 + 500/2 = 290 and y is -(40 + 0/2) = -40,
        // because the hidden window has height 0.
        Assert.Contains("sizeDelta = (500, 0), anchoredPosition = (290, -40)", Part(output, 1));
        Assert.Contains("ToggleKeyLabel: [F11] Channel: otherchan", Part(output, 1));
        Assert.Contains("Connection Status:   Disconnected", Part(output, 2));
        Assert.Contains("ToggleKeyLabel: [F11] Connect to Twitch", Part(output, 2));
        Assert.Contains("ToggleKeyLabel: [F11] Channel: otherchan", Part(output, 3));
        // Once the height shows as 200, y becomes -(40 + 200/2) = -140, while x stays 290.
        Assert.Contains("sizeDelta = (500, 200), anchoredPosition = (290, -140)", Part(output, 3));
        Assert.Contains("Slider - Width/Value: 444", Part(output, 4));
        // After the reset, the default width is 444, so x is -(40 + 444/2) = -262 from the right
        // edge, and y is 0 at the vertical middle.
        Assert.Contains("sizeDelta = (444, 300), anchoredPosition = (-262, 0)", Part(output, 4));
        Assert.Contains("[Menu] close Menu Page - Twitch Chat Settings", Part(output, 5));
        Assert.DoesNotContain("Twitch Chat Settings/Header", Part(output, 5));
        // The channel is saved in the API's own config file, and the size is saved in the plugin's
        // file.
        Assert.Contains("Channel = otherchan", ExampleRun.ReadConfig(dir, "TwitchChatAPI.cfg"));
        Assert.Contains("Width = 444", ExampleRun.ReadConfig(dir, "TwitchChat.cfg"));
    }

    [Fact]
    public void KeyButtonTakesTheNextAllowedKeyWhichThenOpensThePageUntilTheMapComesOut()
    {
        string dir = ExampleRun.NewConfigDir();

        // Escape, Return, Space, Tab and both mouse buttons are pressed while the key button
        // waits, and the label must still read "Press any key..." afterwards.
        string output = ExampleRun.Run(dir, "frames 30", "press F11", "frames 2", "ui click SettingsMenu: F11",
            "press Escape", "press Return", "press Space", "press Tab", "click", "press Mouse1", "frames 2", "screen", "show MARK1",
            "press F8", "frames 15", "press F11", "frames 2", "screen", "show MARK2",
            "scene Level", "wait 0.5", "press F8", "frames 2", "map on", "frames 2");

        Assert.Contains("SettingsMenu: F11/Label: SettingsMenu: Press any key...", Part(output, 0));
        Assert.Contains("SettingsMenu: F11/Label: SettingsMenu: F8", Part(output, 1));
        Assert.Contains("ToggleKeyLabel: [F8] Connect to Twitch", Part(output, 1));
        // The keys that are rejected must not close the page, and neither may F11 once F8 has
        // replaced it.
        Assert.DoesNotContain("[Menu] close", Part(output, 0) + Part(output, 1));
        string level = Part(output, 2);
        // Each IndexOf starts where the previous match was found, so the page must open, then the
        // map must appear, then the page must close, in that order.
        Assert.True(level.IndexOf("[Menu] open Menu Page - Twitch Chat Settings", StringComparison.Ordinal) is >= 0 and var open
            && level.IndexOf("[Map] active True", open, StringComparison.Ordinal) is >= 0 and var map
            && level.IndexOf("[Menu] close Menu Page - Twitch Chat Settings", map, StringComparison.Ordinal) >= 0, level);
        Assert.Contains("SettingsMenu = F8", ExampleRun.ReadConfig(dir, "TwitchChat.cfg"));
    }

    [Fact]
    public void ManualPositioningFollowsTheMouseOnScreenUntilAClick()
    {
        string dir = ExampleRun.NewConfigDir();

        string output = ExampleRun.Run(dir, "wait 0.5", "mouse 480 540", "press F9", "frames 2", "screen", "show ChatWindowContainer",
            "mouse 1900 5", "frames 2", "show ChatWindowContainer", "show MARK1",
            "mouse 600 400", "click", "frames 2", "mouse 100 100", "frames 2", "screen", "show ChatWindowContainer");

        Assert.Contains("ToggleKeyLabel: [Click] to set position", Part(output, 0));
        Assert.Contains("anchoredPosition = (480, 540)", Part(output, 0));
        // The mouse at (1900, 5) is held inside the canvas: 1476 = 1920 - 444, and y cannot go
        // below the 30-unit label strip.
        Assert.Contains("anchoredPosition = (1476, 30)", Part(output, 0));
        Assert.Contains("ToggleKeyLabel: [F11] Connect to Twitch", Part(output, 1));
        // After the click, moving the mouse to (100, 100) leaves the window at the clicked spot.
        Assert.Contains("anchoredPosition = (600, 400)", Part(output, 1));
        string config = ExampleRun.ReadConfig(dir, "TwitchChat.cfg");
        Assert.Contains("Preset = Manual", config);
        Assert.Contains("Manual Position = 600, 400", config);
    }

    /// <summary>
    /// Builds a 400 by 300 window with a buffer of 10 on a fresh config and canvas, then runs one
    /// frame so that it finishes initializing.
    /// </summary>
    private static ChatWindow NewWindow()
    {
        EngineHost.Reset();
        Paths.ConfigPath = ExampleRun.NewConfigDir();
        ConfigManager.Configure(new GameObject("ConfigHost").AddComponent<ConfigHostPlugin>());
        ConfigManager.Width = 400;
        ConfigManager.Height = 300;
        ConfigManager.Buffer = 10;
        GameObject windowObject = new("TwitchChatWindow");
        windowObject.transform.SetParent(ChatCanvas.Create().transform, false);
        ChatWindow window = windowObject.AddComponent<ChatWindow>();
        EngineHost.RunFrame();
        Assert.True(window.isInitialized);
        return window;
    }

    /// <summary>
    /// TopLeft gives (10 + 400/2, -(10 + 300/2)) = (210, -160). A hidden window has height 0, so
    /// BottomLeft gives y = 10 + 0/2 = 10.
    /// </summary>
    [Theory]
    [InlineData(ConfigManager.PositionPreset.TopLeft, true, 0, 1, 210, -160, 300)]
    [InlineData(ConfigManager.PositionPreset.MiddleRight, true, 1, 0.5f, -210, 0, 300)]
    [InlineData(ConfigManager.PositionPreset.BottomRight, true, 1, 0, -210, 160, 300)]
    [InlineData(ConfigManager.PositionPreset.BottomLeft, false, 0, 0, 210, 10, 0)]
    public void PresetPutsTheWindowBufferPlusHalfItsSizeInsideItsCorner(ConfigManager.PositionPreset preset, bool visible,
        float anchorX, float anchorY, float x, float y, float height)
    {
        ChatWindow window = NewWindow();
        ConfigManager.ChatWindowVisible = visible;
        ConfigManager.Preset = preset;

        Assert.Equal(new Vector2(anchorX, anchorY), window.containerRect.anchorMin);
        Assert.Equal(new Vector2(x, y), window.containerRect.anchoredPosition);
        Assert.Equal(new Vector2(400, height), window.containerRect.sizeDelta);
    }

    [Fact]
    public void ManualPositionIsClampedIntoTheCanvasAboveTheLabelStrip()
    {
        ChatWindow window = NewWindow();
        ConfigManager.Preset = ConfigManager.PositionPreset.Manual;
        Vector2 At(Vector2 position)
        {
            ConfigManager.ManualPosition = position;
            return window.containerRect.anchoredPosition;
        }

        // 1520 = 1920 - 400 and 780 = 1080 - 300, so the window's far edges stop at the canvas
        // edges.
        Assert.Equal(new Vector2(100, 200), At(new Vector2(100, 200)));
        Assert.Equal(new Vector2(1520, 780), At(new Vector2(1900, 1070)));
        // With labels on, the lowest allowed y is 30. With labels off, it drops to 0.
        Assert.Equal(new Vector2(0, 30), At(new Vector2(-50, 5)));
        ConfigManager.ShowLabels = false;
        Assert.Equal(new Vector2(0, 0), At(new Vector2(-50, -6)));
        ConfigManager.Width = 2500;
        ConfigManager.Height = 1200;
        // A window larger than the canvas is pinned at (0, 0).
        Assert.Equal(new Vector2(0, 0), At(new Vector2(900, 500)));
        RectTransform unsized = (RectTransform)new GameObject("Unsized", typeof(RectTransform)).transform;
        unsized.sizeDelta = Vector2.zero;
        // Under a parent with zero size, no clamping happens and the position is kept as given.
        window.containerRect.SetParent(unsized, false);
        Assert.Equal(new Vector2(-50, 5), At(new Vector2(-50, 5)));
    }

    [Fact]
    public void ChannelFieldCommitsAChangedTrimmedNameWhenLeftAndClearsOnEmpty()
    {
        EngineHost.Reset();
        Paths.ConfigPath = ExampleRun.NewConfigDir();
        ExampleRun.WriteConfig(Paths.ConfigPath, "TwitchChatAPI.cfg", "[Twitch Chat]\nEnabled = false\nChannel = somechannel\n");
        new GameObject("TwitchChatAPI").AddComponent<TwitchChatAPI.TwitchChatAPIPlugin>();
        REPOInputField field = MenuAPI.CreateREPOInputField("Channel", null, new GameObject("Page", typeof(RectTransform)).transform,
            Vector2.zero, false, "", "fieldchan");
        // Sets the settings menu's private static field through reflection, so that
        // SettingsMenu.Update works on this field.
        typeof(SettingsMenu).GetField("channelNameInputField", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, field);
        // While the field has focus, the config must not change. Only the Update after focus is
        // lost may commit the text.
        void Edit(string text)
        {
            string before = ApiConfig.TwitchChat_Channel.Value;
            field.inputStringSystem.SetFocus(true);
            SettingsMenu.Update();
            field.inputStringSystem.SetValue(text);
            SettingsMenu.Update();
            Assert.Equal(before, ApiConfig.TwitchChat_Channel.Value);
            field.inputStringSystem.SetFocus(false);
            SettingsMenu.Update();
        }

        // The trimmed text matches the field's starting text "fieldchan", so nothing is committed
        // and "somechannel" stays.
        Edit(" fieldchan ");
        Assert.Equal("somechannel", ApiConfig.TwitchChat_Channel.Value);
        Edit(" otherchan ");
        Assert.Equal("otherchan", ApiConfig.TwitchChat_Channel.Value);
        // Text made only of spaces trims to empty and clears the channel.
        Edit("  ");
        Assert.Equal("", ApiConfig.TwitchChat_Channel.Value);
    }
}
