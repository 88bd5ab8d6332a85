/*
 * Mutable data holder with no logic; Position defaults to -1, other numbers start at zero and
 * strings at null.
 */
namespace App
{
    internal sealed class QueryOptions
    {
        public string Id;
        public string Label;
        public string Kind;
        public string Detail;
        public string[] Row;
        public string PlainText;
        public string MatchText;
        public int Position = -1;
        public int MatchLength;
        public int Occurrence;
    }
}
