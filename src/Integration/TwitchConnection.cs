using System;
using TwitchChatAPI;

namespace TwitchChat.Integration;

/// <summary>
/// The single owner of the mod's connection settings.
///
/// The settings live in the shared TwitchChatAPI config entries. When that config
/// cannot be reached, the API is driven directly instead.
/// </summary>
internal static class TwitchConnection {
    /// <summary>
    /// The setting read here is the stored preference, not the live socket. Only when the shared
    /// config cannot be resolved does it fall back to whether the API is connected or connecting.
    /// </summary>
    public static bool IsEnabled {
        get {
            try {
                return ReadEnabled();
            } catch (Exception ex) when (ex is MissingMemberException or TypeLoadException) {
                return API.ConnectionState is TwitchChatAPI.Enums.ConnectionState.Connected
                    or TwitchChatAPI.Enums.ConnectionState.Connecting;
            }
        }
    }

    /// <summary>Persists the preference and lets the API act on it.</summary>
    public static void SetEnabled(bool enabled) {
        try {
            // True means the stored value changed. When it was already equal, the code falls
            // through and drives the API directly, so a connection that disagrees with the
            // preference is still corrected.
            if (SaveEnabled(enabled)) {
                return;
            }
        } catch (Exception ex) when (ex is MissingMemberException or TypeLoadException) {
            // No shared config here; the chat still has to come up by itself.
        }

        if (enabled) {
            API.Connect();
        } else {
            API.Disconnect();
        }
    }

    /// <summary>
    /// Moves the default channel. The old connection is closed before the config
    /// changes; without the shared config the API connects to the new channel directly when the
    /// chat was on.
    /// </summary>
    public static void SwitchChannel(string channel) {
        // Read before Disconnect. Without the shared config, IsEnabled reflects the connection
        // state, which Disconnect would reset.
        bool wasConnected = IsEnabled;

        API.Disconnect();

        if (channel == API.Channel) {
            // The value is already right; only the connection has to come back.
            if (wasConnected) {
                API.Connect();
            }
            return;
        }

        try {
            SaveChannel(channel);
        } catch (Exception ex) when (ex is MissingMemberException or TypeLoadException) {
            if (wasConnected) {
                API.Connect(channel);
            }
        }
    }

    /// <summary>Turns the default channel off without touching the preference.</summary>
    public static void ClearChannel() {
        // Read before Disconnect for the same reason as in SwitchChannel.
        bool wasConnected = IsEnabled;
        API.Disconnect();

        try {
            SaveChannel(string.Empty);
        } catch (Exception ex) when (ex is MissingMemberException or TypeLoadException) {
            if (wasConnected) {
                // Reconnects with an empty channel only if the chat was on before.
                API.Connect(string.Empty);
            }
        }
    }

    /// <summary>
    /// Kept out-of-line so its <c>ConfigManager</c> reference is only resolved
    /// when the method is actually called.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SaveChannel(string channel) {
        TwitchChatAPI.ConfigManager.TwitchChat_Channel.Value = channel;
    }

    /// <summary>
    /// Same out-of-line rule as SaveChannel: a missing ConfigManager surfaces as an exception
    /// inside the caller's try block.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ReadEnabled() {
        return TwitchChatAPI.ConfigManager.TwitchChat_Enabled.Value;
    }

    /// <returns><c>false</c> when the preference was already correct.</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool SaveEnabled(bool enabled) {
        var entry = TwitchChatAPI.ConfigManager.TwitchChat_Enabled;
        // No write when the value already matches, so the caller knows to act on the API itself.
        if (entry.Value == enabled) {
            return false;
        }

        entry.Value = enabled;
        return true;
    }
}
