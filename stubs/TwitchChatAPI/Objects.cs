// Stand-in for TwitchChatAPI's event data (TwitchChatAPI.Objects): what a chat message, cheer or sub carries.
using System.Collections.Generic;

namespace TwitchChatAPI.Objects;

public class TwitchUser
{
    public string Username { get; set; }
}

// Tag values are kept IRC-escaped, as they came off the wire.
public class TwitchMessage
{
    public string Channel { get; set; }
    public TwitchUser User { get; set; }
    public string Message { get; set; }
    public Dictionary<string, string> Tags { get; set; } = new();
}

public class TwitchCheerEvent : TwitchMessage
{
    public int CheerAmount { get; set; }
}

public class TwitchSubEvent : TwitchMessage
{
}
