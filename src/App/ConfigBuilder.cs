using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Localization;

namespace App
{
    /// <summary>
    /// Renders a looked-up entry, or its resolved description, for the clipboard: HTML and plain
    /// text of the same sections LookupPanel shows.
    /// </summary>
    internal static class ConfigBuilder
    {
        internal static string RenderHtml(Dictionary<string, object> resolved)
        {
            return RenderSectioned(resolved, true);
        }

        internal static string RenderText(Dictionary<string, object> resolved)
        {
            return RenderFlat(resolved, true);
        }

        /// <summary>
        /// Rich HTML gives each section a heading and a table; otherwise it is the plain text kept
        /// as it is.
        /// </summary>
        internal static string RenderSectioned(Dictionary<string, object> detail, bool rich)
        {
            if (!rich)
            {
                return "<pre>" + WebUtility.HtmlEncode(RenderFlat(detail, false)) + "</pre>";
            }
            StringBuilder html = new StringBuilder();
            string title = GetTitle(detail);
            if (title.Length > 0)
            {
                html.Append("<h2>" + WebUtility.HtmlEncode(title) + "</h2>");
            }
            foreach (KeyValuePair<string, List<KeyValuePair<string, string>>> section in CollectSections(detail))
            {
                if (section.Key.Length > 0)
                {
                    html.Append("<h3>" + WebUtility.HtmlEncode(section.Key) + "</h3>");
                }
                html.Append("<table>");
                foreach (KeyValuePair<string, string> item in section.Value)
                {
                    html.Append("<tr><td><b>" + WebUtility.HtmlEncode(item.Key) + "</b></td><td>" + WebUtility.HtmlEncode(item.Value) + "</td></tr>");
                }
                html.Append("</table>");
            }
            return html.ToString();
        }

        /// <summary>
        /// The plain text is the same for both kinds of copy; an entry with nothing to show gives an
        /// empty string.
        /// </summary>
        internal static string RenderFlat(Dictionary<string, object> detail, bool rich)
        {
            List<string> lines = new List<string>();
            string title = GetTitle(detail);
            if (title.Length > 0)
            {
                lines.Add(title);
            }
            foreach (KeyValuePair<string, List<KeyValuePair<string, string>>> section in CollectSections(detail))
            {
                if (lines.Count > 0)
                {
                    lines.Add(string.Empty);
                }
                if (section.Key.Length > 0)
                {
                    lines.Add(section.Key);
                }
                lines.AddRange(section.Value.Select(item => item.Key.Length > 0 ? item.Key + ": " + item.Value : item.Value));
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Builds the CF_HTML clipboard payload: a header whose offsets count UTF-8 bytes from the
        /// start of the payload, then the markup between the fragment comments.
        /// </summary>
        internal static string WrapWithLengthHeader(string html)
        {
            const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            const string Prefix = "<html><body><!--StartFragment-->";
            const string Suffix = "<!--EndFragment--></body></html>";
            int startHtml = string.Format(CultureInfo.InvariantCulture, Header, 0, 0, 0, 0).Length;
            int startFragment = startHtml + Encoding.UTF8.GetByteCount(Prefix);
            int endFragment = startFragment + Encoding.UTF8.GetByteCount(html ?? string.Empty);
            int endHtml = endFragment + Encoding.UTF8.GetByteCount(Suffix);
            return string.Format(CultureInfo.InvariantCulture, Header, startHtml, endHtml, startFragment, endFragment) + Prefix + html + Suffix;
        }

        private static string GetTitle(Dictionary<string, object> detail)
        {
            string title = LookupPanel.GetStringValue(detail, StringDecoder.jL());
            return title.Length > 0 ? title : LookupPanel.GetStringValue(detail, StringDecoder.GetString301());
        }

        /// <summary>
        /// Sections in the order LookupPanel draws them: topics, the groups, the execution types,
        /// then the resolved methods. Empty sections are left out.
        /// </summary>
        private static List<KeyValuePair<string, List<KeyValuePair<string, string>>>> CollectSections(Dictionary<string, object> detail)
        {
            List<KeyValuePair<string, List<KeyValuePair<string, string>>>> sections = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
            sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(StringDecoder.jM(),
                LookupPanel.SplitDelimited(LookupPanel.GetStringValue(detail, StringDecoder.jl())).Select(topic => new KeyValuePair<string, string>(StringDecoder.GetString254(), topic)).ToList()));
            foreach (Dictionary<string, object> group in LookupPanel.GetObjectList(detail, StringDecoder.jm()))
            {
                sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(LookupPanel.GetStringValue(group, StringDecoder.jO()), GetItems(group, StringDecoder.jN())));
            }
            object types;
            List<string> executionTypes = detail != null && detail.TryGetValue(StringDecoder.jo(), out types) && types is object[]
                ? ((object[])types).Where(value => value != null).Select(value => Convert.ToString(value)).ToList() : new List<string>();
            int count;
            // A positive count from the entry is used as given, as LookupPanel does.
            if (!int.TryParse(LookupPanel.GetStringValue(detail, StringDecoder.jP()), NumberStyles.Any, CultureInfo.InvariantCulture, out count) || count <= 0)
            {
                count = executionTypes.Count;
            }
            sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(StringDecoder.jp() + count.ToString(CultureInfo.InvariantCulture) + StringDecoder.GetString136(),
                executionTypes.Select(value => new KeyValuePair<string, string>(StringDecoder.GetString254(), StringDecoder.jQ() + value)).ToList()));
            sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(string.Empty, GetItems(detail, StringDecoder.FG())));
            return sections.Where(section => section.Value.Count > 0).ToList();
        }

        private static List<KeyValuePair<string, string>> GetItems(Dictionary<string, object> source, string key)
        {
            return LookupPanel.GetObjectList(source, key).Select(item => new KeyValuePair<string, string>(LookupPanel.GetStringValue(item, StringDecoder.jn()),
                string.Join(StringDecoder.GetString32(), LookupPanel.SplitDelimited(LookupPanel.GetStringValue(item, StringDecoder.eQ())).ToArray()))).ToList();
        }
    }
}
