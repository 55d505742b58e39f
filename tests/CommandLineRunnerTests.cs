using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Utilities.Tests
{
    public class CommandLineRunnerTests
    {
        private const string Shell = "/bin/sh";

        private readonly CommandLineRunner _runner = new CommandLineRunner(TestLog.Create("Debug", out _));

        private class Lines : IProgress<string>
        {
            public readonly BlockingCollection<string> Reported = new BlockingCollection<string>();

            public void Report(string value)
            {
                Reported.Add(value);
            }
        }

        [Fact]
        public void RunDebug_ReturnsStdout_OrStderrWhenItHoldsText()
        {
            Assert.Equal("out\n", _runner.RunDebug(Shell, "-c \"echo out\""));
            Assert.Equal("err\n", _runner.RunDebug(Shell, "-c \"echo out; echo err >&2\""));
        }

        [Fact]
        public void Run_ReturnsTheExitCode_AndThrowsOnStderrWhenAsked()
        {
            Assert.Equal(3, _runner.Run(Shell, "-c \"echo err >&2; exit 3\""));

            var exception = Assert.Throws<Exception>(() => _runner.Run(Shell, "-c \"echo err >&2\"", throwOnStandardError: true));
            Assert.Equal("err\n", exception.Message);
        }

        [Fact]
        public void Run_KillsAProcessPastItsTimeout()
        {
            // The process closes its output first, since Run reads both streams before it waits.
            const string ClosedAndSleeping = "-c \"exec >&- 2>&-; exec sleep 30\"";

            // 137 is 128 + SIGKILL, the exit code of a killed process under Mono.
            Assert.Equal(137, _runner.Run(Shell, ClosedAndSleeping, 20));

            var exception = Assert.Throws<Exception>(() => _runner.Run(Shell, ClosedAndSleeping, 200, true));
            Assert.Contains("has timed out after 0.2 seconds", exception.Message);
        }

        [Fact]
        public void RunAsync_StartsTheProcessWithoutWaiting()
        {
            var path = TestLog.NewPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            _runner.RunAsync(Shell, $"-c \"sleep 1; touch '{path}'\"");

            Assert.False(File.Exists(path));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(path), 10000));
        }

        [Fact]
        public async Task RunProcessAsyncWithProgress_ReportsEachLine_AndEndsWithNull()
        {
            var lines = new Lines();

            var process = await _runner.RunProcessAsyncWithProgress(Shell, "-c \"echo one; echo two; exit 4\"", progress: lines);

            Assert.Equal(4, process.ExitCode);
            Assert.True(lines.Reported.TryTake(out var first, 5000));
            Assert.True(lines.Reported.TryTake(out var second, 5000));
            Assert.True(lines.Reported.TryTake(out var last, 5000));
            Assert.Equal(new[] { "one", "two", null }, new[] { first, second, last });
        }

        [Fact]
        public async Task RunProcessAsyncWithProgress_CancelKillsTheProcess()
        {
            using (var cancel = new CancellationTokenSource())
            {
                var task = _runner.RunProcessAsyncWithProgress("sleep", "30", cancel.Token);
                cancel.CancelAfter(200);

                Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
                Assert.True((await task).HasExited);
            }
        }
    }
}
