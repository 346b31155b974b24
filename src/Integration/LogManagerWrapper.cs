using BepInEx.Logging;

namespace TwitchChat.Integration
{
    public static class LogManagerWrapper
    {
        private static ManualLogSource Logger { get; set; }

        /// <summary>
        /// Until this runs, every log call is a no-op, errors included. Plugin.Awake calls it after
        /// ConfigManager.Configure.
        /// </summary>
        internal static void Initialize(ManualLogSource logSource) => Logger = logSource;

        // Errors always surface, even if the Logger setting is off; diagnostics do need turning on.
        public static void LogError(string error) => Logger?.LogError(error);

        public static void LogWarning(string warning)
        {
            if (ConfigManager.EnableLogger) Logger?.LogWarning(warning);
        }

        public static void LogInfo(string info)
        {
            if (ConfigManager.EnableLogger) Logger?.LogInfo(info);
        }
    }
}
