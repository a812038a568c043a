/*
 * Holds the public key that Program imports, as base64 strings of big-endian bytes in the form
 * RSAParameters expects.
 */
namespace MeldaTo.UpdateGuard
{
    internal static class PublicKey
    {
        /// <summary>
        /// Both values must come from one key pair. Bad base64 here makes verification exit with
        /// 21.
        /// </summary>
        internal const string Modulus = "zo23IPkvNdcmGy1Wy2KAoWYVVyDQ7K0Fw24vSQ/37oZSStKhRJFoHCQxGhWX/ORrSGz53yuYvETSEWfwNHce9XWx3h0TcGpniFMjf6qDUuBE9qJJ2lMoUdzAJpybCegk4b1D6/3Kf/B21PA/a+Ecgb5IY6u+uUIn0d1ghiPVM3MxfkaEXtOxWgJ+mT6GEzFQK7rXiCa+cWauHZVaEf5TaT9smZLW01pdAq5Q4d9D1NN+/S45U+dGhwdweD3ffQdJhnz2aLOmyovW0/LZjJ7MS+PFgc9BAaYE1Wd2OGraAiqcPWQ1FOv4EeAk+Vl7S8q8+8oyNEkaQh8of5G1FUG9Iq9giAAiHWmszKtzcQTNHRkd/lagXISWKJbHC3GSAi+VJpn1p/JY5PpQCnkk3/e47IYgx6trK3mh1Bs0euJ1NoIJ4wVfTH+OA2ZFex9/HR+IwN3NggGrVx2ER1+VnemG6HI9ICRUSC4c4RotLR212IYGCzbbCO5gGHpvct52/foV";
        internal const string Exponent = "AQAB";
    }
}
