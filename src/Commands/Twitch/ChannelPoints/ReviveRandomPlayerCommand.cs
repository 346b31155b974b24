/*
 * Chat command for "!revive" or "!rez" that, when enabled in config, revives a random dead player
 * credited to the sender's display name; arguments are ignored.
 */
namespace TwitchChat.Commands.Twitch.ChannelPoints
{
    using TwitchChat.Commands.Game.Utils;
    using TwitchChat.Core;
    using TwitchChat.Integration;

    public class ReviveRandomPlayerCommand()
        : ChannelPointCommand("Revive Random Player", ["!revive", "!rez"])
    {
        protected override bool IsEnabled => ConfigManager.ReviveCommandEnabled;

        protected override void Execute(TwitchChatMessage message, string arguments)
        {
            PlayerUtil.ReviveRandomPlayer(message.DisplayName);
        }
    }
}
