/*
 * Runs the built MeldaTo.UpdateGuard.exe against a four-byte payload and checks the exit code it
 * returns for each kind of argument.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace MeldaTo.Tests
{
    public class UpdateGuardTests
    {
        [Fact]
        public void VerifyAnswersWithItsExitCodes()
        {
            string exe = Programs.Built("MeldaTo.UpdateGuard.exe");
            string dir = Programs.TempFolder();
            string payload = Path.Combine(dir, "update.zip"), signature = Path.Combine(dir, "update.sig"), garbage = Path.Combine(dir, "garbage.sig");
            File.WriteAllBytes(payload, new byte[] { 1, 2, 3, 4 });
            // This is a real RSA SHA-256 signature over the payload, written as one base64 line,
            // but it is made with a freshly generated 3072-bit key, and the tool answers it with
            // 20.
            using (var otherKey = new RSACryptoServiceProvider(3072))
                File.WriteAllText(signature, Convert.ToBase64String(otherKey.SignData(File.ReadAllBytes(payload), CryptoConfig.MapNameToOID("SHA256"))) + "\n");
            File.WriteAllText(garbage, "not base64 !!");

            Assert.Equal(20, Programs.Run(exe, "verify \"" + payload + "\" \"" + signature + "\""));
            Assert.Equal(21, Programs.Run(exe, "verify \"" + payload + "\" \"" + garbage + "\""));
            Assert.Equal(11, Programs.Run(exe, "verify \"" + payload + "\" \"" + Path.Combine(dir, "missing.sig") + "\""));
            // The same files under the command check, and verify given only one path, both give
            // 10.
            Assert.Equal(10, Programs.Run(exe, "check \"" + payload + "\" \"" + signature + "\""));
            Assert.Equal(10, Programs.Run(exe, "verify \"" + payload + "\""));
        }
    }
}
