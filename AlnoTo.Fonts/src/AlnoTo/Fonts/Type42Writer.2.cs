using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AlnoTo.Fonts
{
    public static class Type42Writer
    {
        /// <summary>
        /// Each chunk stays under PostScript's 65535-byte string limit and has an even length.
        /// Chunks end at table starts, and only a single table larger than this limit is cut into
        /// pieces of this size.
        /// </summary>
        private const int MaxStringBytes = 65534;

        /// <summary>Wraps an sfnt program as a Type 42 PostScript font named
        /// <paramref name="fontName"/>: the font dictionary, the sfnt data as
        /// hex strings and a CharStrings dictionary of glyph indices.</summary>
        public static byte[] Write(byte[] sfnt, string fontName)
        {
            ArgumentNullException.ThrowIfNull(sfnt);
            ArgumentException.ThrowIfNullOrWhiteSpace(fontName);
            TrueTypeFont ttf = TrueTypeFont.Parse(sfnt);
            // A missing or non-positive unitsPerEm falls back to 1000.
            int upm = ttf.UnitsPerEm > 0 ? ttf.UnitsPerEm : 1000;
            // The matrix scales font units to the unit em. For example, 2048 units per em gives
            // 0.00048828125.
            double m = 1.0 / upm;
            System.ValueTuple<int, int, int, int> bbox = ttf.FontBBox;
            int xMin = bbox.Item1, yMin = bbox.Item2, xMax = bbox.Item3, yMax = bbox.Item4;

            System.Text.StringBuilder sb = new();
            sb.Append(Resources.Messages.qb());
            sb.Append(Resources.Messages.qC());
            sb.Append(Resources.Messages.qc()).Append(SanitizeName(fontName)).Append(Resources.Messages.qD());
            sb.Append(Resources.Messages.qd());
            sb.Append(Resources.Messages.qE());
            sb.Append(Resources.Messages.qe()).Append(FormatNumber(m)).Append(Resources.Messages.qF()).Append(FormatNumber(m)).Append(Resources.Messages.qf());
            sb.Append(Resources.Messages.qG()).Append(xMin).Append(' ').Append(yMin).Append(' ').Append(xMax).Append(' ').Append(yMax).Append(Resources.Messages.qg());
            sb.Append(Resources.Messages.qH());
            sb.Append(Resources.Messages.qh());

            // The sfnt data as hex strings of at most MaxStringBytes bytes each, ending at table starts.
            for (int offset = 0; offset < sfnt.Length;)
            {
                int cnt = ChunkLength(sfnt, offset);
                sb.Append('<');
                AppendHex(sb, sfnt, offset, cnt);
                sb.Append(Resources.Messages.qI());
                offset += cnt;
            }

            sb.Append(Resources.Messages.qi());

            // CharStrings: each glyph name mapped to its glyph index.
            List<string> glyphNames = BuildGlyphNames(ttf);
            sb.Append(Resources.Messages.qJ()).Append(glyphNames.Count).Append(Resources.Messages.qj());
            for (int i = 0; i < glyphNames.Count; i++)
            {
                // Entry i maps the i-th name to glyph index i, so glyph order matches
                // BuildGlyphNames.
                sb.Append('/').Append(glyphNames[i]).Append(' ').Append(i).Append(Resources.Messages.qD());
            }

            sb.Append(Resources.Messages.qK());

            sb.Append(Resources.Messages.qk());
            sb.Append('/').Append(SanitizeName(fontName)).Append(Resources.Messages.qL());

            // Encoding.ASCII replaces any non-ASCII character left in the name with '?'.
            return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
        }

        /// <summary>Glyph name → glyph index from a written Type 42's
        /// CharStrings dictionary; empty when the dictionary is absent.</summary>
        internal static System.Collections.Generic.Dictionary<string, int> ParseGlyphIndexMap(string ps)
        {
            var result = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            int start = ps.IndexOf(Resources.Messages.qJ(), System.StringComparison.Ordinal);
            if (start < 0)
            {
                return result;
            }

            int openRegion = ps.IndexOf(Resources.Messages.ql(), start, System.StringComparison.Ordinal);
            int end = ps.IndexOf(Resources.Messages.qM(), start, System.StringComparison.Ordinal);
            if (openRegion < 0 || end < 0)
            {
                return result;
            }

            string[] lines = ps[(openRegion + Resources.Messages.ql().Length)..end]
                .Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                // Only lines of exactly three tokens whose last token is the expected keyword are
                // taken; others are skipped. A repeated name keeps its last index.
                string[] tokens = lines[i].Trim().TrimStart('/').Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 3 && tokens[2] == Resources.Messages.qm()
                    && int.TryParse(tokens[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int glyphIndex))
                {
                    result[tokens[0]] = glyphIndex;
                }
            }

            return result;
        }

        /// <summary>The decoded bytes of a written Type 42's sfnts hex-string
        /// array; empty when the array is absent.</summary>
        internal static byte[] DecodeHexSection(string ps)
        {
            int start = ps.IndexOf(Resources.Messages.qN(), System.StringComparison.Ordinal);
            if (start < 0)
            {
                return [];
            }

            int end = ps.IndexOf(Resources.Messages.qn(), start, System.StringComparison.Ordinal);
            if (end < 0)
            {
                return [];
            }

            string blob = ps[(start + Resources.Messages.qN().Length)..end];
            using var stream = new MemoryStream();
            int pos = 0;
            while (pos < blob.Length)
            {
                int open = blob.IndexOf('<', pos);
                // Decoding stops at the first '<' without a matching '>'.
                if (open < 0)
                {
                    break;
                }

                int close = blob.IndexOf('>', open);
                if (close < 0)
                {
                    break;
                }

                // Convert.FromHexString throws FormatException on an odd digit count or on a
                // non-hex character.
                byte[] chunk = System.Convert.FromHexString(blob[(open + 1)..close]);
                stream.Write(chunk);
                pos = close + 1;
            }

            return stream.ToArray();
        }

        private static int ChunkLength(byte[] sfnt, int offset)
        {
            // The chunk ends at the furthest table start within the limit, so no table is split
            // unless one table alone exceeds the limit.
            int limit = System.Math.Min(MaxStringBytes, sfnt.Length - offset);
            if (limit == sfnt.Length - offset || sfnt.Length < 12)
            {
                return limit;
            }
            int numTables = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(sfnt.AsSpan(4));
            int best = 0;
            for (int record = 12; record + 16 <= sfnt.Length && record < 12 + 16 * numTables; record += 16)
            {
                long boundary = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(sfnt.AsSpan(record + 8)) - (long)offset;
                if (boundary > best && boundary <= limit)
                {
                    best = (int)boundary;
                }
            }
            return best > 0 ? best : limit;
        }

        private static void AppendHex(System.Text.StringBuilder sb, byte[] data, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                byte b = data[offset + i];
                // The digit table is indexed by nibble, high nibble first, so it needs 16 entries.
                sb.Append(Resources.Messages.qO()[b >> 4]).Append(Resources.Messages.qO()[b & 0xF]);
            }
        }

        private static string FormatNumber(double value)
        {
            // The invariant culture keeps '.' as the decimal separator that PostScript requires.
            return value.ToString(Resources.Messages.qo(), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string SanitizeName(string s)
        {
            // Whitespace and PostScript delimiters become underscores.
            System.Text.StringBuilder sb = new(s.Length);
            foreach (char c in s)
            {
                sb.Append(char.IsWhiteSpace(c) || c is '(' or ')' or '/' or '{' or '}' or '[' or ']' or '<' or '>'
                    ? '_' : c);
            }

            return sb.Length > 0 ? sb.ToString() : Resources.Messages.qP();
        }

        /// <summary>Glyph names: a fixed name for glyph 0, then a prefix
        /// followed by the glyph index.</summary>
        private static List<string> BuildGlyphNames(TrueTypeFont font)
        {
            // Glyph 0 gets the fixed name, and every later glyph gets the prefix plus its index,
            // so names are unique by construction.
            var names = new List<string>(font.GlyphCount) { Resources.Messages.bY() };
            for (int glyph = 1; glyph < font.GlyphCount; glyph++)
            {
                names.Add(Resources.Messages.Bx() + glyph.ToString(CultureInfo.InvariantCulture));
            }

            return names;
        }
    }
}
