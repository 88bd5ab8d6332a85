/*
 * Checks the standards cited in a document against a local library cache and a remote service, and
 * keeps that cache current. CheckDocumentAsync collects citations from the searcher, normalizes
 * their codes into keys, serves what it can from the library, fetches the rest through the service
 * client and imports them, then builds one ImportStatus per citation for display. SyncLibraryAsync
 * and SyncDailyAsync look up every cached entry again and import the answers; the daily one is
 * limited by a sync token stamp. CheckServerDateAsync expires cached items against the server's
 * date. Licence activation and the version check end by refreshing the status display.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Progress climbs through fixed steps (0, 15, 30, 45, 60, 80, 100), and every exit path
        /// ends at 100 so the bar never stays part-filled.
        /// </summary>
        private async Task CheckDocumentAsync()
        {
            // The record is read before the guard so SyncStandardsAsync uses the enabled state as
            // it was when the check began.
            TimedRecord record = this.access.LoadLicense();
            // isChecking guards against re-entry while a check is awaiting; the finally block
            // always clears it, including on the empty-document return.
            if (this.isChecking)
            {
                return;
            }

            this.isChecking = true;
            // The button stays disabled for the whole run; only the finally block turns it back
            // on.
            this.CheckButton.Enabled = false;
            this.StatusLabel.Text = StringDecoder.GetString1203();
            this.StatusLabel.ForeColor = Color.FromArgb(23, 105, 210);
            try
            {
                this.ShowProgress(0, StringDecoder.GetString1204());
                List<BookMetadata> metadata = this.searcher.FindAllMatches();
                // With no citations, the previous results are cleared and rendered empty rather
                // than left on screen.
                if (metadata.Count == 0)
                {
                    this.results.Clear();
                    this.RenderResults();
                    this.StatusLabel.Text = StringDecoder.GetString1205();
                    this.ShowProgress(100, string.Empty);
                    return;
                }

                this.ShowProgress(15, StringDecoder.GetString1206() + metadata.Count + StringDecoder.GetString1207());
                // The set is case-insensitive, so repeated citations of one code, or codes
                // differing only in case, share one key and one lookup.
                HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (BookMetadata item in metadata)
                {
                    keys.Add(CitationText.Normalize(item.Code));
                }

                // This call is awaited before the cache is read, so an exception from it skips all
                // lookups and lands in the catch blocks below.
                await this.serviceClient.SyncStandardsAsync(record.IsEnabled, StringDecoder.GetString1195(), keys, metadata.Select(GetCaption));
                Dictionary<string, ImportRecord> records = new Dictionary<string, ImportRecord>(StringComparer.OrdinalIgnoreCase);
                List<string> missing = new List<string>();
                int cachedCount = 0;
                foreach (string key in keys)
                {
                    // Each key is either answered from the cache, counted in cachedCount, or
                    // queued in missing for the remote lookup.
                    CacheItem cached = this.library.FindItemByKey(key);
                    if (cached != null)
                    {
                        records[key] = ItemStore.ToImportRecord(cached, key);
                        cachedCount++;
                    }
                    else
                    {
                        missing.Add(key);
                    }
                }

                this.ShowProgress(30, (missing.Count <= 0) ? (StringDecoder.GetString1208() + cachedCount + StringDecoder.GetString1209()) : (StringDecoder.GetString1208() + cachedCount + StringDecoder.GetString1210() + missing.Count + StringDecoder.GetString1211()));
                if (missing.Count > 0)
                {
                    this.ShowProgress(45, StringDecoder.GetString1212() + missing.Count + StringDecoder.GetString1213());
                    Dictionary<string, ImportRecord> fetched = await this.serviceClient.LookupStandardsAsync(missing);
                    foreach (KeyValuePair<string, ImportRecord> pair in fetched)
                    {
                        // Entries already taken from the cache are not overwritten by fetched ones
                        // with the same key.
                        if (!records.ContainsKey(pair.Key))
                        {
                            records[pair.Key] = pair.Value;
                        }
                    }

                    // All fetched values are imported, so the next check finds these keys in the
                    // cache and does not query the service again.
                    this.library.ImportRecords(fetched.Values);
                }
                else
                {
                    this.ShowProgress(45, StringDecoder.GetString1214());
                }

                this.ShowProgress(60, StringDecoder.GetString1215());
                // Groups citations whose normalized code matches pattern 801 under their code with
                // that match removed. Each set holds the distinct variant forms cited for one
                // base.
                Dictionary<string, HashSet<string>> variants = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (BookMetadata item in metadata)
                {
                    string normalized = CitationText.Normalize(item.Code);
                    if (Regex.IsMatch(normalized, StringDecoder.GetString801(), RegexOptions.IgnoreCase))
                    {
                        string key = Regex.Replace(normalized, StringDecoder.GetString801(), string.Empty, RegexOptions.IgnoreCase);
                        if (!variants.ContainsKey(key))
                        {
                            variants[key] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        }

                        variants[key].Add(normalized);
                    }
                }

                Dictionary<string, ImportRecord> aliases = new Dictionary<string, ImportRecord>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, HashSet<string>> pair in variants)
                {
                    // An alias is made only when exactly one variant form was cited for a base and
                    // that form has a valid record. A base cited in two forms gets no alias,
                    // because it is unclear which record it should borrow.
                    if (pair.Value.Count == 1 && records.TryGetValue(pair.Value.First(), out var value) && value != null && value.IsValid)
                    {
                        aliases[pair.Key] = value;
                    }
                }

                // Citations whose lookup hit a same-name record under a different variant are
                // flagged as another variant, and the record goes in SecondaryRecord, not
                // PrimaryRecord, so the view can show what replaced the cited edition.
                this.results = metadata.Select(citation =>
                {
                    ImportRecord found;
                    // The records were keyed by normalized text, so the lookup normalizes the
                    // Code the same way.
                    records.TryGetValue(CitationText.Normalize(citation.Code), out found);
                    // IsSuperseded is worked out only in this branch; the normal result below
                    // leaves it at its default.
                    if (found != null && found.IsValid && CitationText.IsSameNameDifferentVariant(citation.Code, found.Code))
                    {
                        return new ImportStatus
                        {
                            Metadata = citation,
                            PrimaryRecord = null,
                            SecondaryRecord = found,
                            IsNameMismatch = false,
                            IsOtherVariant = true,
                            IsSuperseded = CitationText.IsSupersededBy(citation.Code, found.Code),
                            HasAliasPrefix = !string.IsNullOrWhiteSpace(citation.AliasPrefix)
                        };
                    }

                    bool hasAliasPrefix = !string.IsNullOrWhiteSpace(citation.AliasPrefix);
                    // Fallback for citations without a valid record. The pattern is stripped and
                    // the base code is looked up in aliases. If the code does not match the
                    // pattern, Replace returns it unchanged and the full code is tried as a base
                    // instead.
                    if (found == null || !found.IsValid)
                    {
                        string normalized = CitationText.Normalize(citation.Code);
                        string baseCode = Regex.Replace(normalized, StringDecoder.GetString801(), string.Empty, RegexOptions.IgnoreCase);
                        ImportRecord alias;
                        if (aliases.TryGetValue(baseCode, out alias))
                        {
                            found = alias;
                        }
                    }

                    // PrimaryRecord may still hold an invalid record here. In that case
                    // IsNameMismatch is false, because a name mismatch is only reported when the
                    // record is valid and both names are non-blank. The names are compared after
                    // CleanQuotes and ignoring case.
                    return new ImportStatus
                    {
                        Metadata = citation,
                        PrimaryRecord = found,
                        IsNameMismatch = found != null && found.IsValid && !string.IsNullOrWhiteSpace(citation.Name) && !string.IsNullOrWhiteSpace(found.Name) && !string.Equals(CitationText.CleanQuotes(citation.Name), CitationText.CleanQuotes(found.Name), StringComparison.OrdinalIgnoreCase),
                        HasAliasPrefix = hasAliasPrefix
                    };
                }).ToList();
                // Awaited before the 80% step, so the rendered results include whatever
                // LoadItemsAsync loads.
                await this.LoadItemsAsync(this.results);
                this.ShowProgress(80, StringDecoder.GetString1216());
                // Online lookup is enabled only when at least one entry passes IsUnresolved.
                this.LookupOnlineButton.Enabled = this.results.Any(IsUnresolved);
                this.RenderResults();
                // metadata.Count counts citations, including repeats, while cachedCount and
                // missing.Count count distinct keys. The figures can therefore differ when a code
                // is cited more than once.
                this.StatusLabel.Text = StringDecoder.GetString1217() + metadata.Count + StringDecoder.GetString1218() + cachedCount + StringDecoder.GetString602() + ((missing.Count > 0) ? StringDecoder.GetString1219() + missing.Count + StringDecoder.GetString602() : StringDecoder.GetString254()) + StringDecoder.GetString110();
                this.StatusLabel.ForeColor = Color.SeaGreen;
                this.RefreshStatus();
                this.ShowProgress(100, string.Empty);
            }
            catch (WebException ex)
            {
                // Network failures are caught first and described by DescribeWebError; any other
                // exception falls through to the general handler.
                this.StatusLabel.Text = StringDecoder.GetString1220() + DescribeWebError(ex);
                this.StatusLabel.ForeColor = Color.Firebrick;
                this.ShowProgress(100, string.Empty);
            }
            catch (Exception ex)
            {
                this.StatusLabel.Text = StringDecoder.GetString1221() + DescribeError(ex);
                this.StatusLabel.ForeColor = Color.Firebrick;
                this.ShowProgress(100, string.Empty);
            }
            finally
            {
                this.CheckButton.Enabled = true;
                this.isChecking = false;
                // The library list is refreshed even after a failure, so records imported before
                // the error still appear.
                this.RefreshLibraryList();
            }
        }

        /// <summary>
        /// This async void handler runs as a UI event; an exception escaping it is not observed by
        /// any caller. SaveLicense validates the text in notesBox and returns the resulting record.
        /// </summary>
        private async void OnActivateClicked(object sender, EventArgs e)
        {
            if (!this.access.SaveLicense(this.notesBox.Text, out var record))
            {
                // On rejection the entered text is kept so it can be corrected.
                this.ShowStatus(StringDecoder.GetString1202(), true);
                return;
            }

            // Licence registration errors are swallowed, so a key that SaveLicense accepted is
            // treated as activated even if the server call fails.
            try
            {
                await this.serviceClient.RegisterLicenseAsync();
            }
            catch
            {
            }

            // The key text is cleared only after SaveLicense has accepted it.
            this.notesBox.Clear();
            this.RefreshStatus();
            MessageBox.Show(this, StringDecoder.GetString1201(), StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Started without being awaited; any failure of the version check is ignored.
        /// </summary>
        private async void CheckVersionAndRefreshStatus()
        {
            try
            {
                await this.serviceClient.CheckClientVersionAsync();
            }
            catch
            {
            }

            // The form may have closed during the await, so RefreshStatus runs only on a live
            // form.
            if (!this.IsDisposed && !this.Disposing)
            {
                this.RefreshStatus();
            }
        }

        /// <summary>
        /// Needs a non-empty library and an enabled licence; each missing condition shows its own
        /// message and stops before any network call.
        /// </summary>
        private async Task SyncLibraryAsync()
        {
            List<CacheItem> items = this.library.GetAllItems();
            if (items.Count == 0)
            {
                MessageBox.Show(this, StringDecoder.GetString1196(), StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            TimedRecord record = this.access.LoadLicense();
            if (!record.IsEnabled)
            {
                MessageBox.Show(this, StringDecoder.GetString1197(), StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            try
            {
                // true is passed directly because the licence was confirmed enabled just above; no
                // keys or captions are sent.
                await this.serviceClient.SyncStandardsAsync(true, StringDecoder.GetString1195(), null, null);
                // Every cached item is looked up again through ReadQueryText. The count shown to
                // the user is the value returned by ImportRecords, not the number of items
                // fetched.
                Dictionary<string, ImportRecord> fetched = await this.serviceClient.LookupStandardsAsync(items.Select(ReadQueryText));
                int importedCount = this.library.ImportRecords(fetched.Values);
                this.ReloadEntries();
                MessageBox.Show(this, StringDecoder.GetString1198() + importedCount + StringDecoder.GetString1199(), StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, StringDecoder.GetString1200() + DescribeError(ex), StringDecoder.GetString558(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private async Task CheckServerDateAsync()
        {
            try
            {
                // Any exception, including a failed fetch, is swallowed by the empty catch below.
                ClientInfo info = await this.serviceClient.FetchClientInfoAsync();
                DateTime date;
                // Only a parsable server date moves serverDate
                // and expires cached items, and any failure leaves local state untouched.
                if (info != null && DateFormatting.TryParseDate(info.ServerDate, out date))
                {
                    // Only the date part is kept, so expiry compares whole days.
                    this.serverDate = date.Date;
                    int expiredCount = this.library.ExpireItems(date.Date);
                    this.ReloadEntries();
                    if (expiredCount > 0)
                    {
                        this.StatusLabel.Text = StringDecoder.GetString1222() + expiredCount + StringDecoder.GetString1223();
                        this.StatusLabel.ForeColor = Color.SeaGreen;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs a full re-lookup of the library at most once for each stamp value produced by
        /// format 325.
        /// </summary>
        private async Task SyncDailyAsync()
        {
            try
            {
                string stamp = DateTime.Now.ToString(StringDecoder.GetString325());
                // Skips when the library is empty or the stored token already equals today's
                // stamp.
                if (this.library.GetAllItems().Count == 0 || string.Equals(this.library.ReadSyncToken(), stamp, StringComparison.Ordinal))
                {
                    return;
                }

                TimedRecord record = this.access.LoadLicense();
                if (!record.IsEnabled)
                {
                    return;
                }

                await this.serviceClient.SyncStandardsAsync(record.IsEnabled, StringDecoder.GetString1195(), null, null);
                // The items are read again after the sync call rather than reused from the
                // emptiness check.
                List<string> names = this.library.GetAllItems().Select(GetEntryCode).ToList();
                Dictionary<string, ImportRecord> fetched = await this.serviceClient.LookupStandardsAsync(names);
                this.library.ImportRecords(fetched.Values);
                // The token is written only after the import succeeds here; the catch block writes
                // it as well.
                this.library.WriteSyncToken(stamp);
                this.ReloadEntries();
            }
            catch
            {
                // A failed sync still records the stamp, so it is not retried until the stamp
                // changes.
                this.library.WriteSyncToken(DateTime.Now.ToString(StringDecoder.GetString325()));
            }
        }
    }
}
