using System;
using SimpleLogger.Logging;

namespace SimpleLogger
{
    /// <summary>
    /// The shared log: every message goes to each handler added to LoggerHandlerManager.
    /// </summary>
    public static class Logger
    {
        private static readonly LogPublisher Publisher = new LogPublisher();

        public static ILoggerHandlerManager LoggerHandlerManager
        {
            get { return Publisher; }
        }

        public static void Log(string text)
        {
            Publisher.Publish(new LogMessage(DateTime.Now, text));
        }

        public static void Log(Exception ex)
        {
            Log(ex.ToString());
        }
    }
}
