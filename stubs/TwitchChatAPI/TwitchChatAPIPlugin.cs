// Stand-in for the TwitchChatAPI plug-in (TwitchChatAPI): its config (Enabled, Channel) and the main-thread pump
// that hands received chat lines to the API's events.
using BepInEx;
using BepInEx.Configuration;

namespace TwitchChatAPI;

public static class ConfigManager
{
    public static ConfigEntry<bool> TwitchChat_Enabled { get; private set; }
    public static ConfigEntry<string> TwitchChat_Channel { get; private set; }

    internal static void Bind(ConfigFile config)
    {
        TwitchChat_Enabled = config.Bind("Twitch Chat", "Enabled", true, new ConfigDescription("Whether to connect to Twitch chat"));
        TwitchChat_Channel = config.Bind("Twitch Chat", "Channel", string.Empty, new ConfigDescription("The Twitch channel whose chat is read"));
        TwitchChat_Enabled.SettingChanged += (_, _) => API.ApplyConfig();
        TwitchChat_Channel.SettingChanged += (_, _) => API.ApplyConfig();
    }
}

[BepInPlugin("TwitchChatAPI", "TwitchChatAPI", "1.0.0")]
public class TwitchChatAPIPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        API.Log = Logger;
        ConfigManager.Bind(Config);
        API.ApplyConfig();
    }

    private void Update() => API.Dispatch();

    private void OnDestroy() => API.Disconnect();
}
