// Stand-in for the game's debug console (Assembly-CSharp): keeps the registered chat commands and runs a typed line.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class DebugCommandHandler : MonoBehaviour
{
    public class ChatCommand
    {
        internal readonly string Name;
        internal readonly Action<bool, string[]> Execute;
        internal readonly Func<bool> IsEnabled;

        public ChatCommand(string name, string description, Action<bool, string[]> execute,
            Func<string[], List<string>> suggest = null, Func<bool> isEnabled = null, bool debugOnly = false)
        {
            Name = name;
            Execute = execute;
            IsEnabled = isEnabled;
        }
    }

    public static DebugCommandHandler instance;
    private readonly Dictionary<string, ChatCommand> commands = new(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    public void Register(ChatCommand command) => commands[command.Name] = command;

    // A typed line "name args…": the first word picks the command, the other words are its arguments.
    public void Run(string line)
    {
        var words = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }
        if (!commands.TryGetValue(words[0], out var command) || (command.IsEnabled != null && !command.IsEnabled()))
        {
            Console.WriteLine($"[Console] unknown command: {words[0]}");
            return;
        }
        command.Execute(true, words.Skip(1).ToArray());
    }
}
