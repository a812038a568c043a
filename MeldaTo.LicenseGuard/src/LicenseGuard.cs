/*
 * Decodes URL-safe Base64 text to bytes, and defines a license outcome that starts in a trial
 * state plus a response shape whose lower-case property names are the JSON keys the serializer
 * maps.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace MeldaTo.LicenseGuard
{
    internal static class Base64Url
    {
        internal static byte[] Decode(string value)
        {
            string data = (value ?? "").Replace('-', '+').Replace('_', '/');
            // Base64 length must be a multiple of four, so 6 characters get "==" to make 8, and a
            // remainder of 1 cannot come from whole bytes.
            switch (data.Length % 4)
            {
                case 2: data += "=="; break;
                case 3: data += "="; break;
                case 1: throw new FormatException("Invalid Base64Url value.");
            }
            return Convert.FromBase64String(data);
        }
    }

    internal sealed class LicenseResult
    {
        /// <summary>
        /// Every field starts in the unlicensed state, so anything left unset still reads as trial.
        /// </summary>
        internal string Status = "Trial";
        internal string EndDate = "";
        internal string Reason = "No valid signed license";
        internal string MatchedMac = "";
        internal string HardwareId = "";
        internal string OfflineUntil = "";
        /// <summary>
        /// Only the exact, case-sensitive "Pro" counts.
        /// </summary>
        internal bool IsPro { get { return Status == "Pro"; } }
    }

    internal sealed class ApiResponse
    {
        public bool ok { get; set; }
        public string status { get; set; }
        public string endDate { get; set; }
        public string reason { get; set; }
        public string matchedMac { get; set; }
        public string hardwareId { get; set; }
        public string token { get; set; }
        public string error { get; set; }
    }
}
