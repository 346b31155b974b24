/*
 * Holds the mod's settings as BepInEx config entries and exposes each one as a static property.
 * Configure binds every entry to the plugin's ConfigFile and has to run first. Until it does,
 * getters return the DEFAULT_ constants and setters do nothing. Writes go through the entry, which
 * raises SettingChanged; the Bind helper sends that to an optional per-setting event and then to
 * OnAnyConfigChanged. ResetDefaultValues puts every bound entry back to its default with one save
 * and one general notice, using isResetting to hold back the per-entry general notices.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TwitchChat.Integration
{
    // BepInEx-owned settings. Each is a plain property over its ConfigEntry, so a value parsed
    // from the config file and a value changed at runtime are the same value.
    public static class ConfigManager
    {
        // Defaults.
        public const float DEFAULT_FONT_SIZE = 14;
        public const float DEFAULT_OPACITY = 1.0f;
        public const PositionPreset DEFAULT_POSITION_PRESET = PositionPreset.MiddleRight;
        /// <summary>
        /// Vector2 is a struct, and C# cannot declare a struct as const, so this default is static
        /// readonly rather than const like the others.
        /// </summary>
        public static readonly Vector2 DEFAULT_MANUAL_POSITION = new(0, 0);
        public const float DEFAULT_WIDTH = 444;
        public const float DEFAULT_HEIGHT = 300;
        public const float DEFAULT_BUFFER = 40;
        public const bool DEFAULT_CHAT_WINDOW_VISIBLE = true;
        public const bool DEFAULT_SHOW_LABELS = true;
        public const float DEFAULT_BACKGROUND_OPACITY = 0.3f;
        public const float DEFAULT_MESSAGE_TTL = 0f; // 0 = disabled
        public const ChatLook DEFAULT_LOOK = ChatLook.Sharp;
        public const bool DEFAULT_ENABLE_LOGGER = false;
        public const bool DEFAULT_SHOW_TELEMETRY_UI = false;
        public const bool DEFAULT_CHANNEL_POINTS_TTS = true;
        public const bool DEFAULT_SUBSCRIBER_TTS = true;
        public const bool DEFAULT_CHATCOMMAND_ENABLED = true;
        public const KeyCode DEFAULT_SETTINGS_MENU_KEY = KeyCode.F11;
        public const KeyCode DEFAULT_MANUAL_POSITION_KEY = KeyCode.F9;
        public const KeyCode DEFAULT_CHAT_MONITOR_KEY = KeyCode.C;
        public const ChatDisplay DEFAULT_CHAT_DISPLAY = ChatDisplay.ScreenAndMap;
        public const bool DEFAULT_REQUIRE_CHANNEL_POINTS = false;
        public const bool DEFAULT_SE_COMMAND_ENABLED = true;
        public const bool DEFAULT_REVIVE_COMMAND_ENABLED = true;
        public const float DEFAULT_TWITCH_COMMAND_COOLDOWN_SECONDS = 0f; // 0 = off

        /// <summary>
        /// Enum settings are written to the config file by member name, so renaming a member
        /// changes what a saved file has to contain.
        /// </summary>
        public enum PositionPreset { TopRight, TopLeft, MiddleRight, MiddleLeft, BottomLeft, BottomRight, Manual }
        public enum ChatLook { Sharp, GameFilter }
        /// <summary>
        /// ScreenAndMap turns on both ShowChatOnScreen and ShowChatOnMap below, while each of the
        /// other two members turns on only one of them.
        /// </summary>
        public enum ChatDisplay { Screen, Map, ScreenAndMap }

        /// <summary>Invoked when any setting changes; once for a whole reset.</summary>
        public static event Action OnAnyConfigChanged;

        /// <summary>Invoked when the settings menu key changes so the menu can rewire.</summary>
        public static event Action OnSettingsMenuKeyChanged;

        /// <summary>Invoked when the show labels setting changes so the window can update its labels.</summary>
        public static event Action OnShowLabelsChanged;

        /// <summary>Invoked when the TTL changes so expired messages drop right away.</summary>
        public static event Action OnMessageTTLChanged;

        /// <summary>Invoked when the telemetry UI switch changes so it shows or hides.</summary>
        public static event Action OnShowTelemetryUIChanged;

        /// <summary>The message TTL choices.</summary>
        public static readonly IReadOnlyDictionary<string, float> ttlOptions = new Dictionary<string, float>
        {
            { "Disabled", 0 },
            { "5 seconds", 5 },
            { "15 seconds", 15 },
            { "30 seconds", 30 },
            { "1 minute", 60 },
            { "3 minutes", 180 },
        };

        /// <summary>
        /// Assigned only by Configure; Bind and ResetDefaultValues use it without a null check, so
        /// both depend on Configure having run.
        /// </summary>
        private static ConfigFile configFile;

        /// <summary>
        /// Every entry stays null until Configure binds it, which is why each property below
        /// null-checks its entry before touching Value.
        /// </summary>
        private static ConfigEntry<float> FontSizeConfig;
        private static ConfigEntry<float> OpacityConfig;
        private static ConfigEntry<PositionPreset> PresetConfig;
        private static ConfigEntry<Vector2> ManualPositionConfig;
        private static ConfigEntry<float> WidthConfig;
        private static ConfigEntry<float> HeightConfig;
        private static ConfigEntry<float> BufferConfig;
        /// <summary>
        /// These three key entries are internal rather than private, so other classes in the
        /// assembly can reach the ConfigEntry itself and not just its value.
        /// </summary>
        internal static ConfigEntry<KeyCode> SettingsMenuKeyConfig;
        internal static ConfigEntry<KeyCode> ManualPositionKeyConfig;
        internal static ConfigEntry<KeyCode> ChatMonitorKeyConfig;
        private static ConfigEntry<ChatDisplay> ChatDisplayConfig;
        private static ConfigEntry<bool> ChatWindowVisibleConfig;
        private static ConfigEntry<bool> ShowLabelsConfig;
        private static ConfigEntry<float> BackgroundOpacityConfig;
        private static ConfigEntry<float> MessageTTLConfig;
        private static ConfigEntry<ChatLook> LookConfig;
        private static ConfigEntry<bool> EnableLoggerConfig;
        private static ConfigEntry<bool> ShowTelemetryUIConfig;
        private static ConfigEntry<bool> ChannelPointsTTSConfig;
        private static ConfigEntry<bool> SubscriberTTSConfig;
        private static ConfigEntry<bool> ChatCommandsEnabledConfig;
        private static ConfigEntry<bool> RequireChannelPointsConfig;
        private static ConfigEntry<bool> SECommandEnabledConfig;
        private static ConfigEntry<bool> ReviveCommandEnabledConfig;
        private static ConfigEntry<float> TwitchCommandCooldownConfig;

        // Set while a reset runs so OnAnyConfigChanged fires once for the reset, not once per entry.
        private static bool isResetting;

        /// <summary>
        /// Before Configure, FontSizeConfig is null, so the getter yields 14 and the setter's call
        /// to Set is skipped. After it, the getter returns the entry's value, and a setter call
        /// goes through BepInEx and raises SettingChanged.
        /// </summary>
        public static float FontSize { get => FontSizeConfig?.Value ?? DEFAULT_FONT_SIZE; set => Set(FontSizeConfig, value); }
        public static float Opacity { get => OpacityConfig?.Value ?? DEFAULT_OPACITY; set => Set(OpacityConfig, value); }
        public static PositionPreset Preset { get => PresetConfig?.Value ?? DEFAULT_POSITION_PRESET; set => Set(PresetConfig, value); }
        public static Vector2 ManualPosition { get => ManualPositionConfig?.Value ?? DEFAULT_MANUAL_POSITION; set => Set(ManualPositionConfig, value); }
        public static float Width { get => WidthConfig?.Value ?? DEFAULT_WIDTH; set => Set(WidthConfig, value); }
        public static float Height { get => HeightConfig?.Value ?? DEFAULT_HEIGHT; set => Set(HeightConfig, value); }
        public static float Buffer { get => BufferConfig?.Value ?? DEFAULT_BUFFER; set => Set(BufferConfig, value); }
        public static KeyCode SettingsMenuKey { get => SettingsMenuKeyConfig?.Value ?? DEFAULT_SETTINGS_MENU_KEY; set => Set(SettingsMenuKeyConfig, value); }
        public static KeyCode ManualPositionKey { get => ManualPositionKeyConfig?.Value ?? DEFAULT_MANUAL_POSITION_KEY; set => Set(ManualPositionKeyConfig, value); }
        public static KeyCode ChatMonitorKey { get => ChatMonitorKeyConfig?.Value ?? DEFAULT_CHAT_MONITOR_KEY; set => Set(ChatMonitorKeyConfig, value); }
        public static ChatDisplay Display { get => ChatDisplayConfig?.Value ?? DEFAULT_CHAT_DISPLAY; set => Set(ChatDisplayConfig, value); }
        /// <summary>
        /// Both flags derive from Display alone: Screen gives true/false, Map gives false/true, and
        /// ScreenAndMap gives true/true.
        /// </summary>
        public static bool ShowChatOnScreen => Display != ChatDisplay.Map;
        public static bool ShowChatOnMap => Display != ChatDisplay.Screen;
        public static bool ChatWindowVisible { get => ChatWindowVisibleConfig?.Value ?? DEFAULT_CHAT_WINDOW_VISIBLE; set => Set(ChatWindowVisibleConfig, value); }
        public static bool ShowLabels { get => ShowLabelsConfig?.Value ?? DEFAULT_SHOW_LABELS; set => Set(ShowLabelsConfig, value); }
        public static float BackgroundOpacity { get => BackgroundOpacityConfig?.Value ?? DEFAULT_BACKGROUND_OPACITY; set => Set(BackgroundOpacityConfig, value); }
        /// <summary>
        /// Seconds, matching the values in ttlOptions, though the setter accepts any float and not
        /// only those choices.
        /// </summary>
        public static float MessageTTL { get => MessageTTLConfig?.Value ?? DEFAULT_MESSAGE_TTL; set => Set(MessageTTLConfig, value); }
        public static ChatLook Look { get => LookConfig?.Value ?? DEFAULT_LOOK; set => Set(LookConfig, value); }
        public static bool EnableLogger { get => EnableLoggerConfig?.Value ?? DEFAULT_ENABLE_LOGGER; set => Set(EnableLoggerConfig, value); }
        public static bool ShowTelemetryUI { get => ShowTelemetryUIConfig?.Value ?? DEFAULT_SHOW_TELEMETRY_UI; set => Set(ShowTelemetryUIConfig, value); }
        public static bool ChannelPointsTTS { get => ChannelPointsTTSConfig?.Value ?? DEFAULT_CHANNEL_POINTS_TTS; set => Set(ChannelPointsTTSConfig, value); }
        public static bool SubscriberTTS { get => SubscriberTTSConfig?.Value ?? DEFAULT_SUBSCRIBER_TTS; set => Set(SubscriberTTSConfig, value); }
        public static bool ChatCommandsEnabled { get => ChatCommandsEnabledConfig?.Value ?? DEFAULT_CHATCOMMAND_ENABLED; set => Set(ChatCommandsEnabledConfig, value); }
        public static bool RequireChannelPoints { get => RequireChannelPointsConfig?.Value ?? DEFAULT_REQUIRE_CHANNEL_POINTS; set => Set(RequireChannelPointsConfig, value); }
        public static bool SECommandEnabled { get => SECommandEnabledConfig?.Value ?? DEFAULT_SE_COMMAND_ENABLED; set => Set(SECommandEnabledConfig, value); }
        public static bool ReviveCommandEnabled { get => ReviveCommandEnabledConfig?.Value ?? DEFAULT_REVIVE_COMMAND_ENABLED; set => Set(ReviveCommandEnabledConfig, value); }
        /// <summary>
        /// No setter here, so code can't change the cooldown through this class; its value comes
        /// from the entry, held to 0–120 by the range given in Configure.
        /// </summary>
        public static float TwitchCommandCooldownSeconds { get => TwitchCommandCooldownConfig?.Value ?? DEFAULT_TWITCH_COMMAND_COOLDOWN_SECONDS; }

        /// <summary>
        /// Must run before any other member of this class is used for real, because it sets
        /// configFile and creates every entry. Plugin.Awake calls it first.
        /// </summary>
        internal static void Configure(BaseUnityPlugin plugin)
        {
            configFile = plugin.Config;

            // Section and key strings are the names written to the config file. Renaming one,
            // including a property used through nameof, stops an existing file's saved value from
            // being read under that entry, which then starts from its default.
            FontSizeConfig = Bind("General", nameof(FontSize), DEFAULT_FONT_SIZE, "The font size for chat messages in pixels. (Range: 6-24 pixels)");
            OpacityConfig = Bind("General", nameof(Opacity), DEFAULT_OPACITY, "The twitch chat opacity. (Recommended value = 0.85)");
            PresetConfig = Bind("Position", nameof(Preset), DEFAULT_POSITION_PRESET, "The twitch chat position preset. (Recommended value = MiddleRight)");
            ManualPositionConfig = Bind("Position", "Manual Position", DEFAULT_MANUAL_POSITION, "The position of the twitch chat as X, Y coordinates when using Manual position preset.");
            WidthConfig = Bind("Dimensions", nameof(Width), DEFAULT_WIDTH, "The width of the twitch chat window. (Recommended value = 444)");
            HeightConfig = Bind("Dimensions", nameof(Height), DEFAULT_HEIGHT, "The height of the twitch chat window. (Recommended value = 300)");
            BufferConfig = Bind("Dimensions", nameof(Buffer), DEFAULT_BUFFER, "The buffer between edge of screen added to presets. (Recommended value = 40)");
            // Only the settings given a callback here raise a dedicated event; every bound entry
            // still raises OnAnyConfigChanged through Bind.
            SettingsMenuKeyConfig = Bind("Key Bindings", "SettingsMenu", DEFAULT_SETTINGS_MENU_KEY, "The key to toggle the Twitch settings menu",
                () => OnSettingsMenuKeyChanged?.Invoke());
            ManualPositionKeyConfig = Bind("Key Bindings", "ManualPosition", DEFAULT_MANUAL_POSITION_KEY, "The key to enable manual positioning of the chat window");
            ChatMonitorKeyConfig = Bind("Key Bindings", "ChatMonitor", DEFAULT_CHAT_MONITOR_KEY, "Press this key while the map is up to switch its screen between the map and Twitch chat");
            ChatDisplayConfig = Bind("Chat Window", "Show Chat On", DEFAULT_CHAT_DISPLAY,
                "Where Twitch chat shows: Screen is the chat window over the game, Map is the map's own screen, which the ChatMonitor key switches to while the map is up, and ScreenAndMap is both");
            ChatWindowVisibleConfig = Bind("Chat Window", "Visible", DEFAULT_CHAT_WINDOW_VISIBLE, "Whether the chat window is visible");
            ShowLabelsConfig = Bind("Chat Window", "Show Labels", DEFAULT_SHOW_LABELS, "Whether to show the channel and toggle key labels",
                () => OnShowLabelsChanged?.Invoke());
            BackgroundOpacityConfig = Bind("Chat Window", "Background Opacity", DEFAULT_BACKGROUND_OPACITY, "The opacity of the chat window background (range: 0-1)");
            MessageTTLConfig = Bind("Chat Window", "Message TTL", DEFAULT_MESSAGE_TTL,
                "The time in seconds that messages should be displayed before fading out. Set to 0 to disable message fading.",
                () => OnMessageTTLChanged?.Invoke());
            LookConfig = Bind("Chat Window", "Visual Filter", DEFAULT_LOOK,
                "Sharp draws chat crisply over the game. GameFilter draws it through the same screen effects as the game's HUD, which blends in but softens small text.");
            EnableLoggerConfig = Bind("Logger", "Enable Logger", DEFAULT_ENABLE_LOGGER, "Whether to enable logging functionality");
            ShowTelemetryUIConfig = Bind("Logger", "Show Telemetry UI", DEFAULT_SHOW_TELEMETRY_UI, "Whether to show a debug panel with the mod's connection and message state",
                () => OnShowTelemetryUIChanged?.Invoke());
            ChannelPointsTTSConfig = Bind("Twitch Connection", "Channel Points TTS", DEFAULT_CHANNEL_POINTS_TTS, "Whether to play TTS for Channel Points messages");
            SubscriberTTSConfig = Bind("Twitch Connection", "Subscriber TTS", DEFAULT_SUBSCRIBER_TTS, "Whether to play TTS for messages included with a subscription");
            ChatCommandsEnabledConfig = Bind("Twitch Connection", "Chat Commands", DEFAULT_CHATCOMMAND_ENABLED, "Whether to allow chat to send in-game commands");
            RequireChannelPointsConfig = Bind("Twitch Connection", "Require Channel Points", DEFAULT_REQUIRE_CHANNEL_POINTS, "Whether channel points are required for commands.");
            SECommandEnabledConfig = Bind("Commands", "SE Command Enabled", DEFAULT_SE_COMMAND_ENABLED, "Whether the '!se' command is enabled.");
            ReviveCommandEnabledConfig = Bind("Commands", "Revive Command Enabled", DEFAULT_REVIVE_COMMAND_ENABLED, "Whether the '!revive' command is enabled.");
            // This entry uses the ConfigDescription overload so it can carry an
            // AcceptableValueRange, which makes BepInEx clamp the value: a saved 300 reads back as
            // 120, and -5 reads back as 0.
            TwitchCommandCooldownConfig = Bind("Commands", "Twitch Command Cooldown Seconds", DEFAULT_TWITCH_COMMAND_COOLDOWN_SECONDS,
                new ConfigDescription("Minimum seconds between Twitch chat game commands. 0 = off.",
                    new AcceptableValueRange<float>(0f, 120f)));

            // Drop the obsolete Channel entry from the config file.
            ConfigDefinition channelDefinition = new("Twitch Connection", "Channel");
            // Binding the old key first turns it into a registered entry, which Remove can then
            // take out. The file is saved only when Remove reports that it removed something.
            configFile.Bind(channelDefinition, string.Empty);
            if (configFile.Remove(channelDefinition)) configFile.Save();
        }

        /// <summary>
        /// Convenience overload that wraps a plain description string in a ConfigDescription with
        /// no value limits.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description, Action onChanged = null)
            => Bind(section, key, defaultValue, new ConfigDescription(description), onChanged);

        private static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description, Action onChanged = null)
        {
            // Returns the value already saved in the file under this section and key when one
            // exists, otherwise the default.
            ConfigEntry<T> entry = configFile.Bind(section, key, defaultValue, description);

            // Runs on every change to the entry's value, whether it comes from a setter here, from
            // ResetDefaultValues, or from anything else that writes the entry.
            entry.SettingChanged += (_, _) =>
            {
                try
                {
                    onChanged?.Invoke();
                    // The per-setting callback still runs during a reset; only the general notice
                    // is held back and then sent once by ResetDefaultValues. A throw in either
                    // handler is logged with the key, so it does not reach the code that set the
                    // value, but a throw in onChanged also skips OnAnyConfigChanged for that
                    // change.
                    if (!isResetting) OnAnyConfigChanged?.Invoke();
                }
                catch (Exception e) { LogManagerWrapper.LogError($"Error in config change handler for {key}: {e.Message}"); }
            };

            return entry;
        }

        private static void Set<T>(ConfigEntry<T> entry, T value)
        {
            // A null entry means Configure has not run, and the write is silently dropped.
            if (entry != null) entry.Value = value;
        }

        internal static void ResetDefaultValues()
        {
            // Reset everything, save the file once, and say the config changed once.
            bool originalSaveOnConfigSet = configFile.SaveOnConfigSet;
            // Without this, each assignment in the loop could make BepInEx write the whole file
            // again; the caller's setting is kept so it can be restored afterwards.
            configFile.SaveOnConfigSet = false;
            isResetting = true;
            try
            {
                // Covers every entry bound to the plugin's ConfigFile, using the base type's boxed
                // values so one loop serves all the setting types.
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in configFile)
                    pair.Value.BoxedValue = pair.Value.DefaultValue;
            }
            finally
            {
                // Restored in finally so that a throw during the loop does not leave the flag set
                // or automatic saving turned off.
                isResetting = false;
                configFile.SaveOnConfigSet = originalSaveOnConfigSet;
                configFile.Save();
            }
            // Sent only after a reset that completes: if the loop throws, the exception leaves the
            // method after the finally block and this line is not reached.
            OnAnyConfigChanged?.Invoke();
        }
    }
}
