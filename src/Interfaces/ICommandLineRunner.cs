using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Utilities.Interfaces
{
    public interface ICommandLineRunner
    {
        /// <summary>
        /// Runs a program to its end and returns its stderr when that holds text, else its
        /// stdout. Never throws: a failure comes back as text.
        /// </summary>
        string RunDebug(string file, string args);

        /// <summary>
        /// Runs a program and returns its exit code. A timeout in milliseconds above 0 kills the
        /// program past it. With throwOnStandardError, stderr text or a timeout throws.
        /// </summary>
        int Run(string file, string args, int timeout = 0, bool throwOnStandardError = false);

        /// <summary>
        /// Starts a program and returns without waiting for it.
        /// </summary>
        void RunAsync(string file, string args);

        /// <summary>
        /// Starts a program and returns a task that completes with the process when it exits.
        /// Each stdout line goes to progress when one is given; cancelling kills the process.
        /// </summary>
        Task<Process> RunProcessAsyncWithProgress(string fileName, string args, CancellationToken cancellationToken = default, IProgress<string> progress = null);
    }
}
