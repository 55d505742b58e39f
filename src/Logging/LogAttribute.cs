using System;

namespace Utilities.Logging
{
    /// <summary>
    /// Marks a method for the calling program's logging interception; it does nothing itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class LogAttribute : Attribute
    {
    }
}
