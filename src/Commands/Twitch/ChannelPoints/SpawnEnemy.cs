/*
 * Chat command for "!se" or "!spawnenemy" that, when enabled in config, spawns an enemy credited
 * to the sender's display name.
 */
namespace TwitchChat.Commands.Twitch.ChannelPoints
{
    using TwitchChat.Commands.Game.Utils;
    using TwitchChat.Core;
    using TwitchChat.Integration;

    public class SpawnEnemy()
        : ChannelPointCommand("Spawn Enemy", ["!se", "!spawnenemy"])
    {
        protected override bool IsEnabled => ConfigManager.SECommandEnabled;

        protected override void Execute(TwitchChatMessage message, string arguments)
        {
            // No argument text spawns a random listed enemy; otherwise the text is used as an
            // enemy name, as in "!se peeper".
            if (arguments.Length == 0)
            {
                EnemyUtil.SpawnRandomEnemy(message.DisplayName);
            }
            else
            {
                EnemyUtil.SpawnEnemy(arguments, message.DisplayName);
            }
        }
    }
}
