using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Pdf.Content;

/// <summary>Writes (serialises) a list of operators into a byte[] content stream — the reverse of the parser.</summary>
public static class ContentStreamWriter
{
    /// <summary>
    /// Writes all operations into an unfiltered byte[]. Operands are written as they are; resource names
    /// must already be rewritten when writing into a new document.
    /// </summary>
    public static byte[] Write(IReadOnlyList<ContentOperation> operations)
    {
        // Null entries are skipped. Each operand is followed by one space, then the operator and a
        // newline, e.g. "1 0 0 RG\n".
        ArgumentNullException.ThrowIfNull(operations);
        using var output = new MemoryStream();
        foreach (var operation in operations)
        {
            if (operation is null)
            {
                continue;
            }

            // BI carries its data outside the operands, so it needs its own layout.
            if (string.Equals(operation.Operator, "BI", StringComparison.Ordinal))
            {
                WriteInlineImage(output, operation);
                continue;
            }

            foreach (var operand in operation.Operands)
            {
                PdfObjectWriter.Write(operand, output);
                output.WriteByte((byte)' ');
            }

            WriteAscii(output, operation.Operator);
            output.WriteByte((byte)'\n');
        }

        return output.ToArray();
    }

    /// <summary>Writes an inline image back out: BI + dictionary + ID + raw data + EI.</summary>
    private static void WriteInlineImage(MemoryStream output, ContentOperation operation)
    {
        WriteAscii(output, "BI\n");
        if (operation.Operands.Count > 0 && operation.Operands[0] is PdfDictionary dictionary)
        {
            foreach (var (key, value) in dictionary.Entries)
            {
                PdfObjectWriter.Write(new PdfName(key), output);
                output.WriteByte((byte)' ');
                PdfObjectWriter.Write(value, output);
                output.WriteByte((byte)'\n');
            }
        }

        // The space after ID is the single whitespace the parser skips. When the parser found EI,
        // the data it captured ends in whitespace or a delimiter, so EI can follow directly.
        WriteAscii(output, "ID ");
        output.Write(operation.InlineImageData.Span);
        WriteAscii(output, "EI\n");
    }

    private static void WriteAscii(MemoryStream output, string text)
    {
        // Each char becomes one byte, its low 8 bits.
        foreach (var c in text)
        {
            output.WriteByte((byte)c);
        }
    }
}
