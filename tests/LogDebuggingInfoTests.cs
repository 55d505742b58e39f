/*
 * Checks the text that LogDebuggingInfo.Log writes at Info level: the header with its OS line,
 * each argument numbered from 1, and each public property of a settings object.
 */
using System;
using Xunit;

namespace Utilities.Tests
{
    [Collection(TestRegistry.Collection)]
    public class LogDebuggingInfoTests
    {
        private class Settings
        {
            public string LogPath { get; set; } = "/tmp/app.log";
            public int Retries { get; set; } = 3;
            /// <summary>
            /// A getter that throws does not stop the log. Reflection wraps the error in
            /// TargetInvocationException, and that type name is what gets written.
            /// </summary>
            public string Broken => throw new InvalidOperationException("no value");
        }

        [Fact]
        public void Log_WritesTheHeaderTheNumberedArgsAndEverySetting()
        {
            TestRegistry.Set(("CurrentVersion", "6.3"), ("ProductName", "Windows 10 Pro"), ("CurrentMajorVersionNumber", 10),
                             ("CurrentMinorVersionNumber", 0), ("InstallationType", "Client"), ("CurrentBuild", "19041"));
            var log = TestLog.Create("Info", out var path);

            new LogDebuggingInfo(log).Log(new[] { "/Retries", "3" }, new Settings());

            var text = TestLog.Read(path);
            Assert.Contains("INFO  - Log Header", text);
            // The version shows 10.0, from the major and minor numbers, rather than CurrentVersion
            // 6.3.
            Assert.Matches(@"INFO  - Os:        (64|32) bit Windows 10 Pro Version 10\.0 \(Build 19041\)", text);
            // The NewLine checks that nothing else follows the argument on its line.
            Assert.Contains("INFO  -    arg #1|/Retries" + Environment.NewLine, text);
            Assert.Contains("INFO  -    arg #2|3" + Environment.NewLine, text);
            Assert.Contains("INFO  -    LogPath: /tmp/app.log", text);
            Assert.Contains("INFO  -    Retries: 3", text);
            Assert.Contains("INFO  -    Broken: TargetInvocationException", text);
        }
    }
}
