namespace BELRORIA
{
    /// <summary>
    /// Short debug logging for the older UI, written to the plug-in's logger.
    /// </summary>
    internal static class Db
    {
        public static void Log(string message) => Logger.log?.Debug(message);

        public static void Info(string message) => Logger.log?.Info(message);

        public static void Warning(string message) => Logger.log?.Warn(message);
    }
}
