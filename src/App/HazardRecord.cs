/*
 * Holds one hazard record built by HazardCatalog.CreateRecord; its three readonly link lists start
 * empty and are filled in place.
 */
using System.Collections.Generic;

namespace App
{
    internal sealed class HazardRecord
    {
        public string Code;
        public string Name;
        public string Category;
        public string Summary;
        public bool IsFlagged;
        public readonly List<HazardLink> Causes = new List<HazardLink>();
        public readonly List<HazardLink> Precautions = new List<HazardLink>();
        public readonly List<HazardLink> Responses = new List<HazardLink>();
    }
}
