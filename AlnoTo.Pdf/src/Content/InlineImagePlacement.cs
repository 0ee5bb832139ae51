/*
 * Immutable record pairing an inline image dictionary with its Ctm, ZIndex and operation index.
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

public readonly record struct InlineImagePlacement(PdfDictionary Dictionary, TextMatrix Ctm, int ZIndex, int OperationIndex, string? XObjectPath = null);
