/*
 * Immutable record locating a named XObject by Ctm, ZIndex, operation index and optional path.
 */
namespace AlnoTo.Pdf.Content;

public readonly record struct XObjectPlacement(string Name, TextMatrix Ctm, int ZIndex, int OperationIndex, string? XObjectPath = null);
