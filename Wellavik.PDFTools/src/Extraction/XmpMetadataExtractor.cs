/*
 * Loads the PDF and resolves the catalog's /Metadata stream. It decodes the stream's filters up to
 * 16 MiB and returns the bytes as UTF-8 text. A failed load, a missing stream or a listed decoding
 * failure each yield null.
 */
using System;
using System.IO;
using System.Text;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Extraction;

/// <summary>Liest das XMP-Paket (/Metadata des Katalogs) eines PDF als Text; ohne Paket oder bei unlesbarer Datei
/// null.</summary>
public static class XmpMetadataExtractor
{
    private const long MaxPacketBytes = 16L * 1024 * 1024;

    public static string? Extract(ReadOnlyMemory<byte> pdf)
    {
        PdfLoadResult result = PdfDocument.Load(pdf);
        // Repaired files are rejected like unreadable ones.
        if (result.Status != PdfLoadStatus.Success || result.Document is null)
        {
            return null;
        }
        var resolver = result.Document.Resolver;
        if (resolver.Resolve<PdfStream>(result.Document.Catalog["Metadata"]) is not PdfStream stream)
        {
            return null;
        }
        try
        {
            // Only InvalidDataException and NotSupportedException become null; other exceptions
            // from decoding propagate.
            byte[] data = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxPacketBytes);
            // The packet is read as UTF-8 as it stands; a leading byte-order mark stays in the
            // string.
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return null;
        }
    }
}
