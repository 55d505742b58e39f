namespace Utilities.Interfaces
{
    public interface ILogDebuggingInfo
    {
        /// <summary>
        /// Logs a header (date, user, machine, admin rights and OS), then the command line args
        /// and every public property of the settings object.
        /// </summary>
        void Log(System.Collections.Generic.IEnumerable<string> args, object configurationManager);
    }
}
