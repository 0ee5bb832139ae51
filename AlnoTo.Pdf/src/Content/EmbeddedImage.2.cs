/*
 * Carries an embedded image's reference, its numbered objects, and the next free object number.
 */
using AlnoTo.Pdf.Objects;
namespace AlnoTo.Pdf.Content;
public readonly record struct EmbeddedImage(PdfReference ImageReference, IReadOnlyList<(PdfObjectId Id, PdfObject Value)> Objects, int NextObjectNumber);
