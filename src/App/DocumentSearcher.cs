/*
 * Finds, highlights, replaces and inserts text in a document reached only through late-bound COM
 * calls on the application object, using offsets computed against a plain-text copy of that
 * document. LoadText and FindAllMatches read the text and rebuild three maps: cell-marker offsets,
 * per-cell length residues and sampled length checkpoints. MapToNative, Translate and
 * SpanWithLayout use these maps to turn text offsets into document positions. FindTargetRange
 * tries several strategies in turn, from mapped offsets to counted occurrence searches backed by a
 * per-needle cache, and checks each candidate against the entry's expected text. HighlightMatch,
 * ReplaceText and InsertText act on the document, and the two editing methods clear the cache
 * because edits shift cached positions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Localization;

namespace App
{
    internal sealed class DocumentSearcher
    {
        /// <summary>
        /// Read once when the type initializes, by comparing an environment variable's value with a
        /// decoded string and ignoring case. Only LogStep checks this flag; LogCellLayout,
        /// LogResult, LogTableScan and the other log writers append their lines regardless of it.
        /// </summary>
        private static readonly bool DiagnosticsEnabled = string.Equals(Environment.GetEnvironmentVariable(StringDecoder.Lb()), StringDecoder.KH(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Every method re-reads the document from this object instead of caching it, so each call
        /// works on whatever document the application holds at that moment.
        /// </summary>
        private readonly object _application;
        /// <summary>
        /// Pairs of (cell start position, residue), sorted by start. Residue is how many positions
        /// a cell spans beyond the length of its text. Null when no cell has a positive residue or
        /// the layout could not be read.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>> _tableLayout;
        /// <summary>
        /// Ascending offsets of every '\a' character in the loaded text string.
        /// CountCellMarkersBefore depends on that order for its binary search.
        /// </summary>
        private System.Collections.Generic.List<int> _tableCellOffsets;
        /// <summary>
        /// Pairs of (document position, text length from 0 to that position), starting with (0, 0).
        /// MapToNative interpolates between them; null makes it fall back to Translate.
        /// </summary>
        private List<KeyValuePair<int, int>> _lengthCheckpoints;
        /// <summary>
        /// Per-needle scan state for FindOccurrenceCore. Keys ignore case, so needles that differ
        /// only in case share one state. LoadText, FindAllMatches, ReplaceText and InsertText clear
        /// it because cached positions go stale once the text changes.
        /// </summary>
        private readonly Dictionary<string, SearchState> _textScans = new Dictionary<string, SearchState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Taken only by FindOccurrence, around the cached scans.
        /// </summary>
        private readonly object _textScansLock = new object();

        internal DocumentSearcher(object application)
        {
            _application = application;
        }

        /// <summary>
        /// Reads the full text through the document's content object and rebuilds every offset map
        /// from it. The returned string is the coordinate space that MapToNative later converts
        /// from.
        /// </summary>
        internal string LoadText()
        {
            object document = ComAccess(_application, StringDecoder.KX());
            object content = ComAccess(document, StringDecoder.Kx());
            string text = Convert.ToString(ComAccess(content, StringDecoder.KY())) ?? string.Empty;
            // The cached scans and maps describe the previous text. They are reset first, so
            // nothing built from older text survives next to the new maps.
            _textScans.Clear();
            _lengthCheckpoints = null;
            _tableLayout = null;
            // The cell-marker list comes from the text string, while the layout and checkpoints
            // are read from the live document. Translate needs both to line the two up.
            _tableCellOffsets = FindCellMarkers(text);
            BuildCellLayout(document);
            BuildLengthCheckpoints(document);
            return text;
        }

        /// <summary>
        /// Reads the document text, collects citations from it through CitationText and rebuilds
        /// the offset maps. When the text holds a form feed, it also loads page-break flags tied to
        /// the document path.
        /// </summary>
        internal List<BookMetadata> FindAllMatches()
        {
            _textScans.Clear();
            object document = ComAccess(_application, StringDecoder.KX());
            object content = ComAccess(document, StringDecoder.Kx());
            string text = Convert.ToString(ComAccess(content, StringDecoder.KY())) ?? string.Empty;
            _tableCellOffsets = FindCellMarkers(text);

            List<bool> changedPageBreaks = null;
            // The page-break flags are only read, and the diagnostic line only written, when the
            // text contains a form feed. Otherwise FindCitations gets null flags.
            if (text.IndexOf('\f') >= 0)
            {
                string documentPath = null;
                try { documentPath = Convert.ToString(ComAccess(document, StringDecoder.Ky())); }
                catch { }
                // documentPath may be null here when the property read failed.
                changedPageBreaks = CitationText.ReadChangedPageBreaks(documentPath);
                // The line is appended whenever a form feed is present. A count of -1 in it means
                // ReadChangedPageBreaks returned null, and any I/O failure is ignored.
                try
                {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.ec());
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, StringDecoder.GJ()),
                        string.Format(StringDecoder.KZ(),
                            DateTime.Now.ToString(StringDecoder.Gi()),
                            documentPath ?? string.Empty,
                            changedPageBreaks == null ? -1 : changedPageBreaks.Count,
                            Environment.NewLine));
                }
                catch { }
            }

            List<BookMetadata> result = CitationText.FindCitations(text, changedPageBreaks);
            // The maps are rebuilt after the scan, so they describe the same document state as the
            // text that was just scanned.
            BuildCellLayout(document);
            BuildLengthCheckpoints(document);
            return result;
        }

        /// <summary>
        /// Empty or null text yields an empty list, which makes CountCellMarkersBefore return 0 for
        /// every offset.
        /// </summary>
        private static List<int> FindCellMarkers(string text)
        {
            var positions = new List<int>();
            if (string.IsNullOrEmpty(text))
                return positions;
            // Offsets are added in increasing order, so the list is already sorted for
            // BinarySearch.
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\a')
                    positions.Add(i);
            }
            return positions;
        }

        /// <summary>
        /// Returns how many '\a' markers lie strictly before offset js. For markers [3, 10]: js =
        /// 10 finds the marker at index 1 and returns 1; js = 5 gets insertion point 1; js = 11 is
        /// past the last marker and returns 2; js = 0 or below returns 0.
        /// </summary>
        private int CountCellMarkersBefore(int js)
        {
            if (_tableCellOffsets == null || _tableCellOffsets.Count == 0 || js <= 0)
                return 0;
            // This shortcut skips the binary search when every marker precedes js.
            if (js > _tableCellOffsets[_tableCellOffsets.Count - 1])
                return _tableCellOffsets.Count;
            int idx = _tableCellOffsets.BinarySearch(js);
            // For a marker exactly at js, its index is the count of markers before it. For a miss,
            // the complement of the result is the insertion point, which is also the number of
            // smaller offsets.
            if (idx < 0) idx = ~idx;
            return idx;
        }

        /// <summary>
        /// Walks every cell of the document and records, for each cell whose span is longer than
        /// its text, the extra positions it occupies. Failures on single cells skip them, while a
        /// failure of the whole walk leaves _tableLayout null. Each run ends by logging a status
        /// code.
        /// </summary>
        private void BuildCellLayout(object document)
        {
            _tableLayout = null;
            try
            {
                object cells = ComAccess(document, StringDecoder.Kz());
                int total = Convert.ToInt32(ComAccess(cells, StringDecoder.kA()));
                if (total <= 0) { LogCellLayout(0); return; }
                // 30000 caps only the initial capacity; the list still grows past it.
                var list = new List<KeyValuePair<int, int>>(Math.Min(total, 30000));
                for (int i = 1; i <= total; i++)
                {
                    object cell;
                    int cellStart, cellEnd;
                    try
                    {
                        // Cells are indexed from 1 up to total.
                        cell = ComInvoke(cells, StringDecoder.ka(), i);
                        cellStart = Convert.ToInt32(ComAccess(cell, StringDecoder.kB()));
                        cellEnd = Convert.ToInt32(ComAccess(cell, StringDecoder.kb()));
                    }
                    catch { continue; }

                    // If the text read fails, textLength stays 0, so the cell's whole span counts
                    // as residue.
                    int textLength = 0;
                    try
                    {
                        object textRange = ComAccess(cell, StringDecoder.kC());
                        string cellText = Convert.ToString(ComAccess(textRange, StringDecoder.KY())) ?? string.Empty;
                        textLength = cellText.Length;
                    }
                    catch { }

                    // Example: a cell spanning 100..108 whose text has 5 characters gives residue
                    // 3, stored as (100, 3).
                    int residue = cellEnd - cellStart - textLength;
                    if (residue > 0)
                        list.Add(new KeyValuePair<int, int>(cellStart, residue));
                }
                // Status codes written by LogCellLayout: 0 means no cells, -2 means no cell had a
                // residue, -1 means the walk threw, and a positive value is the number of records
                // kept.
                if (list.Count == 0) { LogCellLayout(-2); return; }
                // Translate and SpanWithLayout stop at the first record past their position, so
                // the records must be in start order.
                list.Sort(CompareByKey);
                _tableLayout = list;
                LogCellLayout(list.Count);
            }
            catch { _tableLayout = null; LogCellLayout(-1); }
        }

        /// <summary>
        /// Appends one line with the status code or record count to the shared log file. All I/O
        /// failures are ignored.
        /// </summary>
        private static void LogCellLayout(int cellCount)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.ec());
                Directory.CreateDirectory(folder);
                string line = string.Format(StringDecoder.kc(), DateTime.Now.ToString(StringDecoder.Gi()), cellCount, Environment.NewLine);
                File.AppendAllText(Path.Combine(folder, StringDecoder.GJ()), line);
            }
            catch { }
        }

        /// <summary>
        /// Maps a text offset to a document position. It first removes the '\a' markers before the
        /// offset, then adds the residue of every cell that starts before the running result.
        /// Example: js = 20 with 2 markers before it gives 18; with layout [(5, 3), (19, 2)], 5
        /// &lt; 18 gives 21, then 19 &lt; 21 gives 23.
        /// </summary>
        private int Translate(int js)
        {
            int mapped = js - CountCellMarkersBefore(js);
            if (_tableLayout != null)
            {
                foreach (KeyValuePair<int, int> rec in _tableLayout)
                {
                    // The comparison uses the already-adjusted value, so a cell that starts inside
                    // the region pushed forward by earlier residues is still counted.
                    if (rec.Key >= mapped)
                        break;
                    mapped += rec.Value;
                }
            }
            return mapped;
        }

        /// <summary>
        /// Samples the document at evenly spaced positions and records how many text characters
        /// precede each one. MapToNative uses these samples to limit how far it has to search. Any
        /// COM failure in the sampling leaves _lengthCheckpoints null.
        /// </summary>
        private void BuildLengthCheckpoints(object document)
        {
            try
            {
                object range = ComAccess(document, StringDecoder.Kx());
                int end = Convert.ToInt32(ComAccess(range, StringDecoder.kb()));
                if (end <= 0)
                {
                    _lengthCheckpoints = null;
                    return;
                }

                // The step count is clamped to 8..24. For example, end = 100000 gives 100000 /
                // 55000 + 1 = 2, raised to 8; end = 2000000 gives 37, lowered to 24.
                int steps = Math.Max(8, Math.Min(24, end / 55000 + 1));
                var checkpoints = new List<KeyValuePair<int, int>>(steps + 1);
                // The (0, 0) entry guarantees that the binary search in MapToNative always has a
                // lower bound.
                checkpoints.Add(new KeyValuePair<int, int>(0, 0));
                for (int step = 1; step <= steps; step++)
                {
                    // The multiplication is done in long because end * step can exceed
                    // int.MaxValue on large documents before the division brings it back into
                    // range.
                    int position = (int)((long)end * step / steps);
                    object prefix = ComInvoke(document, StringDecoder.kD(), 0, position);
                    string prefixText = Convert.ToString(ComAccess(prefix, StringDecoder.KY())) ?? string.Empty;
                    checkpoints.Add(new KeyValuePair<int, int>(position, prefixText.Length));
                }
                // The list is published before logging, so a failure while writing the log does
                // not discard it.
                _lengthCheckpoints = checkpoints;

                try
                {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.ec());
                    Directory.CreateDirectory(folder);
                    string line = string.Format(StringDecoder.kd(),
                        DateTime.Now.ToString(StringDecoder.Gi()),
                        checkpoints.Count,
                        end,
                        checkpoints[checkpoints.Count - 1].Value,
                        Environment.NewLine);
                    File.AppendAllText(Path.Combine(folder, StringDecoder.GJ()), line);
                }
                catch { }
            }
            catch
            {
                _lengthCheckpoints = null;
            }
        }

        /// <summary>
        /// Converts a text offset to a document position. A binary search picks the last checkpoint
        /// whose text length is at most js, and a guess assumes one position per character after
        /// it. The guess is then corrected by measuring real text lengths. Without usable
        /// checkpoints it uses the table-based Translate instead.
        /// </summary>
        private int MapToNative(int js)
        {
            if (_lengthCheckpoints == null || _lengthCheckpoints.Count < 2)
                return Translate(js);

            int low = 0;
            int high = _lengthCheckpoints.Count - 1;
            while (low < high)
            {
                // Rounding mid up ensures that setting low = mid always makes progress. Example:
                // lengths [0, 54000, 108500] with js = 60000 end at low = 1.
                int mid = (low + high + 1) / 2;
                if (_lengthCheckpoints[mid].Value <= js)
                    low = mid;
                else
                    high = mid - 1;
            }

            int basePosition = _lengthCheckpoints[low].Key;
            int baseLength = _lengthCheckpoints[low].Value;
            int remaining = js - baseLength;
            // Example: checkpoint (55000, 54000) with js = 54100 gives remaining 100 and guess
            // 55100.
            int guess = basePosition + remaining;
            int maxPosition = _lengthCheckpoints[_lengthCheckpoints.Count - 1].Key;

            object document = null;
            // If the document cannot be read, the uncorrected guess is returned.
            try { document = ComAccess(_application, StringDecoder.KX()); }
            catch { }
            if (document == null)
                return guess;

            // Up to 8 rounds: measure the text between basePosition and guess and shift the guess
            // by the shortfall. Continuing the example, if 55000..55100 holds 95 characters, delta
            // is 5 and the guess becomes 55105.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // Clamping keeps each measured span inside the sampled part of the document.
                if (guess < basePosition) guess = basePosition;
                if (guess > maxPosition) guess = maxPosition;

                int length;
                try
                {
                    object range = ComInvoke(document, StringDecoder.kD(), basePosition, guess);
                    length = (Convert.ToString(ComAccess(range, StringDecoder.KY())) ?? string.Empty).Length;
                }
                catch { break; }

                int delta = remaining - length;
                // A difference of one character is accepted as close enough.
                if (Math.Abs(delta) < 2)
                    break;
                guess += delta;
            }
            return guess;
        }

        /// <summary>
        /// Converts a character count measured from start into a position span by adding the
        /// residue of each cell that starts inside the growing span. Example: start 100, length 10
        /// and layout [(105, 2)] give end 110, then 112, so the result is 12. Cells before start
        /// are ignored.
        /// </summary>
        private int SpanWithLayout(int start, int length)
        {
            if (_tableLayout == null)
                return length;
            int end = start + length;
            foreach (KeyValuePair<int, int> rec in _tableLayout)
            {
                if (rec.Key >= end)
                    break;
                // Records before start are skipped but do not stop the loop; the break above
                // relies on the sort order.
                if (rec.Key >= start)
                    end += rec.Value;
            }
            return end - start;
        }

        /// <summary>
        /// Finds the target for an entry, selects it and scrolls it into view, logging each step.
        /// It returns false only when no strategy yields a range. The positions read for the log
        /// default to -1 when their reads fail.
        /// </summary>
        internal bool HighlightMatch(BookMetadata citation)
        {
            Stopwatch watch = Stopwatch.StartNew();
            LogStep(citation, StringDecoder.kE());
            string foundText;
            object target = FindTargetRange(citation, out foundText);
            if (target == null)
            {
                LogResult(citation, -1, -1, false, foundText, StringDecoder.ke(), watch.ElapsedMilliseconds);
                return false;
            }

            LogStep(citation, StringDecoder.kF() + foundText);
            int start = -1;
            int end = -1;
            try { start = Convert.ToInt32(ComAccess(target, StringDecoder.kB())); }
            catch { }
            try { end = Convert.ToInt32(ComAccess(target, StringDecoder.kb())); }
            catch { }

            // Table membership is read before the selection changes and is used only in the result
            // log.
            bool inTable = IsInTable(target);
            SelectRange(target);
            LogStep(citation, StringDecoder.kf());
            ScrollIntoView(target);
            LogStep(citation, StringDecoder.kG());
            LogResult(citation, start, end, inTable, foundText, StringDecoder.kg(), watch.ElapsedMilliseconds);
            return true;
        }

        /// <summary>
        /// Writes a progress line only when DiagnosticsEnabled is set. A null citation is written
        /// as empty fields and occurrence -1.
        /// </summary>
        private static void LogStep(BookMetadata citation, string step)
        {
            if (!DiagnosticsEnabled)
                return;
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.ec());
                Directory.CreateDirectory(folder);
                string line = string.Format(StringDecoder.kH(),
                    DateTime.Now.ToString(StringDecoder.Gi()),
                    step ?? string.Empty,
                    citation == null ? string.Empty : citation.Code,
                    citation == null ? string.Empty : citation.DisplayText,
                    citation == null ? -1 : citation.DisplayTextOccurrence,
                    Environment.NewLine);
                File.AppendAllText(Path.Combine(folder, StringDecoder.GJ()), line);
            }
            catch { }
        }

        /// <summary>
        /// Writes one outcome line per highlight attempt whether or not diagnostics are enabled. A
        /// null foundText is replaced by the same default string that FindTargetRange starts with.
        /// </summary>
        private static void LogResult(BookMetadata citation, int start, int end, bool inTable, string foundText, string outcome, long elapsedMs)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.ec());
                Directory.CreateDirectory(folder);
                string line = string.Format(StringDecoder.kh(),
                    DateTime.Now.ToString(StringDecoder.Gi()),
                    outcome,
                    foundText ?? StringDecoder.kI(),
                    citation == null ? string.Empty : citation.Code,
                    citation == null ? string.Empty : citation.DisplayText,
                    citation == null ? -1 : citation.DisplayTextOccurrence,
                    start,
                    end,
                    inTable,
                    elapsedMs,
                    Environment.NewLine);
                File.AppendAllText(Path.Combine(folder, StringDecoder.GJ()), line);
            }
            catch { }
        }

        /// <summary>
        /// Entries with invisible characters are never replaced. The write, selection and scroll
        /// are grouped in one custom undo record so that a single undo reverts them.
        /// </summary>
        internal bool ReplaceText(BookMetadata citation, string text)
        {
            if (citation == null || citation.HasInvisibleChars)
                return false;

            string foundText;
            object target = FindTargetRange(citation, out foundText);
            if (target == null)
                return false;

            // If the undo record cannot be obtained or started, the edit still goes ahead, just
            // without grouping.
            object undoRecord = null;
            try
            {
                undoRecord = ComAccess(_application, StringDecoder.ki());
                ComInvoke(undoRecord, StringDecoder.kJ(), StringDecoder.kj());
            }
            catch
            {
                undoRecord = null;
            }

            try
            {
                ComAssign(target, StringDecoder.KY(), text);
                // Cached scan positions are no longer valid once the text has changed length.
                _textScans.Clear();
                SelectRange(target);
                ScrollIntoView(target);
                return true;
            }
            finally
            {
                // Runs even when the assignment throws, so a started undo record is always ended.
                // The exception itself still leaves the method.
                if (undoRecord != null)
                {
                    try { ComInvoke(undoRecord, StringDecoder.kK()); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Inserts text through the document's content object inside its own undo record. Empty
        /// text, a missing document or any failure during the insertion returns false. The scan
        /// cache is cleared because positions after the insertion point shift.
        /// </summary>
        internal bool InsertText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            object document;
            try
            {
                document = ComAccess(_application, StringDecoder.KX());
            }
            catch
            {
                return false;
            }
            if (document == null)
                return false;

            object undoRecord = null;
            try
            {
                undoRecord = ComAccess(_application, StringDecoder.ki());
                ComInvoke(undoRecord, StringDecoder.kJ(), StringDecoder.kk());
            }
            catch
            {
                undoRecord = null;
            }

            try
            {
                object content = ComAccess(document, StringDecoder.Kx());
                // The inserted string is the given text with the same decoded string added before
                // and after it.
                ComInvoke(content, StringDecoder.kL(), StringDecoder.GetString32() + text + StringDecoder.GetString32());
                _textScans.Clear();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (undoRecord != null)
                {
                    try { ComInvoke(undoRecord, StringDecoder.kK()); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Resolves an entry to a live range by trying strategies from most to least precise:
        /// mapped offsets, paragraph-relative columns, a nearest-hit search around the anchor, then
        /// counted occurrence searches. foundText is set to a label naming the strategy that
        /// succeeded, and HighlightMatch logs it. Returns null when nothing matches.
        /// </summary>
        private object FindTargetRange(BookMetadata citation, out string foundText)
        {
            foundText = StringDecoder.kI();
            object document = ComAccess(_application, StringDecoder.KX());
            object content = ComAccess(document, StringDecoder.Kx());
            if (citation == null)
                return null;

            // The checkpoints are built on demand when FindAllMatches or LoadText have not built
            // them.
            if (_lengthCheckpoints == null)
                BuildLengthCheckpoints(document);

            if (citation.MatchIndex >= 0 && citation.MatchLength > 0)
            {
                try
                {
                    int preferred = MapToNative(citation.MatchIndex);
                    int preferredEnd = MapToNative(citation.MatchIndex + citation.MatchLength);
                    // A range is never empty: if the mapped end does not pass the start, the range
                    // widens to one position.
                    if (preferredEnd <= preferred)
                        preferredEnd = preferred + 1;

                    object metadataMatch = ComInvoke(document, StringDecoder.kD(), preferred, preferredEnd);
                    // Offsets alone are not trusted; the range must contain the entry's expected
                    // visible text.
                    if (RangeMatchesExpectedPreview(metadataMatch, citation))
                    {
                        foundText = StringDecoder.kl();
                        return metadataMatch;
                    }
                }
                catch
                {
                }
            }

            object exactRange = TryFindExactRange(document, content, citation);
            if (exactRange != null)
            {
                foundText = StringDecoder.kM();
                return exactRange;
            }

            // Entries with invisible characters may only be resolved by the offset-based strategies
            // above, never by text search.
            if (citation.HasInvisibleChars)
                return null;

            // ReplacementText takes priority over MatchText when present. This needle drives the
            // standalone search and RefineToNeedle.
            string primaryNeedle = string.IsNullOrWhiteSpace(citation.ReplacementText) ? citation.MatchText : citation.ReplacementText;

            object fallbackRange = TryFindFallbackRange(document, content, citation);
            if (fallbackRange != null)
            {
                foundText = StringDecoder.km();
                // Refinement is skipped inside tables, where offsets relative to the anchor do not
                // line up with cell positions.
                if (!IsInTable(fallbackRange))
                {
                    int contentStart = Convert.ToInt32(ComAccess(content, StringDecoder.kB()));
                    int contentEnd = Convert.ToInt32(ComAccess(content, StringDecoder.kb()));
                    fallbackRange = RefineToNeedle(document, contentStart, contentEnd, fallbackRange, citation, primaryNeedle);
                }
                return fallbackRange;
            }

            // The fallback order DisplayText, then BaseCode, then MatchText matches the expected
            // text used by RangeMatchesExpectedPreview.
            string inferredPrimary = !string.IsNullOrWhiteSpace(citation.DisplayText) ? citation.DisplayText : citation.BaseCode;
            if (string.IsNullOrWhiteSpace(inferredPrimary))
                inferredPrimary = citation.MatchText;

            // The occurrence index follows whichever of DisplayText or BaseCode was chosen.
            // Negative values are clamped to 0 at the call below, which means the first
            // occurrence.
            int orderedPreferred = !string.IsNullOrWhiteSpace(citation.DisplayText) ? citation.DisplayTextOccurrence : citation.BaseCodeOccurrence;
            // The primary needle is searched for on its own only when it differs from MatchText. When
            // it equals MatchText, the ordered search below covers it.
            if (IsUsableNeedle(primaryNeedle) && !string.Equals(primaryNeedle, citation.MatchText, StringComparison.Ordinal))
            {
                object primaryRange = FindOccurrence(document, content, primaryNeedle, Math.Max(0, citation.ReplacementOccurrence));
                if (primaryRange != null)
                {
                    foundText = StringDecoder.kN();
                    return primaryRange;
                }
            }

            // inferredPrimary is never null or blank unless MatchText is too, and in that case
            // FindOccurrenceCore returns null.
            object orderedMatch = FindOccurrence(document, content, inferredPrimary, Math.Max(0, orderedPreferred));
            if (orderedMatch != null)
            {
                if (!IsInTable(orderedMatch))
                {
                    int contentStart = Convert.ToInt32(ComAccess(content, StringDecoder.kB()));
                    int contentEnd = Convert.ToInt32(ComAccess(content, StringDecoder.kb()));
                    orderedMatch = RefineToNeedle(document, contentStart, contentEnd, orderedMatch, citation, primaryNeedle);
                }
                foundText = StringDecoder.kn();
                return orderedMatch;
            }

            // This last attempt is skipped when the base code was already the needle used in the
            // ordered search.
            if (!string.IsNullOrWhiteSpace(citation.BaseCode) && !string.Equals(inferredPrimary, citation.BaseCode, StringComparison.OrdinalIgnoreCase))
            {
                orderedMatch = FindOccurrence(document, content, citation.BaseCode, Math.Max(0, citation.BaseCodeOccurrence));
                if (orderedMatch != null)
                {
                    foundText = StringDecoder.kO();
                    return orderedMatch;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a range from the paragraph that contains the anchor, using offsets relative to
        /// that paragraph's start. A negative MatchLine disables this strategy. Any COM failure returns
        /// null so the next strategy runs.
        /// </summary>
        private object TryFindExactRange(object document, object content, BookMetadata citation)
        {
            if (citation == null || citation.MatchLine < 0)
                return null;

            try
            {
                int anchor = MapToNative(citation.MatchIndex);
                // A one-position probe at the anchor, clamped to 0, is used to find the paragraph
                // that contains it.
                object probe = ComInvoke(document, StringDecoder.kD(), Math.Max(0, anchor), Math.Max(0, anchor) + 1);
                object paragraphs = ComAccess(probe, StringDecoder.ko());
                object paragraph = ComInvoke(paragraphs, StringDecoder.ka(), 1);
                if (paragraph == null)
                    return null;

                // The paragraph's range is read as a property here, whereas elsewhere the same
                // name is invoked as a method on the document.
                object paragraphRange = ComAccess(paragraph, StringDecoder.kD());
                int paraStart = Convert.ToInt32(ComAccess(paragraphRange, StringDecoder.kB()));
                int paraEnd = Convert.ToInt32(ComAccess(paragraphRange, StringDecoder.kb()));
                int paraLength = Math.Max(0, paraEnd - paraStart);

                // Columns count text characters, so SpanWithLayout widens them by any cell
                // residues in the paragraph.
                int startOffset = SpanWithLayout(paraStart, Math.Max(0, citation.MatchColumn));
                int endOffset = SpanWithLayout(paraStart, citation.MatchColumn + Math.Max(1, citation.MatchLength));

                // ReplacementText's span is used only when ReplacementLine equals MatchLine,
                // ReplacementColumn is non-negative and the span fits in the paragraph.
                bool useReplacementSpan = !citation.HasInvisibleChars
                    && !string.IsNullOrWhiteSpace(citation.ReplacementText)
                    && citation.ReplacementLine == citation.MatchLine
                    && citation.ReplacementColumn >= 0
                    && IsUsableNeedle(citation.ReplacementText);
                if (useReplacementSpan)
                {
                    int replacementStart = SpanWithLayout(paraStart, citation.ReplacementColumn);
                    int replacementEnd = SpanWithLayout(paraStart, citation.ReplacementColumn + Math.Max(1, citation.ReplacementText.Length));
                    // The replacement span is used only if it fits inside the paragraph; otherwise
                    // the match span stays.
                    if (replacementStart >= 0 && replacementEnd <= paraLength)
                    {
                        startOffset = replacementStart;
                        endOffset = replacementEnd;
                    }
                }

                // The start is clamped to the paragraph end, so a column past the paragraph still
                // yields a position inside it.
                int rangeStart = paraStart + Math.Min(startOffset, paraLength);
                int rangeEnd;
                if (endOffset <= paraLength)
                {
                    rangeEnd = paraStart + Math.Min(endOffset, paraLength);
                }
                else
                {
                    // The leftover length is carried into the following paragraphs. Example:
                    // paraLength 50 and endOffset 60 give overflow 10; a next paragraph of length
                    // 30 ends the range 10 positions into it. A next paragraph of length 4 takes
                    // all of it and leaves 6 for the one after.
                    int overflow = endOffset - paraLength;
                    rangeEnd = paraEnd;
                    while (overflow > 0)
                    {
                        int currentEnd = Convert.ToInt32(ComAccess(paragraphRange, StringDecoder.kb()));
                        object nextProbe = ComInvoke(document, StringDecoder.kD(), currentEnd, currentEnd + 1);
                        object nextParagraphs = ComAccess(nextProbe, StringDecoder.ko());
                        object nextParagraph = ComInvoke(nextParagraphs, StringDecoder.ka(), 1);
                        if (nextParagraph == null)
                            break;

                        object nextRange = ComAccess(nextParagraph, StringDecoder.kD());
                        int nextStart = Convert.ToInt32(ComAccess(nextRange, StringDecoder.kB()));
                        int nextEnd = Convert.ToInt32(ComAccess(nextRange, StringDecoder.kb()));
                        int nextLength = Math.Max(0, nextEnd - nextStart);
                        rangeEnd = nextStart + Math.Min(overflow, nextLength);
                        overflow -= nextLength;
                        paragraphRange = nextRange;
                    }
                }

                // The result is widened to one position when clamping would leave it empty.
                if (rangeEnd <= rangeStart)
                    rangeEnd = rangeStart + 1;

                object candidate = ComInvoke(document, StringDecoder.kD(), rangeStart, rangeEnd);
                if (RangeMatchesExpectedPreview(candidate, citation))
                    return candidate;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Searches a window of 6000 positions on each side of the mapped anchor and picks the hit
        /// nearest the anchor. ReplacementText is tried only when the main needle has no hit.
        /// </summary>
        private object TryFindFallbackRange(object document, object content, BookMetadata citation)
        {
            try
            {
                // Without a positive-length anchor there is nothing to center the window on.
                if (citation == null || citation.MatchIndex < 0 || citation.MatchLength <= 0)
                    return null;

                string needle = !string.IsNullOrWhiteSpace(citation.DisplayText) ? citation.DisplayText : citation.BaseCode;
                if (string.IsNullOrWhiteSpace(needle))
                    needle = citation.MatchText;
                if (!IsUsableNeedle(needle))
                    return null;

                int anchor = MapToNative(citation.MatchIndex);
                int contentEnd = Convert.ToInt32(ComAccess(content, StringDecoder.kb()));
                // The window is clamped to 0 and to the content end; an empty result returns null.
                int windowStart = Math.Max(0, anchor - 6000);
                int windowEnd = Math.Min(contentEnd, anchor + Math.Max(1, citation.MatchLength) + 6000);
                if (windowEnd <= windowStart)
                    return null;

                object searchWindow = ComInvoke(document, StringDecoder.kD(), windowStart, windowEnd);
                object match = FindBestMatchingRange(searchWindow, needle, anchor);
                if (match == null && !string.IsNullOrWhiteSpace(citation.ReplacementText) && IsUsableNeedle(citation.ReplacementText))
                    match = FindBestMatchingRange(searchWindow, citation.ReplacementText, anchor);
                return match;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Passes when the range's text, with invisible characters removed, contains the expected
        /// text case-insensitively. It checks containment, not equality, so a wider range still
        /// passes. An expected text that is empty after stripping always fails, and any COM error
        /// counts as a failure.
        /// </summary>
        private static bool RangeMatchesExpectedPreview(object range, BookMetadata citation)
        {
            try
            {
                string rangeText = Convert.ToString(ComAccess(range, StringDecoder.KY())) ?? string.Empty;
                string visible = StripInvisible(rangeText);
                string expected = !string.IsNullOrWhiteSpace(citation.DisplayText) ? citation.DisplayText
                    : !string.IsNullOrWhiteSpace(citation.BaseCode) ? citation.BaseCode
                    : citation.MatchText;
                string expectedVisible = StripInvisible(expected);
                if (string.IsNullOrEmpty(expectedVisible))
                    return false;
                return visible.IndexOf(expectedVisible, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        private static string StripInvisible(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var builder = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                if (ch < ' ' || ch == '\u007F' || ch == '\u00A0')
                    continue;
                if (ch >= '\u200B' && ch <= '\u200F')
                    continue;
                if (ch >= '\u202A' && ch <= '\u202E')
                    continue;
                if (ch == '\u2060' || ch == '\uFEFF' || ch == '\uFFFC' || ch == '\uFFFD')
                    continue;
                builder.Append(ch);
            }
            return builder.ToString();
        }

        /// <summary>
        /// A needle must hold some non-space text and no carriage return, '\a' or U+FFFC, so the
        /// searches below are never given text containing those characters.
        /// </summary>
        private static bool IsUsableNeedle(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            return value.IndexOf('\r') < 0 && value.IndexOf('\a') < 0 && value.IndexOf('\uFFFC') < 0;
        }

        /// <summary>
        /// Serializes occurrence searches because they read and update the shared _textScans
        /// entries.
        /// </summary>
        private object FindOccurrence(object document, object content, string needle, int occurrence)
        {
            lock (_textScansLock)
            {
                return FindOccurrenceCore(document, content, needle, occurrence);
            }
        }

        /// <summary>
        /// Returns the range of the zero-based occurrence of needle, scanning forward from where
        /// the previous call for that needle stopped and caching each hit. A cached hit whose text
        /// no longer matches drops the cache and falls back to a selection-based search, then a
        /// linear one.
        /// </summary>
        private object FindOccurrenceCore(object document, object content, string needle, int occurrence)
        {
            if (document == null || content == null || string.IsNullOrWhiteSpace(needle) || occurrence < 0)
                return null;

            int contentStart, contentEnd;
            try
            {
                contentStart = Convert.ToInt32(ComAccess(content, StringDecoder.kB()));
                contentEnd = Convert.ToInt32(ComAccess(content, StringDecoder.kb()));
            }
            catch
            {
                return null;
            }

            SearchState state;
            // A changed content end means the document length changed, so the cached state is
            // discarded and the scan restarts.
            if (!_textScans.TryGetValue(needle, out state) || state.limit != contentEnd)
            {
                state = new SearchState { nextStart = contentStart, limit = contentEnd };
                _textScans[needle] = state;
            }

            // Scanning stops once Matches holds occurrence + 1 entries. For example, occurrence 2
            // needs three cached matches.
            while (!state.exhausted && state.Matches.Count <= occurrence && state.nextStart < state.limit)
            {
                object probe;
                try
                {
                    // Each round builds a fresh probe limited to [nextStart, limit], so the find
                    // starts where the last hit ended.
                    probe = ComAccess(content, StringDecoder.kP());
                    ComAssign(probe, StringDecoder.kB(), state.nextStart);
                    ComAssign(probe, StringDecoder.kb(), state.limit);
                }
                catch
                {
                    state.exhausted = true;
                    break;
                }

                object find = ComAccess(probe, StringDecoder.kp());
                ConfigureFind(find, needle);
                bool found;
                try
                {
                    found = Convert.ToBoolean(ComInvoke(find, StringDecoder.kQ()));
                }
                catch
                {
                    state.exhausted = true;
                    break;
                }
                if (!found)
                {
                    state.exhausted = true;
                    break;
                }

                int hitStart = Convert.ToInt32(ComAccess(probe, StringDecoder.kB()));
                int hitEnd = Convert.ToInt32(ComAccess(probe, StringDecoder.kb()));

                // After a table has been consumed, hits that land before its end are discarded and
                // the scan retries just past it. After 3 such retries in a row the scan gives up.
                if (state.minStart > 0 && hitStart < state.minStart)
                {
                    state.nextStart = state.minStart + 1;
                    state.attempts++;
                    if (state.attempts <= 3)
                        continue;
                    state.exhausted = true;
                    break;
                }

                if (IsInTable(probe))
                {
                    List<MatchRange> cellMatches = FindMatchesInTable(probe, needle);
                    // When the table cannot be scanned cell by cell, the raw hit is kept and
                    // scanning ends. Later occurrences of this needle then resolve to null.
                    if (cellMatches == null)
                    {
                        state.Matches.Add(new MatchRange { Start = hitStart, End = hitEnd });
                        state.exhausted = true;
                        break;
                    }

                    state.Matches.AddRange(cellMatches);
                    // The scan jumps past the whole table so its cells are not counted twice. A
                    // failed end read (-1) leaves nextStart unchanged.
                    int tableEnd = GetTableEnd(probe);
                    if (tableEnd > state.nextStart)
                    {
                        state.nextStart = tableEnd + 1;
                        state.minStart = tableEnd + 1;
                    }
                    state.attempts = 0;
                    if (state.nextStart < state.limit)
                        continue;
                    state.exhausted = true;
                    break;
                }

                state.Matches.Add(new MatchRange { Start = hitStart, End = hitEnd });
                // The scan advances by at least one position, so an empty or backward hit cannot
                // repeat forever.
                state.nextStart = hitEnd > state.nextStart ? hitEnd : state.nextStart + 1;
                if (state.nextStart >= state.limit)
                {
                    state.exhausted = true;
                    break;
                }
            }

            // An occurrence beyond the number of matches found returns null without trying the
            // fallbacks.
            if (occurrence >= state.Matches.Count)
                return null;

            MatchRange match = state.Matches[occurrence];
            try
            {
                object candidate = ComInvoke(document, StringDecoder.kD(), match.Start, match.End);
                // The stored positions are re-read and compared with the needle, which catches
                // cache entries that no longer line up with the text.
                if (TextEquals(Convert.ToString(ComAccess(candidate, StringDecoder.KY())), needle))
                    return candidate;
            }
            catch
            {
            }

            _textScans.Remove(needle);
            object selectionMatch = FindOccurrenceInDocument(needle, occurrence);
            // maxChecks of occurrence + 1 caps the linear search at the number of hits it actually
            // needs.
            return selectionMatch ?? FindOccurrenceLinear(content, needle, occurrence, occurrence + 1);
        }

        /// <summary>
        /// Prepares a find object for a plain search for text. The text assignment and the next
        /// three options must succeed, and their failures reach the caller. The remaining options
        /// are each set in their own try, so one that cannot be set does not stop the search.
        /// </summary>
        private static void ConfigureFind(object find, string text)
        {
            try { ComInvoke(find, StringDecoder.kq()); }
            catch { }
            ComAssign(find, StringDecoder.KY(), text);
            ComAssign(find, StringDecoder.kR(), true);
            ComAssign(find, StringDecoder.kr(), 0);
            ComAssign(find, StringDecoder.kS(), false);
            try { ComAssign(find, StringDecoder.ks(), false); }
            catch { }
            try { ComAssign(find, StringDecoder.kT(), false); }
            catch { }
            try { ComAssign(find, StringDecoder.kt(), false); }
            catch { }
            try { ComAssign(find, StringDecoder.kU(), false); }
            catch { }
            try { ComAssign(find, StringDecoder.ku(), false); }
            catch { }
            try { ComAssign(find, StringDecoder.kV(), false); }
            catch { }
            try { ComAssign(find, StringDecoder.kv(), false); }
            catch { }
        }

        /// <summary>
        /// Scrolls the view to the range through the application's window object, then makes one
        /// more call on the application. Every failure is ignored, since the selection has already
        /// been made.
        /// </summary>
        private void ScrollIntoView(object range)
        {
            try
            {
                object window = ComAccess(_application, StringDecoder.Fr());
                ComInvoke(window, StringDecoder.kW(), range, true);
                try { ComInvoke(_application, StringDecoder.kw()); }
                catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Selects the range by its start and end through the application's selection. If that
        /// fails, it calls a method on the range itself, and a failure there propagates.
        /// </summary>
        private void SelectRange(object range)
        {
            try
            {
                object selection = ComAccess(_application, StringDecoder.kX());
                int start = Convert.ToInt32(ComAccess(range, StringDecoder.kB()));
                int end = Convert.ToInt32(ComAccess(range, StringDecoder.kb()));
                ComInvoke(selection, StringDecoder.kx(), start, end);
            }
            catch
            {
                ComInvoke(range, StringDecoder.kY());
            }
        }

        /// <summary>
        /// Searches through the application's selection rather than a private range, calling find
        /// occurrence + 1 times. If any of those calls reports no hit, it returns null; otherwise
        /// it returns the selection's range.
        /// </summary>
        private object FindOccurrenceInDocument(string needle, int occurrence)
        {
            if (string.IsNullOrWhiteSpace(needle) || occurrence < 0)
                return null;

            try
            {
                object selection = ComAccess(_application, StringDecoder.kX());
                ComInvoke(selection, StringDecoder.ky(), 6);
                object find = ComAccess(selection, StringDecoder.kp());
                ConfigureFind(find, needle);
                for (int i = 0; i <= occurrence; i++)
                {
                    if (!Convert.ToBoolean(ComInvoke(find, StringDecoder.kQ())))
                        return null;
                }
                return ComAccess(selection, StringDecoder.kD());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads an indexed property with argument 12 and treats it as a boolean. Any failure
        /// counts as not in a table.
        /// </summary>
        private static bool IsInTable(object range)
        {
            try
            {
                object value = range.GetType().InvokeMember(StringDecoder.kZ(), BindingFlags.GetProperty, null, range, new object[] { 12 });
                return Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies only when the range starts exactly at the mapped anchor. It then backs up by
        /// MatchIndex - ReplacementIndex and keeps the new range only if its text equals the
        /// needle. In every other case the input range is returned unchanged.
        /// </summary>
        private object RefineToNeedle(object document, int contentStart, int contentEnd, object range, BookMetadata citation, string needle)
        {
            if (range == null || string.IsNullOrWhiteSpace(needle) || string.Equals(needle, citation.MatchText, StringComparison.Ordinal))
                return range;

            try
            {
                int rangeStart = Convert.ToInt32(ComAccess(range, StringDecoder.kB()));
                if (rangeStart != MapToNative(citation.MatchIndex))
                    return range;

                // Example: MatchIndex 120 and ReplacementIndex 115 give leadIn 5, so a range
                // starting at 500 is retried as 495 up to 495 plus the needle length, clamped to
                // the content bounds.
                int leadIn = Math.Max(0, citation.MatchIndex - citation.ReplacementIndex);
                int start = Math.Max(contentStart, rangeStart - leadIn);
                int end = Math.Min(contentEnd, start + needle.Length);
                object candidate = ComInvoke(document, StringDecoder.kD(), start, end);
                return TextEquals(Convert.ToString(ComAccess(candidate, StringDecoder.KY())), needle) ? candidate : range;
            }
            catch
            {
                return range;
            }
        }

        /// <summary>
        /// Searches from the content start without any cache and counts hits until it reaches the
        /// wanted one. A table hit counts each cell match separately, or as one hit when the table
        /// cannot be scanned. Any COM failure or missing hit returns null.
        /// </summary>
        private object FindOccurrenceLinear(object content, string needle, int occurrence, int maxChecks)
        {
            if (content == null || string.IsNullOrWhiteSpace(needle) || occurrence < 0)
                return null;

            int contentStart, contentEnd;
            try
            {
                contentStart = Convert.ToInt32(ComAccess(content, StringDecoder.kB()));
                contentEnd = Convert.ToInt32(ComAccess(content, StringDecoder.kb()));
            }
            catch
            {
                return null;
            }

            int start = contentStart;
            int seen = 0;
            int attempts = 0;
            // maxChecks is clamped to 1..5000 and limits how many find rounds run.
            int limit = Math.Max(1, Math.Min(5000, maxChecks));

            while (start < contentEnd && attempts < limit)
            {
                object probe;
                try
                {
                    probe = ComAccess(content, StringDecoder.kP());
                    ComAssign(probe, StringDecoder.kB(), start);
                    ComAssign(probe, StringDecoder.kb(), contentEnd);
                }
                catch
                {
                    return null;
                }

                object find = ComAccess(probe, StringDecoder.kp());
                ConfigureFind(find, needle);
                bool found;
                try
                {
                    found = Convert.ToBoolean(ComInvoke(find, StringDecoder.kQ()));
                }
                catch
                {
                    return null;
                }
                if (!found)
                    return null;

                if (IsInTable(probe))
                {
                    List<MatchRange> cellMatches = FindMatchesInTable(probe, needle);
                    if (cellMatches != null)
                    {
                        // Example: occurrence 3 with seen 2 and four cell matches picks
                        // cellMatches[1].
                        if (seen + cellMatches.Count > occurrence)
                        {
                            MatchRange match = cellMatches[occurrence - seen];
                            try
                            {
                                object document = ComAccess(_application, StringDecoder.KX());
                                return ComInvoke(document, StringDecoder.kD(), match.Start, match.End);
                            }
                            catch
                            {
                                return null;
                            }
                        }
                        seen += cellMatches.Count;
                    }
                    else
                    {
                        if (seen == occurrence)
                            return probe;
                        seen++;
                    }
                    attempts++;
                    int tableEnd = GetTableEnd(probe);
                    // The search resumes past the table, or one position further on when its end
                    // could not be read.
                    start = tableEnd > start ? tableEnd + 1 : start + 1;
                }
                else
                {
                    if (seen == occurrence)
                        return probe;
                    seen++;
                    attempts++;
                    int hitEnd = Convert.ToInt32(ComAccess(probe, StringDecoder.kb()));
                    start = hitEnd > start ? hitEnd : start + 1;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds every hit of needle inside the window, up to 100, and keeps the one whose start is
        /// nearest preferred. Ties keep the earlier hit because the comparison is strict. It
        /// returns a fresh range over the best hit, or null.
        /// </summary>
        private object FindBestMatchingRange(object searchWindow, string needle, int preferred)
        {
            if (searchWindow == null || string.IsNullOrWhiteSpace(needle))
                return null;

            int windowStart, windowEnd;
            try
            {
                windowStart = Convert.ToInt32(ComAccess(searchWindow, StringDecoder.kB()));
                windowEnd = Convert.ToInt32(ComAccess(searchWindow, StringDecoder.kb()));
            }
            catch
            {
                return null;
            }

            MatchRange best = null;
            int bestDistance = int.MaxValue;
            int start = windowStart;
            int hits = 0;
            HashSet<int> visitedTables = null;

            while (start < windowEnd && hits < 100)
            {
                object probe;
                try
                {
                    probe = ComAccess(searchWindow, StringDecoder.kP());
                    ComAssign(probe, StringDecoder.kB(), start);
                    ComAssign(probe, StringDecoder.kb(), windowEnd);
                }
                catch
                {
                    break;
                }

                object find = ComAccess(probe, StringDecoder.kp());
                ConfigureFind(find, needle);
                bool found;
                try
                {
                    found = Convert.ToBoolean(ComInvoke(find, StringDecoder.kQ()));
                }
                catch
                {
                    break;
                }
                if (!found)
                    break;

                hits++;
                if (IsInTable(probe))
                {
                    if (visitedTables == null)
                        visitedTables = new HashSet<int>();

                    int tableStart, tableEnd;
                    try
                    {
                        object table = ComInvoke(ComAccess(probe, StringDecoder.kz()), StringDecoder.ka(), 1);
                        object tableRange = ComAccess(table, StringDecoder.kD());
                        tableStart = Convert.ToInt32(ComAccess(tableRange, StringDecoder.kB()));
                        tableEnd = Convert.ToInt32(ComAccess(tableRange, StringDecoder.kb()));
                    }
                    catch
                    {
                        break;
                    }

                    // Tables are keyed by their start. Reaching an already visited table ends the
                    // whole search instead of looping over the same cells.
                    if (!visitedTables.Add(tableStart))
                        break;

                    List<MatchRange> cellMatches = FindMatchesInTable(probe, needle);
                    if (cellMatches != null)
                    {
                        foreach (MatchRange candidate in cellMatches)
                        {
                            int distance = Math.Abs(candidate.Start - preferred);
                            if (distance < bestDistance)
                            {
                                bestDistance = distance;
                                best = candidate;
                            }
                        }
                    }
                    // The search resumes after the table end, but always at least one position
                    // past the current start.
                    start = Math.Max(start + 1, tableEnd + 1);
                }
                else
                {
                    int hitStart = Convert.ToInt32(ComAccess(probe, StringDecoder.kB()));
                    int hitEnd = Convert.ToInt32(ComAccess(probe, StringDecoder.kb()));
                    int distance = Math.Abs(hitStart - preferred);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = new MatchRange { Start = hitStart, End = hitEnd };
                    }
                    start = hitEnd > start ? hitEnd : start + 1;
                }
            }

            if (best == null)
                return null;

            try
            {
                object document = ComAccess(_application, StringDecoder.KX());
                return ComInvoke(document, StringDecoder.kD(), best.Start, best.End);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists every case-insensitive, non-overlapping occurrence of needle in the cells of the
        /// range's first table, as document positions. Tables with no cells or more than 600 cells
        /// return null, and so does a scan with no matches. Every outcome is logged with its cell
        /// count and elapsed time.
        /// </summary>
        private List<MatchRange> FindMatchesInTable(object range, string needle)
        {
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                object table = ComInvoke(ComAccess(range, StringDecoder.kz()), StringDecoder.ka(), 1);
                if (table == null)
                    return null;

                object cells = ComAccess(ComInvoke(table, StringDecoder.kD()), StringDecoder.LA());
                int cellCount = Convert.ToInt32(ComAccess(cells, StringDecoder.kA()));
                if (cellCount <= 0 || cellCount > 600)
                {
                    LogTableScan(cellCount, 0, watch.ElapsedMilliseconds);
                    return null;
                }

                object document = ComAccess(_application, StringDecoder.KX());
                var matches = new List<MatchRange>(Math.Min(cellCount, 128));
                for (int i = 1; i <= cellCount; i++)
                {
                    object cell;
                    try { cell = ComInvoke(cells, StringDecoder.ka(), i); }
                    catch { continue; }

                    object cellRange;
                    try { cellRange = ComAccess(cell, StringDecoder.kD()); }
                    catch { continue; }

                    string cellText;
                    int cellStart;
                    try
                    {
                        cellText = Convert.ToString(ComAccess(cellRange, StringDecoder.KY())) ?? string.Empty;
                        cellStart = Convert.ToInt32(ComAccess(cellRange, StringDecoder.kB()));
                    }
                    catch { continue; }

                    int from = 0;
                    while (from < cellText.Length)
                    {
                        // Case is ignored here to match the ignore-case comparison in TextEquals
                        // that verifies each hit.
                        int index = cellText.IndexOf(needle, from, StringComparison.OrdinalIgnoreCase);
                        if (index < 0)
                            break;

                        // The position assumes offsets in the cell text line up with document
                        // positions from the cell start. Example: cell start 400 with needle at
                        // index 3 gives 403..(403 + needle length).
                        int hitStart = cellStart + index;
                        int hitEnd = hitStart + Math.Max(1, needle.Length);
                        bool verified = false;
                        try
                        {
                            object candidate = ComInvoke(document, StringDecoder.kD(), hitStart, hitEnd);
                            verified = TextEquals(Convert.ToString(ComAccess(candidate, StringDecoder.KY())), needle);
                        }
                        catch
                        {
                        }

                        if (verified)
                        {
                            matches.Add(new MatchRange { Start = hitStart, End = hitEnd });
                        }
                        else
                        {
                            // When read-back does not confirm the hit, a span at the cell start is
                            // recorded instead and the rest of this cell is skipped.
                            matches.Add(new MatchRange { Start = cellStart, End = cellStart + Math.Max(1, needle.Length) });
                            break;
                        }
                        from = index + Math.Max(1, needle.Length);
                    }
                }

                LogTableScan(cellCount, matches.Count, watch.ElapsedMilliseconds);
                // An empty result becomes null, which callers treat as a table they cannot scan
                // cell by cell.
                return matches.Count > 0 ? matches : null;
            }
            catch
            {
                LogTableScan(-1, 0, watch.ElapsedMilliseconds);
                return null;
            }
        }

        /// <summary>
        /// Returns the end position of the range's first table, or -1 on any failure.
        /// </summary>
        private static int GetTableEnd(object range)
        {
            try
            {
                object table = ComInvoke(ComAccess(range, StringDecoder.kz()), StringDecoder.ka(), 1);
                object tableRange = ComAccess(table, StringDecoder.kD());
                return Convert.ToInt32(ComAccess(tableRange, StringDecoder.kb()));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Appends cell count, match count and elapsed milliseconds to the shared log file. A cell
        /// count of -1 marks a failed scan.
        /// </summary>
        private static void LogTableScan(int cellCount, int matchCount, long elapsedMs)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.ec());
                Directory.CreateDirectory(folder);
                string line = string.Format(StringDecoder.La(),
                    DateTime.Now.ToString(StringDecoder.Gi()),
                    cellCount,
                    matchCount,
                    elapsedMs,
                    Environment.NewLine);
                File.AppendAllText(Path.Combine(folder, StringDecoder.GJ()), line);
            }
            catch { }
        }

        /// <summary>
        /// Compares two strings ignoring case after trimming spaces, CR, LF and '\a' from both
        /// ends. Null counts as empty, so "[12]\r" equals "[12]". Tabs and inner characters are not
        /// trimmed.
        /// </summary>
        private static bool TextEquals(string left, string right)
        {
            char[] trimChars = { ' ', '\r', '\n', '\a' };
            string a = (left ?? string.Empty).Trim(trimChars);
            string b = (right ?? string.Empty).Trim(trimChars);
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a property by name through reflection's late binding. A null target throws
        /// InvalidOperationException, so chained reads fail at the first null link.
        /// </summary>
        private static object ComAccess(object target, string name)
        {
            if (target == null)
                throw new InvalidOperationException(StringDecoder.LB());
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }

        /// <summary>
        /// Sets a property by name through late binding.
        /// </summary>
        private static void ComAssign(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new object[] { value });
        }

        /// <summary>
        /// Calls a method by name through late binding, passing args as given. A null target throws
        /// the same InvalidOperationException as ComAccess.
        /// </summary>
        private static object ComInvoke(object target, string name, params object[] args)
        {
            if (target == null)
                throw new InvalidOperationException(StringDecoder.LB());
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
        }

        /// <summary>
        /// Orders layout records by cell start only; order among equal starts is not fixed.
        /// </summary>
        private static int CompareByKey(KeyValuePair<int, int> left, KeyValuePair<int, int> right)
        {
            return left.Key.CompareTo(right.Key);
        }

        /// <summary>
        /// A hit as document positions, with End exclusive.
        /// </summary>
        private sealed class MatchRange
        {
            internal int Start;
            internal int End;
        }

        /// <summary>
        /// The resumable scan for one needle, reused across FindOccurrenceCore calls until the
        /// content end changes or the cache is cleared.
        /// </summary>
        private sealed class SearchState
        {
            /// <summary>
            /// The position where the next find round starts.
            /// </summary>
            internal int nextStart;
            /// <summary>
            /// The content end when the state was created; it also serves as the validity check.
            /// </summary>
            internal int limit;
            /// <summary>
            /// Set once no further hits can be found, so later calls use only the cached Matches.
            /// </summary>
            internal bool exhausted;
            /// <summary>
            /// Set past the end of the last consumed table; zero means no bound.
            /// </summary>
            internal int minStart;
            /// <summary>
            /// Counts consecutive rounds that landed before minStart, and resets after each table.
            /// </summary>
            internal int attempts;
            /// <summary>
            /// Hits in scan order; the index into this list is the occurrence number.
            /// </summary>
            internal readonly List<MatchRange> Matches = new List<MatchRange>();
        }
    }
}
