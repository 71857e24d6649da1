using System;
using System.IO;

namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Appends timestamped, levelled lines to launcher.log beside the program. Logging never
    /// throws to its caller: a line that cannot be written is dropped.
    /// </summary>
    public class LoggingManager
    {
        private readonly object _writeLock = new object();
        private readonly string _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");

        public void LogInfo(string message)
        {
            WriteLine("INFO", message);
        }

        public void LogWarning(string message)
        {
            WriteLine("WARNING", message);
        }

        public void LogError(string message)
        {
            WriteLine("ERROR", message);
        }

        public void LogError(string message, Exception exception)
        {
            WriteLine("ERROR", exception == null ? message : message + ": " + exception.Message);
        }

        private void WriteLine(string level, string message)
        {
            try
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} - [{1}] {2}", DateTime.Now, level, message);
                lock (_writeLock)
                {
                    File.AppendAllText(_logFilePath, line + Environment.NewLine);
                }
            }
            catch
            {
                // Best-effort: a log that cannot be written must not break the launcher.
            }
        }
    }
}
