/*
 * Starts external programs without a shell or window, in four ways. RunDebug waits and returns the
 * output text, and Run waits with an optional timeout and returns the exit code. RunAsync returns
 * as soon as the process starts, and RunProcessAsyncWithProgress returns a task that completes on
 * exit, can stream output lines and can be cancelled. RunDebug and Run write the command, output,
 * exit code and duration to the injected log manager, RunDebug at info level and Run at debug
 * level. RunDebug, Run and RunAsync log exceptions; RunDebug returns them as text, and the other
 * two rethrow.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Utilities
{
    /// <inheritdoc />
    public class CommandLineRunner : Interfaces.ICommandLineRunner
    {
        private readonly Interfaces.ILogManager _logManager;

        public CommandLineRunner(Interfaces.ILogManager logManager)
        {
            _logManager = logManager;
        }

        /// <inheritdoc />
        public string RunDebug(string file, string args)
        {
            // The class name prefixes every log line and the error text that is returned.
            var message = GetType().Name;

            try
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                _logManager.WriteInfo($"{message} Start");
                _logManager.WriteInfo($"{message} COMMAND: {file} {args}");
                var proc = new Process
                           {
                               StartInfo =
                               {
                                   UseShellExecute = false,
                                   RedirectStandardOutput = true,
                                   RedirectStandardError = true,
                                   CreateNoWindow = true,
                                   FileName = file,
                                   Arguments = args
                               }
                           };

                proc.Start();
                // stderr is read alongside stdout, so a child that fills one pipe can't block.
                var standardErrRead = proc.StandardError.ReadToEndAsync();
                // ReadToEnd returns once the child closes stdout, and the WaitForExit that follows
                // makes ExitCode readable.
                var standardOut = proc.StandardOutput.ReadToEnd();
                var standardErr = standardErrRead.Result;
                proc.WaitForExit();
                var exitCode = proc.ExitCode;
                proc.Dispose();

                _logManager.WriteInfo($"{message} StandardOutput: {standardOut}");
                _logManager.WriteInfo($"{message} StandardError: {standardErr}");
                _logManager.WriteInfo($"{message} ExitCode: {exitCode}");

                stopwatch.Stop();
                _logManager.WriteInfo($"{message} Duration: {stopwatch.ElapsedMilliseconds}");
                _logManager.WriteInfo($"{message} Finish");

                // Any non-whitespace stderr text replaces stdout as the result, even when the exit
                // code is zero; the exit code itself is only logged.
                if (!string.IsNullOrWhiteSpace(standardErr))
                {
                    return standardErr;
                }

                return standardOut;
            }
            catch (Exception e)
            {
                _logManager.WriteError(e, message + " Error");
                // No exception leaves this method: the caller gets the exception text, with its
                // stack trace from ToString, as the return value.
                return $"Exception executing {message}.  Error: {e}";
            }
        }

        /// <inheritdoc />
        public int Run(string file, string args, int timeout = 0, bool throwOnStandardError = false)
        {
            var message = GetType().Name;
            string standardErr;
            int exitCode;

            // Set only when the timeout elapses and the process is killed; it is read after the
            // try block to choose which exception throwOnStandardError raises.
            var isProcessTimedOut = false;

            try
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                _logManager.WriteDebug($"{message} Start");
                _logManager.WriteDebug($"{message} COMMAND: {file} {args}");
                // Uses the same pipe and no-window settings as RunDebug, set one property at a
                // time.
                var proc = new Process();
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.FileName = file;
                proc.StartInfo.Arguments = args;

                proc.Start();
                // Both streams are read while the process runs, so neither a full pipe nor a
                // process that never closes them keeps the timeout from applying.
                var standardOutRead = proc.StandardOutput.ReadToEndAsync();
                var standardErrRead = proc.StandardError.ReadToEndAsync();

                // A timeout of zero or less means waiting with no limit.
                if (timeout > 0)
                {
                    _logManager.WriteDebug($"Process will wait for exit for {timeout}ms");

                    // For example, with a timeout of 5000 and a process still running after 5 s,
                    // WaitForExit returns false, the process is killed, and ExitCode is whatever
                    // the killed process reports.
                    if (!proc.WaitForExit(timeout))
                    {
                        _logManager.WriteWarning(
                                                 $"Process {file} has run longer than its allotted time of {timeout}ms; stopping the process.");
                        proc.Kill();
                        // Kill returns before the process has gone, and ExitCode throws until it has.
                        proc.WaitForExit();
                        isProcessTimedOut = true;
                    }
                }
                else
                {
                    proc.WaitForExit();
                }

                if (proc.HasExited)
                {
                    _logManager.WriteDebug($"Process '{file}' has exited with exitcode {proc.ExitCode}");
                }
                else
                {
                    _logManager.WriteWarning($"Process '{file}' has timed out after {TimeSpan.FromMilliseconds(timeout).TotalSeconds} seconds.");
                }

                // The output reads finish once the process has exited and its pipes close; Result
                // blocks until then.
                exitCode = proc.ExitCode;
                var standardOut = standardOutRead.Result;
                standardErr = standardErrRead.Result;
                proc.Dispose();

                _logManager.WriteDebug($"{message} StandardOutput: {standardOut}");
                _logManager.WriteDebug($"{message} StandardError: {standardErr}");
                _logManager.WriteDebug($"{message} ExitCode: {exitCode}");

                stopwatch.Stop();
                _logManager.WriteDebug($"{message} Duration: {stopwatch.ElapsedMilliseconds}");
                _logManager.WriteDebug($"{message} Finish");
            }
            catch (Exception e)
            {
                _logManager.WriteError(e, message + " Error");
                // Rethrows after logging, so start failures such as a missing file reach the
                // caller.
                throw;
            }

            // Stderr is checked before the timeout, so a timed-out process that wrote to stderr
            // throws with its stderr text as the message. With the flag off, a timeout still
            // returns the exit code and throws nothing.
            if (throwOnStandardError)
            {
                if (!string.IsNullOrWhiteSpace(standardErr))
                {
                    throw new Exception(standardErr);
                }

                if (isProcessTimedOut)
                {
                    throw new Exception($"Process '{file}' has timed out after {TimeSpan.FromMilliseconds(timeout).TotalSeconds} seconds.");
                }
            }

            return exitCode;
        }

        /// <inheritdoc />
        public void RunAsync(string file, string args)
        {
            var message = GetType().Name;

            try
            {
                // Returns as soon as the process starts; exit code and output are never observed,
                // but the output is drained so a full pipe can't block the process. Only start
                // failures are logged and rethrown.
                var proc = new Process
                           {
                               StartInfo =
                               {
                                   UseShellExecute = false,
                                   RedirectStandardOutput = true,
                                   RedirectStandardError = true,
                                   CreateNoWindow = true,
                                   FileName = file,
                                   Arguments = args
                               }
                           };

                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
            }
            catch (Exception e)
            {
                _logManager.WriteError(e, message + " Error");
                throw;
            }
        }

        /// <inheritdoc />
        public Task<Process> RunProcessAsyncWithProgress(string fileName, string args, CancellationToken cancellationToken = default, IProgress<string> progress = null)
        {
            // The Exited event completes this source, and its task is the method's result; that
            // task holds the exited Process, which is not disposed here.
            var taskCS = new TaskCompletionSource<Process>();

            // Stdout is redirected only when progress is given, and stderr is never redirected;
            // Exited fires only because EnableRaisingEvents is set.
            var process = new Process
                          {
                              StartInfo = new ProcessStartInfo(fileName)
                                          {
                                              UseShellExecute = false,
                                              Arguments = args,
                                              RedirectStandardOutput = progress != null,
                                              CreateNoWindow = true,
                                          },
                              EnableRaisingEvents = true
                          };
            process.Exited += (_, localEventArgs) => { taskCS.SetResult(process); };
            if (progress != null)
            {
                // Each line is reported as it arrives; the event raised when stdout closes carries
                // null Data, and that null is reported too.
                process.OutputDataReceived += (_, localEventArgs) => { progress.Report(localEventArgs.Data); };
            }

            // Throws straight to the caller before any process starts, rather than returning a
            // cancelled task.
            cancellationToken.ThrowIfCancellationRequested();

            process.Start();

            if (progress != null)
            {
                process.BeginOutputReadLine();
            }

            // Registered after Start so there is a process to kill, and released when the task
            // completes. A token cancelled in between runs this callback at once.
            var registration = cancellationToken.Register(() =>
                                                          {
                                                              if (!process.HasExited)
                                                              {
                                                                  // Killing makes the process exit, so Exited still
                                                                  // completes the task with the process and the task
                                                                  // never ends as cancelled.
                                                                  process.Kill();
                                                              }
                                                          });
            taskCS.Task.ContinueWith(_ => registration.Dispose());

            return taskCS.Task;
        }
    }
}
