using AlnoTo.Pdf;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Ergebnis der Entschluesselung: <see cref="PdfLoadStatus.Encrypted"/> mit der entschluesselten Datei,
/// <see cref="PdfLoadStatus.Success"/> mit dem Original, wenn es gar nicht verschluesselt war, sonst der
/// Ladestatus (etwa <see cref="PdfLoadStatus.PasswordRequired"/>) mit dem Original.
/// </summary>
public sealed record PdfUnprotectResult(PdfLoadStatus Status, byte[] Bytes);

/// <summary>Entfernt die Verschluesselung eines PDF mit bekanntem Kennwort.</summary>
public static class PdfUnprotector
{
    /// <summary>Oeffnet <paramref name="pdf"/> mit <paramref name="password"/> und schreibt es unverschluesselt neu.</summary>
    public static PdfUnprotectResult Unprotect(ReadOnlyMemory<byte> pdf, string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        PdfLoadResult loaded = PdfDocument.Load(pdf, new PdfLoadOptions { Password = password });
        if (loaded.Status is not (PdfLoadStatus.Success or PdfLoadStatus.Repaired) || loaded.Document is null)
        {
            return new PdfUnprotectResult(loaded.Status, pdf.ToArray());
        }
        PdfDocument document = loaded.Document;
        if (!document.Trailer.ContainsKey("Encrypt"))
        {
            return new PdfUnprotectResult(PdfLoadStatus.Success, pdf.ToArray());
        }
        return new PdfUnprotectResult(PdfLoadStatus.Encrypted, PdfSanitizer.Rewrite(document, PdfSanitizer.ReadObjects(document)));
    }
}
