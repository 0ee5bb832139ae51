using System;

using AlnoTo.Pdf;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Fassade ueber den PDF-Seitenimport fuer Aufrufer, die rohe PDF-Bytes in der Hand haben.
/// </summary>
public static class PdfPageSource
{
    /// <summary>
    /// Sichtbare Breite und Hoehe einer Quellseite in Seitenpunkten. Fuer den Seitenbereich einer Platzierung, deren Aufrufer das Format aus der Quelle uebernehmen will.
    /// </summary>
    public static (double Width, double Height) Measure(ReadOnlyMemory<byte> pdfBytes, int pageIndex = 0, PdfPageBox box = PdfPageBox.Trim)
    {
        PdfDocument source = LoadOrThrow(pdfBytes);
        // The returned size is after rotation, so a portrait page rotated by 90 degrees reports
        // landscape dimensions.
        PageGeometry geometry = PdfPageImporter.ResolveGeometry(source, pageIndex, box);
        return (geometry.VisibleWidth, geometry.VisibleHeight);
    }

    /// <summary>
    /// Anzahl der Seiten der Quelle: die Schleife, die ein mehrseitiges Dokument Seite fuer Seite uebernimmt, ohne die Zaehlung selbst aufzubauen.
    /// </summary>
    public static int PageCount(ReadOnlyMemory<byte> pdfBytes)
    {
        // Every call loads and parses the bytes again, and the same is true for Measure.
        PdfDocument source = LoadOrThrow(pdfBytes);
        try
        {
            return PageEditing.EnumeratePages(source.Resolver, source.Catalog).Count;
        }
        catch (Exception exception) when (ObjectGraphCopy.IsRecoverable(exception))
        {
            // A damaged page tree surfaces as ArgumentException, the same type that page lookups
            // throw.
            throw new ArgumentException("Der Seitenbaum der Quelle ist unlesbar.", nameof(pdfBytes), exception);
        }
    }

    /// <summary>
    /// Laedt die Quelle. Leere Daten, eine verschluesselte Datei oder etwas, das kein ladbares PDF ist,
    /// sind ein klarer Ausfall.
    /// </summary>
    private static PdfDocument LoadOrThrow(ReadOnlyMemory<byte> pdfBytes)
    {
        // Empty input is rejected before any parse attempt.
        if (pdfBytes.IsEmpty)
        {
            throw new ArgumentNullException(nameof(pdfBytes), "PDF-Daten sind leer.");
        }

        PdfLoadResult result = PdfDocument.Load(pdfBytes, options: null);

        // Eine verschluesselte Quelle verlangt ein Passwort, das dieser Weg nicht bekommt.
        PdfLoadStatus status = result.Status;
        if (status is PdfLoadStatus.PasswordRequired or PdfLoadStatus.Encrypted)
        {
            throw new ArgumentException(
                "Die Quelle ist verschluesselt und laesst sich ohne Passwort nicht lesen.",
                nameof(pdfBytes));
        }

        // Nachweislich kein PDF oder kein Dokument: verwerfen.
        if (result.Status == PdfLoadStatus.Corrupt || result.Document is null)
        {
            throw new ArgumentException("Die Quelle ist kein ladbares PDF.", nameof(pdfBytes));
        }

        // Any other status is accepted as long as a document came back.
        return result.Document;
    }
}
