/*
 * Gates commands per key: a key passes again only after the given number of real-time seconds has
 * elapsed since its last accepted run.
 */
namespace TwitchChat.Commands
{
    using System.Collections.Generic;

    using UnityEngine;

    internal static class CommandRateLimiter
    {
        private static readonly Dictionary<string, float> s_LastRunSeconds = [];

        internal static bool TryConsume(string commandKey, float cooldownSeconds)
        {
            // A non-positive cooldown or a null or empty key always passes and records no
            // timestamp.
            if (cooldownSeconds <= 0f || string.IsNullOrEmpty(commandKey))
            {
                return true;
            }
            var now = Time.realtimeSinceStartup;
            if (s_LastRunSeconds.TryGetValue(commandKey, out var lastRun) && now - lastRun < cooldownSeconds)
            {
                return false;
            }
            // Only accepted runs store a time, so rejected attempts do not push the cooldown
            // further out.
            s_LastRunSeconds[commandKey] = now;
            return true;
        }
    }
}
