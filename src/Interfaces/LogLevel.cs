using System;

namespace Utilities.Interfaces
{
    /// <summary>
    /// One bit a level; LogManager ORs them into cumulative masks.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Info = 8,
        Debug = 16
    }
}
