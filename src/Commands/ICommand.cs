namespace TwitchChat.Commands
{
    /// <summary>A chat command that handles the messages it recognises.</summary>
    public interface ICommand<T>
    {
        string CommandName { get; }
        bool CanHandle(T message);
        void Execute(T message);
    }
}
