/*
 * Pairs a standard reference found in text with the lookup results for it and derives a status
 * label and suggested replacement text. StatusLabel checks, in order: a found name candidate, a
 * name mismatch, a missing record, and then the record's status. ReplacementText prefers the name
 * candidate's record and its suggested code, falling back to the record's own code when the name
 * led to it.
 */
namespace Fenlenix.OfficeNative
{
    internal sealed class StandardMention
    {
        public string Raw;
        public string Code;
        public string Name;
        public int Start;
        public int Length;
        public int Occurrence;
    }

    internal sealed class InspectionResult
    {
        public StandardMention Mention;
        public StandardRecord Record;
        public StandardRecord NameCandidate;
        public bool NameMismatch;
        /// <summary>
        /// A found name candidate outranks a name mismatch, and both outrank the record's status.
        /// </summary>
        public string StatusLabel
        {
            get
            {
                if (NameCandidate != null && NameCandidate.Found)
                {
                    return "标准号疑似错误";
                }
                if (NameMismatch)
                {
                    return "名称不符";
                }
                if (Record == null || !Record.Found)
                {
                    return "未收录";
                }
                switch (Record.Status)
                {
                    case "current": return "现行";
                    case "abolished": return "废止";
                    case "pending": return "即将实施";
                    case "postponed": return "暂不实施";
                    default:
                        return string.IsNullOrWhiteSpace(Record.Status) ? "未知" : Record.Status;
                }
            }
        }
        public string ReplacementText
        {
            get
            {
                // When NameCandidate is found it is the target, and its own code is used if it has
                // no suggestion.
                StandardRecord target = NameCandidate != null && NameCandidate.Found ? NameCandidate : Record;
                if (target == null)
                {
                    return string.Empty;
                }
                string code = target.SuggestedCode;
                string name = target.SuggestedName;
                if (NameCandidate != null && NameCandidate.Found && string.IsNullOrWhiteSpace(code))
                {
                    code = target.Code;
                    name = target.Name;
                }
                if (NameMismatch && string.IsNullOrWhiteSpace(code))
                {
                    code = target.Code;
                    name = target.Name;
                }
                if (string.IsNullOrWhiteSpace(code))
                {
                    return string.Empty;
                }
                // For a name "N" and a code "C", this gives 《N》（C）; with no name it gives just the
                // code. An empty result means there is nothing to suggest.
                return string.IsNullOrWhiteSpace(name) ? code : "《" + name + "》（" + code + "）";
            }
        }
    }
}
