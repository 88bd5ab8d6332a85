// Stands in for Word's object model as the add-in reaches it late-bound (Type.InvokeMember): one
// application with one document, whose text is read from a UTF-8 text file. Members carry the
// placeholder names the add-in asks for (each StringDecoder call returns its own name, so the
// add-in asks for "KX" where it calls StringDecoder.KX()); the comments say what the add-in uses
// each one for. Every answer is computed on the document's text. Paragraph marks are '\r' and
// positions are offsets into the text; a text file has no tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace WordHost
{
    public sealed class WordApplication
    {
        public WordApplication(string path)
        {
            KX = new Document(this, path);
            Fr = new Window(this);
            kX = new Selection(KX);
            ki = new UndoRecord();
        }

        /// <summary>Raised when the text or the selection changes, or a range is to be shown.</summary>
        public event EventHandler Changed;

        /// <summary>The document.</summary>
        public Document KX { get; }

        /// <summary>The active window.</summary>
        public Window Fr { get; }

        /// <summary>The selection.</summary>
        public Selection kX { get; }

        /// <summary>The undo record that groups edits into one undo step.</summary>
        public UndoRecord ki { get; }

        /// <summary>Redraws the screen.</summary>
        public void kw() => OnChanged();

        internal void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
    }

    public sealed class Document
    {
        internal readonly WordApplication App;

        internal Document(WordApplication app, string path)
        {
            App = app;
            Ky = path;
            Text = File.ReadAllText(path).Replace("\r\n", "\r").Replace('\n', '\r');
        }

        public string Text { get; private set; }

        /// <summary>The path of the document's file.</summary>
        public string Ky { get; }

        /// <summary>The whole content as a range.</summary>
        public Range Kx => new Range(this, 0, Text.Length);

        /// <summary>The tables' cells: a text file has none.</summary>
        public Items Kz => new Items();

        /// <summary>The range from start to end.</summary>
        public Range kD(int start, int end) => new Range(this, start, end);

        internal void Replace(int start, int end, string text)
        {
            App.ki.Record(Text);
            Text = Text.Substring(0, start) + text + Text.Substring(end);
            App.OnChanged();
        }
    }

    public class Range
    {
        internal readonly Document Doc;
        private int start;
        private int end;

        internal Range(Document doc, int start, int end)
        {
            Doc = doc;
            kB = start;
            kb = end;
        }

        /// <summary>Start, kept within the text.</summary>
        public int kB { get { return start; } set { start = Math.Max(0, Math.Min(value, Doc.Text.Length)); } }

        /// <summary>End, kept within the text.</summary>
        public int kb { get { return end; } set { end = Math.Max(0, Math.Min(value, Doc.Text.Length)); } }

        /// <summary>The text of the range; setting it replaces that text.</summary>
        public string KY
        {
            get { return Doc.Text.Substring(kB, Math.Max(0, kb - kB)); }
            set { Doc.Replace(kB, Math.Max(kB, kb), value); kb = kB + value.Length; }
        }

        /// <summary>A copy of the range, to search with.</summary>
        public Range kP => new Range(Doc, kB, kb);

        /// <summary>A search over the range.</summary>
        public Find kp => new Find(this);

        /// <summary>The paragraphs the range touches.</summary>
        public Items ko
        {
            get
            {
                string text = Doc.Text;
                var paragraphs = new List<object>();
                int from = kB;
                do
                {
                    int first = from == 0 ? 0 : text.LastIndexOf('\r', from - 1) + 1;
                    int mark = text.IndexOf('\r', from);
                    from = mark < 0 ? text.Length : mark + 1;
                    paragraphs.Add(new Paragraph(new Range(Doc, first, from)));
                }
                while (from < kb);
                return new Items(paragraphs.ToArray());
            }
        }

        /// <summary>The tables in the range: a text file has none.</summary>
        public Items kz => new Items();

        /// <summary>What the add-in asks here (12) is whether the range lies in a table: never in a text file.</summary>
        [IndexerName("kZ")]
        public bool this[int what] => false;

        /// <summary>Inserts the text after the range and extends the range over it.</summary>
        public void kL(string text)
        {
            Doc.Replace(kb, kb, text);
            kb += text.Length;
        }

        /// <summary>Selects the range.</summary>
        public void kY() => Doc.App.kX.kx(kB, kb);

        internal virtual int SearchFrom => kB;

        internal virtual int SearchTo => kb;

        internal virtual void MoveTo(int start, int end)
        {
            kB = start;
            kb = end;
        }
    }

    public sealed class Selection : Range
    {
        internal Selection(Document doc) : base(doc, 0, 0)
        {
        }

        /// <summary>The selected range.</summary>
        public Range kD => new Range(Doc, kB, kb);

        /// <summary>Selects from start to end.</summary>
        public void kx(int start, int end) => MoveTo(start, end);

        /// <summary>Moves to the start of the document (6, the only unit the add-in asks for).</summary>
        public void ky(int unit)
        {
            if (unit != 6)
                throw new NotSupportedException();
            MoveTo(0, 0);
        }

        // A search from the selection goes on after it, to the end of the document.
        internal override int SearchFrom => kb;

        internal override int SearchTo => Doc.Text.Length;

        internal override void MoveTo(int start, int end)
        {
            base.MoveTo(start, end);
            Doc.App.OnChanged();
        }
    }

    /// <summary>
    /// A plain search for KY, ignoring case (what the add-in asks for by setting every match
    /// option false). A hit moves its range (or the selection) onto the found text.
    /// </summary>
    public sealed class Find
    {
        private readonly Range range;

        internal Find(Range range)
        {
            this.range = range;
        }

        public string KY { get; set; }

        // The direction, wrap and match options the add-in sets.
        public bool kR { get; set; }
        public int kr { get; set; }
        public bool kS { get; set; }
        public bool ks { get; set; }
        public bool kT { get; set; }
        public bool kt { get; set; }
        public bool kU { get; set; }
        public bool ku { get; set; }
        public bool kV { get; set; }
        public bool kv { get; set; }

        /// <summary>Clears formatting to look for: plain text has none.</summary>
        public void kq()
        {
        }

        /// <summary>Searches and reports whether the text was found.</summary>
        public bool kQ()
        {
            int from = range.SearchFrom;
            int at = range.Doc.Text.IndexOf(KY, from, Math.Max(0, range.SearchTo - from), StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                return false;
            range.MoveTo(at, at + KY.Length);
            return true;
        }
    }

    public sealed class Paragraph
    {
        internal Paragraph(Range range)
        {
            kD = range;
        }

        /// <summary>The paragraph's range, its mark included.</summary>
        public Range kD { get; }
    }

    public sealed class Items
    {
        private readonly object[] items;

        internal Items(params object[] items)
        {
            this.items = items;
        }

        /// <summary>The count.</summary>
        public int kA => items.Length;

        /// <summary>The item at index, counted from 1.</summary>
        public object ka(int index) => items[index - 1];
    }

    public sealed class Window
    {
        private readonly WordApplication app;

        internal Window(WordApplication app)
        {
            this.app = app;
        }

        /// <summary>
        /// Scrolls the range into view. The host's text box can only scroll to its selection,
        /// which the add-in has just moved onto the range.
        /// </summary>
        public void kW(Range range, bool start) => app.OnChanged();
    }

    public sealed class UndoRecord
    {
        private string name;
        private bool used;

        /// <summary>One entry per undo step: its name (null for an edit outside a record) and the text before it.</summary>
        public readonly List<KeyValuePair<string, string>> Steps = new List<KeyValuePair<string, string>>();

        /// <summary>Starts a record: the edits until kK make one undo step named name.</summary>
        public void kJ(string name)
        {
            this.name = name;
            used = false;
        }

        /// <summary>Ends the record.</summary>
        public void kK() => name = null;

        internal void Record(string textBefore)
        {
            if (name == null || !used)
                Steps.Add(new KeyValuePair<string, string>(name, textBefore));
            used = true;
        }
    }
}
