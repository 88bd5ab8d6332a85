/*
 * Holds one hazard's text fields; only CollectEntriesByMask fills LocalNote.
 */
namespace App
{
    internal sealed class HazardEntry
    {
        public string Code;
        public string Name;
        public string Category;
        public string Summary;
        public string LocalNote;
    }
}
