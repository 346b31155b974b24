// Stand-in for TwitchChatAPI's connection state enum (TwitchChatAPI.Enums).
namespace TwitchChatAPI.Enums;

public enum ConnectionState
{
    None,
    Connecting,
    Connected,
    Disconnected,
    Error
}
