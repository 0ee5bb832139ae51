/*
 * Decodes a square grid of dark and light modules as an Aztec symbol and returns its text.
 * TryDecode first checks the centre pattern, then tries each candidate SymbolSpec for the grid
 * size. For each candidate, TryDecodeMode chains TryReadMcode, the data-module read, Reed-Solomon
 * correction, ToBits and TryParse, and any failing step rejects that candidate. TryParse turns the
 * corrected bit string into text by looking up each code with Interpret. The static tables are
 * read-only and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Text;
using CharsetSupport;

namespace AlnoTo.Barcode
{
	/// <summary>
	/// Spec-based Aztec decoder. It reads the mode message around the finder, corrects the data codewords
	/// with Reed-Solomon, drops the stuffed bits and interprets the character tables and binary shifts.
	/// </summary>
	public static class AztecReader
    {
		/// <summary>
		/// Code width in bits for each TableMode, indexed by the enum's numeric value: Upper,
		/// Lower, Mixed and Punct codes take 5 bits and Digit codes take 4, so this order must
		/// match the enum declaration.
		/// </summary>
		private static readonly int[] latchTable = { 5, 5, 5, 5, 4 };

		/// <summary>
		/// Interpret indexes mixedTable by code minus 2 for codes 2 to 27 and punctTable by code
		/// minus 6 for codes 6 to 30, so they need at least 26 and 25 characters.
		/// </summary>
		private static readonly string mixedTable = StringTable.GetString11();
		private static readonly string punctTable = StringTable.GetString12();
		/// <summary>
		/// Punct codes 2 to 5 map to these four entries in order.
		/// </summary>
		private static readonly string[] punctPairs = { StringTable.GetString13(), StringTable.GetString14(), StringTable.GetString15(), StringTable.GetString16() };

		/// <summary>
		/// Attempts to decode <paramref name="symbol"/>, returning the text. The first candidate mode
		/// that both reads its mode message and checks out is returned.
		/// </summary>
		/// <param name="symbol">Rows-first modules, <c>true</c> = dark.</param>
		/// <param name="text">Receives the decoded text when successful.</param>
		/// <returns><c>true</c> if the symbol was decoded and verified.</returns>
		public static bool TryDecode(bool[,] symbol, out string text)
        {
            // text stays null on every failure path.
            text = null;
            if (symbol == null)
            {
                return false;
            }
            int size = symbol.GetLength(0);
            // Non-square grids and grids under 15 modules are rejected before any module is
            // indexed.
            if (size != symbol.GetLength(1) || size < 15)
            {
                return false;
            }

            // For size 15 the centre is 7, and the check reads [7,7] dark, [7,8] light and [7,9]
            // dark.
            int center = size / 2;
            if (!symbol[center, center] || symbol[center, center + 1] || !symbol[center, center + 2])
            {
                return false;
            }

            // Specs are tried in turn and the first that decodes wins, so the spec order decides
            // between two modes that both check out.
            foreach (Aztec.SymbolSpec mode in Aztec.SpecsWithSize(size))
            {
                if (TryDecodeMode(symbol, center, mode, out text))
                {
                    return true;
                }
            }
            return false;
        }

		// Decode one candidate mode: read the mode message beside the finder, require it to match the
		// mode, read the data modules, correct them with Reed-Solomon and parse the bit stream.
		private static bool TryDecodeMode(bool[,] symbol, int center, Aztec.SymbolSpec mode, out string text)
		{
            text = null;
			bool compact = mode.IsCompact;
			// Passed to GetDataBitPositions; it matches the mode-message ring radius used in
			// TryReadMcode.
			int mcodeModuleReads = compact ? 5 : 7;
			if (!TryReadMcode(symbol, center, compact, out int layers, out int dataBlocks))
			{
				return false;
			}
			// A data word count above Capacity would leave a negative check-word count for
			// Reed-Solomon.
			if (layers != mode.Layers || dataBlocks < 1 || dataBlocks > mode.Capacity)
			{
				return false;
			}

			// Each position yields two modules, Major and Minor, so half the codeword bits are
			// requested; capacity 17 with 6-bit words gives 51 positions and 102 bits.
			int usedBits = mode.Capacity * mode.WordSize / 2;
			List<((int Row, int Col) Major, (int Row, int Col) Minor)> gapled;
			try
			{
				// The position builder signals a layout it cannot place with
				// BarcodeEncodingException, which here only rejects this candidate mode.
				gapled = Aztec.GetDataBitPositions(center, mcodeModuleReads, compact, mode.Layers, usedBits);
			}
			catch (BarcodeEncodingException)
			{
				return false;
			}
			char[] pairs = new char[gapled.Count * 2];
			for (int i = 0; i < gapled.Count; i++)
			{
				pairs[i * 2] = symbol[gapled[i].Major.Row, gapled[i].Major.Col] ? '1' : '0';
				pairs[i * 2 + 1] = symbol[gapled[i].Minor.Row, gapled[i].Minor.Col] ? '1' : '0';
			}
			// After reversal the last module read becomes the first bit, and the first WordSize
			// characters form codeword 0.
			Array.Reverse(pairs);
			// Packs Capacity words MSB first; with WordSize 6, the characters "101010" give 42.
			int[] all = new int[mode.Capacity];
			for (int i = 0; i < mode.Capacity; i++)
			{
				int value = 0;
				for (int bit = 0; bit < mode.WordSize; bit++)
				{
					value = (value << 1) | (pairs[(i * mode.WordSize) + bit] == '1' ? 1 : 0);
				}
				all[i] = value;
			}
			var gfField = new GaloisField(1 << mode.WordSize, Aztec.GetPrimitivePolynomial(mode.WordSize));
			// Capacity minus dataBlocks words are treated as check words.
			if (!ReedSolomonDecoder.Decode(all, mode.Capacity - dataBlocks, gfField, 1, out int[] recovered))
			{
				return false;
			}
			// Only the first dataBlocks corrected words carry data; the check words after them are
			// not parsed.
			string stream = ToBits(recovered, dataBlocks, mode.WordSize);
			return TryParse(stream, out text);
		}

		// Reads the mode message (28 bits compact, 40 bits full) on the ring around the finder, corrects
		// it over GF(16) and splits it into the layer count and the data word count.
		private static bool TryReadMcode(bool[,] symbol, int center, bool compact, out int layers, out int dataBlocks)
		{
			layers = 0;
			dataBlocks = 0;
			// Compact rings have 4 sides of 7 slots, giving 28 bits. Full rings have 4 sides of 11
			// slots with one skipped per side, giving 40 bits.
			int radius = compact ? 5 : 7;
			int sideLength = compact ? 7 : 11;
			int bitCount = compact ? 28 : 40;
			var sb = new StringBuilder(bitCount);
			int index = 0;
			for (int i = 0; i < bitCount; i++)
			{
				// Full symbols skip the reference grid module in the middle of each side.
				if (!compact && index % sideLength == 5)
				{
					index++;
				}
				int x;
				int y;
				// Sides run top row left to right, right column downward, bottom row right to
				// left, left column upward. The offset 2 - radius keeps the corners out: compact
				// index 0 gives x = -3 and index 6 gives x = 3; in full symbols the skipped index
				// 5 would be x = 0.
				if (index < sideLength)
				{
					x = index + 2 - radius;
					y = -radius;
				}
				else if (index < sideLength * 2)
				{
					x = radius;
					y = index % sideLength + 2 - radius;
				}
				else if (index < sideLength * 3)
				{
					x = radius - index % sideLength - 2;
					y = radius;
				}
				else
				{
					x = -radius;
					y = radius - index % sideLength - 2;
				}
				sb.Append(symbol[center + y, center + x] ? '1' : '0');
				index++;
			}
			string bits = sb.ToString();
			// Bits split into 4-bit words: compact has 7 words with 2 data words, full has 10 with
			// 4.
			int wordCount = compact ? 7 : 10;
			int dataWordCount = compact ? 2 : 4;
			int[] words = new int[wordCount];
			for (int i = 0; i < wordCount; i++)
			{
				words[i] = Convert.ToInt32(bits.Substring(i * 4, 4), 2);
			}
			// GF(16) generated by x^4 + x + 1 (binary 10011).
			var field = new GaloisField(16, 19);
			if (!ReedSolomonDecoder.Decode(words, wordCount - dataWordCount, field, 1, out int[] corrected))
			{
				return false;
			}
			// Data words are joined MSB first. For compact symbols the top 2 of the 8 bits are
			// layers minus 1 and the low 6 are data words minus 1; for example, 67 (binary
			// 01000011) gives 2 layers and 4 data words. Full symbols use 5 and 11 bits of 16.
			int message = 0;
			for (int i = 0; i < dataWordCount; i++)
			{
				message = (message << 4) | corrected[i];
			}
			if (compact)
			{
				layers = (message >> 6) + 1;
				dataBlocks = (message & 63) + 1;
			}
			else
			{
				layers = (message >> 11) + 1;
				dataBlocks = (message & 2047) + 1;
			}
			return true;
		}

		// MSB-first pack of the data words; a word whose first w - 1 bits are all equal carries a
		// stuffed last bit, which is dropped.
		private static string ToBits(int[] recovered, int dataWords, int wordBits)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < dataWords; i++)
			{
				var bits = new char[wordBits];
				for (int bit = 0; bit < wordBits; bit++)
				{
					// Bits are extracted MSB first into the char array.
					bits[bit] = ((recovered[i] >> (wordBits - 1 - bit)) & 1) == 1 ? '1' : '0';
				}
				// With 6-bit words, 000001 has five equal leading bits, so only 00000 is kept.
				// 010110 has mixed leading bits and keeps all six.
				string word = new string(bits, 0, wordBits - 1);
				if (!word.Contains('1') || !word.Contains('0'))
				{
					sb.Append(word);
				}
				else
				{
					sb.Append(bits);
				}
			}
			return sb.ToString();
		}

		// Walks the bit stream through the character tables. The end of the stream, or a remaining run
		// of padding ones outside a shift, ends the message.
		private static bool TryParse(string stream, out string text)
        {
            text = null;
            StringBuilder sb = new StringBuilder();

            // Decoding starts in Upper with no shift pending.
            TableMode table = TableMode.Upper;
            int position = 0;
            TableMode? shift = null;
            while (true)
            {
                // A pending shift changes the table, and so the code width, for exactly one code.
                TableMode primaryTable = shift ?? table;
                int width = latchTable[(int)primaryTable];
                // Ends cleanly when too few bits remain for a whole code, or when no shift is
                // pending and every remaining bit is 1. For example, a tail of 11111 in Upper ends
                // here instead of being read as code 31.
                if (position + width > stream.Length || (!shift.HasValue && stream.Substring(position).IndexOf('0') < 0))
                {
                    text = sb.ToString();
                    return true;
                }

                int value = 0;
                for (int i = 0; i < width; i++)
                {
                    value = (value << 1) | (stream[position + i] == '1' ? 1 : 0);
                }
                position += width;

                // The shift state is captured before clearing so that a latch read under a shift
                // can be rejected below.
                bool fromShift = shift.HasValue;
                shift = null;
                TableEntry entry = Interpret(primaryTable, value);

                switch (entry.Kind)
                {
                    case ActionKind.Text:
                        sb.Append(entry.Value);
                        continue;
                    case ActionKind.Latch:
                        // A latch is not allowed inside a shift.
                        if (fromShift)
                        {
                            return false;
                        }
                        table = entry.NextMode;
                        continue;
                    // A shift leaves table unchanged, so decoding returns to the latched table
                    // after one code.
                    case ActionKind.ShiftUpper:
                        shift = TableMode.Upper;
                        continue;
                    case ActionKind.ShiftPunct:
                        shift = TableMode.Punct;
                        continue;
                    // Only BinaryShift falls through to the byte reading below; every other case
                    // has already continued or returned.
                    case ActionKind.BinaryShift:
                        break;
                    default:
                        return false;
                }

                // Binary shift: 5-bit length, or 0 followed by an 11-bit length plus 31, then 8-bit bytes.
                if (position + 5 > stream.Length)
                {
                    return false;
                }
                // A 5-bit value of 3 reads 3 bytes. The value 0 followed by the 11 bits
                // 00000000001 reads 32 bytes.
                int length = ReadBits(stream, ref position, 5);
                if (length == 0)
                {
                    if (position + 11 > stream.Length)
                    {
                        return false;
                    }
                    length = ReadBits(stream, ref position, 11) + 31;
                }
                for (int i = 0; i < length; i++)
                {
                    if (position + 8 > stream.Length)
                    {
                        return false;
                    }
                    // Each byte becomes the char with the same value from 0 to 255, with no
                    // charset conversion. Afterwards the loop resumes in the same table.
                    sb.Append((char)ReadBits(stream, ref position, 8));
                }
            }
        }

        /// <summary>
        /// Reads count bits MSB first and advances position; callers check the bounds first.
        /// </summary>
        private static int ReadBits(string stream, ref int position, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 1) | (stream[position + i] == '1' ? 1 : 0);
            }
            position += count;
            return value;
        }

		// Looks up one code in the table of the given mode.
		private static TableEntry Interpret(TableMode primaryTable, int value)
		{
			switch (primaryTable)
			{
				case TableMode.Upper:
					switch (value)
					{
						case 0:
							return new TableEntry(ActionKind.ShiftPunct, StringTable.GetString7(), TableMode.Upper);
						case 1:
							return new TableEntry(ActionKind.Text, StringTable.GetString8(), TableMode.Upper);
						case >= 2 and <= 27:
							return new TableEntry(ActionKind.Text, ((char)('A' + value - 2)).ToString(), TableMode.Upper);
						case 28:
							return new TableEntry(ActionKind.Latch, StringTable.GetString7(), TableMode.Lower);
						case 29:
							return new TableEntry(ActionKind.Latch, StringTable.GetString7(), TableMode.Mixed);
						case 30:
							return new TableEntry(ActionKind.Latch, StringTable.GetString7(), TableMode.Digit);
						case 31:
							return new TableEntry(ActionKind.BinaryShift, StringTable.GetString7(), TableMode.Upper);
						default:
							return new TableEntry(ActionKind.Error, StringTable.GetString7(), TableMode.Upper);
					}
				case TableMode.Lower:
					switch (value)
					{
						case 0:
							return new TableEntry(ActionKind.ShiftPunct, StringTable.GetString7(), TableMode.Lower);
						case 1:
							return new TableEntry(ActionKind.Text, StringTable.GetString8(), TableMode.Lower);
						case >= 2 and <= 27:
							return new TableEntry(ActionKind.Text, ((char)('a' + value - 2)).ToString(), TableMode.Lower);
						case 28:
							// In Lower, code 28 is a one-code shift back to Upper rather than a
							// latch.
							return new TableEntry(ActionKind.ShiftUpper, StringTable.GetString7(), TableMode.Lower);
						case 29:
							return new TableEntry(ActionKind.Latch, StringTable.GetString7(), TableMode.Mixed);
						case 30:
							return new TableEntry(ActionKind.Latch, StringTable.GetString7(), TableMode.Digit);
						case 31:
							return new TableEntry(ActionKind.BinaryShift, StringTable.GetString7(), TableMode.Lower);
						default:
							return new TableEntry(ActionKind.Error, StringTable.GetString7(), TableMode.Lower);
					}
				case TableMode.Mixed:
					switch (value)
					{
						case 0:
							return new TableEntry(ActionKind.ShiftPunct, StringTable.GetString7(), TableMode.Mixed);
						case 1:
							return new TableEntry(ActionKind.Text, StringTable.GetString8(), TableMode.Mixed);
						case >= 2 and <= 27:
							return new TableEntry(ActionKind.Text, mixedTable[value - 2].ToString(), TableMode.Mixed);
						case 28:
							return new TableEntry(ActionKind.Latch, StringTable.GetString7(), TableMode.Lower);
						case 29:
							return new TableEntry(ActionKind.Latch, StringTable.GetString7(), TableMode.Upper);
						case 30:
							return new TableEntry(ActionKind.Latch, StringTable.GetString7(), TableMode.Punct);
						case 31:
							return new TableEntry(ActionKind.BinaryShift, StringTable.GetString7(), TableMode.Mixed);
						default:
							return new TableEntry(ActionKind.Error, StringTable.GetString7(), TableMode.Mixed);
					}
				case TableMode.Punct:
					switch (value)
					{
						case 0:
							return new TableEntry(ActionKind.Error, StringTable.GetString7(), TableMode.Punct);
						case 1:
							return new TableEntry(ActionKind.Text, StringTable.GetString9(), TableMode.Punct);
						case >= 2 and <= 5:
							return new TableEntry(ActionKind.Text, punctPairs[value - 2], TableMode.Punct);
						case >= 6 and <= 30:
							return new TableEntry(ActionKind.Text, punctTable[value - 6].ToString(), TableMode.Punct);
						case 31:
							return new TableEntry(ActionKind.Latch, StringTable.GetString7(), TableMode.Upper);
						default:
							return new TableEntry(ActionKind.Error, StringTable.GetString7(), TableMode.Punct);
					}
				// Digit uses 4-bit codes. Any value outside a table's listed codes maps to Error.
				case TableMode.Digit:
				default:
					switch (value)
					{
						case 0:
							return new TableEntry(ActionKind.ShiftPunct, StringTable.GetString7(), TableMode.Digit);
						case 1:
							return new TableEntry(ActionKind.Text, StringTable.GetString8(), TableMode.Digit);
						case >= 2 and <= 11:
							return new TableEntry(ActionKind.Text, ((char)('0' + value - 2)).ToString(), TableMode.Digit);
						case 12:
							return new TableEntry(ActionKind.Text, StringTable.GetString10(), TableMode.Digit);
						case 13:
							return new TableEntry(ActionKind.Text, StringTable.GetString4(), TableMode.Digit);
						case 14:
							return new TableEntry(ActionKind.Latch, StringTable.GetString7(), TableMode.Upper);
						case 15:
							return new TableEntry(ActionKind.ShiftUpper, StringTable.GetString7(), TableMode.Digit);
						default:
							return new TableEntry(ActionKind.Error, StringTable.GetString7(), TableMode.Digit);
					}
			}
		}

        /// <summary>
        /// The numeric order indexes latchTable.
        /// </summary>
        private enum TableMode
        {
            Upper,
            Lower,
            Mixed,
            Punct,
            Digit
        }

        /// <summary>
        /// Error reaches the default case in TryParse and fails the decode.
        /// </summary>
        private enum ActionKind
        {
            Text,
            Latch,
            ShiftUpper,
            ShiftPunct,
            BinaryShift,
            Error
        }

        /// <summary>
        /// Represents a table entry: the action it takes, its text and the mode it leads to.
        /// </summary>
        private readonly record struct TableEntry(ActionKind Kind, string Value, TableMode NextMode);
    }
}
