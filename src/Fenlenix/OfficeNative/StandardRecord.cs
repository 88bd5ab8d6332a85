/*
 * Result of looking up one standard code. SuggestedCode and SuggestedName prefer the replacing
 * standard over the latest version whenever a replacement value is set.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace Fenlenix.OfficeNative
{
    internal sealed class StandardRecord
    {
        public string RequestedCode;
        public bool Found;
        public string Code;
        public string Name;
        public string Status;
        public string ApprovalDept;
        public string ApprovalDate;
        public string ImplementDate;
        public string LatestCode;
        public string LatestName;
        public string ReplacedByCode;
        public string ReplacedByName;
        public bool MatchedVariant;
        public bool Replaced;
        public bool InferredOlder;
        /// <summary>
        /// Code and name fall back independently, so if only one replacement field is filled, the
        /// suggested code and name can come from different standards.
        /// </summary>
        public string SuggestedCode { get { return string.IsNullOrWhiteSpace(ReplacedByCode) ? LatestCode : ReplacedByCode; } }
        public string SuggestedName { get { return string.IsNullOrWhiteSpace(ReplacedByName) ? LatestName : ReplacedByName; } }
    }
}
