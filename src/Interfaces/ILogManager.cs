/*
 * Declares log writes at error, warning, info and debug level; each takes a message with format
 * arguments, and an error can also carry an exception.
 */
using System;

namespace Utilities.Interfaces
{
    public interface ILogManager
    {
        void WriteError(Exception exception);

        void WriteError(string message, params object[] args);

        void WriteError(Exception exception, string message, params object[] args);

        void WriteWarning(string message, params object[] args);

        void WriteInfo(string message, params object[] args);

        void WriteDebug(string message, params object[] args);
    }
}
