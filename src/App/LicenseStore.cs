/*
 * Stores per-user licensing and trial data under the local application data folder and decides
 * whether the application is licensed or still inside its trial. The install id, API token,
 * license and trial state are stored encrypted with Windows DPAPI for the current user and then
 * base64 encoded, so Protect and TryUnprotect sit under those reads and writes. A license is a
 * three-part dot-separated token whose payload must name this machine's install id, carry a valid
 * kind and expiry, and pass an ECDSA SHA-256 signature check. Trial state is kept as two identical
 * checksummed copies that are merged on read and rewritten at most every five minutes, so deleting
 * one copy or winding the clock back does not lengthen the trial. EvaluateActivation combines the
 * license, the trial and TrialDays into one SyncOptions result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace App
{
    internal sealed class LicenseStore
    {
        private const string ProductId = "fenlenix-wps";
        internal const int FormatVersion = 2;
        /// <summary>
        /// Six hours, or 21,600,000 ms. The clock counts as rolled back only when it reads more
        /// than this far behind the last recorded time.
        /// </summary>
        private const long ClockRollbackToleranceMs = 6L * 60L * 60L * 1000L;
        /// <summary>
        /// Five minutes, or 300,000 ms. This is the smallest gap between stored last-seen times
        /// before RefreshTrialState rewrites the trial files.
        /// </summary>
        private const long RefreshIntervalMs = 5L * 60L * 1000L;
        private const string PublicKeyX = "e886T-4rUtVs6HVgyBTt24qh_T1hizwQss74d8nkrxE";
        private const string PublicKeyY = "AaOdUnXkk33ufI4KSSOWshZDHbYnKXC4VijivvZQSeM";
        private readonly string dataDirectory;
        private readonly string legacyDirectory;
        private readonly string installIdPath;
        private readonly string apiTokenPath;
        private readonly string licensePath;
        private readonly string settingsPath;
        /// <summary>
        /// Two locations that always receive identical trial content. TryReadTrialState merges
        /// whichever of them still validate, so removing one copy loses nothing while the other
        /// survives.
        /// </summary>
        private readonly string[] trialStatePaths;
        private readonly string legacyTrialPath;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Set when any trial write fails. Nothing in this class clears it, so it stays true for
        /// the life of the instance and surfaces as SyncOptions.IsFull.
        /// </summary>
        private bool trialWriteFailed;
        /// <summary>
        /// Set when a trial file exists but cannot be decrypted, parsed or checksum-verified. It is
        /// sticky like trialWriteFailed and surfaces as SyncOptions.IsPartial.
        /// </summary>
        private bool trialStateTampered;
        /// <summary>
        /// Starts at -1, set by the constructor, which EvaluateActivation treats as not yet set.
        /// ClampTrialDays keeps any later value within 0 to 10.
        /// </summary>
        private int trialDays;

        /// <summary>
        /// Encrypts with DPAPI at CurrentUser scope, so only the same Windows user account can
        /// decrypt the result. A null input is stored as an encrypted empty string.
        /// </summary>
        private static string Protect(string text)
        {
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(text ?? string.Empty), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Returns false for blank input, invalid base64 or failed decryption, leaving text empty
        /// in each of those cases. Callers use a false result to fall back to plain content or to
        /// treat the file as damaged.
        /// </summary>
        private static bool TryUnprotect(string encoded, out string text)
        {
            text = string.Empty;
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return false;
            }

            try
            {
                byte[] data = Convert.FromBase64String(encoded.Trim());
                text = Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal LicenseStore() : this(null)
        {
        }

        /// <summary>
        /// A null or empty directory selects the default folder and is the only case that triggers
        /// migration. An explicit directory is used as is, with no legacy copy.
        /// </summary>
        internal LicenseStore(string directory)
        {
            legacyDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization.StringDecoder.ec());
            dataDirectory = string.IsNullOrEmpty(directory) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization.StringDecoder.dU()) : directory;
            installIdPath = Path.Combine(dataDirectory, Localization.StringDecoder.eD());
            apiTokenPath = Path.Combine(dataDirectory, Localization.StringDecoder.ed());
            licensePath = Path.Combine(dataDirectory, Localization.StringDecoder.eE());
            settingsPath = Path.Combine(dataDirectory, Localization.StringDecoder.ee());
            trialStatePaths = new[] { Path.Combine(dataDirectory, Localization.StringDecoder.eF()), Path.Combine(dataDirectory, Localization.StringDecoder.ef()) };
            legacyTrialPath = Path.Combine(dataDirectory, Localization.StringDecoder.eG());
            TrialDays = -1;

            // The directory must exist before migration copies into it and before the property
            // getters write their files.
            Directory.CreateDirectory(dataDirectory);
            if (string.IsNullOrEmpty(directory))
            {
                MigrateLegacyFiles();
            }
        }

        /// <summary>
        /// Copies four files (install id, license, settings and legacy trial start) from the old
        /// folder. The API token and the current trial state files are not migrated.
        /// </summary>
        private void MigrateLegacyFiles()
        {
            CopyIfMissing(Path.Combine(legacyDirectory, Localization.StringDecoder.eD()), installIdPath);
            CopyIfMissing(Path.Combine(legacyDirectory, Localization.StringDecoder.eE()), licensePath);
            CopyIfMissing(Path.Combine(legacyDirectory, Localization.StringDecoder.ee()), settingsPath);
            CopyIfMissing(Path.Combine(legacyDirectory, Localization.StringDecoder.eG()), legacyTrialPath);
        }

        /// <summary>
        /// Never overwrites an existing target. Every IO error is swallowed, so a failed copy just
        /// leaves the target missing and the normal first-run path takes over.
        /// </summary>
        private static void CopyIfMissing(string source, string target)
        {
            try
            {
                if (!File.Exists(target) && File.Exists(source))
                {
                    File.Copy(source, target, false);
                }
            }
            catch
            {
            }
        }

        internal string InstallId
        {
            // The file may hold either DPAPI text or plain text. Either form is upper-cased and
            // then must match the eg() pattern, or a fresh id replaces it. Reading this property
            // can therefore write the file.
            get
            {
                string id = File.Exists(installIdPath) ? File.ReadAllText(installIdPath).Trim() : string.Empty;
                string decrypted;
                if (TryUnprotect(id, out decrypted))
                {
                    id = decrypted.Trim().ToUpperInvariant();
                }
                else
                {
                    id = id.ToUpperInvariant();
                }

                if (Regex.IsMatch(id, Localization.StringDecoder.eg()))
                {
                    return id;
                }

                // BitConverter.ToString formats the 8 random bytes as uppercase hex pairs joined
                // by hyphens. The Replace below removes what GetString323 returns before the id is
                // stored encrypted and returned.
                byte[] randomBytes = new byte[8];
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                {
                    generator.GetBytes(randomBytes);
                }

                id = BitConverter.ToString(randomBytes).Replace(Localization.StringDecoder.GetString323(), string.Empty);
                File.WriteAllText(installIdPath, Protect(id), new UTF8Encoding(false));
                return id;
            }
        }

        internal string ApiToken
        {
            // Works like InstallId but keeps the decrypted token's case and checks it against eH()
            // instead. If decryption fails, the raw file text is tested against the pattern as is.
            get
            {
                string token = File.Exists(apiTokenPath) ? File.ReadAllText(apiTokenPath).Trim() : string.Empty;
                string decrypted;
                if (TryUnprotect(token, out decrypted))
                {
                    token = decrypted;
                }

                if (Regex.IsMatch(token, Localization.StringDecoder.eH()))
                {
                    return token;
                }

                byte[] randomBytes = new byte[32];
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                {
                    generator.GetBytes(randomBytes);
                }

                // Makes a base64url token with no padding. The 32 bytes encode to 44 base64
                // characters ending in one '=', so the token is 43 characters long.
                token = Convert.ToBase64String(randomBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                File.WriteAllText(apiTokenPath, Protect(token), new UTF8Encoding(false));
                return token;
            }
        }

        /// <summary>
        /// Every failure (no stored text, validation failure or an exception) returns a new,
        /// default TimedRecord instead of null. Validation runs again on each call, including the
        /// expiry check against the current time.
        /// </summary>
        internal TimedRecord LoadLicense()
        {
            try
            {
                string stored = StoredLicense;
                if (string.IsNullOrWhiteSpace(stored))
                {
                    return new TimedRecord();
                }

                TimedRecord license;
                return TryValidateLicense(stored, out license) ? license : new TimedRecord();
            }
            catch
            {
                return new TimedRecord();
            }
        }

        internal string StoredLicense
        {
            // Unlike TryUnprotect, this does not trim the file text. Any read, base64 or
            // decryption error yields an empty string.
            get
            {
                if (!File.Exists(licensePath))
                {
                    return string.Empty;
                }

                try
                {
                    byte[] data = Convert.FromBase64String(File.ReadAllText(licensePath));
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Strips the three strings returned by the decoder calls, then trims. The license is
        /// written only after TryValidateLicense succeeds, so a bad license leaves the stored one
        /// untouched. The text saved is the cleaned text, not the raw input.
        /// </summary>
        internal bool SaveLicense(string licenseText, out TimedRecord license)
        {
            string cleaned = (licenseText ?? string.Empty).Replace(Localization.StringDecoder.eh(), string.Empty).Replace(Localization.StringDecoder.GetString33(), string.Empty).Replace(Localization.StringDecoder.GetString234(), string.Empty).Trim();
            if (!TryValidateLicense(cleaned, out license))
            {
                return false;
            }

            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(cleaned), null, DataProtectionScope.CurrentUser);
            File.WriteAllText(licensePath, Convert.ToBase64String(protectedBytes), new UTF8Encoding(false));
            return true;
        }

        internal int TrialDays
        {
            get
            {
                return trialDays;
            }

            private set
            {
                trialDays = value;
            }
        }

        internal void ClampTrialDays(int days)
        {
            // For example, 15 becomes 10 and -3 becomes 0. After any call, TrialDays can no longer
            // hold the initial -1.
            TrialDays = Math.Max(0, Math.Min(10, days));
        }

        internal string RecoveryKey
        {
            // Reads a DPAPI-protected file named by eI() and accepts it only when it matches the
            // same eg() pattern used for InstallId. Every failure returns an empty string.
            get
            {
                try
                {
                    string path = Path.Combine(dataDirectory, Localization.StringDecoder.eI());
                    string key;
                    if (File.Exists(path) && TryUnprotect(File.ReadAllText(path), out key) && Regex.IsMatch(key, Localization.StringDecoder.eg()))
                    {
                        return key;
                    }
                }
                catch
                {
                }

                return string.Empty;
            }
        }

        internal bool IsLicensed
        {
            get
            {
                // This reads the license file, decrypts it and verifies the signature on every
                // access.
                TimedRecord license = LoadLicense();
                return license != null && license.IsEnabled;
            }
        }

        /// <summary>
        /// Computes how much of the two-day trial is left and fills a SyncOptions with messages and
        /// flags. With no valid stored state, it reports the full trial as available (MaxCount 2,
        /// IsRequired true) along with the tamper and write-failure flags.
        /// </summary>
        internal SyncOptions GetTrialStatus()
        {
            const int trialLength = 2;
            SyncOptions created = new SyncOptions();
            created.MaxCount = trialLength;
            SyncOptions status = created;
            DateTime start;
            long lastSeen;
            if (!TryReadTrialState(out start, out lastSeen))
            {
                status.Prefix = Localization.StringDecoder.ei();
                status.Suffix = Localization.StringDecoder.eJ() + trialLength + Localization.StringDecoder.ej();
                status.IsPartial = trialStateTampered;
                status.IsFull = trialWriteFailed;
                status.IsRequired = true;
                return status;
            }

            long now;
            // A rollback is reported only when now is more than six hours earlier than lastSeen.
            // For example, with lastSeen at L and the clock reading L minus 7 hours, IsCompact
            // becomes true.
            bool clockRolledBack = (now = NowMs()) < lastSeen - ClockRollbackToleranceMs;
            // Using the later of the clock and lastSeen means a clock set backwards cannot win
            // back elapsed trial time.
            long effectiveNow = Math.Max(now, lastSeen);
            RefreshTrialState(start, lastSeen, effectiveNow);
            // For example, if effectiveNow is 1.5 days after start, 0.5 days (43,200,000 ms)
            // remain and MaxCount becomes ceil(0.5) = 1. At 0.25 days elapsed, 1.75 days remain
            // and MaxCount is 2.
            double remainingMs = TimeSpan.FromDays(2.0).TotalMilliseconds - (effectiveNow - ToUnixMs(start));
            status.MaxCount = remainingMs <= 0.0 ? 0 : (int)Math.Ceiling(remainingMs / 86400000.0);
            status.IsPartial = trialStateTampered;
            status.IsCompact = clockRolledBack;
            status.IsFull = trialWriteFailed;
            if (remainingMs <= 0.0)
            {
                status.Prefix = Localization.StringDecoder.eK();
                status.Suffix = Localization.StringDecoder.ek();
                status.Separator = Localization.StringDecoder.eL() + trialLength + Localization.StringDecoder.el();
                status.IsRequired = false;
                return status;
            }

            status.Prefix = Localization.StringDecoder.ei();
            status.Suffix = Localization.StringDecoder.eM() + status.MaxCount + Localization.StringDecoder.em();
            status.IsRequired = true;
            return status;
        }

        /// <summary>
        /// Turns the three flags set by GetTrialStatus into notes, in the order write failure,
        /// tampering, clock rollback. It returns an empty string when none is set or status is
        /// null.
        /// </summary>
        internal string DescribeFeatures(SyncOptions status)
        {
            if (status == null)
            {
                return string.Empty;
            }

            List<string> notes = new List<string>();
            if (status.IsFull)
            {
                notes.Add(Localization.StringDecoder.eN());
            }

            if (status.IsPartial)
            {
                notes.Add(Localization.StringDecoder.en());
            }

            if (status.IsCompact)
            {
                notes.Add(Localization.StringDecoder.eO());
            }

            return notes.Count == 0 ? string.Empty : string.Join(Localization.StringDecoder.DW(), notes.ToArray());
        }

        /// <summary>
        /// Must run before GetTrialStatus on first use, because only this method creates trial
        /// state. It takes the start from the legacy file when one is readable, otherwise from the
        /// current time.
        /// </summary>
        internal SyncOptions CheckTrialStatus()
        {
            DateTime start;
            long lastSeen;
            if (!TryReadTrialState(out start, out lastSeen))
            {
                DateTime legacyStart;
                DateTime trialStart = TryReadLegacyTrialStart(out legacyStart) ? legacyStart : DateTime.UtcNow;
                // If this write fails, GetTrialStatus below finds no valid state and returns its
                // no-state result with IsFull set.
                if (!WriteTrialState(trialStart, NowMs()))
                {
                    trialWriteFailed = true;
                }
            }

            return GetTrialStatus();
        }

        private static long NowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static long ToUnixMs(DateTime time)
        {
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Builds a text from the version, the exact start text and lastSeen joined by
        /// GetString89(). It then hashes each UTF-16 character by XOR followed by multiplication,
        /// with unsigned 32-bit wraparound. The writer and the reader must pass the same start
        /// text, or the checksum will not match.
        /// </summary>
        private static string ComputeChecksum(int version, string startText, long lastSeen)
        {
            string payload = version + Localization.StringDecoder.GetString89() + startText + Localization.StringDecoder.GetString89() + lastSeen;
            uint hash = 2166136261u;
            foreach (char character in payload)
            {
                hash ^= character;
                hash *= 16777619u;
            }

            return hash.ToString(Localization.StringDecoder.eo());
        }

        private bool TryReadTrialState(out DateTime start, out long lastSeen)
        {
            start = DateTime.MinValue;
            lastSeen = 0L;
            List<KeyValuePair<DateTime, long>> entries = new List<KeyValuePair<DateTime, long>>();
            // A missing file is skipped without being marked as tampering. A file that exists but
            // cannot be read, decrypted, parsed or verified sets trialStateTampered.
            foreach (string path in trialStatePaths)
            {
                string json;
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }

                    if (!TryUnprotect(File.ReadAllText(path), out json))
                    {
                        trialStateTampered = true;
                        continue;
                    }
                }
                catch
                {
                    trialStateTampered = true;
                    continue;
                }

                Dictionary<string, object> state;
                try
                {
                    state = serializer.DeserializeObject(json) as Dictionary<string, object>;
                }
                catch
                {
                    state = null;
                }

                string startText = state == null ? string.Empty : Convert.ToString(state.ContainsKey(Localization.StringDecoder.eP()) ? state[Localization.StringDecoder.eP()] : null);
                long seen = state != null && state.ContainsKey(Localization.StringDecoder.ep()) ? GetLong(state, Localization.StringDecoder.ep()) : 0L;
                DateTime parsedStart = DateTime.MinValue;
                // An entry is valid only with version 2, a start text that parses in round-trip
                // form, and a checksum recomputed from that same text and lastSeen.
                bool valid = state != null && GetInt(state, Localization.StringDecoder.eQ()) == 2 && !string.IsNullOrEmpty(startText) && DateTime.TryParse(startText, null, DateTimeStyles.RoundtripKind, out parsedStart) && string.Equals(GetString(state, Localization.StringDecoder.eq()), ComputeChecksum(2, startText, seen), StringComparison.Ordinal);
                if (!valid)
                {
                    trialStateTampered = true;
                }
                else
                {
                    entries.Add(new KeyValuePair<DateTime, long>(parsedStart.ToUniversalTime(), seen));
                }
            }

            if (entries.Count == 0)
            {
                return false;
            }

            // Merges the valid copies. For example, one copy with start 10:00 and lastSeen X and
            // another with start 12:00 and lastSeen Y, where Y is later than X, merge to start
            // 10:00 and lastSeen Y. This keeps the oldest start and the newest sighting.
            DateTime earliest = entries[0].Key;
            long latest = entries[0].Value;
            foreach (KeyValuePair<DateTime, long> entry in entries)
            {
                if (entry.Key < earliest)
                {
                    earliest = entry.Key;
                }

                if (entry.Value > latest)
                {
                    latest = entry.Value;
                }
            }

            start = earliest;
            // lastSeen is never earlier than the start, so effectiveNow in GetTrialStatus is never
            // earlier than the start either.
            lastSeen = Math.Max(latest, ToUnixMs(earliest));
            return true;
        }

        private bool WriteTrialState(DateTime start, long lastSeen)
        {
            // The same startText string goes into both the stored field and the checksum, which
            // TryReadTrialState depends on when it recomputes the checksum.
            string startText = start.ToUniversalTime().ToString(Localization.StringDecoder.GetString63());
            Dictionary<string, object> state = new Dictionary<string, object>
            {
                { Localization.StringDecoder.eQ(), 2 },
                { Localization.StringDecoder.eP(), startText },
                { Localization.StringDecoder.ep(), lastSeen },
                { Localization.StringDecoder.eq(), ComputeChecksum(2, startText, lastSeen) }
            };
            // Both paths get identical encrypted content, produced once.
            string content = Protect(serializer.Serialize(state));

            bool allWritten = true;
            foreach (string path in trialStatePaths)
            {
                try
                {
                    File.WriteAllText(path, content, new UTF8Encoding(false));
                }
                catch
                {
                    allWritten = false;
                }
            }

            // The legacy start file is removed only after both new copies are written, so a
            // partial write still leaves the old start available to CheckTrialStatus.
            if (allWritten)
            {
                try
                {
                    if (File.Exists(legacyTrialPath))
                    {
                        File.Delete(legacyTrialPath);
                    }
                }
                catch
                {
                }
            }

            return allWritten;
        }

        /// <summary>
        /// Skips the write when less than five minutes of real time have passed since lastSeen. For
        /// example, lastSeen 1,000,000 and now 1,200,000 differ by 200,000 ms, so nothing is
        /// written. When the clock is behind lastSeen the difference is negative, so nothing is
        /// written then either.
        /// </summary>
        private void RefreshTrialState(DateTime start, long lastSeen, long effectiveNow)
        {
            long now = NowMs();
            if (now - lastSeen < RefreshIntervalMs)
            {
                return;
            }

            // The larger of now and effectiveNow is stored, and effectiveNow is at least lastSeen,
            // so the stored last-seen time never moves backwards.
            if (!WriteTrialState(start, Math.Max(now, effectiveNow)))
            {
                trialWriteFailed = true;
            }
        }

        /// <summary>
        /// Reads the older single-value format, which is just a protected date string with no
        /// checksum. It returns false if the file is missing, unreadable or does not parse.
        /// </summary>
        private bool TryReadLegacyTrialStart(out DateTime start)
        {
            start = DateTime.MinValue;
            try
            {
                if (!File.Exists(legacyTrialPath))
                {
                    return false;
                }

                string text;
                return TryUnprotect(File.ReadAllText(legacyTrialPath), out text) && DateTime.TryParse(text, null, DateTimeStyles.RoundtripKind, out start);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks in a fixed order: a valid license wins first, then a mode matching eS() (compared
        /// case-insensitively) returns the live trial status with StartIndex -1, and then TrialDays
        /// decides.
        /// </summary>
        internal SyncOptions EvaluateActivation(string mode)
        {
            if (IsLicensed)
            {
                return new SyncOptions
                {
                    IsRequired = true,
                    Prefix = Localization.StringDecoder.eR(),
                    Suffix = Localization.StringDecoder.er()
                };
            }

            if (string.Equals(mode, Localization.StringDecoder.eS(), StringComparison.OrdinalIgnoreCase))
            {
                SyncOptions trialStatus = GetTrialStatus();
                trialStatus.StartIndex = -1;
                return trialStatus;
            }

            // This branch is taken only when TrialDays is exactly 0, and only that case sets
            // IsRequired false.
            if (TrialDays >= 0 && TrialDays <= 0)
            {
                return new SyncOptions
                {
                    IsRequired = false,
                    Prefix = Localization.StringDecoder.es(),
                    Suffix = Localization.StringDecoder.eT(),
                    Separator = Localization.StringDecoder.et(),
                    StartIndex = 0
                };
            }

            SyncOptions status = new SyncOptions();
            status.IsRequired = true;
            status.Prefix = Localization.StringDecoder.eU();
            status.StartIndex = TrialDays;
            // A negative TrialDays (the constructor's -1) picks the ev() text. Otherwise the day
            // count is embedded between eu() and eV().
            status.Suffix = TrialDays < 0 ? Localization.StringDecoder.ev() : Localization.StringDecoder.eu() + TrialDays + Localization.StringDecoder.eV();
            return status;
        }

        /// <summary>
        /// Expects three dot-separated parts: a header that must equal eW(), a base64url JSON
        /// payload, and a base64url signature. The payload must have version 1, a field equal to
        /// ew(), and an install id matching InstallId ignoring case. The kind is read from ex(),
        /// falling back to eY(). On any failure, license stays a default TimedRecord.
        /// </summary>
        private bool TryValidateLicense(string licenseText, out TimedRecord license)
        {
            license = new TimedRecord();
            try
            {
                string[] parts = (licenseText ?? string.Empty).Split('.');
                if (parts.Length != 3 || parts[0] != Localization.StringDecoder.eW())
                {
                    return false;
                }

                byte[] payloadBytes = Base64UrlDecode(parts[1]);
                Dictionary<string, object> payload = serializer.DeserializeObject(Encoding.UTF8.GetString(payloadBytes)) as Dictionary<string, object>;
                if (payload == null || GetInt(payload, Localization.StringDecoder.eQ()) != 1 || GetString(payload, Localization.StringDecoder.GetString162()) != Localization.StringDecoder.ew())
                {
                    return false;
                }

                if (!string.Equals(GetString(payload, Localization.StringDecoder.eX()), InstallId, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                string kind = GetString(payload, Localization.StringDecoder.ex());
                if (string.IsNullOrWhiteSpace(kind))
                {
                    kind = GetString(payload, Localization.StringDecoder.eY());
                }

                if (kind != Localization.StringDecoder.ey() && kind != Localization.StringDecoder.eZ() && kind != Localization.StringDecoder.ez())
                {
                    return false;
                }

                DateTime? expiresAt = null;
                // Only the ez() kind skips the expiry. The other two kinds need a parseable expiry
                // still in the future in UTC, and it is returned in local time.
                if (kind != Localization.StringDecoder.ez())
                {
                    DateTime expiry;
                    if (!DateTime.TryParse(GetString(payload, Localization.StringDecoder.FA()), out expiry) || expiry.ToUniversalTime() <= DateTime.UtcNow)
                    {
                        return false;
                    }

                    expiresAt = expiry.ToLocalTime();
                }

                // The signature covers only the UTF-8 bytes of the payload segment as received,
                // not the header or the decoded JSON.
                if (!VerifySignature(Encoding.UTF8.GetBytes(parts[1]), Base64UrlDecode(parts[2])))
                {
                    return false;
                }

                license = new TimedRecord();
                license.IsEnabled = true;
                license.Reason = kind;
                license.Message = kind == Localization.StringDecoder.ez() ? Localization.StringDecoder.Fb() : kind == Localization.StringDecoder.eZ() ? Localization.StringDecoder.FB() : Localization.StringDecoder.Fa();
                license.ExpiresAt = expiresAt;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires exactly 64 signature bytes. It builds a public key blob as two 4-byte integers
        /// followed by the decoded X and Y bytes, imports it through CNG and verifies the data with
        /// SHA-256.
        /// </summary>
        private static bool VerifySignature(byte[] data, byte[] signature)
        {
            if (signature == null || signature.Length != 64)
            {
                return false;
            }

            byte[] keyX = Base64UrlDecode(Localization.StringDecoder.FC());
            byte[] keyY = Base64UrlDecode(Localization.StringDecoder.Fc());
            byte[] keyBlob = new byte[8 + keyX.Length + keyY.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(827540293), 0, keyBlob, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(32), 0, keyBlob, 4, 4);
            Buffer.BlockCopy(keyX, 0, keyBlob, 8, keyX.Length);
            Buffer.BlockCopy(keyY, 0, keyBlob, 8 + keyX.Length, keyY.Length);

            using (CngKey key = CngKey.Import(keyBlob, CngKeyBlobFormat.EccPublicBlob))
            using (ECDsaCng verifier = new ECDsaCng(key))
            {
                verifier.HashAlgorithm = CngAlgorithm.Sha256;
                return verifier.VerifyData(data, signature);
            }
        }

        /// <summary>
        /// Maps the URL-safe characters back to standard base64 and keeps appending FD() until the
        /// length is a multiple of four. Invalid input makes Convert.FromBase64String throw, which
        /// callers catch.
        /// </summary>
        private static byte[] Base64UrlDecode(string text)
        {
            string padded = (text ?? string.Empty).Replace('-', '+').Replace('_', '/');
            while (padded.Length % 4 != 0)
            {
                padded += Localization.StringDecoder.FD();
            }

            return Convert.FromBase64String(padded);
        }

        /// <summary>
        /// A missing key or a null value gives an empty string, so GetInt and GetLong then fall
        /// back to 0.
        /// </summary>
        private static string GetString(Dictionary<string, object> values, string key)
        {
            object value;
            return !values.TryGetValue(key, out value) || value == null ? string.Empty : Convert.ToString(value);
        }

        private static int GetInt(Dictionary<string, object> values, string key)
        {
            int result;
            // A field that is missing or does not parse reads as 0, which never matches the
            // versions 1 and 2 the callers require.
            return int.TryParse(GetString(values, key), out result) ? result : 0;
        }

        private static long GetLong(Dictionary<string, object> values, string key)
        {
            long result;
            return long.TryParse(GetString(values, key), out result) ? result : 0L;
        }
    }
}
