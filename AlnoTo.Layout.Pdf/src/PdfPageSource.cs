namespace AlnoTo.Layout.Pdf;

using AlnoTo.Pdf;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

/// <summary>
/// Reads page geometry and page counts from a source PDF. Loading uses the document load and
/// repair pipeline of the PDF read API.
/// </summary>
public static class PdfPageSource
{
    /// <summary>Returns the selected page's visible width and height, applying inherited Rotate and the
    /// requested box semantics.</summary>
    public static (double Width, double Height) Measure(ReadOnlyMemory<byte> pdfBytes, int pageIndex = 0, PdfPageBox box = PdfPageBox.Trim)
    {
        // Every call loads and parses the whole document. A missing TrimBox falls back to CropBox
        // and then MediaBox.
        var geometry = PdfPageImporter.ResolveGeometry(Load(pdfBytes), pageIndex, box);
        return (geometry.VisibleWidth, geometry.VisibleHeight);
    }

    /// <summary>Returns the number of recoverable page leaves using the reader's page-tree model.</summary>
    public static int PageCount(ReadOnlyMemory<byte> pdfBytes)
    {
        var document = Load(pdfBytes);
        // The count is taken after load and repair, so it can differ from the count the catalog
        // declares.
        try { return PageEditing.EnumeratePages(document.Resolver, document.Catalog).Count; }
        catch (Exception error) when (ObjectGraphCopy.IsRecoverable(error))
        { throw new ArgumentException("Source page tree cannot be enumerated.", nameof(pdfBytes), error); }
    }

    private static PdfDocument Load(ReadOnlyMemory<byte> pdfBytes)
    {
        // Empty input is rejected before parsing.
        if (pdfBytes.IsEmpty) throw new ArgumentNullException(nameof(pdfBytes), "Source PDF bytes are empty.");

        var result = PdfDocument.Load(pdfBytes);
        if (result.Status is PdfLoadStatus.MalformedAndDecryptionFailed
            or PdfLoadStatus.StructurallyUnrecoverable)
            throw new ArgumentException("The source PDF is corrupt and cannot be repaired.", nameof(pdfBytes));
        // Repaired documents are accepted. Only the listed failure statuses, the missing-revision
        // encryption status or a null document are rejected.
        if (result.Status != PdfLoadStatus.NonConformingEncryptedRevisionMissing && result.Document is not null)
            return result.Document;
        throw new ArgumentException("Source bytes are not a readable PDF document.", nameof(pdfBytes));
    }
}
