/*
 * Checks the telemetry panel and the Game Filter look in scripted runs, and checks mouse mapping
 * directly on hand-built camera and canvas objects. The run tests split or scan the printed output
 * and compare what the canvas and panel report in the menu, in a level and in another scene. The
 * last test sets up the overlay camera, HUD canvas and render texture image that ChatCanvas reads.
 * It runs frames, then moves the mouse through EngineHost and reads ChatCanvas.MouseFraction.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using TwitchChat.Integration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TwitchChat.Tests;

public class TelemetryTests
{
    private const string Panel = "TelemetryContainer/TelemetryText: ";

    [Fact]
    public void PanelShowsStateAcrossScenesAndResetHidesIt()
    {
        string dir = ExampleRun.NewConnectedConfigDir();
        ExampleRun.WriteConfig(dir, "TwitchChat.cfg", "[Logger]\nShow Telemetry UI = true\n");

        string output = ExampleRun.Run(dir, "wait 1", "irc :ann!ann@ann.tmi.twitch.tv PRIVMSG #somechannel :hello", "wait 1", "screen",
            "scene Level", "wait 0.6", "screen", "press F11", "wait 0.1", "ui click Reset to Default Settings", "wait 0.6", "screen");

        // Each `screen` command ends with "[screen] end", so screens[n] holds the output up to the
        // end of the n-th screen.
        var screens = output.Split("[screen] end");
        // Refreshed every half second, not on every frame: the first screen comes at 2.0 s.
        Assert.Contains(Panel + @"Time: 1.5", screens[0]);
        Assert.Contains(@"\nTwitch Connection: Connected\nScene: Menu\n", screens[0]);
        Assert.Contains(@"\n- TwitchChatCanvas\n", screens[0]);
        // In the level, the single message is counted in the window's UI and no longer in its
        // queue.
        Assert.Contains(@"\nScene: Level\nChatWindow State: Active\nMessage Counts:\n- ChatWindow Queue: 0\n- ChatWindow UI: 1\n", screens[1]);
        Assert.Contains(@"\n- Render Texture Main\n", screens[1]);
        Assert.Contains("MessageContainer/Text: <color=#FFFFFF><noparse>ann</noparse></color>: <noparse>hello</noparse>", screens[1]);
        // Resetting the settings turns the panel off, and the config file records the change.
        Assert.DoesNotContain(Panel, screens[2]);
        Assert.Contains("Show Telemetry UI = false", ExampleRun.ReadConfig(dir, "TwitchChat.cfg"));
    }

    [Fact]
    public void GameFilterFollowsTheHudCameraUntilSharpOrTheCameraIsGone()
    {
        string dir = ExampleRun.NewConfigDir();
        ExampleRun.WriteConfig(dir, "TwitchChat.cfg", "[Chat Window]\nVisual Filter = GameFilter\n");

        string output = ExampleRun.Run(dir, "wait 0.1", "show TwitchChatCanvas", "scene Level", "wait 0.1", "show TwitchChatCanvas",
            "press F9", "mouse 480 270", "wait 0.1", "click", "wait 0.1", "mouse 100 100", "wait 0.1", "show ChatWindowContainer",
            "press F11", "wait 0.1", "ui pick Visual Filter Sharp", "wait 0.1", "show TwitchChatCanvas",
            "ui pick Visual Filter Game Filter", "wait 0.1", "scene Other", "wait 0.1", "show TwitchChatCanvas");

        var modes = Regex.Matches(output, @"renderMode = (\w+)").Select(m => m.Groups[1].Value);
        // The canvas is World Space only in the level with Game Filter on. Sharp and a scene
        // without the HUD camera both bring back Screen Space Overlay.
        Assert.Equal(["ScreenSpaceOverlay", "WorldSpace", "ScreenSpaceOverlay", "ScreenSpaceOverlay"], modes);
        // On the HUD layer, 1920 units wide across the camera's 17.78 by 10 view.
        Assert.Contains("TwitchChatCanvas activeSelf = True, activeInHierarchy = True, layer = 5", output);
        Assert.Contains("sizeDelta = (1920, 1080)", output);
        // The scale is 10 / 1080 = 0.009259259, so the 1080 units of canvas height fill the
        // camera's view height of 10.
        Assert.Contains("localScale = (0.009259259, 0.009259259, 0.009259259), position = (0, 0, 0.31)", output);
        Assert.Contains("anchoredPosition = (480, 270)", output);
        // Manual positioning under the filter still stores the clicked point and ignores the later
        // mouse move.
        Assert.Matches(@"(?m)^Manual Position = 480, 270\r?$", ExampleRun.ReadConfig(dir, "TwitchChat.cfg"));
    }

    [Fact]
    public void MouseFractionTakesTheOverlayImageOnlyWhileFiltered()
    {
        EngineHost.Reset();
        Paths.ConfigPath = ExampleRun.NewConfigDir();
        ConfigManager.Configure(new GameObject("ConfigHost").AddComponent<ConfigHostPlugin>());
        ConfigManager.Look = ConfigManager.ChatLook.GameFilter;
        var overlay = new GameObject("Camera Overlay").AddComponent<CameraOverlay>();
        overlay.overlayCamera = new GameObject("Overlay Camera").AddComponent<Camera>();
        new GameObject("HUD Canvas").AddComponent<HUDCanvas>();
        var main = new GameObject("Render Texture Main").AddComponent<RenderTextureMain>();
        main.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var image = new GameObject("Overlay Raw Image", typeof(RectTransform)).AddComponent<RawImage>();
        image.transform.SetParent(main.transform, false);
        // The image covers the middle of the screen: x 480..1440, y 270..810.
        image.rectTransform.anchorMin = new Vector2(0.25f, 0.25f);
        image.rectTransform.anchorMax = new Vector2(0.75f, 0.75f);
        image.rectTransform.sizeDelta = Vector2.zero;
        main.overlayRawImage = image;
        ChatCanvas.Create();
        EngineHost.RunFrame();
        EngineHost.RunFrame();

        EngineHost.SetMouse(720, 405);
        // (720 - 480) / 960 = 0.25 and (405 - 270) / 540 = 0.25, measured within the image.
        Assert.Equal(new Vector2(0.25f, 0.25f), ChatCanvas.MouseFraction());
        EngineHost.SetMouse(1800, 100);
        // A point outside the image is held to the range 0..1 on each axis.
        Assert.Equal(new Vector2(1f, 0f), ChatCanvas.MouseFraction());

        // Once the HUD camera is gone, the whole screen counts again, though the image is still there.
        EngineHost.SetMouse(720, 405);
        // Destroy takes effect at the end of a frame, so frames run before the next check. Then
        // 720 / 1920 = 405 / 1080 = 0.375 across the whole screen.
        Object.Destroy(overlay.gameObject);
        EngineHost.RunFrame();
        EngineHost.RunFrame();
        Assert.Equal(new Vector2(0.375f, 0.375f), ChatCanvas.MouseFraction());
    }
}
