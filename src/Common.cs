/*
 * Holds a shared base name constant and Restart, which uses cmd's shutdown command to close
 * running programs by force and reboot the machine after 15 seconds.
 */
namespace Utilities
{
    public static class Common
    {
        public const string BaseKeyName = "Renvetor Labs";

        public static void Restart(Interfaces.ILogManager logger)
        {
            var cmdRunner = new CommandLineRunner(logger);

            var args = "/C shutdown -f -r -t 15";
            const string file = "cmd";
            cmdRunner.Run(file, args, throwOnStandardError: true);
        }
    }
}
