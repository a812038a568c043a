/*
 * Runs LicenseGuard as a separate process against a temporary data folder, then checks its exit
 * code and the state file it writes. Programs.LicenseGuardIn gives each test an executable set up
 * with a server URL. That URL is either a loopback address where nothing listens, or
 * RefusingLicenseServer, which answers without a licence.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace MeldaTo.Tests
{
    public class LicenseGuardTests
    {
        private readonly string _data = Programs.TempFolder();

        public LicenseGuardTests()
        {
            // LocalApplicationData under Mono.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        }

        [Fact]
        public void CheckWithoutStoredLicenseIsTrial()
        {
            // check reads only the stored token, so the unused URL is never contacted here.
            string exe = Programs.LicenseGuardIn(Programs.TempFolder(), Programs.UnusedLoopbackUrl());

            Assert.Equal(1, Programs.Run(exe, "check"));
            Assert.Equal("Trial", Programs.LicenseState()["status"]);
            Assert.Equal("No valid signed license", Programs.LicenseState()["reason"]);
        }

        [Fact]
        public void CheckRefusesALicenseSignedWithAnotherKey()
        {
            string exe = Programs.LicenseGuardIn(Programs.TempFolder(), Programs.UnusedLoopbackUrl());
            // The payload carries no hardwareId, but the signature is checked first, so the
            // reported reason must be the signature one.
            byte[] payload = Encoding.UTF8.GetBytes("{\"status\":\"Pro\",\"endDate\":\"2099-01-01\",\"offlineUntil\":\"2099-01-01\"}");
            using (var otherKey = new RSACryptoServiceProvider(3072))
            {
                // Signed with a freshly generated 3072-bit key in the same payload.signature
                // Base64Url form, so only the key is wrong.
                string token = Base64Url(payload) + "." + Base64Url(otherKey.SignData(payload, CryptoConfig.MapNameToOID("SHA256")));
                Directory.CreateDirectory(Path.Combine(_data, "MeldaTo"));
                File.WriteAllText(Path.Combine(_data, "MeldaTo", "license.token"), token);
            }

            Assert.Equal(1, Programs.Run(exe, "check"));
            Assert.Equal("Trial", Programs.LicenseState()["status"]);
            Assert.Equal("License signature does not verify", Programs.LicenseState()["reason"]);
        }

        [Fact]
        public void RefreshAgainstTheRefusingServerIsNotPro()
        {
            using (var server = new RefusingLicenseServer())
            {
                string exe = Programs.LicenseGuardIn(Programs.TempFolder(), server.Url);

                // Version and a two-entry MAC list; the server's refusal reason must reach the
                // state file unchanged.
                Assert.Equal(1, Programs.Run(exe, "refresh \"v1.0.0\" \"AABBCCDDEEFF;001122334455\""));
                Assert.Equal("Trial", Programs.LicenseState()["status"]);
                Assert.Equal("This licence server stand-in issues no licence", Programs.LicenseState()["reason"]);
                // A refused refresh must not write a token.
                Assert.False(File.Exists(Path.Combine(_data, "MeldaTo", "license.token")));
            }
        }

        [Fact]
        public void RefreshWithNothingListeningSaysTheServerCannotBeReached()
        {
            string exe = Programs.LicenseGuardIn(Programs.TempFolder(), Programs.UnusedLoopbackUrl());

            Assert.Equal(1, Programs.Run(exe, "refresh \"v1.0.0\" \"AABBCCDDEEFF\""));
            Assert.StartsWith("License server could not be reached", Programs.LicenseState()["reason"]);
        }

        [Fact]
        public void UnknownArgumentsExitTwo()
        {
            string exe = Programs.LicenseGuardIn(Programs.TempFolder(), Programs.UnusedLoopbackUrl());

            Assert.Equal(2, Programs.Run(exe, "activate"));
            // refresh needs exactly a version and a MAC list, so only two arguments give exit code
            // 2.
            Assert.Equal(2, Programs.Run(exe, "refresh \"v1.0.0\""));
        }

        /// <summary>
        /// Standard Base64 with the padding stripped and + and / replaced by - and _, the same form
        /// Verify decodes.
        /// </summary>
        private static string Base64Url(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    }
}
