namespace AlnoTo.Pdf.Pages
{
    using System;
    using System.Text;

    /// <summary>Encodes and decodes PDF text strings (PDFDocEncoding and UTF-16BE heuristic).</summary>
    public static class PdfText
    {
        /// <summary>Decodes a PDF text string, supporting UTF-16BE with byte order mark and PDFDocEncoding.</summary>
        /// <param name="bytes">The raw string bytes.</param>
        /// <returns>The decoded string.</returns>
        public static string DecodeString(ReadOnlyMemory<byte> bytes)
        {
            ReadOnlySpan<byte> span = bytes.Span;
            // Only the FE FF byte order mark selects UTF-16BE, and it is stripped before decoding.
            if (span.Length >= 2 && span[0] == 254 && span[1] == 255)
            {
                return Encoding.BigEndianUnicode.GetString(span.Slice(2));
            }

            StringBuilder stringBuilder = new StringBuilder(span.Length);
            ReadOnlySpan<byte> readOnlySpan = span;
            for (int i = 0; i < readOnlySpan.Length; i++)
            {
                byte b = readOnlySpan[i];
                // Each byte maps to the char with the same value. This mirrors EncodeString's
                // Latin-1 path, so text up to U+00FF round-trips.
                stringBuilder.Append((char)b);
            }

            return stringBuilder.ToString();
        }

        /// <summary>Encodes text as a PDF text string, using PDFDocEncoding where possible and UTF-16BE otherwise.</summary>
        /// <param name="text">The text.</param>
        /// <returns>The encoded bytes.</returns>
        public static byte[] EncodeString(string text)
        {
            ArgumentNullException.ThrowIfNull(text, "text");

            bool b = true;
            byte[] array;
            string text2 = text;
            for (int i = 0; i < text2.Length; i++)
            {
                // A single char above U+00FF switches the whole string to UTF-16BE. Surrogate
                // pairs always do this.
                if (text2[i] > 255)
                {
                    b = false;
                    break;
                }
            }

            if (b)
            {
                // Example: "é" becomes the single byte E9. An empty string gives an empty array.
                return Encoding.Latin1.GetBytes(text);
            }

            byte[] bytes = Encoding.BigEndianUnicode.GetBytes(text);
            array = new byte[bytes.Length + 2];
            // The FE FF mark lets DecodeString recognise the UTF-16BE form. For example, "€"
            // becomes FE FF 20 AC.
            array[0] = 254;
            array[1] = 255;
            bytes.CopyTo((Array)array, 2);
            return array;
        }
    }
}
