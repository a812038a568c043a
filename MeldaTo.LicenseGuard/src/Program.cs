/*
 * Decides whether this machine holds a Pro licence and writes the decision to license.state.json
 * under local application data. "check" works offline from the stored token. "refresh" posts the
 * version, the MAC list and the hardware id to the configured server, and stores the returned
 * token only when it verifies as Pro. Every token goes through Verify. Verify checks the RSA
 * signature against UpdateGuard.PublicKey, then the hardware id, the end date and the offline
 * date, and only then takes the status from the payload. The hardware id is computed once per
 * process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MeldaTo.LicenseGuard
{
    internal static class Program
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldaTo");
        private static readonly string StatePath = Path.Combine(Folder, "license.state.json");
        /// <summary>
        /// The signed licence that the last successful refresh stored; check reads it offline.
        /// </summary>
        private static readonly string TokenPath = Path.Combine(Folder, "license.token");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Caches HardwareId's result; null means it has not been computed yet.
        /// </summary>
        private static string _hardwareId;

        /// <summary>
        /// Exit codes: 0 Pro, 1 not Pro, 2 unknown arguments. Both commands write the state file.
        /// </summary>
        private static int Main(string[] args)
        {
            // Created first, so that both the state write and a refresh's token write have a
            // folder.
            Directory.CreateDirectory(Folder);
            LicenseResult result;
            // Without a stored token, check returns a default LicenseResult, which the tests
            // expect to read Trial. A stored token is trimmed, so surrounding whitespace does not
            // become part of the signature text.
            if (args.Length == 1 && string.Equals(args[0], "check", StringComparison.OrdinalIgnoreCase))
                result = File.Exists(TokenPath) ? Verify(File.ReadAllText(TokenPath).Trim()) : new LicenseResult();
            else if (args.Length == 3 && string.Equals(args[0], "refresh", StringComparison.OrdinalIgnoreCase))
                result = Refresh(args[1], args[2]);
            else
                return 2;

            // Every field is written, empty ones included. The file is rewritten on each run, so
            // it holds only the latest check or refresh.
            File.WriteAllText(StatePath, Json.Serialize(new Dictionary<string, string>
            {
                { "status", result.Status }, { "endDate", result.EndDate }, { "reason", result.Reason },
                { "matchedMac", result.MatchedMac }, { "hardwareId", result.HardwareId }, { "offlineUntil", result.OfflineUntil },
            }));
            Console.WriteLine(result.Status + ": " + result.Reason);
            // Exit code 2 returns earlier, before this file write, so unknown arguments leave the
            // previous state file untouched.
            return result.IsPro ? 0 : 1;
        }

        /// <summary>
        /// Turns the server's answer into a result without trusting it. A network or parse failure
        /// returns the default result with the exception message, a token goes through Verify, and
        /// a bare status can only lower the result. macs is split on semicolons with empty entries
        /// dropped, so "AABB;;CCDD" sends two entries.
        /// </summary>
        private static LicenseResult Refresh(string version, string macs)
        {
            var result = new LicenseResult();
            ApiResponse response;
            try
            {
                var request = new Dictionary<string, object>
                {
                    { "version", version },
                    { "macs", macs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) },
                    { "hardwareId", HardwareId() },
                };
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // The endpoint is read from the LicenseServerUrl application setting.
                    string answer = client.UploadString(ConfigurationManager.AppSettings["LicenseServerUrl"], "POST", Json.Serialize(request));
                    // A JSON null answer becomes an empty ApiResponse, so it reaches the refusal
                    // path below instead of throwing.
                    response = Json.Deserialize<ApiResponse>(answer) ?? new ApiResponse();
                }
            }
            catch (Exception ex)
            {
                var web = ex as WebException;
                // A WebException without a response means no HTTP answer came back, as with a
                // refused connection. Any other failure, including an HTTP error status, gets the
                // second wording. The tests match the first prefix.
                result.Reason = (web != null && web.Response == null ? "License server could not be reached: " : "License server request failed: ") + ex.Message;
                return result;
            }

            if (response.ok && !string.IsNullOrEmpty(response.token))
            {
                result = Verify(response.token);
                // Only a token that verifies as Pro is stored, so a refusal or a bad token never
                // replaces a good stored licence used by later offline checks.
                if (result.IsPro) File.WriteAllText(TokenPath, response.token);
                return result;
            }
            // A status alone never makes Pro; only a token that verifies does.
            if (!string.IsNullOrEmpty(response.status) && response.status != "Pro") result.Status = response.status;
            // The server's reason is preferred over its error text; with neither, a fixed refusal
            // message is used.
            result.Reason = response.reason ?? response.error ?? "License server refused the license";
            // These fields are copied only for the state file, and nulls become empty strings.
            result.EndDate = response.endDate ?? "";
            result.MatchedMac = response.matchedMac ?? "";
            result.HardwareId = response.hardwareId ?? "";
            return result;
        }

        /// <summary>
        /// A token is "payload.signature", both Base64Url; the signature is RSA PKCS#1 v1.5 with
        /// SHA-256 over the payload's bytes, made with the vendor's key.
        /// </summary>
        private static LicenseResult Verify(string token)
        {
            var result = new LicenseResult();
            try
            {
                // Exactly one dot is required: both "a.b.c" and a token without a dot are
                // malformed.
                string[] parts = token.Split('.');
                if (parts.Length != 2) { result.Reason = "License token is malformed"; return result; }
                byte[] payload = Base64Url.Decode(parts[0]);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of the machine's persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(UpdateGuard.PublicKey.Modulus),
                        Exponent = Convert.FromBase64String(UpdateGuard.PublicKey.Exponent)
                    });
                    // The signature is checked over the raw payload bytes before any JSON parsing,
                    // so an altered payload is never read.
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Base64Url.Decode(parts[1])))
                    {
                        result.Reason = "License signature does not verify";
                        return result;
                    }
                }

                // Decoded as UTF-8. A payload that is not valid JSON throws and is reported by the
                // catch below.
                var values = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
                result.EndDate = Value(values, "endDate");
                result.MatchedMac = Value(values, "matchedMac");
                result.HardwareId = Value(values, "hardwareId");
                result.OfflineUntil = Value(values, "offlineUntil");
                // The checks run in order: machine, end date, offline date. The first failure sets
                // the reason, and Status keeps its default. A token copied from another machine
                // fails here, because its hardwareId differs from this machine's hash.
                if (!string.Equals(result.HardwareId, HardwareId(), StringComparison.OrdinalIgnoreCase))
                    result.Reason = "License belongs to another machine";
                else if (Passed(result.EndDate))
                    result.Reason = "License ended on " + result.EndDate;
                else if (Passed(result.OfflineUntil))
                    result.Reason = "Offline license period ended on " + result.OfflineUntil;
                else
                {
                    // Status is set only here, after every check has passed, and only from the
                    // signed payload.
                    result.Status = Value(values, "status");
                    result.Reason = "Signed license verified";
                }
            }
            catch (Exception ex)
            {
                // Any decoding, key import or parsing exception ends as a default result with the
                // message as the reason, not as a crash of the tool.
                result.Reason = "License token could not be read: " + ex.Message;
            }
            return result;
        }

        private static string Value(Dictionary<string, object> values, string key)
        {
            object value;
            // A null dictionary, a missing key or a null value gives an empty string. Numbers are
            // formatted with the invariant culture, so 2099 becomes "2099".
            return values != null && values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// A date that cannot be read counts as passed.
        /// </summary>
        private static bool Passed(string date)
        {
            DateTime value;
            // A date without a zone is read as UTC, so "2099-01-01" counts as passed only after
            // midnight UTC that day. An empty or unreadable string fails to parse and counts as
            // passed, so a payload without offlineUntil is never Pro.
            return !DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value)
                || value < DateTime.UtcNow;
        }

        /// <summary>
        /// SHA-256 over the product UUID, base-board serial number and processor id that WMI gives;
        /// a query that fails is left out, and the machine name stands in when none can be read.
        /// </summary>
        private static string HardwareId()
        {
            // Later calls return the cached hash, so WMI is queried at most once per process.
            if (_hardwareId != null) return _hardwareId;
            var parts = new List<string>();
            foreach (string query in new[] { "SELECT UUID FROM Win32_ComputerSystemProduct", "SELECT SerialNumber FROM Win32_BaseBoard", "SELECT ProcessorId FROM Win32_Processor" })
            {
                // A failing query drops that source without an error. The hash then covers fewer
                // parts and differs from one computed with all of them.
                try { parts.AddRange(Wmi(query)); } catch { }
            }
            // The fallback keeps the hash defined, but the id then changes if the machine is
            // renamed.
            if (parts.Count == 0) parts.Add(Environment.MachineName);
            using (var sha = SHA256.Create())
                return _hardwareId = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", parts)))).Replace("-", "");
        }

        private static List<string> Wmi(string query)
        {
            var values = new List<string>();
            using (var searcher = new ManagementObjectSearcher(query))
                foreach (ManagementBaseObject item in searcher.Get())
                    foreach (PropertyData property in item.Properties)
                        if (property.Value != null) values.Add(property.Value.ToString().Trim());
            return values;
        }
    }
}
