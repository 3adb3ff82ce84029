/*
 * Renders a message as one line: the time as dd.MM.yyyy HH:mm:ss.fff, a space, then the text.
 */
namespace SimpleLogger.Logging.Formatters
{
    public class SimpleLoggerFormatter : ILoggerFormatter
    {
        public string ApplyFormat(LogMessage logMessage)
        {
            return string.Format("{0:dd.MM.yyyy HH:mm:ss.fff} {1}", logMessage.DateTime, logMessage.Text);
        }
    }
}
