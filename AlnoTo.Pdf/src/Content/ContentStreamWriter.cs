using AlnoTo.Pdf.Writer;
using System.Linq;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Serializes a sequence of <see cref="ContentOperation"/> objects back into raw PDF content stream bytes.
/// Operands are written with a separating space and each operator is terminated with a newline.
/// Inline images are written as 'BI\n &lt;entries&gt;\nID &lt;data&gt;\nEI\n'.
/// </summary>
public static class ContentStreamWriter
{
    public static byte[] Write(IReadOnlyList<ContentOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);
        using MemoryStream output = new MemoryStream();

        foreach (ContentOperation op in operations)
        {
            // Null entries are skipped instead of failing the whole write.
            if (op is null)
            {
                continue;
            }

            // BI is written from its dictionary and InlineImageData, not from the generic operand
            // path.
            if (string.Equals(op.Operator, "BI", StringComparison.Ordinal))
            {
                WriteInlineImage(output, op);
                continue;
            }

            foreach (Objects.PdfObject operand in op.Operands)
            {
                PdfObjectWriter.Write(operand, output);
                // The trailing space separates each operand from the next operand or the operator.
                output.WriteByte((byte)' ');
            }

            WriteAscii(output, op.Operator);
            output.WriteByte((byte)'\n');
        }

        return output.ToArray();
    }

    private static void WriteInlineImage(MemoryStream output, ContentOperation op)
    {
        WriteAscii(output, "BI\n");

        // Without a leading dictionary the image is written with no entries.
        if (op.Operands.Count > 0 && op.Operands[0] is Objects.PdfDictionary dict)
        {
            foreach ((string key, Objects.PdfObject value) in dict.Entries)
            {
                PdfObjectWriter.Write(new Objects.PdfName(key), output);
                output.WriteByte((byte)' ');
                PdfObjectWriter.Write(value, output);
                output.WriteByte((byte)'\n');
            }
        }

        // The single space after ID is the separator the parser skips before the data.
        WriteAscii(output, "ID ");
        output.Write(op.InlineImageData.Span);
        WriteAscii(output, "\nEI\n");
    }

    /// <summary>
    /// Each char is cut to its low byte, so only text in the 0-255 range is written faithfully.
    /// </summary>
    private static void WriteAscii(MemoryStream output, string text)
    {
        foreach (char ch in text)
        {
            output.WriteByte((byte)ch);
        }
    }
}
