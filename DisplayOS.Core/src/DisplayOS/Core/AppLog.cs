/*
 * Appends timestamped lines to a per-day text log in a directory that is created at construction.
 * Info and Error both pass through one locked writer, and Error adds the exception's type name and
 * message when one is given.
 */
using System;
using System.IO;

namespace DisplayOS.Core
{
    public sealed class AppLog
    {
        private readonly string _dir;
        /// <summary>
        /// This lock serializes appends from threads that share this instance; separate AppLog
        /// instances do not share it.
        /// </summary>
        private readonly object _lock = new object();

        public AppLog(string dir)
        {
            _dir = dir;
            Directory.CreateDirectory(dir);
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message, Exception ex = null)
        {
            var level = "ERRO";
            string text;
            if (ex != null)
                text = $"{message}: {ex.GetType().Name}: {ex.Message}";
            else
                text = message;
            Write(level, text);
        }

        private void Write(string level, string message)
        {
            // Any failure, including I/O errors on the file, is swallowed here, so a logging call
            // never throws into its caller.
            try
            {
                lock (_lock)
                {
                    // The file name takes the local date, so each calendar day gets its own
                    // displayos-yyyy-MM-dd.log file.
                    var path = Path.Combine(_dir, $"displayos-{DateTime.Now:yyyy-MM-dd}.log");
                    File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss} {level} {message}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
