/*
 * Passes each message to the handlers in the order they were added, under one lock shared by
 * adding, removing and publishing.
 */
using System.Collections.Generic;

namespace SimpleLogger.Logging
{
    /// <summary>
    /// Hands each message to every handler added; a failing handler does not stop the others.
    /// </summary>
    public class LogPublisher : ILoggerHandlerManager
    {
        private readonly List<ILoggerHandler> handlers = new List<ILoggerHandler>();

        public ILoggerHandlerManager AddHandler(ILoggerHandler loggerHandler)
        {
            lock (handlers)
            {
                // A null handler is skipped, and a handler added twice is called twice for each
                // message.
                if (loggerHandler != null)
                    handlers.Add(loggerHandler);
            }
            return this;
        }

        public bool RemoveHandler(ILoggerHandler loggerHandler)
        {
            lock (handlers)
            {
                return handlers.Remove(loggerHandler);
            }
        }

        public void Publish(LogMessage logMessage)
        {
            // The lock is held while handlers run, so a slow handler holds up other threads'
            // messages and handler changes.
            lock (handlers)
            {
                foreach (var handler in handlers)
                {
                    try
                    {
                        handler.Publish(logMessage);
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }
        }
    }
}
