/*
 * Tests the four ways CommandLineRunner starts a program, running /bin/sh scripts that write to
 * stdout, to stderr or to both, sleep, or exit with a chosen code. Calls that could hang on a full
 * pipe run inside a ten-second limit, so a hang fails the test instead of stalling the test run.
 */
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

        /// <summary>
        /// A Debug-level log with its own file, so each runner step can be logged.
        /// </summary>
        private readonly CommandLineRunner _runner = new CommandLineRunner(TestLog.Create("Debug", out _));

        // More than a pipe holds, written to stderr before stdout is closed.
        private const string LongStderr = "-c \"printf '%070000d' 0 >&2; echo out\"";

        /// <summary>
        /// Runs the call on a pool thread and fails once ten seconds pass, instead of blocking
        /// forever on a call that never returns.
        /// </summary>
        private static T WithinTenSeconds<T>(Func<T> call)
        {
            var task = Task.Run(call);
            Assert.True(task.Wait(10000), "The call did not return");
            return task.Result;
        }

        /// <summary>
        /// Reports can come from another thread, so they go into a blocking queue that the test can
        /// wait on with TryTake.
        /// </summary>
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
            // Stdout also holds "out" here, but only the stderr text comes back.
            Assert.Equal("err\n", _runner.RunDebug(Shell, "-c \"echo out; echo err >&2\""));
            // All 70000 characters of stderr must come back, so the stream has to be drained while
            // the script is still writing.
            Assert.Equal(70000, WithinTenSeconds(() => _runner.RunDebug(Shell, LongStderr)).Length);
        }

        [Fact]
        public void Run_ReturnsTheExitCode_AndThrowsOnStderrWhenAsked()
        {
            // Without throwOnStandardError the stderr text is ignored and the exit code 3 comes
            // back.
            Assert.Equal(3, _runner.Run(Shell, "-c \"echo err >&2; exit 3\""));

            var exception = Assert.Throws<Exception>(() => _runner.Run(Shell, "-c \"echo err >&2\"", throwOnStandardError: true));
            // The exception's message is the stderr text itself.
            Assert.Equal("err\n", exception.Message);

            Assert.Equal(0, WithinTenSeconds(() => _runner.Run(Shell, LongStderr)));
        }

        [Fact]
        public void Run_KillsAProcessPastItsTimeout()
        {
            const string Sleeping = "-c \"exec sleep 30\"";

            // 137 is 128 + SIGKILL, the exit code of a killed process under Mono.
            Assert.Equal(137, _runner.Run(Shell, Sleeping, 20));

            // A 200 ms timeout appears as 0.2 seconds in the message.
            var exception = Assert.Throws<Exception>(() => _runner.Run(Shell, Sleeping, 200, true));
            Assert.Contains("has timed out after 0.2 seconds", exception.Message);
        }

        [Fact]
        public void RunAsync_StartsTheProcessWithoutWaiting()
        {
            var path = TestLog.NewPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // The file is touched only once more than a pipe holds has been written to stdout.
            _runner.RunAsync(Shell, $"-c \"sleep 1; printf '%070000d' 0 && touch '{path}'\"");

            // Checked straight after the call: the script sleeps one second first, so the file can
            // only exist already if RunAsync waited for the script.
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
            // The third report, a null, marks the end of stdout after "one" and "two".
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

                // The task must finish soon after the 200 ms cancel, well before the 30-second
                // sleep would end on its own.
                Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
                Assert.True((await task).HasExited);
            }
        }
    }
}
