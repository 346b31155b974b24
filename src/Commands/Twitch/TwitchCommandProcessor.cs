/*
 * Handles each incoming Twitch message. It may first speak the text in game chat, then applies the
 * config gates. The first command that accepts the message runs under a per-command cooldown, and
 * any exception it throws is logged.
 */
namespace TwitchChat.Commands.Twitch
{
    using System;

    using TwitchChat.Commands.Twitch.ChannelPoints;
    using TwitchChat.Core;
    using TwitchChat.Core.Chat;
    using TwitchChat.Integration;

    using System.Collections.Generic;
    using System.Linq;

    public static class TwitchCommandProcessor
    {
        /// <summary>
        /// Order matters: the first command whose CanHandle matches is the only one run.
        /// </summary>
        private static readonly List<ChannelPointCommand> Commands =
        [
            new SpawnEnemy(),
            new ReviveRandomPlayerCommand(),
        ];

        public static void ProcessCommand(TwitchChatMessage message)
        {
            var isChannelPoints = !string.IsNullOrEmpty(message.CustomRewardId);
            // A channel-point redemption is spoken if ChannelPointsTTS is set. Any other message
            // is spoken only when SubscriberTTS is set and the message is a subscription message.
            var speak = isChannelPoints ? ConfigManager.ChannelPointsTTS : ConfigManager.SubscriberTTS && message.IsSubscriptionMessage;
            if (speak)
            {
                SpeakInGame(message.UserText);
            }

            // Speech happens before this gate, so it still works when chat commands are off or
            // channel points are required.
            if (!ConfigManager.ChatCommandsEnabled || (ConfigManager.RequireChannelPoints && !isChannelPoints))
            {
                return;
            }
            var command = Commands.FirstOrDefault(cmd => cmd.CanHandle(message));
            if (command == null)
            {
                return;
            }
            // The cooldown is keyed by command name, so it is shared by all viewers; for example,
            // with 30 seconds one "!se" blocks every "!se" for that long.
            if (!CommandRateLimiter.TryConsume(command.CommandName, ConfigManager.TwitchCommandCooldownSeconds))
            {
                LogManagerWrapper.LogInfo($"Command cooldown skip trace={message.TraceId} cmd={command.CommandName}");
                return;
            }
            LogManagerWrapper.LogInfo($"Running {command.CommandName} trace={message.TraceId}: {message.FullText}");
            // Only the exception message is logged, and processing of later messages continues.
            try
            {
                command.Execute(message);
            }
            catch (Exception e)
            {
                LogManagerWrapper.LogError($"Error executing command {command.CommandName}: {e.Message}");
            }
        }

        private static void SpeakInGame(string text)
        {
            // Nothing is spoken without a game chat manager and a local avatar.
            if (ChatManager.instance == null || PlayerAvatar.instance == null)
            {
                return;
            }

            // The command prefix is stripped, and if no text remains nothing is sent.
            text = ChatText.WithoutCommandPrefix(text);
            if (text.Length > 0)
            {
                ChatManager.instance.ForceSendMessage(text);
            }
        }
    }
}
