/*
 * Declares the contract that turns a log message into a string.
 */
namespace SimpleLogger.Logging.Formatters
{
    public interface ILoggerFormatter
    {
        string ApplyFormat(LogMessage logMessage);
    }
}
