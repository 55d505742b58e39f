/*
 * Works out which Windows release the machine runs from values under the registry's Windows NT
 * CurrentVersion key. OsVersion maps CurrentVersion, ProductName, CurrentMajorVersionNumber,
 * InstallationType and CurrentBuild to an OsVersionType and throws when nothing matches. WinVer
 * builds a display string from more values in the same key and uses OsVersion to choose between
 * the older format and the Windows 10 family format. Both create a RegistryManager and read the
 * registry again on every access, so nothing is cached.
 */
using System;
using Microsoft.Win32;

namespace Utilities
{
    public class ComputerInfo
    {
        public enum OsVersionType
        {
            Win2000,
            WinXp,
            Win2003,
            Vista,
            Win2008,
            Win2008R2,
            Win7,
            Win8,
            Win8p1,
            Win2012,
            Win2012R2,
            Win10,
            Win2016,
            Win2019,
        }

        internal const string RegistryKeyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";

        internal const string CurrentVersionRegistryValueName = "CurrentVersion";

        internal const string ProductNameRegistryValueName = "ProductName";

        internal const string CurrentMajorVersionNumberRegistryValueName = "CurrentMajorVersionNumber";

        internal const string InstallationTypeRegistryValueName = "InstallationType";

        public static OsVersionType OsVersion
        {
            get
            {
                // we'll ask the registry to see what version of windows we are.
                var registryManager = new RegistryManager();
                // Missing values become the text "NULL", so the comparisons below fail rather than
                // throw on null.
                var currentVersion = registryManager.GetValue(RegistryKeyName, CurrentVersionRegistryValueName) ?? "NULL";
                var productName = registryManager.GetValue(RegistryKeyName, ProductNameRegistryValueName) ?? "NULL";
                var currentMajorVersionNumber = registryManager.GetValue(RegistryKeyName, CurrentMajorVersionNumberRegistryValueName) ?? "NULL";
                var installationType = registryManager.GetValue(RegistryKeyName, InstallationTypeRegistryValueName) ?? "NULL";

                // A missing or non-numeric build leaves currentBuild at 0, which counts as below
                // 17763 in the server checks.
                int.TryParse(registryManager.GetValue(RegistryKeyName, "CurrentBuild") ?? "0", out var currentBuild);

                // The checks run from top to bottom and the first match wins, so their order
                // settles overlaps. ProductName is matched by case-sensitive substring, so a "6.1"
                // product name containing "7" is Win7 before the Embedded and 2008 checks are
                // reached.
                if (currentVersion == "6.0" && productName.Contains("Vista"))
                {
                    return OsVersionType.Vista;
                }

                if (currentVersion == "6.0" && productName.Contains("2008"))
                {
                    return OsVersionType.Win2008;
                }

                if (currentVersion == "6.1" && productName.Contains("7"))
                {
                    return OsVersionType.Win7;
                }

                if (currentVersion == "6.1" && productName.Contains("Embedded"))
                {
                    return OsVersionType.Win7;
                }

                if (currentVersion == "6.1" && productName.Contains("2008"))
                {
                    return OsVersionType.Win2008R2;
                }

                if (currentVersion == "6.2" && productName.Contains("8"))
                {
                    return OsVersionType.Win8;
                }

                if (currentVersion == "6.2" && productName.Contains("Embedded"))
                {
                    return OsVersionType.Win8;
                }

                if (currentVersion == "6.2" && productName.Contains("2012"))
                {
                    return OsVersionType.Win2012;
                }

                if (currentVersion == "6.3" && productName.Contains("8"))
                {
                    return OsVersionType.Win8p1;
                }

                if (currentVersion == "6.3" && productName.Contains("Embedded"))
                {
                    return OsVersionType.Win8p1;
                }

                if (currentVersion == "6.3" && productName.Contains("2012"))
                {
                    return OsVersionType.Win2012R2;
                }

                // These are the only checks that need exact values rather than product-name
                // substrings, and a "6.3" machine whose product name matched "8", "Embedded" or
                // "2012" above never reaches them.
                if (currentVersion == "6.3" && currentMajorVersionNumber == "10" && installationType == "Client")
                {
                    return OsVersionType.Win10;
                }

                // For example, a server with CurrentBuild 14393 gives Win2016 and one with 17763
                // gives Win2019; the two build conditions cover every number, so only the other
                // values can fall through.
                if (currentVersion == "6.3" &&
                    currentMajorVersionNumber == "10" &&
                    installationType == "Server" &&
                    currentBuild < 17763)
                {
                    return OsVersionType.Win2016;
                }

                if (currentVersion == "6.3" &&
                    currentMajorVersionNumber == "10" &&
                    installationType == "Server" &&
                    currentBuild >= 17763)
                {
                    return OsVersionType.Win2019;
                }

                // Reached for any other combination, so WinVer also throws on a system it doesn't
                // recognise.
                throw new ArgumentException($"Unexpected current version '{currentVersion}', product name '{productName}', os caption " +
                                            $"{currentMajorVersionNumber}, current major version '{currentMajorVersionNumber}'.");
            }
        }

        public static string WinVer
        {
            get
            {
                // The string starts with the bitness of the operating system, not of the process.
                var is64 = Environment.Is64BitOperatingSystem;
                var registryManager = new RegistryManager();
                // A missing ProductName falls back to the enum name, for example "Win7".
                var productName = registryManager.GetValue(RegistryKeyName, ProductNameRegistryValueName) ?? OsVersion.ToString();
                var currentBuild = registryManager.GetValue(RegistryKeyName, "CurrentBuild");

                // OsVersion is evaluated up to three times here, and each time is a full set of
                // registry reads that can throw.
                if (OsVersion != OsVersionType.Win10 && OsVersion != OsVersionType.Win2016 && OsVersion != OsVersionType.Win2019)
                {
                    var version = registryManager.GetValue(RegistryKeyName, CurrentVersionRegistryValueName);
                    var csdVersion = registryManager.GetValue(RegistryKeyName, "CSDVersion");

                    // For example, CSDVersion "Service Pack 1" gives "... Version 6.1 (Build 7601:
                    // Service Pack 1)", while a missing CSDVersion leaves only the build inside
                    // the parentheses.
                    csdVersion = !string.IsNullOrEmpty(csdVersion) ? ": " + csdVersion : string.Empty;
                    return $"{(is64 ? "64 bit" : "32 bit")} {productName} Version {version} (Build {currentBuild}{csdVersion})";
                }
                else
                {
                    var currentMajorVersionNumber = registryManager.GetValue(RegistryKeyName, CurrentMajorVersionNumberRegistryValueName);
                    var currentMinorVersionNumber = registryManager.GetValue(RegistryKeyName, "CurrentMinorVersionNumber");
                    var releaseId = registryManager.GetValue(RegistryKeyName, "ReleaseId");
                    var ubr = registryManager.GetValue(RegistryKeyName, "UBR");

                    // Without a ReleaseId the version is major.minor, for example "10.0". With
                    // one, ReleaseId is shown as the version and UBR, when present, is added to
                    // the build, for example "OS Build 17763.1234".
                    if (string.IsNullOrEmpty(releaseId))
                    {
                        var version = currentMajorVersionNumber + "." + currentMinorVersionNumber;
                        return $"{(is64 ? "64 bit" : "32 bit")} {productName} Version {version} (Build {currentBuild})";
                    }
                    else
                    {
                        return $"{(is64 ? "64 bit" : "32 bit")} {productName} Version {releaseId} (OS Build {currentBuild}{(string.IsNullOrEmpty(ubr) ? "" : "." + ubr)})";
                    }
                }
            }
        }
    }
}
