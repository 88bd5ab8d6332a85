/*
 * Holds one cause, precaution or response link; ReadLinks creates one only when Code is non-empty.
 */
namespace App
{
    internal sealed class HazardLink
    {
        public string Code;
        public string Title;
        public string Level;
        public string Reference;
    }
}
