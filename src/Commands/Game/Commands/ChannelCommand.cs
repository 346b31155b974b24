/*
 * Registers a "channel" console command with REPOLib that switches the Twitch connection to the
 * channel named by its first argument.
 */
namespace TwitchChat.Commands.Game.Commands
{
    using REPOLib.Modules;
    using TwitchChat.Core;
    using TwitchChat.Integration;

    public static class ChannelCommand
    {
        public static void Register()
        {
            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand("channel", "Switches to another Twitch channel", Execute, null, null, false));
        }

        private static void Execute(bool isDebugConsole, string[] args)
        {
            // With no arguments nothing happens, and any arguments after the first are ignored.
            if (args.Length > 0)
            {
                TwitchConnection.SwitchChannel(args[0]);
            }
        }
    }
}
