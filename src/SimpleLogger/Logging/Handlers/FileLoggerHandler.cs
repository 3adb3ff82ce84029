using System.IO;
using SimpleLogger.Logging.Formatters;

namespace SimpleLogger.Logging.Handlers
{
    /// <summary>
    /// Appends each message as a line to directory/fileName. Once the file has grown past maxSize
    /// bytes it is rolled over: fileName becomes fileName.1, fileName.1 becomes fileName.2, and so
    /// on, keeping at most maxFiles older files.
    /// </summary>
    public class FileLoggerHandler : ILoggerHandler
    {
        private readonly ILoggerFormatter formatter;
        private readonly string path;
        private readonly int maxFiles;
        private readonly long maxSize;

        public FileLoggerHandler(ILoggerFormatter formatter, string fileName, string directory, int maxFiles, long maxSize)
        {
            this.formatter = formatter;
            this.path = Path.Combine(directory, fileName);
            this.maxFiles = maxFiles;
            this.maxSize = maxSize;
        }

        public void Publish(LogMessage logMessage)
        {
            lock (typeof(FileLoggerHandler))
            {
                if (File.Exists(path) && new FileInfo(path).Length > maxSize)
                    RollOver();
                File.AppendAllText(path, formatter.ApplyFormat(logMessage) + System.Environment.NewLine);
            }
        }

        private void RollOver()
        {
            File.Delete($"{path}.{maxFiles}");
            for (int i = maxFiles - 1; i >= 1; i--)
            {
                if (File.Exists($"{path}.{i}"))
                    File.Move($"{path}.{i}", $"{path}.{i + 1}");
            }
            if (maxFiles > 0)
                File.Move(path, $"{path}.1");
            else
                File.Delete(path);
        }
    }
}
