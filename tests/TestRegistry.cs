using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Utilities.Tests
{
    /// <summary>
    /// Writes the CurrentVersion key afresh, leaving out null values, into the folder that
    /// MONO_REGISTRY_PATH names, which must be set and be neither the machine's store nor
    /// stubs/registry.
    /// </summary>
    internal static class TestRegistry
    {
        public const string Collection = "Registry";

        private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static void Set(params (string Name, object Value)[] values)
        {
            var folder = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            Assert.False(string.IsNullOrEmpty(folder) || Path.GetFullPath(folder).TrimEnd('/').EndsWith("stubs/registry"),
                         "MONO_REGISTRY_PATH must name a fresh folder, as the README's test command sets it.");

            Registry.LocalMachine.DeleteSubKeyTree(CurrentVersion, false);
            foreach (var (name, value) in values)
            {
                if (value != null)
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + CurrentVersion, name, value);
            }
        }
    }
}
