/*
 * Tests LogManager through its own log files: the level mask and SetLogLevel, a separate logger
 * for each path, object tables, exception text, console output and a load deferred to the first
 * write.
 */
using System;
using System.ComponentModel;
using System.IO;
using Xunit;

namespace Utilities.Tests
{
    public class LogManagerTests
    {
        private class Account
        {
            public string Name { get; set; } = "ann";
            [PasswordPropertyText] public string Password { get; set; } = "secret";
            /// <summary>
            /// Parent is itself an object, which the table does not descend into.
            /// </summary>
            public Account Parent { get; set; }
        }

        [Fact]
        public void Write_KeepsToTheLevelMask_AndSetLogLevelKeepsItOnANameItCannotParse()
        {
            var log = TestLog.Create("Info", out var path);

            log.WriteInfo("info {0}", 1);
            log.WriteDebug("debug line");
            // An unknown name logs an error and leaves the Info mask in place, so the next debug
            // line is still dropped.
            log.SetLogLevel("verbose");
            log.WriteDebug("still no debug");
            // The confirmation line is itself a debug write, so it appears only because the new
            // mask already allows debug.
            log.SetLogLevel("Debug");
            log.WriteDebug("debug on");

            var text = TestLog.Read(path);
            Assert.Contains("INFO  - info 1", text);
            Assert.DoesNotContain("debug line", text);
            Assert.Contains("ERROR - Log level could not be set to: verbose", text);
            Assert.DoesNotContain("still no debug", text);
            Assert.Contains("DEBUG - Log level has been updated to debug.", text);
            Assert.Contains("DEBUG - debug on", text);
        }

        [Fact]
        public void Write_TwoPathsEachGetOnlyTheirOwnLines()
        {
            var first = TestLog.Create("Info", out var firstPath);
            var second = TestLog.Create("Info", out var secondPath);

            first.WriteInfo("first line");
            second.WriteInfo("second line");

            // Both loggers sit in log4net's shared repository, so any appender shared between the
            // two paths would put each line in both files.
            Assert.DoesNotContain("second line", TestLog.Read(firstPath));
            Assert.DoesNotContain("first line", TestLog.Read(secondPath));
            Assert.Contains("first line", TestLog.Read(firstPath));
        }

        [Fact]
        public void WriteInfo_WritesAnObjectAsATable()
        {
            var log = TestLog.Create("Info", out var path);

            log.WriteInfo(new Account());

            var text = TestLog.Read(path);
            Assert.Contains("INFO  - Account" + Environment.NewLine, text);
            Assert.Contains("-    Type:      Account", text);
            Assert.Contains("-    Name:      ann", text);
            // A property marked PasswordPropertyText is written as null instead of its value.
            Assert.Contains("-    Password:  null", text);
            Assert.Contains("-    Parent:    [sub-objects are not logged]", text);
        }

        [Fact]
        public void WriteError_WritesAnExceptionWithItsInnerOne()
        {
            var log = TestLog.Create("Error", out var path);

            log.WriteError(new InvalidOperationException("outer", new ArgumentException("inner")));

            var text = TestLog.Read(path);
            // The type name and the message sit on separate lines, and the inner exception follows
            // under its own heading in the same form.
            Assert.Contains("ERROR - InvalidOperationException" + Environment.NewLine + "outer", text);
            Assert.Contains("Inner Exception:" + Environment.NewLine + "ArgumentException" + Environment.NewLine + "inner", text);
        }

        [Fact]
        public void Write_WithTheConsoleOn_AlsoWritesToTheFile()
        {
            var path = TestLog.NewPath();
            // Unlike TestLog.Create, this constructor is left with the console on.
            var log = new LogManager("Warning", path);

            log.WriteWarning("to the console and the file");

            Assert.Contains("WARN  - to the console and the file", TestLog.Read(path));
        }

        [Fact]
        public void Write_WhenDeferred_LoadsOnTheFirstWrite()
        {
            var path = TestLog.NewPath();
            var log = new LogManager("Error", path, initializeOnFirstWrite: true);
            // With initializeOnFirstWrite, building the manager creates no file.
            Assert.False(File.Exists(path));

            log.WriteError("first write");

            Assert.Contains("ERROR - first write", TestLog.Read(path));
        }
    }
}
