/*
 * Serializes PDF object trees to PDF syntax bytes. WriteObject dispatches on the runtime type and
 * recurses through arrays, dictionaries and streams, passing one optional EncryptionContext down
 * so each string and stream body underneath is encrypted with the same object number and
 * generation. The public ToBytes and Write entry points pass no context. Streams are written with
 * a Length entry recomputed from the bytes actually written.
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Writer;

/// <summary>PDF-Objekt-Schreibcode.</summary>
public static class PdfObjectWriter
{
    /// <summary>Schreibt einen Wert in Bytes.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <returns>Ergebnisbytes.</returns>
    public static byte[] ToBytes(PdfObject value)
    {
        // The whole object is buffered in memory and returned as one array.
        using var stream = new MemoryStream();
        Write(value, stream);
        return stream.ToArray();
    }

    /// <summary>Schreibt einen Wert in einen Stream.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <param name="output">Zieldatenstrom.</param>
    public static void Write(PdfObject value, Stream output) => WriteObject(value, output, null);

    internal static void WriteObject(PdfObject value, Stream output, EncryptionContext? encryptionContext)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(output);

        switch (value)
        {
            // Cases match in order, so a value that fits both the PdfStream and PdfDictionary
            // patterns is written as a stream.
            case PdfNull:
                Write(output, "null");
                break;
            case PdfBoolean boolean:
                Write(output, boolean.Value ? "true" : "false");
                break;
            case PdfInteger integer:
                Write(output, integer.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                break;
            case PdfReal real:
                Write(output, FormatReal(real.Value));
                break;
            case PdfName name:
                WriteName(output, name.Value);
                break;
            case PdfString text:
                WriteString(output, text.Bytes.Span, encryptionContext);
                break;
            case PdfReference reference:
                Write(output, $"{reference.Id.Number} {reference.Id.Generation} R");
                break;
            case PdfArray array:
                WriteArray(output, array, encryptionContext);
                break;
            case PdfStream stream:
                WriteStream(output, stream, encryptionContext);
                break;
            case PdfDictionary dictionary:
                WriteDictionary(output, dictionary, encryptionContext);
                break;
            // Raw objects are copied verbatim; no escaping or encryption is applied.
            case PdfRawObject raw:
                output.Write(raw.Bytes.Span);
                break;
            default:
                throw new NotSupportedException(PdfTextDe.WriterUnsupportedObjectPrefix + value.GetType().Name + ".");
        }
    }

    private static string FormatReal(double value)
    {
        // At most eight fractional digits, no exponent and no trailing zeros; e.g. 1.5 gives
        // "1.5", 2.0 gives "2" and 0.123456789 gives "0.12345679".
        return value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void WriteName(Stream output, string value)
    {
        output.WriteByte((byte)'/');

        // The name is encoded as UTF-8 and each byte outside 33..126, each delimiter and '#'
        // itself becomes #XX in uppercase hex; e.g. "A B" is written as "/A#20B". Escaping '#'
        // keeps a literal '#' from being read as the start of an escape.
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(value))
        {
            if (b < 33 || b > 126 || IsDelimiter(b) || b == '#')
            {
                // Nicht-druckbare Bytes und Delimiter müssen als #XX codiert werden, wenn sie im Namen vorkommen.
                output.WriteByte((byte)'#');
                Write(output, b.ToString("X2"));
            }
            else
            {
                output.WriteByte(b);
            }
        }
    }

    private static bool IsDelimiter(byte value)
    {
        return value is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';
    }

    private static void WriteString(Stream output, ReadOnlySpan<byte> value, EncryptionContext? encryptionContext)
    {
        // With a context the string is encrypted first and the encrypted bytes are escaped;
        // without one the bytes are copied unchanged.
        byte[] stored = encryptionContext?.Encryptor.EncryptString(value, encryptionContext.Value.ObjectNumber, encryptionContext.Value.Generation) ?? value.ToArray();
        WriteLiteralString(output, stored);
    }

    private static void WriteLiteralString(Stream output, ReadOnlySpan<byte> value)
    {
        output.WriteByte((byte)'(');

        foreach (byte b in value)
        {
            switch (b)
            {
                case (byte)'(':
                    Write(output, PdfTextDe.WriterEscapeOpenParenthesis);
                    break;
                case (byte)')':
                    Write(output, PdfTextDe.WriterEscapeCloseParenthesis);
                    break;
                case (byte)'\\':
                    Write(output, PdfTextDe.WriterEscapeBackslash);
                    break;
                default:
                    // Bytes outside printable ASCII become a backslash and three octal digits;
                    // e.g. 10 gives "\012" and 255 gives "\377".
                    if (b < 32 || b > 126)
                    {
                        output.WriteByte((byte)'\\');
                        Write(output, Convert.ToString(b, 8).PadLeft(3, '0'));
                    }
                    else
                    {
                        output.WriteByte(b);
                    }

                    break;
            }
        }

        output.WriteByte((byte)')');
    }

    private static void WriteArray(Stream output, PdfArray value, EncryptionContext? encryptionContext)
    {
        output.WriteByte((byte)'[');

        for (int i = 0; i < value.Count; i++)
        {
            if (i > 0)
            {
                // Elements are separated by one space with none after the last, e.g. "[1 2 3]".
                output.WriteByte((byte)' ');
            }

            WriteObject(value[i], output, encryptionContext);
        }

        output.WriteByte((byte)']');
    }

    private static void WriteDictionary(Stream output, PdfDictionary value, EncryptionContext? encryptionContext)
    {
        Write(output, PdfTextDe.WriterDictionaryStart);

        foreach (KeyValuePair<string, PdfObject> entry in value.Entries)
        {
            // Entries are written back to back, e.g. "/A 1/B 2"; the '/' that starts each name is
            // a delimiter, so the previous value still ends cleanly.
            WriteName(output, entry.Key);
            output.WriteByte((byte)' ');
            WriteObject(entry.Value, output, encryptionContext);
        }

        Write(output, PdfTextDe.WriterDictionaryEnd);
    }

    private static void WriteStream(Stream output, PdfStream value, EncryptionContext? encryptionContext)
    {
        // Nach der Verschluesselung existiert nur eine endgueltige Byte-Laenge. Das Header-Dictionary erhaelt daher sofort diesen Endwert.
        byte[] encryptedData = encryptionContext?.Encryptor.EncryptStream(value.RawData.Span, encryptionContext.Value.ObjectNumber, encryptionContext.Value.Generation)
            ?? value.RawData.ToArray();

        // A copy is built so that the caller's stream dictionary keeps its own Length entry.
        var serialized = new PdfDictionary();
        foreach (KeyValuePair<string, PdfObject> entry in value.Dictionary.Entries)
        {
            if (!string.Equals(entry.Key, PdfNames.Length, StringComparison.Ordinal))
            {
                serialized[entry.Key] = entry.Value;
            }
        }

        // Length is set from the encrypted byte count, because encryption can change the size of
        // the data.
        serialized[PdfNames.Length] = new PdfInteger(encryptedData.Length);
        // The header dictionary uses the same context, so strings inside it are encrypted as well.
        WriteDictionary(output, serialized, encryptionContext);
        Write(output, PdfTextDe.WriterStreamStart);
        output.Write(encryptedData);
        Write(output, PdfTextDe.WriterStreamEnd);
    }

    private static void Write(Stream output, string value)
    {
        foreach (char character in value)
        {
            // Each char is cast to its low byte, so text is written unchanged only when every char
            // is below 256.
            output.WriteByte((byte)character);
        }
    }

    /// <summary>
    /// Holds the encryptor and the object number and generation passed to each EncryptString and
    /// EncryptStream call for one object.
    /// </summary>
    internal readonly record struct EncryptionContext(IPdfEncryptor Encryptor, int ObjectNumber, int Generation);
}
