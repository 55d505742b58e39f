/*
 * Reads slash switches into a Settings object and builds the log from its level and path. It then
 * logs the args and settings, runs the named command and prints that command's output followed by
 * the OS version text.
 */
using System;
using Utilities;

namespace Example
{
    /// <summary>
    /// Set from the command line, e.g. /LogLevel Info /LogPath example.log /Command uname /Arguments -a.
    /// </summary>
    public class Settings
    {
        public string LogLevel { get; set; } = "Info";
        public string LogPath { get; set; } = "example.log";
        public string Command { get; set; }
        public string Arguments { get; set; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = new Settings();
            new CommandLineArgsManager().Map(args, settings);

            // Map must already have run, because the level and path come from the switches; a
            // switch that is not given keeps the default above.
            var logManager = new LogManager(settings.LogLevel, settings.LogPath);
            new LogDebuggingInfo(logManager).Log(args, settings);

            Console.WriteLine(new CommandLineRunner(logManager).RunDebug(settings.Command, settings.Arguments));
            Console.WriteLine(ComputerInfo.WinVer);
        }
    }
}
