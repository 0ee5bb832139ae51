/*
 * A content-stream operator with its operands, plus any inline image bytes.
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

public sealed record ContentOperation(string Operator, IReadOnlyList<PdfObject> Operands)
{
    public System.ReadOnlyMemory<byte> InlineImageData { get; init; }
}
