/*
 * Checks that resetting the configuration puts every entry of the plugin's config back to its
 * default, raises the combined change event once, and writes the file only after all values are
 * restored. A bare plugin hosts the config in a fresh directory, so ConfigManager binds its
 * entries to that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using TwitchChat.Integration;
using UnityEngine;
using Xunit;

namespace TwitchChat.Tests;

/// <summary>
/// Only a host for the config: under BepInEx its GUID names the config file, so the file read below
/// is TwitchChat.cfg.
/// </summary>
[BepInPlugin("TwitchChat", "TwitchChat", "0")]
public class ConfigHostPlugin : BaseUnityPlugin
{
}

public class ConfigManagerTests
{
    [Fact]
    public void ResetRestoresEveryDefaultSignalsOnceAndSavesAtTheEnd()
    {
        // The config path must be set before the component is added, because the plugin creates
        // its config file when it is constructed.
        EngineHost.Reset();
        Paths.ConfigPath = ExampleRun.NewConfigDir();
        var plugin = new GameObject("ConfigHost").AddComponent<ConfigHostPlugin>();
        ConfigManager.Configure(plugin);
        // Six settings are moved off their defaults so the reset has something to restore.
        ConfigManager.Width = 500;
        ConfigManager.Preset = ConfigManager.PositionPreset.Manual;
        ConfigManager.ManualPosition = new Vector2(10, 20);
        ConfigManager.SettingsMenuKey = KeyCode.F5;
        ConfigManager.Look = ConfigManager.ChatLook.GameFilter;
        ConfigManager.ShowLabels = false;

        string file = Path.Combine(Paths.ConfigPath, "TwitchChat.cfg");
        var fileDuringReset = new List<string>();
        int changes = 0;
        // Snapshots the file when the labels event fires. If it still holds the old width then,
        // values are not saved one by one during the reset.
        Action onLabels = () => fileDuringReset.Add(File.ReadAllText(file));
        Action onAny = () => changes++;
        ConfigManager.OnShowLabelsChanged += onLabels;
        ConfigManager.OnAnyConfigChanged += onAny;
        try
        {
            ConfigManager.ResetDefaultValues();
        }
        finally
        {
            // The events are static, so handlers left subscribed would fire in later tests.
            ConfigManager.OnShowLabelsChanged -= onLabels;
            ConfigManager.OnAnyConfigChanged -= onAny;
        }

        foreach (var (definition, entry) in plugin.Config)
            Assert.True(Equals(entry.DefaultValue, entry.BoxedValue), definition.Key);
        // One combined event for the whole reset, a single labels event that still saw width 500
        // on disk, 444 on disk afterwards, and auto-save switched back on.
        Assert.Equal(1, changes);
        Assert.Contains("Width = 500", Assert.Single(fileDuringReset));
        Assert.Contains("Width = 444", File.ReadAllText(file));
        Assert.True(plugin.Config.SaveOnConfigSet);
    }
}
