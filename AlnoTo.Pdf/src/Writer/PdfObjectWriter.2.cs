/*
 * Serializes PdfObject trees to PDF syntax bytes on a stream. The public entry points call the
 * internal Write with no encryption context. Otherwise one context, holding the encryptor plus the
 * carrier object's number and generation, is passed down through arrays, dictionaries and streams.
 * Each string and each stream body inside that object is then encrypted with the same key inputs.
 * Stream output rewrites /Length to the byte count actually written.
 */
using System.Globalization;
using System.IO;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Writer;

/// <summary>
/// Stellt PDF-Objekte als Bytefolge dar.
/// </summary>
public static class PdfObjectWriter
{
    /// <summary>
    /// Kontext für die Objektverschlüsselung: der Verschlüsselungsalgorithmus plus die
    /// Nummer und die Generation des Trägerobjekts.
    /// </summary>
    internal readonly record struct EncryptionContext(
        IPdfEncryptor Encryptor,
        int ObjectNumber,
        int Generation);

    /// <summary>
    /// Collects the serialized bytes in a memory stream and returns them as an array.
    /// </summary>
    public static byte[] ToBytes(PdfObject value)
    {
        using MemoryStream stream = new();
        Write(value, stream);
        return stream.ToArray();
    }

    public static void Write(PdfObject value, Stream output)
    {
        Write(value, output, null);
    }

    internal static void Write(PdfObject value, Stream output, EncryptionContext? context)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(output);
        // A pattern switch takes the first matching case, and PdfStream is tested before
        // PdfDictionary.
        switch (value)
        {
            case PdfNull:
                WriteAscii(output, "null");
                break;
            case PdfBoolean boolean:
                WriteAscii(output, boolean.Value ? "true" : "false");
                break;
            case PdfInteger integer:
                // The invariant culture keeps digits free of locale-specific group or sign
                // characters.
                WriteAscii(output, integer.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case PdfReal real:
                WriteAscii(output, FormatReal(real.Value));
                break;
            case PdfName name:
                WriteName(output, name.Value);
                break;
            case PdfString str:
                WriteString(output, str.Bytes.Span, context);
                break;
            case PdfReference reference:
                WriteAscii(output, $"{reference.Id.Number} {reference.Id.Generation} R");
                break;
            case PdfArray array:
                WriteArray(output, array, context);
                break;
            case PdfStream stream:
                WriteStream(output, stream, context);
                break;
            case PdfDictionary dictionary:
                WriteDictionary(output, dictionary, context);
                break;
            // Raw objects are written byte for byte and are not encrypted.
            case PdfRawObject raw:
                output.Write(raw.Bytes.Span);
                break;
            default:
                throw new NotSupportedException($"Unbekannter Objekttyp {value.GetType().Name}.");
        }
    }

    /// <summary>
    /// At least one decimal digit is written and at most sixteen: 2 becomes "2.0" and 0.25 becomes
    /// "0.25".
    /// </summary>
    private static string FormatReal(double value)
    {
        // Kompakte, plattformunabhängige Darstellung ohne Exponentialform.
        return value.ToString("0.0###############", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The name is encoded as UTF-8, and each byte outside 33..126, each delimiter and '#' is
    /// written as '#' plus two uppercase hex digits. For example "A B" becomes "/A#20B".
    /// </summary>
    private static void WriteName(Stream output, string name)
    {
        output.WriteByte((byte)'/');
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
        {
            if (b < 33 || b > 126 || IsNameDelimiter(b) || b == '#')
            {
                output.WriteByte((byte)'#');
                WriteAscii(output, b.ToString("X2"));
            }
            else
            {
                output.WriteByte(b);
            }
        }
    }

    private static bool IsNameDelimiter(byte value)
    {
        return value is (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<'
            or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';
    }

    /// <summary>
    /// Strings are always written in literal form, whatever form they had when read, and encrypted
    /// first when a context is given.
    /// </summary>
    private static void WriteString(Stream output, ReadOnlySpan<byte> bytes, EncryptionContext? context)
    {
        // Wird eine Verschlüsselung angegeben, gelten alle Zeichenketten des Trägerobjekts
        // als verschlüsselt.
        byte[] encrypted = context is { } ctx
            ? ctx.Encryptor.EncryptString(bytes, ctx.ObjectNumber, ctx.Generation)
            : bytes.ToArray();
        WriteStringBytes(output, encrypted);
    }

    /// <summary>
    /// Backslash and both parentheses are escaped with a backslash, and bytes below 32 or above 126
    /// become three-digit octal escapes: 0x0A becomes \012 and 0xFF becomes \377.
    /// </summary>
    private static void WriteStringBytes(Stream output, ReadOnlySpan<byte> bytes)
    {
        output.WriteByte((byte)'(');
        foreach (byte b in bytes)
        {
            switch (b)
            {
                case (byte)'\\':
                    WriteAscii(output, "\\\\");
                    break;
                case (byte)'(':
                    WriteAscii(output, "\\(");
                    break;
                case (byte)')':
                    WriteAscii(output, "\\)");
                    break;
                default:
                    if (b < 32 || b > 126)
                    {
                        output.WriteByte((byte)'\\');
                        WriteAscii(output, Convert.ToString(b, 8).PadLeft(3, '0'));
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

    private static void WriteArray(Stream output, PdfArray array, EncryptionContext? context)
    {
        output.WriteByte((byte)'[');
        for (int i = 0; i < array.Count; i++)
        {
            if (i > 0)
            {
                output.WriteByte((byte)' ');
            }
            Write(array[i], output, context);
        }
        output.WriteByte((byte)']');
    }

    /// <summary>
    /// Entries need no separator between them because each key begins with '/'.
    /// </summary>
    private static void WriteDictionary(Stream output, PdfDictionary dictionary, EncryptionContext? context)
    {
        WriteAscii(output, "<<");
        foreach ((string key, PdfObject value) in dictionary.Entries)
        {
            WriteName(output, key);
            output.WriteByte((byte)' ');
            Write(value, output, context);
        }
        WriteAscii(output, ">>");
    }

    private static void WriteStream(Stream output, PdfStream stream, EncryptionContext? context)
    {
        // Wird eine Verschlüsselung angegeben, gilt der Rohinhalt des Streams als
        // verschlüsselt; das Wörterbuch behandelt der Verschlüsselungsalgorithmus nicht
        // direkt.
        byte[] rawData = context is { } ctx
            ? ctx.Encryptor.EncryptStream(stream.RawData.Span, ctx.ObjectNumber, ctx.Generation)
            : stream.RawData.ToArray();

        // Every entry except Length is copied, and Length is then set to the encrypted size, which
        // can differ from the original data size.
        PdfDictionary dictionary = new();
        foreach ((string key, PdfObject value) in stream.Dictionary.Entries)
        {
            if (!string.Equals(key, "Length", StringComparison.Ordinal))
            {
                dictionary[key] = value;
            }
        }
        dictionary["Length"] = new PdfInteger(rawData.Length);

        // The context is passed to the dictionary too, so strings inside a stream dictionary are
        // encrypted as well.
        WriteDictionary(output, dictionary, context);
        // The line feeds around the data are not counted in Length, which suits the parser's
        // skipping of one line end after "stream".
        WriteAscii(output, "\nstream\n");
        output.Write(rawData);
        WriteAscii(output, "\nendstream");
    }

    /// <summary>
    /// Each char is cast straight to a byte, so only ASCII text is written unchanged.
    /// </summary>
    private static void WriteAscii(Stream output, string text)
    {
        foreach (char c in text)
        {
            output.WriteByte((byte)c);
        }
    }
}
