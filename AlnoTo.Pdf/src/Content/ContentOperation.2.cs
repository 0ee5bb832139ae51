using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Geparste Content-Stream-Operation.
/// </summary>
/// <param name="Operator">Operatorname.</param>
/// <param name="Operands">Operanden in Stackreihenfolge.</param>
public sealed record ContentOperation(string Operator, IReadOnlyList<PdfObject> Operands)
{
    /// <summary>
    /// Bilddaten fuer inline Image (BI ... ID DATA EI).
    /// </summary>
    public ReadOnlyMemory<byte> InlineImageData { get; init; }
} // Ende von public sealed record ContentOperation(string Operator, IReadOnlyList<PdfObject> Operands)
