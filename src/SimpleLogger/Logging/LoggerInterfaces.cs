/*
 * Declares contracts for publishing a log message and for adding or removing handlers, where
 * adding returns the manager so calls can be chained.
 */
namespace SimpleLogger.Logging
{
    public interface ILoggerHandler
    {
        void Publish(LogMessage logMessage);
    }

    public interface ILoggerHandlerManager
    {
        ILoggerHandlerManager AddHandler(ILoggerHandler loggerHandler);
        bool RemoveHandler(ILoggerHandler loggerHandler);
    }
}
