using System;
using System.Collections.Concurrent;
using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters
{
    /// <summary>
    /// A PDF stream filter (PDF 32000-1:2008, 7.4): decodes encoded stream bytes using the
    /// optional /DecodeParms dictionary supplied by the caller.
    /// </summary>
    public interface IPdfFilter
    {
        /// <summary>The canonical filter name, e.g. "FlateDecode".</summary>
        string Name { get; }

        /// <summary>
        /// Decodes <paramref name="data"/> and returns the decoded bytes. <paramref name="parameters"/>
        /// is the stream's /DecodeParms dictionary for this filter, or null when none was supplied.
        /// <paramref name="maxDecodedBytes"/> is the shared decompression budget.
        /// </summary>
        byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary parameters, long maxDecodedBytes);
    }
}
