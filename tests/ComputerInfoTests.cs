/*
 * Tests OsVersion and WinVer against CurrentVersion registry values rewritten before each case.
 * The Registry collection keeps these tests from running in parallel with other classes that
 * rewrite the same key.
 */
using System;
using Xunit;

namespace Utilities.Tests
{
    [Collection(TestRegistry.Collection)]
    public class ComputerInfoTests
    {
        /// <summary>
        /// Every row but the first has CurrentVersion 6.3, so only the other values can separate
        /// them: with no major number the row is 2012 R2. With major 10, InstallationType splits
        /// client from server, and build 17762 against 17763 splits 2016 from 2019.
        /// </summary>
        [Theory]
        [InlineData("6.1", "Windows 7 Professional", null, null, null, ComputerInfo.OsVersionType.Win7)]
        [InlineData("6.3", "Windows Server 2012 R2 Standard", null, "Server", null, ComputerInfo.OsVersionType.Win2012R2)]
        [InlineData("6.3", "Windows 10 Pro", 10, "Client", "19041", ComputerInfo.OsVersionType.Win10)]
        [InlineData("6.3", "Windows Server 2016 Standard", 10, "Server", "17762", ComputerInfo.OsVersionType.Win2016)]
        [InlineData("6.3", "Windows Server 2019 Standard", 10, "Server", "17763", ComputerInfo.OsVersionType.Win2019)]
        public void OsVersion_FollowsTheVersionNameAndBuild(string version, string productName, int? major, string installationType, string build,
                                                            ComputerInfo.OsVersionType expected)
        {
            // A null column leaves that value out of the key, so the code under test finds it
            // missing.
            TestRegistry.Set(("CurrentVersion", version), ("ProductName", productName), ("CurrentMajorVersionNumber", major),
                             ("InstallationType", installationType), ("CurrentBuild", build));

            Assert.Equal(expected, ComputerInfo.OsVersion);
        }

        [Fact]
        public void OsVersion_ThrowsForAnUnknownVersion()
        {
            TestRegistry.Set(("CurrentVersion", "5.1"), ("ProductName", "Windows XP Professional"));

            // Version 5.1 has no OsVersionType, so reading the property throws.
            Assert.Throws<ArgumentException>(() => ComputerInfo.OsVersion);
        }

        [Fact]
        public void WinVer_AddsTheServicePack_OrTheReleaseAndUpdate()
        {
            TestRegistry.Set(("CurrentVersion", "6.1"), ("ProductName", "Windows 7 Professional"), ("CurrentBuild", "7601"), ("CSDVersion", "Service Pack 1"));
            // The text starts with the machine's 64 or 32 bit width, so only its end is compared.
            Assert.EndsWith(" bit Windows 7 Professional Version 6.1 (Build 7601: Service Pack 1)", ComputerInfo.WinVer);

            TestRegistry.Set(("CurrentVersion", "6.3"), ("ProductName", "Windows 10 Pro"), ("CurrentMajorVersionNumber", 10), ("InstallationType", "Client"),
                             ("CurrentBuild", "19041"), ("ReleaseId", "2004"), ("UBR", 508));
            // With ReleaseId and UBR set, the release 2004 stands for the version, and the build
            // reads CurrentBuild.UBR, 19041.508. In the case above, CSDVersion follows the build
            // instead.
            Assert.EndsWith(" bit Windows 10 Pro Version 2004 (OS Build 19041.508)", ComputerInfo.WinVer);
        }
    }
}
