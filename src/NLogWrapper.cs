using NLog;

namespace ImportPropals
{
    /// <summary>
    /// Logging for the helpers, sent by NLog.config to the console and to logs/ImportPropals_helpers.log.
    /// </summary>
    public static class NLogWrapper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void LogInformation(string message)
        {
            Logger.Info(message);
        }

        public static void LogError(string message)
        {
            Logger.Error(message);
        }
    }
}
