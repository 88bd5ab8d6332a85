/*
 * Keeps per-user licensing state in files under the local application data folder: a random
 * machine code, a license token encrypted with DPAPI for the current user, and a trial counter.
 * Activate checks a token with Verify and stores it only if it passes. Refresh decrypts and
 * re-verifies the stored token on every call, so an expired, moved or damaged file yields an
 * inactive detail. Verify checks the payload claims first and the ECDSA signature last.
 * ConsumeTrial counts down from two and does nothing for activated installs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Fenlenix.OfficeNative
{
    /// <summary>
    /// A default instance has Activated false and null fields; it is returned whenever no valid
    /// license exists.
    /// </summary>
    internal sealed class LicenseDetail
    {
        public bool Activated;
        public string Plan;
        public string PlanLabel;
        public DateTime? ExpiresAt;
    }

    internal sealed class LicenseManager
    {
        private const string Product = "fenlenix-wps";
        private const string PublicX = "e886T-4rUtVs6HVgyBTt24qh_T1hizwQss74d8nkrxE";
        private const string PublicY = "AaOdUnXkk33ufI4KSSOWshZDHbYnKXC4VijivvZQSeM";
        private readonly string _root;
        private readonly string _machinePath;
        private readonly string _licensePath;
        private readonly string _trialPath;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Creating the folder up front lets later file writes assume it exists.
        /// </summary>
        internal LicenseManager()
        {
            _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenlenixOfficeWps");
            _machinePath = Path.Combine(_root, "machine.id");
            _licensePath = Path.Combine(_root, "license.dat");
            _trialPath = Path.Combine(_root, "trial.dat");
            Directory.CreateDirectory(_root);
        }
        /// <summary>
        /// Reading this property can write a file. A stored value that is not exactly 16 hex
        /// characters after trimming and upper-casing is replaced by a new random code, and this
        /// unbinds licenses issued for the old code.
        /// </summary>
        internal string MachineCode
        {
            get
            {
                string machine = File.Exists(_machinePath) ? File.ReadAllText(_machinePath).Trim().ToUpperInvariant() : string.Empty;
                if (Regex.IsMatch(machine, "^[A-F0-9]{16}$"))
                {
                    return machine;
                }
                byte[] bytes = new byte[8];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(bytes);
                }
                // BitConverter gives uppercase pairs such as "0A-FF-…"; removing the dashes from 8
                // bytes leaves 16 characters, which satisfies the check above on the next read.
                machine = BitConverter.ToString(bytes).Replace("-", string.Empty);
                File.WriteAllText(_machinePath, machine, new UTF8Encoding(false));
                return machine;
            }
        }
        /// <summary>
        /// Any failure, such as bad base64, a DPAPI error for another user, or a token that fails
        /// Verify, falls back to an inactive detail instead of throwing.
        /// </summary>
        internal LicenseDetail Refresh()
        {
            if (!File.Exists(_licensePath))
            {
                return new LicenseDetail();
            }
            try
            {
                byte[] encrypted = Convert.FromBase64String(File.ReadAllText(_licensePath));
                string token = Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
                LicenseDetail detail;
                return Verify(token, out detail) ? detail : new LicenseDetail();
            }
            catch
            {
                return new LicenseDetail();
            }
        }
        internal bool Activate(string token, out LicenseDetail detail)
        {
            // Removing CR, LF and spaces lets a token pasted across several lines still verify.
            // The cleaned form is what gets stored.
            string clean = (token ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty).Trim();
            if (!Verify(clean, out detail))
            {
                return false;
            }
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(clean), null, DataProtectionScope.CurrentUser);
            File.WriteAllText(_licensePath, Convert.ToBase64String(encrypted), new UTF8Encoding(false));
            return true;
        }
        /// <summary>
        /// A missing or non-numeric file means a full trial of 2. Stored values are clamped to
        /// 0..2, so "5" reads as 2 and "-3" reads as 0.
        /// </summary>
        internal int TrialRemaining
        {
            get
            {
                int value;
                if (!File.Exists(_trialPath) || !int.TryParse(File.ReadAllText(_trialPath), out value))
                {
                    return 2;
                }
                return Math.Max(0, Math.Min(2, value));
            }
        }
        /// <summary>
        /// Returns -1 when activated and 0 when the trial is used up, without writing in either
        /// case. Otherwise it returns the count left after use: a stored 2 becomes 1, is written,
        /// and 1 is returned.
        /// </summary>
        internal int ConsumeTrial()
        {
            if (Refresh().Activated)
            {
                return -1;
            }
            int value = TrialRemaining;
            if (value <= 0)
            {
                return 0;
            }
            value -= 1;
            File.WriteAllText(_trialPath, value.ToString(), new UTF8Encoding(false));
            return value;
        }
        private bool Verify(string token, out LicenseDetail detail)
        {
            // The detail is reset first so that every false return, including the catch, leaves an
            // empty detail.
            detail = new LicenseDetail();
            try
            {
                string[] parts = (token ?? string.Empty).Split('.');
                // A token must be exactly three dot-separated parts with the literal header "RB4".
                if (parts.Length != 3 || parts[0] != "RB4")
                {
                    return false;
                }
                byte[] data = Base64UrlDecode(parts[1]);
                Dictionary<string, object> payload = _json.DeserializeObject(Encoding.UTF8.GetString(data)) as Dictionary<string, object>;
                if (payload == null || GetInt(payload, "v") != 1 || GetString(payload, "product") != Product)
                {
                    return false;
                }
                // Comparing against MachineCode can create the machine id file if it is absent.
                if (!string.Equals(GetString(payload, "machineCode"), MachineCode, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                string plan = GetString(payload, "plan");
                if (string.IsNullOrWhiteSpace(plan))
                {
                    // "license" is read as an alternative key for the plan name.
                    plan = GetString(payload, "license");
                }
                if (plan != "monthly" && plan != "yearly" && plan != "perpetual")
                {
                    return false;
                }
                DateTime expires;
                DateTime? localExpiry = null;
                if (plan != "perpetual")
                {
                    // Expiry is compared in UTC and must lie strictly in the future. ExpiresAt
                    // holds it in local time; perpetual plans leave it null.
                    if (!DateTime.TryParse(GetString(payload, "expiresAt"), out expires) || expires.ToUniversalTime() <= DateTime.UtcNow)
                    {
                        return false;
                    }
                    localExpiry = expires.ToLocalTime();
                }
                // The signature covers the UTF-8 bytes of the base64url payload text as received,
                // not the decoded JSON.
                if (!VerifySignature(Encoding.UTF8.GetBytes(parts[1]), Base64UrlDecode(parts[2])))
                {
                    return false;
                }
                detail = new LicenseDetail
                {
                    Activated = true,
                    Plan = plan,
                    PlanLabel = plan == "perpetual" ? "永久授权" : (plan == "yearly" ? "年度订阅" : "月度订阅"),
                    ExpiresAt = localExpiry
                };
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// The signature must be 64 bytes, two 32-byte halves. The key blob is a 4-byte header
        /// value and the 4-byte coordinate length 32, followed by X and Y. This is the layout
        /// CngKey.Import reads as an EccPublicBlob, with integers in machine byte order from
        /// BitConverter.
        /// </summary>
        private static bool VerifySignature(byte[] data, byte[] signature)
        {
            if (signature == null || signature.Length != 64)
            {
                return false;
            }
            byte[] x = Base64UrlDecode(PublicX);
            byte[] y = Base64UrlDecode(PublicY);
            byte[] blob = new byte[8 + x.Length + y.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(0x31534345), 0, blob, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(32), 0, blob, 4, 4);
            Buffer.BlockCopy(x, 0, blob, 8, x.Length);
            Buffer.BlockCopy(y, 0, blob, 8 + x.Length, y.Length);
            using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
            using (ECDsaCng ecdsa = new ECDsaCng(key))
            {
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                return ecdsa.VerifyData(data, signature);
            }
        }
        /// <summary>
        /// Maps '-' and '_' back to '+' and '/' and pads to a multiple of four; a 43-character
        /// value gets one '='. A length of 1 modulo 4 still fails in Convert.FromBase64String.
        /// </summary>
        private static byte[] Base64UrlDecode(string value)
        {
            string padded = (value ?? string.Empty).Replace('-', '+').Replace('_', '/');
            while (padded.Length % 4 != 0)
            {
                padded += "=";
            }
            return Convert.FromBase64String(padded);
        }
        /// <summary>
        /// A missing key or null value gives an empty string. Other values go through
        /// Convert.ToString, so JSON numbers become text.
        /// </summary>
        private static string GetString(Dictionary<string, object> row, string name)
        {
            object value;
            if (!row.TryGetValue(name, out value) || value == null)
            {
                return string.Empty;
            }
            return Convert.ToString(value);
        }
        /// <summary>
        /// Unparseable or missing values give 0, so a token without "v" fails the version check.
        /// </summary>
        private static int GetInt(Dictionary<string, object> row, string name)
        {
            int value;
            return int.TryParse(GetString(row, name), out value) ? value : 0;
        }
    }
}
