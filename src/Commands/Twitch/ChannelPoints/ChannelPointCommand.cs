/*
 * Base for keyword-triggered chat commands. CanHandle requires the subclass's enabled flag and a
 * keyword found in the message text. Execute searches again and passes the argument text from that
 * search to the subclass overload.
 */
namespace TwitchChat.Commands.Twitch.ChannelPoints
{
    using TwitchChat.Core;
    using TwitchChat.Core.Chat;

    public abstract class ChannelPointCommand(string name, string[] keywords) : ICommand<TwitchChatMessage>
    {
        private readonly string[] _keywords = keywords;
        public string CommandName { get; } = name;
        protected abstract bool IsEnabled { get; }
        public bool CanHandle(TwitchChatMessage message)
        {
            return IsEnabled && ChatKeyword.TryFind(message.FullText, _keywords, out _);
        }

        public void Execute(TwitchChatMessage message)
        {
            // The search result is not checked; this relies on CanHandle having matched the same
            // message first.
            ChatKeyword.TryFind(message.FullText, _keywords, out var arguments);
            Execute(message, arguments);
        }

        protected abstract void Execute(TwitchChatMessage message, string arguments);
    }
}
