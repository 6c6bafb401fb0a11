/*
 * Appends timestamped lines to Jalderia/app.log under the user's local application data folder and
 * creates the folder when needed. One lock serializes writers within the process, and every I/O
 * exception is swallowed.
 */
using System;
using System.IO;

namespace Jalderia.App
{
    public static class AppLog
    {
        private static readonly object Gate = new();

        public static string FilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalderia", "app.log");

        public static void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.AppendAllText(FilePath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Logging must never throw into app code paths.
            }
        }
    }
}
