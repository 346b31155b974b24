using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwitchChat.Tests;

/// <summary>Runs the built example host on a command script, as a user would, and returns what it printed.</summary>
internal static class ExampleRun
{
    public static string NewConfigDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "twitchchat-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A new config folder whose TwitchChatAPI.cfg connects to #somechannel on the example's chat server.</summary>
    public static string NewConnectedConfigDir()
    {
        string dir = NewConfigDir();
        WriteConfig(dir, "TwitchChatAPI.cfg", "[Twitch Chat]\nEnabled = true\nChannel = somechannel\n");
        return dir;
    }

    public static string Run(string configDir, params string[] commands) => Run(configDir, null, commands);

    public static string Run(string configDir, IDictionary<string, string> environment, params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", $"TwitchChat.Example.dll \"{configDir}\"")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Image and list downloads go to a closed loopback port, so they fail as they would offline.
        start.Environment["WEB_MIRROR"] = "http://127.0.0.1:9";
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            start.Environment[key] = value;

        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        foreach (string command in commands)
            process.StandardInput.WriteLine(command);
        process.StandardInput.WriteLine("quit");
        process.StandardInput.Close();
        if (!process.WaitForExit(120_000))
        {
            process.Kill(true);
            throw new TimeoutException("The example did not quit:\n" + output.Result);
        }
        return output.Result + error.Result;
    }

    public static void WriteConfig(string configDir, string file, string text) =>
        File.WriteAllText(Path.Combine(configDir, file), text);

    public static string ReadConfig(string configDir, string file) =>
        File.ReadAllText(Path.Combine(configDir, file));
}
