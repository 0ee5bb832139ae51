/*
 * Converts between raw header or body bytes and text. Charset names are resolved to Encoding
 * objects, and bytes are decoded with a UTF-8 and Windows-1252 fallback. Base64 and
 * Quoted-Printable are decoded leniently and encoded with MIME line lengths. The class is static,
 * and its only state is the cached Windows-1252 encoding; Kopfzeilen uses GetEncoding,
 * DecodeBase64 and DecodeQuotedPrintable to decode RFC 2047 words.
 */
namespace PstStorage
{
    using AlnoTo.Office.Mail.Pst;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Text.Unicode;

    internal static class Codec
    {
        // ------------------------------------------------------------------
        // Byte-Decodierung (Encodings)
        // ------------------------------------------------------------------

        private static readonly Encoding Windows1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;

        /// <summary>
        /// Liest einen Zeichensatznamen in ein <see cref="Encoding"/>; <see langword="null"/> bei leerem oder unbekanntem Namen.
        /// </summary>
        public static Encoding? GetEncoding(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Surrounding whitespace and double quotes are removed, and a '*' after the first char
            // cuts off a suffix such as an RFC 2231 language tag.
            name = name.Trim().Trim('"');
            var dop = name.IndexOf('*', StringComparison.Ordinal);
            if (dop > 0)
            {
                name = name[..dop];
            }

            // An ArgumentException from the name lookup is turned into null.
            try
            {
                return PstWert.GetEncodingByName(name);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Decodiert Bytes ins Unicode-<see cref="string"/> anhand des Zeichensatznamens: UTF-8 wird per Validierung auch unmarkiert erkannt,
        /// <see langword="null"/> oder unbekannte Namen fallen auf Windows-1252 zurück.
        /// </summary>
        public static string DecodeBytes(ReadOnlySpan<byte> daten, string? zeichensatz)
        {
            var enc = GetEncoding(zeichensatz);
            // Code page 20127 is US-ASCII. Such a label, like a missing or unknown one, makes the
            // content decide: valid UTF-8 is read as UTF-8 and anything else as Windows-1252.
            // Example: bytes C3 A4 labelled us-ascii decode to 'ä'.
            return enc is not null && enc.CodePage is not 20127
                ? enc.GetString(daten)
                : Utf8.IsValid(daten) ? Encoding.UTF8.GetString(daten) : FallbackEncoding.GetString(daten);
        }

        /// <summary>Windows-1252 (ersatzweise Latin-1) als Zeichensatz-Fallback.</summary>
        public static Encoding FallbackEncoding => Windows1252;

        // ------------------------------------------------------------------
        // Base64 / Quoted-Printable
        // ------------------------------------------------------------------

        /// <summary>
        /// Decodiert MIME-Base64 robust: ignoriert Zeilenumbrüche, Leerzeichen und ungültige Zeichen und endet beim ersten <c>=</c>.
        /// <c>-</c> und <c>_</c> werden – neben <c>+</c> und <c>/</c> – als Zeichen 62 und 63 akzeptiert, daher ist die Methode
        /// auch für base64url geeignet.
        /// </summary>
        public static byte[] DecodeBase64(ReadOnlySpan<byte> daten)
        {
            // Capacity estimate of three output bytes per four input symbols.
            var puffer = new List<byte>(daten.Length * 3 / 4);
            var numerator = 0;
            var position = 0;
            foreach (var zeichen in daten)
            {
                // -2 = Ende, -1 = ignorieren
                int wert = zeichen switch
                {
                    >= (byte)'A' and <= (byte)'Z' => zeichen - 'A',
                    >= (byte)'a' and <= (byte)'z' => zeichen - 'a' + 26,
                    >= (byte)'0' and <= (byte)'9' => zeichen - '0' + 52,
                    (byte)'+' or (byte)'-' => 62,
                    (byte)'/' or (byte)'_' => 63,
                    (byte)'=' => -2,
                    _ => -1,
                };
                if (wert == -2)
                {
                    break;
                }

                if (wert >= 0)
                {
                    // Each symbol adds 6 bits to the accumulator; once 8 or more are held, the top
                    // 8 form a byte and the rest stay masked in. Example 'TWE=': T=19 and W=22
                    // give 12 bits, emitting 77 ('M') with 4 bits left; E=4 brings 10 bits,
                    // emitting 97 ('a') with 0 left; '=' then stops, giving 'Ma'.
                    numerator = (numerator << 6) | wert;
                    position += 6;
                    if (position >= 8)
                    {
                        position -= 8;
                        puffer.Add((byte)(numerator >> position));
                        numerator &= (1 << position) - 1;
                    }
                }
            }

            // Leftover bits (fewer than 8) from truncated input are discarded.
            return puffer.ToArray();
        }

        /// <summary>
        /// Decodiert Quoted-Printable nach RFC 2045 §6.7.
        /// </summary>
        public static byte[] DecodeQuotedPrintable(ReadOnlySpan<byte> daten, bool qKodierung = false)
        {
            var puffer = new List<byte>(daten.Length);
            for (var i = 0; i < daten.Length; i++)
            {
                var zeichen = daten[i];
                // In Q mode, as used for RFC 2047 words, '_' stands for a space.
                if (zeichen == (byte)'_' && qKodierung)
                {
                    puffer.Add((byte)' ');
                    continue;
                }

                if (zeichen != (byte)'=')
                {
                    puffer.Add(zeichen);
                    continue;
                }

                // '=' followed by two hex digits of either case becomes that byte, e.g. '=4a' →
                // 0x4A.
                if (i + 2 < daten.Length && HexDigitValue(daten[i + 1]) is int hi && HexDigitValue(daten[i + 2]) is int lo)
                {
                    puffer.Add((byte)((hi << 4) | lo));
                    i += 2;
                    continue;
                }

                // Otherwise a soft line break is tried: '=' followed by optional spaces or tabs,
                // an optional CR and an LF are all skipped, joining the lines.
                var j = i + 1;
                while (j < daten.Length && (daten[j] == (byte)'\t' || daten[j] == (byte)' '))
                {
                    j++;
                }

                if (j < daten.Length && daten[j] == (byte)'\r')
                {
                    j++;
                }

                if (j < daten.Length && daten[j] == (byte)'\n')
                {
                    // Setting i to the LF lets the loop increment move past it.
                    i = j;
                    continue;
                }

                // '=' with only spaces or tabs up to the end is a trailing soft break, so decoding
                // stops.
                if (j >= daten.Length)
                {
                    break;
                }

                // Any other '=' is kept literally.
                puffer.Add(zeichen);
            }

            return puffer.ToArray();
        }

        /// <summary>
        /// Value 0 to 15 of an ASCII hex digit, or null for any other byte.
        /// </summary>
        internal static int? HexDigitValue(byte zeichen) => zeichen switch
        {
            >= (byte)'0' and <= (byte)'9' => zeichen - '0',
            >= (byte)'A' and <= (byte)'F' => zeichen - 'A' + 10,
            >= (byte)'a' and <= (byte)'f' => zeichen - 'a' + 10,
            _ => null,
        };

        /// <summary>
        /// Kodiert Text als UTF-8 nach Quoted-Printable, mit weichen Zeilenumbrüchen nach höchstens 75 Zeichen.
        /// </summary>
        public static string EncodeHeaderText(string text)
        {
            var ergebnis = new StringBuilder();
            // Line breaks are normalised to LF before splitting, so each part is one logical line
            // encoded on its own.
            var parts = text.Replace(Localization.StringTable.GetString117(), Localization.StringTable.GetString118(), StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
            for (var idx = 0; idx < parts.Length; idx++)
            {
                var linie = parts[idx];
                var bytes = Encoding.UTF8.GetBytes(linie);
                var zeilenLaenge = 0;
                for (var i = 0; i < bytes.Length; i++)
                {
                    var c = bytes[i];
                    var letztesZeichen = i == bytes.Length - 1;
                    // Printable ASCII except '=' stays literal, as do space and tab unless they
                    // end the line; every other byte becomes an escape built from the table prefix
                    // and hex format.
                    var h = c >= 33 && c <= 126 && c != (byte)'=' || (c == (byte)'\t' || c == (byte)' ') && !letztesZeichen
                        ? ((char)c).ToString()
                        : Localization.StringTable.GetString597() + c.ToString(Localization.StringTable.GetString551(), CultureInfo.InvariantCulture);
                    // An escape is never split: before a token that would take the line past 75
                    // chars a soft break is written and the count restarts, and the soft-break
                    // string itself is not counted.
                    if (zeilenLaenge + h.Length > 75)
                    {
                        ergebnis.Append(Localization.StringTable.GetString598());
                        zeilenLaenge = 0;
                    }

                    ergebnis.Append(h);
                    zeilenLaenge += h.Length;
                }

                // Lines are rejoined with the table's line break, with none after the last.
                if (idx < parts.Length - 1)
                {
                    ergebnis.Append(Localization.StringTable.GetString117());
                }
            }

            return ergebnis.ToString();
        }

        /// <summary>
        /// Kodiert Base64 mit Zeilenumbrüchen – MIME-Standard.
        /// </summary>
        public static string EncodeBase64Lines(ReadOnlySpan<byte> daten)
        {
            var base64 = Convert.ToBase64String(daten, Base64FormattingOptions.None);
            // Capacity allows two extra chars per full 76-char line plus two.
            var ergebnis = new StringBuilder(base64.Length + (base64.Length / 76 * 2) + 2);
            for (var i = 0; i < base64.Length; i += 76)
            {
                // Each 76-char slice, including the last shorter one, is followed by the table's
                // line break; empty input gives an empty string.
                ergebnis.Append(base64, i, Math.Min(76, base64.Length - i)).Append(Localization.StringTable.GetString117());
            }

            return ergebnis.ToString();
        }
    }
}
