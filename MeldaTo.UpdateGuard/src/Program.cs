/*
 * Checks from the command line that a file carries a valid RSA signature from the embedded public
 * key, and reports the result only through the exit code. The usage is verify, then the payload
 * path, then a file holding the signature as base64 text.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace MeldaTo.UpdateGuard
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit codes are 10 for bad arguments, 11 for a missing file, 20 for a mismatch, 21
            // for any exception and 0 when the signature verifies.
            if (args.Length != 3 || !string.Equals(args[0], "verify", StringComparison.OrdinalIgnoreCase))
            {
                return 10;
            }

            if (!File.Exists(args[1]) || !File.Exists(args[2]))
            {
                return 11;
            }

            try
            {
                byte[] signature = Convert.FromBase64String(File.ReadAllText(args[2]).Trim());
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // The imported key is not saved to a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(PublicKey.Modulus),
                        Exponent = Convert.FromBase64String(PublicKey.Exponent)
                    });

                    byte[] payload = File.ReadAllBytes(args[1]);
                    // Hashes the payload with SHA-256 and checks the signature with PKCS#1 v1.5
                    // padding.
                    bool valid = rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
                    return valid ? 0 : 20;
                }
            }
            catch
            {
                return 21;
            }
        }
    }
}
