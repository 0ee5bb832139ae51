/*
 * Cross-reference entry kinds: free, stored at a file offset, or held compressed inside an object
 * stream.
 */
using System.Diagnostics.CodeAnalysis;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Security;

namespace AlnoTo.Pdf.Structure
{
    public enum XRefEntryType
    {
        Free,
        Normal,
        Compressed
    }
}
