using System;
using System.IO;

namespace AIDispatch
{
    /// <summary>
    /// The plugin's own log: timestamped lines appended to AIDispatch.log in the base folder.
    /// Called from game fibers, thread-pool workers and audio threads, so every write holds one
    /// lock, and a failed write is swallowed rather than thrown into the caller.
    /// </summary>
    internal static class Logger
    {
        private static readonly object _lock = new object();
        private static string _logPath;

        public static void Init(string baseFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(baseFolder)) baseFolder = ".";
                Directory.CreateDirectory(baseFolder);
                lock (_lock)
                {
                    _logPath = Path.Combine(baseFolder, "AIDispatch.log");
                }
            }
            catch
            {
            }
        }

        public static void Log(string message)
        {
            Write("", message);
        }

        public static void Verbose(string message)
        {
            Write("[VERBOSE] ", message);
        }

        private static void Write(string prefix, string message)
        {
            try
            {
                lock (_lock)
                {
                    if (_logPath == null) return;
                    File.AppendAllText(_logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + prefix + (message ?? "") + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
