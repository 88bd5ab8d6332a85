/*
 * Drives a running Word application through late-bound COM calls made by reflection, so no Word
 * interop types are needed at compile time. ReadText returns the active document's full text.
 * Locate and ReplaceOne share FindOccurrence to turn a StandardMention into a Word range, then
 * select that range and bring Word to the front. The mention's cached offset is tried first, and a
 * counted text search is the fallback. Each call re-reads ActiveDocument, so the results follow
 * whichever document is active at that moment.
 */
using System;
using System.Reflection;

namespace Fenlenix.OfficeNative
{
    internal sealed class WordDocumentService
    {
        /// <summary>
        /// The Word Application COM object that every lookup starts from, as supplied by the
        /// caller.
        /// </summary>
        private readonly object _application;

        internal WordDocumentService(object application)
        {
            _application = application;
        }

        internal string ReadText()
        {
            object document = GetProperty(_application, "ActiveDocument");
            object content = GetProperty(document, "Content");
            return Convert.ToString(GetProperty(content, "Text")) ?? string.Empty;
        }

        /// <summary>
        /// Returns false when the mention's text can no longer be found, and leaves the selection
        /// unchanged in that case.
        /// </summary>
        internal bool Locate(StandardMention mention)
        {
            object range = FindOccurrence(mention);
            if (range == null)
            {
                return false;
            }

            Invoke(range, "Select");
            Invoke(_application, "Activate");
            return true;
        }

        internal bool ReplaceOne(StandardMention mention, string replacement)
        {
            object range = FindOccurrence(mention);
            if (range == null)
            {
                return false;
            }

            // The undo record makes the edit undo as one step. Replacement still proceeds without
            // it when UndoRecord or StartCustomRecord fails.
            object undoRecord = null;
            try
            {
                undoRecord = GetProperty(_application, "UndoRecord");
                Invoke(undoRecord, "StartCustomRecord", "示例标准：仅替换当前一条");
            }
            catch
            {
                undoRecord = null;
            }

            try
            {
                SetProperty(range, "Text", replacement);
                Invoke(range, "Select");
                Invoke(_application, "Activate");
                return true;
            }
            finally
            {
                if (undoRecord != null)
                {
                    try { Invoke(undoRecord, "EndCustomRecord"); } catch { }
                }
            }
        }

        private object FindOccurrence(StandardMention mention)
        {
            object document = GetProperty(_application, "ActiveDocument");
            object content = GetProperty(document, "Content");
            int documentStart = Convert.ToInt32(GetProperty(content, "Start"));
            int documentEnd = Convert.ToInt32(GetProperty(content, "End"));
            // Offsets are relative to the content start. For example, content at 0 with Start 10
            // and Length 5 gives the range 10..15. A Length of 0 still gives one character
            // (10..11), and end is clamped to the document end.
            int start = documentStart + Math.Max(0, mention.Start);
            int end = Math.Min(documentEnd, start + Math.Max(1, mention.Length));

            try
            {
                object candidate = Invoke(document, "Range", start, end);
                // The cached range is used only if its text still matches Raw. Otherwise control
                // drops to the search below.
                if (SameText(Convert.ToString(GetProperty(candidate, "Text")), mention.Raw))
                {
                    return candidate;
                }
            }
            catch
            {
                // A COM implementation may reject the cached offset after an edit.
                // Falling back to an equality-checked search keeps replacement exact.
            }

            // The search counts matches of Raw from the document start and returns the one whose
            // zero-based index equals mention.Occurrence. Any COM failure returns null.
            int searchStart = documentStart;
            int occurrenceIndex = 0;
            while (searchStart < documentEnd)
            {
                object range;
                try
                {
                    range = GetProperty(content, "Duplicate");
                    SetProperty(range, "Start", searchStart);
                    SetProperty(range, "End", documentEnd);
                }
                catch
                {
                    return null;
                }

                object find = GetProperty(range, "Find");
                try { Invoke(find, "ClearFormatting"); } catch { }
                SetProperty(find, "Text", mention.Raw);
                SetProperty(find, "Forward", true);
                // A Wrap value of 0 stops each search at the range end instead of wrapping back to
                // the start.
                SetProperty(find, "Wrap", 0);
                SetProperty(find, "Format", false);
                bool found;
                try { found = Convert.ToBoolean(Invoke(find, "Execute")); }
                catch { return null; }
                if (!found)
                {
                    return null;
                }

                if (occurrenceIndex == mention.Occurrence)
                {
                    return range;
                }

                occurrenceIndex++;
                int foundEnd = Convert.ToInt32(GetProperty(range, "End"));
                // After a successful Execute the range covers the match. The next search starts at
                // its end, or one past searchStart if End did not move, so the loop always
                // advances.
                searchStart = foundEnd > searchStart ? foundEnd : searchStart + 1;
            }

            return null;
        }

        private static bool SameText(string left, string right)
        {
            // Both sides are trimmed of spaces, line breaks and the bell character, then compared
            // case-insensitively with ordinal rules.
            string normalizedLeft = (left ?? string.Empty).Trim(' ', '\r', '\n', '\u0007');
            string normalizedRight = (right ?? string.Empty).Trim(' ', '\r', '\n', '\u0007');
            return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
        }

        private static object GetProperty(object target, string name)
        {
            if (target == null)
            {
                throw new InvalidOperationException("Word 文档对象不可用");
            }

            // Throws instead of dereferencing a null target. SetProperty has no such check.
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }

        private static void SetProperty(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
        }

        private static object Invoke(object target, string name, params object[] values)
        {
            if (target == null)
            {
                throw new InvalidOperationException("Word 文档对象不可用");
            }

            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, values);
        }
    }
}
