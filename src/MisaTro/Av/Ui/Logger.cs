/*
 * Writes log lines to three append-only files in one folder: timestamped text for App, raw JSON
 * lines for ScanRun and Detection. The folder is chosen once during type initialization. Resolve
 * walks up from the app's base folder looking for a db or engine folder and falls back to a logs
 * folder beside the app. Every write goes through Append under one lock, and any I/O failure is
 * swallowed, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Text;

namespace MisaTro.Av.Ui
{
    /// <summary>
    /// Append-only logs under the repo's logs folder (walks up from the app folder).
    /// </summary>
    public static class Logger
    {
        public static string LogDir { get; } = Resolve();

        private static string Resolve()
        {
            try
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                // Checks the base folder and at most seven ancestors; the loop stops early at the
                // filesystem root, where Parent is null.
                for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
                {
                    if (Directory.Exists(Path.Combine(dir.FullName, "db")) ||
                        Directory.Exists(Path.Combine(dir.FullName, "engine")))
                    {
                        var logs = Path.Combine(dir.FullName, "logs");
                        Directory.CreateDirectory(logs);
                        return logs;
                    }
                }
            }
            catch { }
            var fallback = Path.Combine(AppContext.BaseDirectory, "logs");
            try { Directory.CreateDirectory(fallback); } catch { }
            return fallback;
        }

        public static void App(string line) => Append("app.log", Now() + "  " + line);

        public static void ScanRun(string json) => Append("scan-history.jsonl", json);

        public static void Detection(string json) => Append("detections.jsonl", json);

        private static readonly object _lock = new();
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Each call opens, appends and closes the file; the lock serialises writers within this
        /// process only.
        /// </summary>
        private static void Append(string file, string line)
        {
            try
            {
                lock (_lock)
                {
                    // CRLF is safest for Notepad
                    File.AppendAllText(Path.Combine(LogDir, file), line + "\r\n", Utf8NoBom);
                }
            }
            catch { }
        }

        private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        public static string Ts() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
    }
}
