/*
 * Boots the mod as a BepInEx plugin, which keeps its GameObject alive across scenes. Awake loads
 * config, wires the logger, subscribes to scene loads and to TwitchChatAPI message, cheer and sub
 * events, and builds the telemetry panel, chat window, chat monitor and settings menu. Plain chat
 * messages go only to the command processor. Cheers and subs are also added to the chat window
 * when one exists. Each scene load calls InitializeChatWindow again, which builds a window only if
 * none is held. OnDestroy removes the event subscriptions.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using UnityEngine;
using TwitchChatAPI;
using TwitchChatAPI.Objects;
using UnityEngine.SceneManagement;

namespace TwitchChat.Integration;

using global::TwitchChat.Core;
using global::TwitchChat.Rendering;
using global::TwitchChat.Rendering.Graphics;
using global::TwitchChat.Rendering.UI;
using global::TwitchChat.Commands.Twitch;

[BepInPlugin("TwitchChat", "TwitchChat", "2.7.5")]
[BepInDependency("TwitchChatAPI", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    internal static Plugin Instance { get; private set; }
    public ChatWindow chatWindow;

    // Telemetry UI
    private TelemetryUI                telemetryUI;
    private Canvas                     overlayCanvas;

    private void Awake()
    {
        try
        {
            // Configure comes before anything that reads a setting, and the logger is set right
            // after it; until then LogManagerWrapper calls do nothing because it has no log
            // source.
            Instance = this;
            ConfigManager.Configure(this);
            LogManagerWrapper.Initialize(base.Logger);

            // Unity's DontDestroyOnLoad only keeps root GameObjects, so the object is detached
            // from any parent first.
            gameObject.transform.parent = null;
            DontDestroyOnLoad(gameObject);
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Any throw in this try stops every step after it, so a later part such as the
            // settings menu may never be set up; the error is only logged.
            SceneManager.sceneLoaded += OnSceneLoaded;

            // Subscribe to API events
            API.OnMessage += API_OnMessageReceived;
            API.OnCheer += API_OnCheerReceived;
            API.OnSub += API_OnSubReceived;

            ConfigManager.OnShowTelemetryUIChanged += OnShowTelemetryUIChanged;

            global::TwitchChat.Commands.Game.Commands.ChannelCommand.Register();

            InitializeTelemetryUI();
            
            // Initialize chat window immediately, then again on each scene load
            InitializeChatWindow();
            
            gameObject.AddComponent<ChatMonitor>();
            
            SettingsMenu.Initialize();
            // The coroutines run on this MonoBehaviour, which persists across scenes, so scene
            // loads do not stop them.
            StartCoroutine(TwitchBadges.Instance.Load());
            StartCoroutine(TwitchEmojis.Instance.Load());
            
            LogManagerWrapper.LogInfo("Twitch Chat Window initialized successfully!!");
        }
        catch (Exception e) { LogManagerWrapper.LogError($"Error during plugin initialization: {e.Message}\n{e.StackTrace}"); }
    }

    private void API_OnMessageReceived(TwitchMessage e)
    {
        // Chat commands act even when the window is not drawn.
        try { TwitchCommandProcessor.ProcessCommand(Mappers.ToTwitchChatMessage(e)); }
        catch (Exception ex) { LogManagerWrapper.LogError($"Error processing message: {ex.Message}"); }
    }

    private void API_OnCheerReceived(TwitchCheerEvent e)
        => ShowAndProcess(() => Mappers.ToTwitchChatMessage(e));

    private void API_OnSubReceived(TwitchSubEvent e)
        => ShowAndProcess(() => Mappers.ToTwitchChatMessage(e));

    // Cheers and subs arrive on a separate callback, so both the display and the command
    // processor have to be reached from it as well as from the message one.
    private void ShowAndProcess(Func<TwitchChatMessage> createMessage)
    {
        try
        {
            TwitchChatMessage message = createMessage();
            // With no window, the cheer or sub is not shown but still reaches the command
            // processor.
            if (chatWindow != null) chatWindow.AddMessage(message);
            TwitchCommandProcessor.ProcessCommand(message);
        }
        catch (Exception e) { LogManagerWrapper.LogError($"Error processing Twitch event: {e.Message}"); }
    }

    private void Update() => SettingsMenu.Update();

    private void InitializeChatWindow()
    {
        // This early return makes repeated calls from each scene load cheap; a new window is built
        // only after chatWindow has become null.
        if (chatWindow != null) return;

        try
        {
            // The canvas has to exist before the ChatWindow is added
            // (its Awake caches the root canvas, which would otherwise be null).
            if (overlayCanvas == null) overlayCanvas = ChatCanvas.Create();

            GameObject windowObject = new("TwitchChatWindow");
            windowObject.transform.SetParent(overlayCanvas.transform, false);
            chatWindow = windowObject.AddComponent<ChatWindow>();
        }
        catch (Exception e) { LogManagerWrapper.LogError($"Error initializing chat window: {e.Message}\n{e.StackTrace}"); }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        LogManagerWrapper.LogInfo($"Scene changed to: {scene.name}, Load mode: {mode}");

        // Ensure chat window exists in new scene
        InitializeChatWindow();
    }

    /// <summary>
    /// Unsubscribes from the same static sources Awake subscribed to, so they stop calling into
    /// this destroyed plugin.
    /// </summary>
    private void OnDestroy()
    {
        // Unsubscribe from events
        SceneManager.sceneLoaded -= OnSceneLoaded;
        API.OnMessage -= API_OnMessageReceived;
        API.OnCheer -= API_OnCheerReceived;
        API.OnSub -= API_OnSubReceived;
        ConfigManager.OnShowTelemetryUIChanged -= OnShowTelemetryUIChanged;
    }

    /// <summary>
    /// Clearing the reference lets the next scene load build a fresh window.
    /// </summary>
    public void OnChatWindowDestroyed() => chatWindow = null;

    private void InitializeTelemetryUI()
    {
        try
        {
            GameObject telemetryObject = new("TelemetryUI");
            // Parented to the plugin's persistent object, so the panel survives scene loads with
            // it.
            telemetryObject.transform.SetParent(gameObject.transform, false);
            telemetryUI = telemetryObject.AddComponent<TelemetryUI>();
        }
        catch (Exception e) { LogManagerWrapper.LogError($"Error initializing telemetry UI: {e.Message}\n{e.StackTrace}"); }
    }

    private void OnShowTelemetryUIChanged()
    {
        // Only toggles the panel's active state; if the panel failed to build, config changes have
        // no effect.
        if (telemetryUI != null)
            telemetryUI.gameObject.SetActive(ConfigManager.ShowTelemetryUI);
    }
}
