/*
 * Holds a log entry's time and text, fixed at construction and read by formatters.
 */
using System;

namespace SimpleLogger.Logging
{
    public class LogMessage
    {
        public DateTime DateTime { get; }
        public string Text { get; }

        public LogMessage(DateTime dateTime, string text)
        {
            DateTime = dateTime;
            Text = text;
        }
    }
}
