/*
 * Writes diagnostic information through the injected log manager. The first part is a header with
 * the time, user, domain, machine, administrator role and Windows version, followed by the
 * command-line arguments and every readable public property of a configuration object. Log runs
 * those three steps in that order. Two more helpers list the assemblies loaded in the current
 * AppDomain, and the location and files of an assembly supplied by a delegate. Every method is
 * virtual, so a subclass can replace or extend any step.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Utilities.Interfaces;
using Utilities.Logging;

namespace Utilities
{
    /// <inheritdoc />
    public class LogDebuggingInfo : ILogDebuggingInfo
    {
        private readonly ILogManager _logManager;

        public LogDebuggingInfo(ILogManager logManager)
        {
            _logManager = logManager;
        }

        /// <inheritdoc />
        [Log]
        public virtual void Log(System.Collections.Generic.IEnumerable<string> args, object configurationManager)
        {
            // LogHeader has no catch, so an exception from it ends Log before the arguments and
            // settings are written, for example one from ComputerInfo.WinVer on an unrecognised
            // system. The other two steps catch and log their own errors.
            LogHeader();
            LogCommandLineArgs(args);
            LogConfigSettings(configurationManager);
        }

        [Log]
        protected virtual void LogHeader()
        {
            _logManager.WriteInfo("********************************************************************");
            _logManager.WriteInfo("********************************************************************");
            _logManager.WriteInfo("Log Header");
            // The date uses the invariant culture, so its format doesn't change with the machine's
            // locale, and each label is padded to 10 characters so the values line up.
            _logManager.WriteInfo($"{"Date:".PadRight(10, ' ')} {DateTime.Now.ToString(CultureInfo.InvariantCulture)}");
            _logManager.WriteInfo($"{"User:".PadRight(10, ' ')} {Environment.UserName}");
            _logManager.WriteInfo($"{"Domain:".PadRight(10, ' ')} {Environment.UserDomainName}");
            _logManager.WriteInfo($"{"Machine:".PadRight(10, ' ')} {Environment.MachineName}");

            var user = WindowsIdentity.GetCurrent();
            // Without an identity the administrator and OS lines are skipped.
            if (user == null)
            {
                return;
            }

            var principal = new WindowsPrincipal(user);
            // This is true only when the process holds an administrator token, so under UAC an
            // administrator who is not elevated logs False.
            var uacAndAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            _logManager.WriteInfo($"{"UAC+Admin:".PadRight(10, ' ')} {uacAndAdmin}");

            var osName = ComputerInfo.WinVer;
            _logManager.WriteInfo($"{"Os:".PadRight(10, ' ')} {osName}");
        }

        [Log]
        protected virtual void LogCommandLineArgs(System.Collections.Generic.IEnumerable<string> args)
        {
            try
            {
                // A null sequence writes nothing, not even the heading.
                if (args != null)
                {
                    _logManager.WriteInfo("Command Line Args:");

                    var index = 1;
                    foreach (var arg in args)
                    {
                        // Arguments are numbered from 1, for example "   arg #1|/Verbose".
                        _logManager.WriteInfo("   arg #" + index++ + "|" + arg);
                    }
                }
            }
            catch (Exception e)
            {
                _logManager.WriteError("Error logging LogCommandLineArgs.");
                _logManager.WriteError(e);
            }
        }

        [Log]
        protected virtual void LogConfigSettings(object configurationManager)
        {
            try
            {
                _logManager.WriteInfo("Config Settings:");

                if (configurationManager == null)
                {
                    _logManager.WriteInfo("   configurationManager == null");
                    return;
                }

                var properties = configurationManager.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
                foreach (var info in properties)
                {
                    object value;
                    try
                    {
                        // A getter that throws, or an indexer, which fails when no index values
                        // are given, is logged as the exception type and message, and the list
                        // carries on.
                        value = info.GetValue(configurationManager, null);
                    }
                    catch (Exception e)
                    {
                        value = e.GetType().Name + " " + e.Message;
                    }

                    // A null value prints as nothing after the colon.
                    _logManager.WriteInfo("   " + info.Name + ": " + value);
                }
            }
            catch (Exception exception)
            {
                _logManager.WriteError("Error logging LogConfigSettings.");
                _logManager.WriteError(exception);
            }
        }

        [Log]
        protected virtual void LogReferencedAssemblies()
        {
            try
            {
                _logManager.WriteDebug("Referenced Assemblies:");

                // Lists whatever is loaded in the current AppDomain when the method is called,
                // sorted by simple name, rather than the static references of an assembly.
                var names = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetName()).OrderBy(x => x.Name).ToList();

                names.ForEach(assemblyName => { _logManager.WriteDebug($"   Assembly: {assemblyName.Name}.  Version: {assemblyName.Version}"); });
            }
            catch (Exception exception)
            {
                _logManager.WriteError("Error logging LogReferencedAssemblies.");
                _logManager.WriteError(exception);
            }
        }

        [Log]
        protected virtual void LogAssemblyXInfo(string name, Func<Assembly> assemblyFunc)
        {
            try
            {
                _logManager.WriteDebug($"{name} Assembly Info:");

                Assembly assembly;
                try
                {
                    // Any failure to get the assembly ends the listing after a single "Get Not
                    // Supported" line.
                    assembly = assemblyFunc();
                }
                catch (Exception)
                {
                    _logManager.WriteDebug("   Get Not Supported");
                    return;
                }

                if (assembly == null)
                {
                    _logManager.WriteDebug("   null");
                    return;
                }

                string location;
                try
                {
                    // Location can throw for some assemblies, such as dynamic ones, and this also
                    // ends the listing.
                    location = assembly.Location;
                }
                catch (Exception)
                {
                    _logManager.WriteDebug("   Location Not Supported");
                    return;
                }

                var directory = System.IO.Path.GetDirectoryName(location);
                _logManager.WriteDebug("   Location: " + location);
                _logManager.WriteDebug("   Directory: " + directory);
                _logManager.WriteDebug("   Files: ");

                if (directory == null)
                {
                    return;
                }

                var files = System.IO.Directory.GetFiles(directory);
                // Only the first 50 paths, in the order Directory.GetFiles returns them, are
                // logged, so a directory with 120 files logs 50.
                if (files.Length > 50)
                {
                    files = files.Take(50).ToArray();
                }

                foreach (var fileName in files)
                {
                    _logManager.WriteDebug("      " + fileName);
                }
            }
            catch (Exception exception)
            {
                _logManager.WriteError("Error logging LogAssemblyXInfo for " + name);
                _logManager.WriteError(exception);
            }
        }
    }
}
