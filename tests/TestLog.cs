/*
 * Gives each test a log file of its own, at a GUID-named path under the temp folder, so no two
 * tests share a file.
 */
using System;
using System.IO;

namespace Utilities.Tests
{
    /// <summary>
    /// A LogManager writing to a file of its own, and that file's text.
    /// </summary>
    internal static class TestLog
    {
        public static string NewPath()
        {
            return Path.Combine(Path.GetTempPath(), "utilities-tests", Guid.NewGuid() + ".log");
        }

        public static LogManager Create(string level, out string path)
        {
            path = NewPath();
            // The console is turned off, so these logs write only to the file.
            return new LogManager(level, path, LogToConsole: false);
        }

        public static string Read(string path)
        {
            // FileShare.ReadWrite lets the file be read even if the log's appender still has it
            // open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
