using log4net.Core;
using log4net.Repository.Hierarchy;

namespace Utilities
{
    public partial class LogManager
    {
        /// <summary>
        /// Attaches this instance's appenders to a logger in log4net's shared repository, named
        /// after the logger name or else the log path, so that each path gets only its own lines.
        /// </summary>
        protected void Load(bool logToConsole)
        {
            _log = log4net.LogManager.GetLogger(typeof(LogManager).Assembly, _loggerName ?? _logPath);

            var logger = (Logger)_log.Logger;
            // A second load of the same name replaces the first one's appenders rather than
            // doubling every line.
            logger.RemoveAllAppenders();
            logger.AddAppender(GetRollingFileAppender());
            if (logToConsole)
            {
                logger.AddAppender(GetColoredConsoleAppender());
            }

            // The LogLevel mask already filters, so log4net lets every event through.
            logger.Level = Level.All;
            logger.Repository.Configured = true;
            _loaded = true;

            WriteHeader();
        }
    }
}
