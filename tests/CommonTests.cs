/*
 * Checks that Common.Restart runs shutdown through cmd, by putting the stubs folder first on PATH
 * so that its programs are found before the system's.
 */
using System;
using System.IO;
using Xunit;

namespace Utilities.Tests
{
    public class CommonTests
    {
        [Fact]
        public void Restart_RunsShutdownThroughCmd()
        {
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var log = TestLog.Create("Debug", out var path);

            Common.Restart(log);

            // Restart logs the child's stdout after a "StandardOutput:" prefix.
            Assert.Contains("StandardOutput: shutdown stand-in: would restart the computer in 15 seconds (forced)", TestLog.Read(path));
        }
    }
}
