/*
 * Wraps a log4net logger behind ILogManager, filtering messages by a cumulative level mask and
 * indenting them by a per-thread depth. The constructor or Setup stores the level, log path and
 * logger name, and SetLogLevel turns a level name into a mask holding that level plus every more
 * severe one. Every Write* call funnels into one of three WriteMessage overloads, which return
 * when no log path is set or the level is masked out, call Load when _loaded is false, and
 * dispatch to the matching log4net method. Exceptions are flattened to text by Sanitize, and
 * objects are printed as a property table by WriteObject. The two appender builders produce a
 * colored console appender and a size-rolled file appender sharing one pattern layout.
 */
using Utilities.Interfaces;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Utilities
{
    public partial class LogManager : ILogManager
    {
        #region Privates...

        /// <summary>
        /// Guards _depthDictionary, which many threads read and write through Depth; being static,
        /// one lock is shared by every LogManager instance.
        /// </summary>
        private static readonly object DepthLocker = new object();
        private const string LogLevelCouldNotBeSet = "Log level could not be set to: {0}";
        private const string LogLevelUpdated = "Log level has been updated to {0}.";

        /// <summary>
        /// Spaces added per Depth level before a message: at Depth 2 a message is prefixed with 6
        /// spaces.
        /// </summary>
        private const int Indent = 3;
        /// <summary>
        /// Layout shared by both appenders: timestamp to milliseconds, thread, level left-aligned
        /// in 5 characters, then the message.
        /// </summary>
        private const string ConversionPattern = "%date{yyyy-MM-dd HH:mm:ss.fff} [%thread] %-5level - %message%newline";
        /// <summary>
        /// Cumulative masks: each one contains its own level plus every more severe level, the same
        /// combinations SetLogLevel assigns.
        /// </summary>
        private const LogLevel Fatal = LogLevel.Fatal;
        private const LogLevel Error = LogLevel.Fatal | LogLevel.Error;
        private const LogLevel Warning = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning;
        private const LogLevel Info = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Info;
        private const LogLevel Debug = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Info | LogLevel.Debug;

        /// <summary>
        /// Holds the lowercase name of the active level once SetLogLevel assigns one; Setup can
        /// leave the caller's raw string here instead.
        /// </summary>
        public string LogLevelAsString { get; private set; } = "error";

        /// <summary>
        /// Bit mask tested with HasFlag before each write; the default lets through Fatal and Error
        /// only.
        /// </summary>
        public LogLevel LogLevel { get; private set; } = LogLevel.Fatal | LogLevel.Error;

        /// <summary>
        /// Checked before every write; while false, a write that passes the path and level checks
        /// calls Load(true) first.
        /// </summary>
        protected bool _loaded;

        protected ILog _log;
        private string _loggerName;

        /// <summary>
        /// Maps ManagedThreadId to that thread's indentation depth; only touched under DepthLocker.
        /// </summary>
        private readonly Dictionary<int, int> _depthDictionary = new Dictionary<int, int>();

        #endregion

        /// <summary>
        /// Lets a derived class skip loading and call Setup itself with its own logger name.
        /// </summary>
        protected LogManager() { }

        public LogManager(string logLevelString, string logPath, bool LogToConsole = true, bool initializeOnFirstWrite = false)
        {
            // Setup runs before Load, so level and path are stored before any appender is built;
            // loggerName is null on this path.
            Setup(logLevelString, logPath, null);

            // When loading is deferred, the first write that passes the path and level checks
            // loads it, and that lazy call passes true rather than LogToConsole.
            if (!initializeOnFirstWrite)
            {
                Load(LogToConsole);
            }
        }
        private string _logPath;

        public void Shutdown()
        {
            // Does nothing while _log is unassigned; otherwise it shuts down the whole log4net
            // repository the logger belongs to.
            if (_log != null)
                _log.Logger.Repository.Shutdown();
        }

        IAppender GetColoredConsoleAppender()
        {
            // ActivateOptions must run after the pattern is set so log4net applies it before the
            // layout is used.
            var patternLayout = new PatternLayout { ConversionPattern = ConversionPattern };
            patternLayout.ActivateOptions();

            // Fatal is red on white; the other four levels set only a foreground color.
            var fatal = new ColoredConsoleAppender.LevelColors { Level = Level.Fatal, ForeColor = ColoredConsoleAppender.Colors.Red, BackColor = ColoredConsoleAppender.Colors.White };

            var error = new ColoredConsoleAppender.LevelColors { Level = Level.Error, ForeColor = ColoredConsoleAppender.Colors.HighIntensity | ColoredConsoleAppender.Colors.Red };

            var warning = new ColoredConsoleAppender.LevelColors { Level = Level.Warn, ForeColor = ColoredConsoleAppender.Colors.Yellow };

            var info = new ColoredConsoleAppender.LevelColors { Level = Level.Info, ForeColor = ColoredConsoleAppender.Colors.Cyan };

            var debug = new ColoredConsoleAppender.LevelColors { Level = Level.Debug, ForeColor = ColoredConsoleAppender.Colors.Green };

            var coloredConsoleAppender = new ColoredConsoleAppender
            {
                Layout = patternLayout
            };

            coloredConsoleAppender.AddMapping(fatal);
            coloredConsoleAppender.AddMapping(error);
            coloredConsoleAppender.AddMapping(warning);
            coloredConsoleAppender.AddMapping(info);
            coloredConsoleAppender.AddMapping(debug);

            // Activated only after all five mappings are added, so every level's colors take
            // effect.
            coloredConsoleAppender.ActivateOptions();


            return coloredConsoleAppender;
        }

        IAppender GetRollingFileAppender()
        {
            var patternLayout = new PatternLayout { ConversionPattern = ConversionPattern };
            patternLayout.ActivateOptions();

            // Rolls by size: past 5MB the file becomes a numbered backup and at most 10 backups
            // are kept, so up to 11 files of about 5MB exist; StaticLogFileName keeps the active
            // file under the same name.
            var rollingFileAppender = new RollingFileAppender
            {
                File = string.Format(_logPath),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 10,
                MaximumFileSize = "5MB",
                StaticLogFileName = true,
                Layout = patternLayout
            };

            rollingFileAppender.ActivateOptions();

            return rollingFileAppender;
        }

        public string LogDirectory
        {
            get
            {
                // Follows Path.GetDirectoryName, so a null _logPath yields null and a bare file
                // name yields an empty string.
                return Path.GetDirectoryName(_logPath);
            }
        }

        /// <summary>
        /// Per-thread indentation used by the string WriteMessage overloads; the lock is needed
        /// because Dictionary is not safe for concurrent writes.
        /// </summary>
        public int Depth
        {
            // A thread's first read stores its starting value, after which it changes
            // independently: if thread 1 sits at depth 2, a new thread's first read records and
            // returns 2, and raising it there leaves thread 1 at 2.
            get
            {
                lock (DepthLocker)
                {
                    if (_depthDictionary.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                    {
                        return _depthDictionary[Thread.CurrentThread.ManagedThreadId];
                    }

                    //grab the parent thread depth if it exists (first thread)
                    int parentThreadDepth = _depthDictionary.ContainsKey(1) ? _depthDictionary[1] : 0;

                    //match this thread depth with its parent's
                    _depthDictionary[Thread.CurrentThread.ManagedThreadId] = parentThreadDepth;

                    //return this thread depth
                    return _depthDictionary[Thread.CurrentThread.ManagedThreadId];
                }
            }
            set
            {
                lock (DepthLocker)
                {
                    // Negative values are clamped to 0, so decrementing past zero cannot produce a
                    // negative PadRight width.
                    _depthDictionary[Thread.CurrentThread.ManagedThreadId] = value < 0 ? 0 : value;
                }
            }
        }

        public void SetLogLevel(string logLevelString)
        {
            // Always asks for the change to be logged; see the two-argument overload for when that
            // message actually appears.
            SetLogLevel(logLevelString, true);
        }

        public virtual void WriteFatal(Exception exception)
        {
            // The Write* overloads only choose a level; filtering, lazy loading and indentation
            // happen in WriteMessage.
            WriteMessage(LogLevel.Fatal, exception);
        }

        public virtual void WriteFatal(string message, params object[] args)
        {
            WriteMessage(LogLevel.Fatal, message, args);
        }

        public virtual void WriteFatal(Exception exception, string message, params object[] args)
        {
            WriteMessage(LogLevel.Fatal, exception, message, args);
        }

        public virtual void WriteError(Exception exception)
        {
            WriteMessage(LogLevel.Error, exception);
        }

        public virtual void WriteError(string message, params object[] args)
        {
            WriteMessage(LogLevel.Error, message, args);
        }

        public virtual void WriteError(Exception exception, string message, params object[] args)
        {
            WriteMessage(LogLevel.Error, exception, message, args);
        }

        public virtual void WriteWarning(Exception exception)
        {
            WriteMessage(LogLevel.Warning, exception);
        }

        public virtual void WriteWarning(string message, params object[] args)
        {
            WriteMessage(LogLevel.Warning, message, args);
        }

        public virtual void WriteWarning(Exception exception, string message, params object[] args)
        {
            WriteMessage(LogLevel.Warning, exception, message, args);
        }

        public virtual void WriteInfo(Exception exception)
        {
            WriteMessage(LogLevel.Info, exception);
        }

        public virtual void WriteInfo(string message, params object[] args)
        {
            WriteMessage(LogLevel.Info, message, args);
        }

        public virtual void WriteInfo(Exception exception, string message, params object[] args)
        {
            WriteMessage(LogLevel.Info, exception, message, args);
        }

        public virtual void WriteDebug(Exception exception)
        {
            WriteMessage(LogLevel.Debug, exception);
        }

        public virtual void WriteDebug(string message, params object[] args)
        {
            WriteMessage(LogLevel.Debug, message, args);
        }

        public virtual void WriteDebug(Exception exception, string message, params object[] args)
        {
            WriteMessage(LogLevel.Debug, exception, message, args);
        }

        public void WriteDebug(object obj)
        {
            // Checking the level here skips the reflection over obj entirely when Debug is off;
            // WriteMessage then checks each row again.
            if (LogLevel.HasFlag(LogLevel.Debug))
            {
                // Each row goes through the string overload with no args, so braces in property
                // values are written literally and every row gets the current Depth indent.
                WriteObject(obj, (x) => WriteMessage(LogLevel.Debug, x));
            }
        }

        public void WriteInfo(object obj)
        {
            if (LogLevel.HasFlag(LogLevel.Info))
            {
                WriteObject(obj, (x) => WriteMessage(LogLevel.Info, x));
            }
        }

        public void WriteError(object obj)
        {
            if (LogLevel.HasFlag(LogLevel.Error))
            {
                WriteObject(obj, (x) => WriteMessage(LogLevel.Error, x));
            }
        }

        /// <summary>
        /// Accepts only the five single level names after trimming; this Enum.TryParse overload is
        /// case-sensitive, so the text must match the enum member names exactly.
        /// </summary>
        public void SetLogLevel(string logLevelString, bool logChange)
        {
            // On a failed parse the current level is kept and the error goes through WriteError,
            // which writes nothing when no log path is set yet.
            if (!Enum.TryParse(logLevelString.Trim(), out LogLevel logLevel))
            {
                WriteError(string.Format(LogLevelCouldNotBeSet, logLevelString));
                return;
            }

            // A string that parses but names no single level, such as a number or a
            // comma-separated list of names, reaches default and throws.
            switch (logLevel)
            {
                case LogLevel.Fatal:
                    // Requesting the level already in effect returns before any assignment, so
                    // LogLevelAsString is not rewritten and no change is logged.
                    if (LogLevel == LogLevel.Fatal) return;

                    LogLevel = LogLevel.Fatal;
                    LogLevelAsString = "fatal";
                    break;
                case LogLevel.Error:
                    if (LogLevel == (LogLevel.Fatal | LogLevel.Error)) return;

                    LogLevel = LogLevel.Fatal | LogLevel.Error;
                    LogLevelAsString = "error";
                    break;
                case LogLevel.Warning:
                    if (LogLevel == (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) return;

                    LogLevel = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning;
                    LogLevelAsString = "warning";
                    break;
                case LogLevel.Info:
                    if (LogLevel == (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Info)) return;

                    LogLevel = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Info;
                    LogLevelAsString = "info";
                    break;
                case LogLevel.Debug:
                    if (LogLevel == (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Info | LogLevel.Debug)) return;

                    LogLevel = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Info | LogLevel.Debug;
                    LogLevelAsString = "debug";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Written at Debug, so with a log path set it only appears when the new level is
            // Debug: switching to Info sets the mask but filters this message out, while switching
            // to Debug writes "Log level has been updated to debug.".
            if (logChange)
                WriteDebug(string.Format(LogLevelUpdated, LogLevelAsString));
        }

        protected void Setup(string logLevelString, string logPath, string loggerName)
        {
            // The raw string is stored first and replaced only if SetLogLevel assigns a new level;
            // an unparsable string, or one naming the level already in effect, stays as given,
            // e.g. "Error" instead of "error".
            LogLevelAsString = logLevelString;
            // Runs before _logPath is assigned, so on a first call a parse failure writes nothing
            // because WriteMessage sees an empty path.
            SetLogLevel(LogLevelAsString, false);

            _logPath = logPath;
            _loggerName = loggerName;
        }

        /// <summary>
        /// Empty virtual hook a derived class may override.
        /// </summary>
        protected virtual void WriteHeader()
        {
        }

        protected void WriteMessage(LogLevel logLevel, Exception exception)
        {
            // With no log path every write is dropped, console output included.
            if (string.IsNullOrWhiteSpace(_logPath))
                return;

            // Example: under the Warning mask, Info and Debug writes fail this test and return
            // before Load can be triggered.
            if (!LogLevel.HasFlag(logLevel)) return;

            if (!_loaded)
                Load(true);

            switch (logLevel)
            {
                case LogLevel.Fatal:
                    // The exception is flattened to text and passed as the message, so it gets no
                    // Depth indent and log4net receives no exception object.
                    _log.Fatal(Sanitize(exception, true, true));
                    break;
                case LogLevel.Error:
                    _log.Error(Sanitize(exception, true, true));
                    break;
                case LogLevel.Warning:
                    _log.Warn(Sanitize(exception, true, true));
                    break;
                case LogLevel.Info:
                    _log.Info(Sanitize(exception, true, true));
                    break;
                case LogLevel.Debug:
                    _log.Debug(Sanitize(exception, true, true));
                    break;
                default:
                    throw new ArgumentOutOfRangeException("logLevel");
            }
        }

        protected void WriteMessage(LogLevel logLevel, string message, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(_logPath))
                return;

            if (!LogLevel.HasFlag(logLevel)) return;

            if (!_loaded)
                Load(true);

            // Formatting only runs when args are supplied, so a message containing literal braces
            // is safe when logged without arguments.
            string text = (args == null || args.Length == 0) ? message : string.Format(message, args);
            // Example: at Depth 1 the text is prefixed with three spaces.
            text = "".PadRight(Depth * Indent, ' ') + text;

            switch (logLevel)
            {
                case LogLevel.Fatal:
                    _log.Fatal(text);
                    break;
                case LogLevel.Error:
                    _log.Error(text);
                    break;
                case LogLevel.Warning:
                    _log.Warn(text);
                    break;
                case LogLevel.Info:
                    _log.Info(text);
                    break;
                case LogLevel.Debug:
                    _log.Debug(text);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("logLevel");
            }
        }

        protected void WriteMessage(LogLevel logLevel, Exception exception, string message, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(_logPath))
                return;

            if (!LogLevel.HasFlag(logLevel)) return;

            if (!_loaded)
                Load(true);

            // Indentation is added before formatting, and string.Format always runs here, so
            // literal braces in message must be doubled even when no args are passed.
            message = "".PadRight(Depth * Indent, ' ') + message;
            switch (logLevel)
            {
                case LogLevel.Fatal:
                    // Here the exception object is handed to log4net next to the text instead of
                    // going through Sanitize.
                    _log.Fatal(string.Format(message, args), exception);
                    break;               
                case LogLevel.Error:
                    _log.Error(string.Format(message, args), exception);
                    break;
                case LogLevel.Warning:
                    _log.Warn(string.Format(message, args), exception);
                    break;
                case LogLevel.Info:
                    _log.Info(string.Format(message, args), exception);
                    break;
                case LogLevel.Debug:
                    _log.Debug(string.Format(message, args), exception);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("logLevel");
            }
        }

        /// <summary>
        /// Builds the type name, message and filtered stack trace, then one level of inner
        /// exception: the recursive call passes false for both flags, so only the inner exception's
        /// type name and message are added. A null exception throws at GetType.
        /// </summary>
        string Sanitize(Exception exception, bool includeInnerException = true, bool includeStackTrace = true)
        {
            var sb = new StringBuilder(); // This is more efficient than just using string concatenation
            sb.AppendLine(exception.GetType().Name);
            sb.AppendLine(exception.Message);

            // The trace is split on CRLF with empty entries dropped, then any frame starting with
            // one of the listed prefixes is removed; remaining frames keep their order.
            if ((exception.StackTrace != null) && includeStackTrace)
            {
                // filter out Ninject and Castle calls
                string[] stackTraceLines = exception.StackTrace.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Where(x => !x.StartsWith("   at Castle.")).
                                                                                                                                              Where(x => !x.StartsWith("   at Interception.DynamicProxyV2Wrapper.Intercept(IInvocation castleInvocation)")).
                                                                                                                                              Where(x => !x.StartsWith("   at Logging.LogInterceptor.Intercept(IInvocation invocation)")).
                                                                                                                                              Where(x => !x.StartsWith("   at Interception.InvocationOnProxy.CallTargetMethod()")).
                                                                                                                                              Where(x => !x.StartsWith("   at (Object , Object[] )")).
                                                                                                                                              Where(x => !x.StartsWith("   at Ninject.Extensions.Interception.Invocation.InvocationBase.Proceed()")).ToArray();
                foreach (string stackTraceLine in stackTraceLines)
                    sb.AppendLine(stackTraceLine);
            }

            if ((exception.InnerException != null) && includeInnerException)
            {
                sb.AppendLine("Inner Exception:");
                sb.AppendLine(Sanitize(exception.InnerException, false, false));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes a header line with the type name, then one row per public instance property
        /// declared on obj's own type, inherited ones excluded; a null obj writes nothing and a
        /// failure outside a single property ends the output silently.
        /// </summary>
        void WriteObject(object obj, Action<string> write)
        {
            try
            {
                if (obj == null)
                    return;

                var fieldNames = new List<string>();
                var fieldValues = new List<string>();

                fieldNames.Add("Type");
                fieldValues.Add(obj.GetType().Name);

                foreach (PropertyInfo propertyInfo in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    try
                    {
                        // The name is added before the value is read so the catch below keeps
                        // fieldNames and fieldValues the same length.
                        fieldNames.Add(propertyInfo.Name);

                        // Properties whose type reports TypeCode.Object, which covers classes
                        // other than string, structs such as Guid, and nullable types, get a
                        // placeholder; PasswordPropertyText properties are never read and show as
                        // "null"; the rest are read and turned into text with ToString.
                        object value = (Type.GetTypeCode(propertyInfo.PropertyType) == TypeCode.Object) ? "[sub-objects are not logged]" : !Attribute.IsDefined(propertyInfo, typeof(PasswordPropertyTextAttribute), false) ? propertyInfo.GetValue(obj, null) : null;

                        fieldValues.Add(value == null ? "null" : value.ToString());
                    }
                    catch (Exception ex)
                    {
                        // A throwing getter records its message in place of the value, and the
                        // loop moves on to the next property.
                        fieldValues.Add("ERROR!!" + ex.Message);
                    }
                }

                // Pad most left colum by the max text length: a label is its name plus 4 chars,
                // and the longest one keeps 2 spaces before its value. "Type" is always listed, so
                // Max never sees an empty sequence.
                int padLeft = fieldNames.Max(x => x.Length) + 6;

                // Write out all the rows
                write(obj.GetType().Name);
                for (var i = 0; i < fieldNames.Count; i++)
                {
                    // Example with properties Type and Count: padLeft is 5 + 6 = 11, so "
                    // Count:" (9 chars) gets 2 spaces and "   Type:" (8 chars) gets 3 before the
                    // value.
                    string label = "   " + fieldNames[i] + ":";
                    write(label.PadRight(padLeft, ' ') + fieldValues[i]);
                }
            }
            catch
            {
                // Ignore any errors... This method logs {obj} as a nice tabular list. We don't want to create problems if this fails,
                // so just swallow any errors
            }
        }

        /// <summary>
        /// Passes no args, so the message is written without going through string.Format.
        /// </summary>
        public void LogMessage(LogLevel logLevel, string message)
        {
            WriteMessage(logLevel, message);
        }

        public void LogException(LogLevel logLevel, string message, Exception exception)
        {
            // Uses the overload that always formats, so message must be a valid format string; the
            // exception object reaches log4net unsanitized.
            WriteMessage(logLevel, exception, message);
        }

        /// <summary>
        /// Reads log4net's own enabled flags rather than the LogLevel mask, so _log must already be
        /// assigned by Load; values other than the five levels fall back to the Debug check.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Fatal:
                    return _log.IsFatalEnabled;
                case LogLevel.Error:
                    return _log.IsErrorEnabled;
                case LogLevel.Warning:
                    return _log.IsWarnEnabled;
                case LogLevel.Info:
                    return _log.IsInfoEnabled;
                case LogLevel.Debug:
                    return _log.IsDebugEnabled;
                default:
                    return _log.IsDebugEnabled;
            }
        }
    }
}
