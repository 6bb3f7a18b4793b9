/*
 * Appends timestamped lines to a daily add-in log beside the interaction logs that CliOrchestrator
 * keeps, e.g. logs/addin-2026-01-31.log. Logging never throws, so a full disk or a locked file
 * cannot break the caller.
 */
using System;
using System.IO;

namespace ExcelAiAddin.Utils
{
    public static class LogManager
    {
        private static readonly string _logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ExcelAiAddin", "logs");
        private static readonly object _lock = new object();

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        /// <summary>
        /// The exception may be null; when given, its full text follows the message.
        /// </summary>
        public static void Error(string message, Exception ex) =>
            Write("ERROR", ex == null ? message : message + Environment.NewLine + ex);

        private static void Write(string level, string message)
        {
            try
            {
                Directory.CreateDirectory(_logDir);
                string logPath = Path.Combine(_logDir, $"addin-{DateTime.Now:yyyy-MM-dd}.log");
                lock (_lock)
                {
                    File.AppendAllText(logPath,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
