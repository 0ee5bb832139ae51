/*
 * Turns text or bytes into a square Han Xin module matrix, where true marks a dark module.
 * EncodeData splits the input into numeric and byte segments and packs them into a bit string. It
 * then picks the requested version, or the smallest one whose data capacity at the chosen
 * error-correction level holds the bits, cuts the codewords into blocks with Reed-Solomon parity
 * over GF(256), and interleaves them with a stride of 13. _Render places structure lines, corner
 * finders and reserved format positions in a flat int grid where -1 marks a free module. It fills
 * every still-free module row by row with codeword bits, keeps the lowest-penalty mask, and
 * finally writes the format word with GF(16) parity.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace AlnoTo.Barcode
{
	/// <summary>
	/// The public overloads check their arguments and pass them to EncodeData, where version 0
	/// means choose automatically and mask -1 means try all masks.
	/// </summary>
	public static class HanXin
	{
		/// <summary>
		/// Each char becomes one byte holding its code value, so only U+0000 to U+00FF pass; for
		/// example 'é' (U+00E9) becomes 0xE9, while '€' throws.
		/// </summary>
		public static bool[,] Encode(string text)
		{
			ArgumentNullException.ThrowIfNull(text);
			byte[] bytes = new byte[text.Length];
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c > 0xFF)
				{
					throw new BarcodeEncodingException($"Character '{c}' (U+{(int)c:X4}) cannot be represented in Han Xin byte encoding.");
				}

				bytes[i] = (byte)c;
			}

			return Encode(bytes);
		}

		/// <summary>
		/// Uses automatic version selection, error-correction level 2 and automatic mask choice.
		/// </summary>
		public static bool[,] Encode(byte[] data)
		{
			return EncodeData(data, 0, 2, -1);
		}

		/// <summary>
		/// The level must be 1 to 4; the version is still the smallest that fits.
		/// </summary>
		public static bool[,] Encode(byte[] data, int errorCorrectionLevel)
		{
			if (errorCorrectionLevel < 1 || errorCorrectionLevel > 4)
			{
				throw new BarcodeEncodingException("Invalid error-correction level.");
			}

			return EncodeData(data, 0, errorCorrectionLevel, -1);
		}

		/// <summary>
		/// The version fixes the symbol size; if the data does not fit that version, EncodeData
		/// throws instead of moving to a larger one.
		/// </summary>
		public static bool[,] Encode(byte[] data, int version, int errorCorrectionLevel)
		{
			if (version < 1 || version > 84)
			{
				throw new BarcodeEncodingException("Invalid version.");
			}

			if (errorCorrectionLevel < 1 || errorCorrectionLevel > 4)
			{
				throw new BarcodeEncodingException("Invalid error-correction level.");
			}

			return EncodeData(data, version, errorCorrectionLevel, -1);
		}

		/// <summary>
		/// version 0 selects the smallest fitting version; errorCorrectionLevel 1 to 4 picks which
		/// group triples of the table row apply; maskIndex -1 tries all four masks, while 1 to 4
		/// forces mask maskIndex - 1. Null or empty data throws.
		/// </summary>
		internal static bool[,] EncodeData(byte[] data, int version, int errorCorrectionLevel, int maskIndex)
		{
			// Carries the packed data codewords and the growing block lists through the
			// _ExpandData calls by ref.
			BlockState state = default;
			ArgumentNullException.ThrowIfNull(data);
			if (data.Length == 0)
			{
				throw new BarcodeEncodingException("Data is empty.");
			}

			byte[] dataCopy = data;
			int dataCopyLength = dataCopy.Length;

			// Entry i counts the consecutive ASCII digits starting at i. The extra final slot
			// stays 0, so the backward scan needs no bounds check; for example "a12b345" gives
			// 0,2,1,0,3,2,1,0.
			int[] dataDigitInfo = new int[dataCopyLength + 1];
			for (int i = dataCopyLength - 1; i >= 0; i--)
			{
				byte b = dataCopy[i];
				if (b is >= 48 and <= 57)
				{
					dataDigitInfo[i] = dataDigitInfo[i + 1] + 1;
				}
			}

			// Each entry is (type, start, count): type 1 is a digit run, type 3 is a byte run;
			// entries stay in input order.
			List<(int type, int start, int count)> dataScramble = new();
			int p1 = 0;
			int last = -1;
			while (true)
			{
				if (p1 >= dataCopyLength)
				{
					// Flushes a byte segment that is still open when the input ends.
					if (last != -1)
					{
						dataScramble.Add((3, last, p1 - last));
					}

					break;
				}

				int consecutive = dataDigitInfo[p1];
				// A digit run becomes its own numeric segment only if it is at least 8 long, or at
				// least 5 when it reaches the end of the data. For "AB12345" the run at index 2
				// ends the data, so the limit is 5 and the result is (3,0,2) then (1,2,5);
				// "12345AB" stays one byte segment because its run needs 8.
				int limit = p1 + consecutive >= dataCopyLength ? 5 : 8;
				if (consecutive >= limit)
				{
					// Closes the open byte segment before the numeric one so the segments keep the
					// input order.
					if (last != -1)
					{
						dataScramble.Add((3, last, p1 - last));
						last = -1;
					}

					dataScramble.Add((1, p1, consecutive));
					p1 += consecutive;
				}
				else
				{
					if (last == -1)
					{
						last = p1;
					}

					p1++;
				}
			}

			StringBuilder encodedBuilder = new();
			foreach ((int type, int start, int count) in dataScramble)
			{
				if (type == 3)
				{
					// Byte segment: indicator 000, a 13-bit byte count, then each byte as 8 bits,
					// most significant first.
					encodedBuilder.Append("000");
					_AppendBits(encodedBuilder, count, 13);
					for (int i = 0; i < count; i++)
					{
						_AppendBits(encodedBuilder, dataCopy[start + i], 8);
					}
				}
				else
				{
					// Numeric segment: indicator 011, then digits in groups of three, each written
					// as a 10-bit decimal value (999 fits in 10 bits), with only the last group
					// allowed to hold 1 or 2 digits.
					encodedBuilder.Append("011");
					int triples, tail;
					{
						triples = (count + 2) / 3;
						for (int t = 0; t < triples; t++)
						{
							int triStart = t * 3;
							int triCount = count - triStart < 3 ? count - triStart : 3;
							int value = 0;
							for (int j = 0; j < triCount; j++)
							{
								// Subtracting 48 turns the ASCII digit into its value, so "407"
								// becomes 407.
								value = (value * 10) + (dataCopy[start + triStart + j] - 48);
							}

							_AppendBits(encodedBuilder, value, 10);
						}
					}
					// The 2-bit tail follows (count - 1) % 3. A count of 10 leaves a 1-digit last
					// group and gives "00", 11 gives "01", and 12 gives "11".
					tail = (count - 1) % 3;
					encodedBuilder.Append(tail switch
					{
						0 => "00",
						1 => "01",
						_ => "11",
					});
				}
			}

			string encoded = encodedBuilder.ToString();
			int eccLevelIndex = errorCorrectionLevel - 1;
			int[]? selected = null;
			int selectedSize = 0;
			int selectedCapacityCodewords = 0;
			int selectedCapacityRemainder = 0;
			int selectedDataCodewords = 0;
			(int blockCount, int dataCodewords, int eccCodewords)[]? selectedStructure = null;
			// Rows are scanned in ascending version order, so with automatic selection the first
			// row whose data bits hold the encoded string wins. Version 1 at level 2: 205 bits
			// give 25 codewords with 5 bits left over; the group (1,17,8) takes 8 parity
			// codewords, leaving 17 data codewords, or 136 bits.
			foreach (int[] candidate in VersionTable)
			{
				int candidateSize = candidate[1];
				int capacityBits = candidate[4];
				int capacityCodewords = capacityBits / 8;
				int capacityRemainder = capacityBits % 8;
				(int blockCount, int dataCodewords, int eccCodewords)[] structure = new (int blockCount, int dataCodewords, int eccCodewords)[3];
				int totalEccCodewords = 0;
				for (int g = 0; g < 3; g++)
				{
					// Five header ints come first, then 9 ints per level and 3 per group; level 2
					// (index 1), group 0 gives offset 14.
					int offset = 5 + ((eccLevelIndex * 3) + g) * 3;
					(int blockCount, int dataCodewords, int eccCodewords) current = (candidate[offset], candidate[offset + 1], candidate[offset + 2]);
					structure[g] = current;
					// Unused groups have blockCount 0, so their -1 lengths add nothing.
					totalEccCodewords += current.blockCount * current.eccCodewords;
				}

				int totalDataCodewords = capacityCodewords - totalEccCodewords;
				int totalDataBits = totalDataCodewords * 8;
				// With a fixed version only that row is tested; if it cannot hold the bits,
				// selected stays null and the exception below is thrown.
				if (version != 0 && candidate[0] != version)
				{
					continue;
				}

				if (encoded.Length <= totalDataBits)
				{
					selected = candidate;
					selectedSize = candidateSize;
					selectedCapacityCodewords = capacityCodewords;
					selectedCapacityRemainder = capacityRemainder;
					selectedDataCodewords = totalDataCodewords;
					selectedStructure = structure;

					break;
				}
			}

			if (selected == null)
			{
				throw new BarcodeEncodingException("Data is too long for the selected Han Xin version and error-correction level.");
			}

			int[] selectedValue = selected;
			// Spacing and spacing count drive _BlockPlacement; rows with a count of 0 get no
			// structure lines.
			int moduleSpacing = selectedValue[2];
			int spacingCount = selectedValue[3];

			int dataSymBits = selectedDataCodewords * 8;
			// Right-pads the bit string with '0' so it fills the data codewords exactly.
			char[] bits = new char[dataSymBits];
			for (int i = 0; i < dataSymBits; i++)
			{
				bits[i] = i < encoded.Length ? encoded[i] : '0';
			}

			var groups = selectedStructure!;
			(int blockCount, int dataCodewords, int eccCodewords) part2 = groups[0];
			(int blockCount, int dataCodewords, int eccCodewords) part4 = groups[1];
			(int blockCount, int dataCodewords, int eccCodewords) part6 = groups[2];

			state.Data = new int[selectedDataCodewords];
			for (int i = 0; i < state.Data.Length; i++)
			{
				int value = 0;
				for (int j = 0; j < 8; j++)
				{
					// Packs eight characters per codeword, most significant first; "01000001"
					// becomes 65.
					value = (value * 2) + (bits[(i * 8) + j] - 48);
				}

				state.Data[i] = value;
			}

			int g1Count = part2.blockCount;
			int g1DataLen = part2.dataCodewords;
			int g1EccLen = part2.eccCodewords;
			int g2Count = part4.blockCount;
			int g2DataLen = part4.dataCodewords;
			int g2EccLen = part4.eccCodewords;
			int g3Count = part6.blockCount;
			int g3DataLen = part6.dataCodewords;
			int g3EccLen = part6.eccCodewords;

			// Blocks are cut in group order from consecutive codewords, so the blockCount ×
			// dataCodewords values of the three groups must add up to selectedDataCodewords.
			state.DataBlocks = new List<int[]>();
			state.EccBlocks = new List<int[]>();
			state.DataOffset = 0;
			_ExpandData(g1Count, g1DataLen, g1EccLen, ref state);
			_ExpandData(g2Count, g2DataLen, g2EccLen, ref state);
			_ExpandData(g3Count, g3DataLen, g3EccLen, ref state);

			var interleaved = new List<int>();
			// Each block's data codewords are followed directly by its parity codewords, block
			// after block.
			for (int b = 0; b < state.DataBlocks!.Count; b++)
			{
				interleaved.AddRange(state.DataBlocks[b]);
				interleaved.AddRange(state.EccBlocks![b]);
			}

			var fullCodewords = new List<int>(selectedCapacityCodewords);
			// Stride-13 interleave: the output takes positions 0,13,26,… then 1,14,27,… through
			// column 12. With 25 codewords the order is 0,13,1,14,…,11,24,12. Columns 0 to 12
			// cover every remainder mod 13, so each position is taken exactly once, and the min()
			// handles capacities under 13.
			int perBlockProcessed = Math.Min(selectedCapacityCodewords - 1, 12);
			for (int col = 0; col <= perBlockProcessed; col++)
			{
				for (int g = col; g <= selectedCapacityCodewords - 1; g += 13)
				{
					if (g < selectedCapacityCodewords)
					{
						fullCodewords.Add(interleaved[g]);
					}
				}
			}
			List<int> finalCodewords = fullCodewords;

			// When the capacity is not a multiple of 8 (205 bits leaves 5), the extra zero
			// codeword supplies the trailing module bits during the fill.
			if (selectedCapacityRemainder > 0)
			{
				finalCodewords.Add(0);
			}

			return _Render(finalCodewords, selectedSize, moduleSpacing, spacingCount, eccLevelIndex, maskIndex);
		}

		/// <summary>
		/// Module values are -1 for free, 0 for light and 1 for dark. eccLevel is the 0-based level
		/// index, and maskSelector is -1 or 1 to 4.
		/// </summary>
		private static bool[,] _Render(List<int> codewords, int size, int spacing, int count, int eccLevel, int maskSelector)
		{
			GridSize grid;
			grid.Size = size;
			int[] image = new int[grid.Size * grid.Size];
			// Only modules still at -1 after the fixed patterns are placed receive data bits and
			// masking.
			Array.Fill(image, -1);

			if (count != 0)
			{
				// Rows with a count of 0 also have spacing -1, and for them the structure lines
				// are skipped.
				_BlockPlacement(image, grid.Size, spacing, count);
			}

			// Finder patterns in the four corners
			for (int row = 0; row < FinderPattern.Length; row++)
			{
				// Each pattern is 8×8: a 7×7 figure plus a zero row and column that act as a light
				// separator. The top-left copy is placed as is, the top-right is mirrored left to
				// right, the bottom-right is turned 180°, and the bottom-left uses
				// AlternateFinderPattern mirrored top to bottom.
				for (int col = 0; col < FinderPattern[0].Length; col++)
				{
					int a = FinderPattern[row][col];
					int b = AlternateFinderPattern[row][col];
					image[_ImageIndex(col, row, ref grid)] = a;
					image[_ImageIndex(grid.Size - col - 1, row, ref grid)] = a;
					image[_ImageIndex(grid.Size - col - 1, grid.Size - row - 1, ref grid)] = a;
					image[_ImageIndex(col, grid.Size - row - 1, ref grid)] = b;
				}
			}

			// Reserve the format information around the finder patterns
			List<(int x, int y)[]> formatInformation = _BuildFormatInformation(grid.Size);
			// Setting the reserved positions to 0 keeps the data fill and the masks off them; the
			// real format bits are written after the mask is chosen.
			foreach ((int x, int y)[] pair in formatInformation)
			{
				foreach ((int x, int y) in pair)
				{
					image[_ImageIndex(x, y, ref grid)] = 0;
				}
			}

			// Mask selection: candidates 0..3, or single mask '1/2/3/4' specified
			int[] candidates = maskSelector != -1
				? new int[] { maskSelector - 1 }
				: new int[] { 0, 1, 2, 3 };

			// A mask image has 1 where the mask function gives 0 and the module is still free. It
			// is built before the data fill, so fixed patterns are never flipped. Mask 0 gives 1
			// everywhere, so its image is all zero.
			int[][] maskImages = new int[candidates.Length][];
			for (int k = 0; k < candidates.Length; k++)
			{
				int msk = candidates[k];
				int[] copy = new int[grid.Size * grid.Size];
				for (int row = 0; row < grid.Size; row++)
				{
					for (int col = 0; col < grid.Size; col++)
					{
						// Coordinates are 1-based, which also keeps x % y and y % x in mask 3 from
						// dividing by zero.
						bool inverted = _MaskValue(msk, col + 1, row + 1) == 0
							&& image[_ImageIndex(col, row, ref grid)] == -1;
						copy[_ImageIndex(col, row, ref grid)] = inverted ? 1 : 0;
					}
				}

				maskImages[k] = copy;
			}

			// Bit matrix fill (row-major, starting at (0,0))
			int x1 = 0, y1 = 0;
			int codewordIndex = 0;
			for (; ; )
			{
				if (y1 == grid.Size) { break; }

				// Each free module, in row-major order, takes the next codeword bit, most
				// significant first; bit index 10 is the third-highest bit of codeword 1. The fill
				// needs no more free modules than 8 × codewords.Count, which depends on the table
				// capacity matching the layout.
				if (image[_ImageIndex(x1, y1, ref grid)] == -1)
				{
					int bit = (codewords[codewordIndex / 8] >> (7 - (codewordIndex % 8))) & 1;
					image[_ImageIndex(x1, y1, ref grid)] = bit;
					codewordIndex++;
				}
				x1++;
				if (x1 == grid.Size)
				{
					x1 = 0;
					y1++;
				}
			}

			// Mask selection: pick the candidate with the lowest penalty
			int[]? finalImage = null;
			// A forced mask is used without scoring, and its index goes straight into the format
			// word.
			int finalMaskIndex = maskSelector != -1 ? maskSelector - 1 : 0;
			int minPenalty = 999999999;
			// XOR flips free modules where the mask image is 1. The comparison is strict, so on a
			// tie the earlier candidate stays.
			for (int k = 0; k < maskImages.Length; k++)
			{
				int[] imageWithMask = new int[grid.Size * grid.Size];
				for (int i = 0; i < grid.Size * grid.Size; i++)
				{
					imageWithMask[i] = image[i] ^ maskImages[k][i];
				}

				if (maskImages.Length != 1)
				{
					int penalty = _ScoreImage(imageWithMask, grid.Size);
					if (penalty < minPenalty)
					{
						finalImage = imageWithMask;
						finalMaskIndex = candidates[k];
						minPenalty = penalty;
					}
				}
				else { finalImage = imageWithMask; }
			}

			int[] chosen = finalImage!;

			// Size is 21 + 2·version (version 1 is 23), so (size - 21) >> 1 recovers the version.
			// The word is ((version + 20)·4 + eccLevel)·4 + mask; version 1, level index 1, mask 2
			// gives (21·4 + 1)·4 + 2 = 342 = 0x156, split into the nibbles 1, 5, 6.
			int versionBit = ((((grid.Size - 21) >> 1) + 20) * 4 + eccLevel) * 4 + finalMaskIndex;
			int[] codewords2 = { (versionBit & 0x0F00) >> 8, (versionBit & 0x00F0) >> 4, versionBit & 0x000F };
			// Three data nibbles plus four GF(16) parity nibbles make 28 bits; the fixed 010101
			// brings the total to 34, one bit per reserved pair.
			var bchInfo = new List<int>(34);
			foreach (int c in codewords2) { _AppendBits(bchInfo, c, 4); }
			foreach (int c in _RsBch(codewords2, 4, Gf16)) { _AppendBits(bchInfo, c, 4); }
			bchInfo.AddRange(new int[6] { 0, 1, 0, 1, 0, 1 });

			// Bit i goes to both positions of pair i.
			for (int i = 0; i < formatInformation.Count; i++)
			{
				foreach ((int x, int y) coord in formatInformation[i])
				{
					chosen[_ImageIndex(coord.x, coord.y, ref grid)] = bchInfo[i];
				}
			}

			// The result is indexed [row, column].
			var result = new bool[grid.Size, grid.Size];
			for (int y = 0; y < grid.Size; y++)
			{
				for (int x = 0; x < grid.Size; x++)
				{
					result[y, x] = chosen[_ImageIndex(x, y, ref grid)] == 1;
				}
			}

			return result;
		}

		/// <summary>
		/// x and y are 1-based, and a return of 0 means the module is inverted. Mask 0 never
		/// inverts; mask 1 inverts where x + y is even, as at (1,1).
		/// </summary>
		private static int _MaskValue(int maskId, int x, int y)
		{
			return maskId switch
			{
				0 => 1,
				1 => (x + y) % 2,
				2 => (((x + y) % 3) + (x % 3)) % 2,
				_ => ((x % y) + (y % x) + (y % 3) + (x % 3)) % 2,
			};
		}

		/// <summary>
		/// Returns 34 pairs, each a position beside the top finders paired with its 180° rotation
		/// (width-1-x, width-1-y); at width 23, (0,8) pairs with (22,14). The list order decides
		/// which format bit each pair receives.
		/// </summary>
		private static List<(int x, int y)[]> _BuildFormatInformation(int width)
		{
			var list = new List<(int x, int y)[]>(34);

			// Top-left: (0..8, 8) then (8, 7..0)
			for (int x = 0; x <= 8; x++)
			{
				list.Add(new[] { (x, 8), (width - (x + 1), width - 9) });
			}

			for (int y = 7; y >= 0; y--)
			{
				int y2 = y + 1;
				list.Add(new[] { (8, y), (width - 9, width - y2) });
			}

			// Top-right: (width - 9, 0..8) then (width - 8..width - 1, 8)
			for (int i = 0; i <= 8; i++)
			{
				int i2 = i + 1;
				list.Add(new[] { (width - 9, i), (8, width - i2) });
			}

			for (int i = 8; i >= 1; i--)
			{
				int i2 = i - 1;
				list.Add(new[] { (width - i, 8), (i2, width - 9) });
			}

			return list;
		}

		private static void _BlockPlacement(int[] image, int size, int spacing, int count)
		{
			// Modules is the same array as the caller's image, so every write lands there.
			ModuleGrid grid = default;
			grid.Size = size;
			grid.Modules = image;
			// margin is the width of the final, irregular segment; version 4 gives 29 - 14·1 = 15.
			int margin = grid.Size - (spacing * count);

			int verticalBlock = 0;
			int invert = 0;
			// The loop draws lines at 0, spacing, 2·spacing, … until adding margin to a line
			// reaches size, then jumps to size - 1. For version 4 the lines are 0, 14 and 28.
			while (verticalBlock < grid.Size)
			{
				for (int horizontalBlock = 0; horizontalBlock < grid.Size; horizontalBlock++)
				{
					bool pixel;
					if (horizontalBlock + margin < grid.Size)
					{
						pixel = (((horizontalBlock / spacing) + invert) % 2 == 0
							&& (verticalBlock != 0 || horizontalBlock >= spacing))
							|| horizontalBlock % spacing == 0;
					}
					else
					{
						pixel = (count + invert) % 2 == 0;
					}

					if (pixel)
					{
						// _SetPixel writes the module and its transposed counterpart, so each
						// horizontal line also draws the matching vertical line.
						_SetPixel(horizontalBlock, verticalBlock, 1, ref grid);

						// A dark module gets a light diagonal neighbour at (h+1, v+1) unless that
						// would leave the grid.
						if (horizontalBlock + 1 < grid.Size && verticalBlock + 1 < grid.Size)
						{
							_SetPixel(horizontalBlock + 1, verticalBlock + 1, 0, ref grid);
						}
					}
				}

				if ((verticalBlock + margin) == grid.Size)
				{
					verticalBlock = verticalBlock + margin - 1;
				}
				else
				{
					verticalBlock += spacing;
				}

				// invert alternates from line to line, shifting which segments are drawn.
				invert = 1 - invert;
			}

			// Walks every multiple of spacing up to size - 2 in the mirrored frame. Odd multiples
			// set to light the modules at x 0–1 beside rows line-1 to line+1, plus their
			// transposed counterparts.
			for (int line = spacing; line <= grid.Size - 2; line += spacing)
			{
				if ((line / spacing) % 2 != 0)
				{
					grid.Modules[_MirroredIndex(0, line - 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(0, line + 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(1, line - 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(1, line, ref grid)] = 0;
					grid.Modules[_MirroredIndex(1, line + 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(line - 1, 0, ref grid)] = 0;
					grid.Modules[_MirroredIndex(line + 1, 0, ref grid)] = 0;
					grid.Modules[_MirroredIndex(line - 1, 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(line, 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(line + 1, 1, ref grid)] = 0;
				}

				// The far-edge band at x size-2 to size-1 is set to light only when the edge
				// module just before the line is not dark.
				if (grid.Modules[_MirroredIndex(grid.Size - 1, line - 1, ref grid)] != 1)
				{
					grid.Modules[_MirroredIndex(grid.Size - 1, line - 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(grid.Size - 2, line - 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(grid.Size - 2, line, ref grid)] = 0;
					grid.Modules[_MirroredIndex(grid.Size - 2, line + 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(grid.Size - 1, line + 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(line - 1, grid.Size - 1, ref grid)] = 0;
					grid.Modules[_MirroredIndex(line - 1, grid.Size - 2, ref grid)] = 0;
					grid.Modules[_MirroredIndex(line, grid.Size - 2, ref grid)] = 0;
					grid.Modules[_MirroredIndex(line + 1, grid.Size - 2, ref grid)] = 0;
					grid.Modules[_MirroredIndex(line + 1, grid.Size - 1, ref grid)] = 0;
				}
			}
		}

		/// <summary>
		/// The loop index col serves as both a column and a row number, so every column and every
		/// row is scored once. The score is the run penalty plus the finder-like penalty.
		/// </summary>
		private static int _ScoreImage(int[] image, int width)
		{
			int penalty = 0;
			int finalPenalty = 0;
			for (int col = 0; col < width; col++)
			{
				int[] column = new int[width];
				for (int row = 0; row < width; row++) { column[row] = image[(row * width) + col]; }

				(int p1, int p3) = _CalcPenalty(_ColumnScrle(column));
				finalPenalty += p3;
				penalty += p1;

				int[] row2 = new int[width];
				for (int col2 = 0; col2 < width; col2++) { row2[col2] = image[(col * width) + col2]; }

				(int p1r, int p3r) = _CalcPenalty(_ColumnScrle(row2));
				finalPenalty += p3r;
				penalty += p1r;
			}

			return penalty + finalPenalty;
		}

		/// <summary>
		/// scrle holds run lengths starting with a light run that may be 0, so even indices are
		/// light runs and odd indices dark runs. p1 adds 4 × length for every run of 3 or more, so
		/// a run of 5 adds 20.
		/// </summary>
		private static (int p1, int p3) _CalcPenalty(List<int> scrle)
		{
			int p1 = 0;
			foreach (int run in scrle) { if (run >= 3) { p1 += run * 4; } }

			int p3 = 0;
			int n = scrle.Count;
			// Looks for dark, light, dark, light runs of one unit each, followed by a dark run of
			// three units at k (1:1:1:1:3). It adds 50 when the pattern starts at k = 5 or sits at
			// the end, and otherwise only if the light run before (k-5) or after (k+1) is at least
			// 3. Runs 2,1,1,1,1,3,4 match at k = 5 with unit 1.
			for (int k = 5; k <= n - 1; k += 2)
			{
				if (scrle[k] % 3 != 0) { continue; }

				int unit = scrle[k] / 3;
				if (scrle[k - 4] != unit || scrle[k - 3] != unit || scrle[k - 2] != unit || scrle[k - 1] != unit)
				{
					continue;
				}

				if (k == 5 || k + 2 >= n)
				{
					p3 += 50;
				}
				else if (scrle[k - 5] >= 3 || scrle[k + 1] >= 3)
				{
					p3 += 50;
				}
			}

			// The mirrored pattern, 3:1:1:1:1: a three-unit dark run at k followed by four
			// one-unit runs; the bound k <= n-5 keeps k+4 in range.
			for (int k = 1; k <= n - 5; k += 2)
			{
				if (scrle[k] % 3 != 0) { continue; }

				int unit = scrle[k] / 3;
				if (scrle[k + 1] != unit || scrle[k + 2] != unit || scrle[k + 3] != unit || scrle[k + 4] != unit)
				{
					continue;
				}

				if (k == 1 || k + 6 >= n)
				{
					p3 += 50;
				}
				else if (scrle[k - 1] >= 3 || scrle[k + 5] >= 3)
				{
					p3 += 50;
				}
			}

			return (p1, p3);
		}

		/// <summary>
		/// The list keeps the current colour as its last entry and the current run length just
		/// before it, starting at 0,0 (an empty light run). Each pixel either extends that run or
		/// appends a new run of 1. For example 1,1,0,0,0,1 yields 0,2,3,1.
		/// </summary>
		private static List<int> _ColumnScrle(int[] image)
		{
			var result = new List<int> { 0, 0 };
			foreach (int pixel in image)
			{
				result.Add(pixel);
				// After the add and the swap the list ends run, pixel, oldColour. The pushed copy
				// of pixel and oldColour are then popped, so lastColor receives the new pixel and
				// lastRun receives the previous colour.
				_NormalizeScrle(result);
				result.Add(result[^2]);
				int lastColor = result[^1];
				result.RemoveAt(result.Count - 1);
				int lastRun = result[^1];
				result.RemoveAt(result.Count - 1);
				// Same colour: swap to bring the run length last, increment it, then swap back.
				// Otherwise append 1 and swap so the colour stays last.
				if (lastRun == lastColor)
				{
					_NormalizeScrle(result);
					result[^1]++;
					_NormalizeScrle(result);
				}
				else
				{
					result.Add(1);
					_NormalizeScrle(result);
				}
			}
			// Drops the trailing colour, leaving only run lengths.
			result.RemoveAt(result.Count - 1);
			return result;
		}

		/// <summary>
		/// Swaps the last two entries; the list must hold at least two.
		/// </summary>
		private static void _NormalizeScrle(List<int> v)
		{
			(v[^2], v[^1]) = (v[^1], v[^2]);
		}

		// Reed-Solomon parity
		private static int[] _RsBch(int[] data, int len, GaloisField field)
		{
			// Shift-register Reed-Solomon: poly holds the generator coefficients without the
			// leading 1, with poly[0] as the constant term. For each symbol, feedback = symbol XOR
			// result[0], and every register shifts toward index 0 while adding feedback ×
			// coefficient. result[0] is the highest-degree parity symbol; len symbols are
			// returned.
			int[] poly = field.GeneratorPolynomial(len);
			int[] result = new int[len];
			foreach (int d in data)
			{
				int b = d ^ result[0];
				for (int i = 0; i <= len - 2; i++)
				{
					int p = field.Multiply(poly[len - 1 - i], b);
					result[i] = result[i + 1] ^ p;
				}

				result[len - 1] = field.Multiply(poly[0], b);
			}

			return result;
		}

		/// <summary>
		/// Appends the low `bits` bits of value as '0'/'1', most significant first, and drops any
		/// higher bits; value 5 with 4 bits gives "0101".
		/// </summary>
		private static void _AppendBits(StringBuilder sb, int value, int bits)
		{
			for (int i = bits - 1; i >= 0; i--)
			{
				sb.Append((value >> i) & 1);
			}
		}

		private static void _AppendBits(List<int> list, int value, int bits)
		{
			for (int i = bits - 1; i >= 0; i--)
			{
				list.Add((value >> i) & 1);
			}
		}

		private static int[][] _InitNfcis()
		{
			// version, size, module spacing, spacing count, capacity in bits,
			//  then for each of 4 ECC levels three groups of: blockCount, dataLen, eccLen
			int[] data = new int[]{1,23,-1,0,205,1,21,4,0,-1,-1,0,-1,-1,1,17,8,0,-1,-1,0,-1,-1,1,13,12,0,-1,-1,0,-1,-1,1,9,16,0,-1,-1,0,-1,-1,2,25,-1,0,301,1,31,6,0,-1,-1,0,-1,-1,1,25,12,0,-1,-1,0,-1,-1,1,19,18,0,-1,-1,0,-1,-1,1,15,22,0,-1,-1,0,-1,-1,3,27,-1,0,405,1,42,8,0,-1,-1,0,-1,-1,1,34,16,0,-1,-1,0,-1,-1,1,26,24,0,-1,-1,0,-1,-1,1,20,30,0,-1,-1,0,-1,-1,4,29,14,1,439,1,46,8,0,-1,-1,0,-1,-1,1,38,16,0,-1,-1,0,-1,-1,1,30,24,0,-1,-1,0,-1,-1,1,22,32,0,-1,-1,0,-1,-1,5,31,16,1,555,1,57,12,0,-1,-1,0,-1,-1,1,49,20,0,-1,-1,0,-1,-1,1,37,32,0,-1,-1,0,-1,-1,1,14,20,1,13,22,0,-1,-1,6,33,16,1,675,1,70,14,0,-1,-1,0,-1,-1,1,58,26,0,-1,-1,0,-1,-1,1,24,20,1,22,18,0,-1,-1,1,16,24,1,18,26,0,-1,-1,7,35,17,1,805,1,84,16,0,-1,-1,0,-1,-1,1,70,30,0,-1,-1,0,-1,-1,1,26,22,1,28,24,0,-1,-1,2,14,20,1,12,20,0,-1,-1,8,37,18,1,943,1,99,18,0,-1,-1,0,-1,-1,1,40,18,1,41,18,0,-1,-1,1,31,26,1,32,28,0,-1,-1,2,16,24,1,15,22,0,-1,-1,9,39,19,1,1089,1,114,22,0,-1,-1,0,-1,-1,2,48,20,0,-1,-1,0,-1,-1,2,24,20,1,26,22,0,-1,-1,2,18,28,1,18,26,0,-1,-1,10,41,20,1,1243,1,131,24,0,-1,-1,0,-1,-1,1,52,22,1,57,24,0,-1,-1,2,27,24,1,29,24,0,-1,-1,2,21,32,1,19,30,0,-1,-1,11,43,14,2,1289,1,135,26,0,-1,-1,0,-1,-1,1,56,24,1,57,24,0,-1,-1,2,28,24,1,31,26,0,-1,-1,2,22,32,1,21,32,0,-1,-1,12,45,15,2,1455,1,153,28,0,-1,-1,0,-1,-1,1,62,26,1,65,28,0,-1,-1,2,32,28,1,33,28,0,-1,-1,3,17,26,1,22,30,0,-1,-1,13,47,16,2,1629,1,86,16,1,85,16,0,-1,-1,1,71,30,1,72,30,0,-1,-1,2,37,32,1,35,30,0,-1,-1,3,20,30,1,21,32,0,-1,-1,14,49,16,2,1805,1,94,18,1,95,18,0,-1,-1,2,51,22,1,55,24,0,-1,-1,3,30,26,1,31,26,0,-1,-1,4,18,28,1,17,24,0,-1,-1,15,51,17,2,1995,1,104,20,1,105,20,0,-1,-1,2,57,24,1,61,26,0,-1,-1,3,33,28,1,36,30,0,-1,-1,4,20,30,1,19,30,0,-1,-1,16,53,17,2,2187,1,115,22,1,114,22,0,-1,-1,2,65,28,1,61,26,0,-1,-1,3,38,32,1,33,30,0,-1,-1,5,19,28,1,14,24,0,-1,-1,17,55,18,2,2393,1,126,24,1,125,24,0,-1,-1,2,70,30,1,69,30,0,-1,-1,4,33,28,1,29,26,0,-1,-1,5,20,30,1,19,30,0,-1,-1,18,57,19,2,2607,1,136,26,1,137,26,0,-1,-1,3,56,24,1,59,26,0,-1,-1,5,35,30,0,-1,-1,0,-1,-1,6,18,28,1,21,28,0,-1,-1,19,59,20,2,2829,1,148,28,1,149,28,0,-1,-1,3,61,26,1,64,28,0,-1,-1,7,24,20,1,23,22,0,-1,-1,6,20,30,1,21,32,0,-1,-1,20,61,20,2,3053,3,107,20,0,-1,-1,0,-1,-1,3,65,28,1,72,30,0,-1,-1,7,26,22,1,23,22,0,-1,-1,7,19,28,1,20,32,0,-1,-1,21,63,21,2,3291,3,115,22,0,-1,-1,0,-1,-1,4,56,24,1,63,28,0,-1,-1,7,28,24,1,25,22,0,-1,-1,8,18,28,1,21,22,0,-1,-1,22,65,16,3,3383,2,116,22,1,122,24,0,-1,-1,4,56,24,1,72,30,0,-1,-1,7,28,24,1,32,26,0,-1,-1,8,18,28,1,24,30,0,-1,-1,23,67,17,3,3631,3,127,24,0,-1,-1,0,-1,-1,5,51,22,1,62,26,0,-1,-1,7,30,26,1,35,26,0,-1,-1,8,20,30,1,21,32,0,-1,-1,24,69,17,3,3887,2,135,26,1,137,26,0,-1,-1,5,56,24,1,59,26,0,-1,-1,7,33,28,1,30,28,0,-1,-1,11,16,24,1,19,26,0,-1,-1,25,71,18,3,4151,3,105,20,1,121,22,0,-1,-1,5,61,26,1,57,26,0,-1,-1,9,28,24,1,28,22,0,-1,-1,10,19,28,1,18,30,0,-1,-1,26,73,18,3,4423,2,157,30,1,150,28,0,-1,-1,5,65,28,1,61,26,0,-1,-1,8,33,28,1,34,30,0,-1,-1,10,19,28,2,15,26,0,-1,-1,27,75,19,3,4703,3,126,24,1,115,22,0,-1,-1,7,51,22,1,54,22,0,-1,-1,8,35,30,1,37,30,0,-1,-1,15,15,22,1,10,22,0,-1,-1,28,77,19,3,4991,4,105,20,1,103,20,0,-1,-1,7,56,24,1,45,18,0,-1,-1,10,31,26,1,27,26,0,-1,-1,10,17,26,3,20,28,1,21,28,29,79,20,3,5287,3,139,26,1,137,28,0,-1,-1,6,66,28,1,66,30,0,-1,-1,9,36,30,1,34,32,0,-1,-1,13,19,28,1,17,32,0,-1,-1,30,81,20,3,5591,6,84,16,1,82,16,0,-1,-1,6,70,30,1,68,30,0,-1,-1,7,35,30,3,33,28,1,32,28,13,20,30,1,20,28,0,-1,-1,31,83,21,3,5903,5,105,20,1,94,18,0,-1,-1,6,74,32,1,71,30,0,-1,-1,11,33,28,1,34,32,0,-1,-1,13,19,28,3,16,26,0,-1,-1,32,85,17,4,6033,4,127,24,1,126,24,0,-1,-1,7,66,28,1,66,30,0,-1,-1,12,30,24,1,24,28,1,24,30,15,19,28,1,17,32,0,-1,-1,33,87,17,4,6353,7,84,16,1,78,16,0,-1,-1,7,70,30,1,66,28,0,-1,-1,12,33,28,1,32,30,0,-1,-1,14,21,32,1,24,28,0,-1,-1,34,89,18,4,6689,5,117,22,1,117,24,0,-1,-1,8,66,28,1,58,26,0,-1,-1,11,38,32,1,34,32,0,-1,-1,15,20,30,2,17,26,0,-1,-1,35,91,18,4,7025,4,148,28,1,146,28,0,-1,-1,8,68,30,1,70,24,0,-1,-1,10,36,32,3,38,28,0,-1,-1,16,19,28,3,16,26,0,-1,-1,36,93,19,4,7377,4,126,24,2,135,26,0,-1,-1,8,70,28,2,43,26,0,-1,-1,13,32,28,2,41,30,0,-1,-1,17,19,28,3,15,26,0,-1,-1,37,95,19,4,7729,5,136,26,1,132,24,0,-1,-1,5,67,30,4,68,28,1,69,28,14,35,30,1,32,24,0,-1,-1,18,18,26,3,16,28,1,14,28,38,97,19,4,8089,3,142,26,3,141,28,0,-1,-1,8,70,30,1,73,32,1,74,32,12,34,30,3,34,26,1,35,28,18,21,32,1,27,30,0,-1,-1,39,99,20,4,8465,5,116,22,2,103,20,1,102,20,9,74,32,1,74,30,0,-1,-1,14,34,28,2,32,32,1,32,30,19,21,32,1,25,26,0,-1,-1,40,101,20,4,8841,7,116,22,1,117,22,0,-1,-1,11,65,28,1,58,24,0,-1,-1,15,38,32,1,27,28,0,-1,-1,20,20,30,1,20,32,1,21,32,41,103,17,5,9009,6,136,26,1,130,24,0,-1,-1,11,66,28,1,62,30,0,-1,-1,14,34,28,3,34,32,1,30,30,18,20,30,3,20,28,2,15,26,42,105,17,5,9401,5,105,20,2,115,22,2,116,22,10,75,32,1,73,32,0,-1,-1,16,38,32,1,27,28,0,-1,-1,22,19,28,2,16,30,1,19,30,43,107,18,5,9799,6,147,28,1,146,28,0,-1,-1,11,66,28,2,65,30,0,-1,-1,18,33,28,2,33,30,0,-1,-1,22,21,32,1,28,30,0,-1,-1,44,109,18,5,10207,6,116,22,3,125,24,0,-1,-1,11,75,32,1,68,30,0,-1,-1,13,35,28,6,34,32,1,30,30,23,21,32,1,26,30,0,-1,-1,45,111,18,5,10623,7,105,20,4,95,18,0,-1,-1,12,67,28,1,63,30,1,62,32,21,31,26,2,33,32,0,-1,-1,23,21,32,2,24,30,0,-1,-1,46,113,19,5,11045,10,116,22,0,-1,-1,0,-1,-1,12,74,32,1,78,30,0,-1,-1,18,37,32,1,39,30,1,41,28,25,21,32,1,27,28,0,-1,-1,47,115,19,5,11477,5,126,24,4,115,22,1,114,22,12,67,28,2,66,32,1,68,30,21,35,30,1,39,30,0,-1,-1,26,21,32,1,28,28,0,-1,-1,48,117,19,5,11917,9,126,24,1,117,22,0,-1,-1,13,75,32,1,68,30,0,-1,-1,20,35,30,3,35,28,0,-1,-1,27,21,32,1,28,30,0,-1,-1,49,119,17,6,12111,9,126,24,1,137,26,0,-1,-1,13,71,30,2,68,32,0,-1,-1,20,37,32,1,39,28,1,38,28,24,20,32,5,25,28,0,-1,-1,50,121,17,6,12559,8,147,28,1,141,28,0,-1,-1,10,73,32,4,74,30,1,73,30,16,36,32,6,39,30,1,37,30,27,21,32,3,20,26,0,-1,-1,51,123,18,6,13025,9,137,26,1,135,26,0,-1,-1,12,70,30,4,75,32,0,-1,-1,24,35,30,1,40,28,0,-1,-1,23,20,32,8,24,30,0,-1,-1,52,125,18,6,13489,14,95,18,1,86,18,0,-1,-1,13,73,32,3,77,30,0,-1,-1,24,35,30,2,35,28,0,-1,-1,26,21,32,5,21,30,1,23,30,53,127,18,6,13961,9,147,28,1,142,28,0,-1,-1,10,73,30,6,70,32,1,71,32,25,35,30,2,34,26,0,-1,-1,29,21,32,4,22,30,0,-1,-1,54,129,18,6,14441,11,126,24,1,131,24,0,-1,-1,16,74,32,1,79,30,0,-1,-1,25,38,32,1,25,30,0,-1,-1,33,21,32,1,28,28,0,-1,-1,55,131,19,6,14939,14,105,20,1,99,18,0,-1,-1,19,65,28,1,72,28,0,-1,-1,24,37,32,2,40,30,1,41,30,31,21,32,4,24,32,0,-1,-1,56,133,19,6,15435,10,147,28,1,151,28,0,-1,-1,15,71,30,3,71,32,1,73,32,24,37,32,3,38,30,1,39,30,36,19,30,3,29,26,0,-1,-1,57,135,19,6,15939,15,105,20,1,99,18,0,-1,-1,19,70,30,1,64,28,0,-1,-1,27,38,32,2,25,26,0,-1,-1,38,20,30,2,18,28,0,-1,-1,58,137,17,7,16171,14,105,20,1,113,22,1,114,22,17,67,30,3,92,32,0,-1,-1,30,35,30,1,41,30,0,-1,-1,36,21,32,1,26,30,1,27,30,59,139,17,7,16691,11,146,28,1,146,26,0,-1,-1,20,70,30,1,60,26,0,-1,-1,29,38,32,1,24,32,0,-1,-1,40,20,30,2,17,26,0,-1,-1,60,141,18,7,17215,3,137,26,1,136,26,10,126,24,22,65,28,1,75,30,0,-1,-1,30,37,32,1,51,30,0,-1,-1,42,20,30,1,21,30,0,-1,-1,61,143,18,7,17751,12,126,24,2,118,22,1,116,22,19,74,32,1,74,30,1,72,28,30,38,32,2,29,30,0,-1,-1,39,20,32,2,37,26,1,38,26,62,145,18,7,18295,12,126,24,3,136,26,0,-1,-1,21,70,30,2,65,28,0,-1,-1,34,35,30,1,44,32,0,-1,-1,42,20,30,2,19,28,2,18,28,63,147,18,7,18847,12,126,24,3,117,22,1,116,22,25,61,26,2,62,28,0,-1,-1,34,35,30,1,40,32,1,41,32,45,20,30,1,20,32,1,21,32,64,149,19,7,19403,15,105,20,2,115,22,2,116,22,25,65,28,1,72,28,0,-1,-1,18,35,30,17,37,32,1,50,32,42,20,30,6,19,28,1,15,28,65,151,19,7,19971,19,105,20,1,101,20,0,-1,-1,33,51,22,1,65,22,0,-1,-1,40,33,28,1,28,28,0,-1,-1,49,20,30,1,18,28,0,-1,-1,66,153,17,8,20229,18,105,20,2,117,22,0,-1,-1,26,65,28,1,80,30,0,-1,-1,35,35,30,3,35,28,1,36,28,52,18,28,2,38,30,0,-1,-1,67,155,17,8,20805,26,84,16,0,-1,-1,0,-1,-1,26,70,30,0,-1,-1,0,-1,-1,45,31,26,1,9,26,0,-1,-1,52,20,30,0,-1,-1,0,-1,-1,68,157,17,8,21389,16,126,24,1,114,22,1,115,22,23,70,30,3,65,28,1,66,28,40,35,30,1,43,30,0,-1,-1,46,20,30,7,19,28,1,16,28,69,159,18,8,21993,19,116,22,1,105,22,0,-1,-1,20,70,30,7,66,28,1,63,28,40,35,30,1,42,32,1,43,32,54,20,30,1,19,30,0,-1,-1,70,161,18,8,22593,17,126,24,2,115,22,0,-1,-1,24,70,30,4,74,32,0,-1,-1,48,31,26,2,18,26,0,-1,-1,54,19,28,6,15,26,1,14,26,71,163,18,8,23201,29,84,16,0,-1,-1,0,-1,-1,29,70,30,0,-1,-1,0,-1,-1,6,34,30,3,36,30,38,33,28,58,20,30,0,-1,-1,0,-1,-1,72,165,18,8,23817,16,147,28,1,149,28,0,-1,-1,31,66,28,1,37,26,0,-1,-1,48,33,28,1,23,26,0,-1,-1,53,20,30,6,19,28,1,17,28,73,167,19,8,24453,20,115,22,2,134,24,0,-1,-1,29,66,28,2,56,26,2,57,26,45,36,30,2,15,28,0,-1,-1,59,20,30,2,21,32,0,-1,-1,74,169,19,8,25085,17,147,28,1,134,26,0,-1,-1,26,70,30,5,75,32,0,-1,-1,47,35,30,1,48,32,0,-1,-1,64,18,28,2,33,30,1,35,30,75,171,17,9,25373,22,115,22,1,133,24,0,-1,-1,33,65,28,1,74,28,0,-1,-1,43,36,30,5,27,28,1,30,28,57,20,30,5,21,32,1,24,32,76,173,17,9,26021,18,136,26,2,142,26,0,-1,-1,33,66,28,2,49,26,0,-1,-1,48,35,30,2,38,28,0,-1,-1,64,20,30,1,20,32,0,-1,-1,77,175,17,9,26677,19,126,24,2,135,26,1,136,26,32,66,28,2,55,26,2,56,26,49,36,30,2,18,32,0,-1,-1,65,18,28,5,27,30,1,29,30,78,177,18,9,27335,20,137,26,1,130,26,0,-1,-1,30,75,32,2,71,32,0,-1,-1,46,35,30,6,39,32,0,-1,-1,3,12,30,70,19,28,0,-1,-1,79,179,18,9,28007,20,147,28,0,-1,-1,0,-1,-1,35,70,30,0,-1,-1,0,-1,-1,49,35,30,5,35,28,0,-1,-1,70,20,30,0,-1,-1,0,-1,-1,80,181,18,9,28687,21,136,26,1,155,28,0,-1,-1,34,70,30,1,64,28,1,65,28,54,35,30,1,45,30,0,-1,-1,68,20,30,3,18,28,1,19,28,81,183,18,9,29375,19,126,24,5,115,22,1,114,22,33,70,30,3,65,28,1,64,28,52,35,30,3,41,32,1,40,32,67,20,30,5,21,32,1,24,32,82,185,18,9,30071,2,150,28,21,136,26,0,-1,-1,32,70,30,6,65,28,0,-1,-1,52,38,32,2,27,32,0,-1,-1,73,20,30,2,22,32,0,-1,-1,83,187,17,10,30387,21,126,24,4,136,26,0,-1,-1,30,74,32,6,73,30,0,-1,-1,54,35,30,4,40,32,0,-1,-1,75,20,30,1,20,28,0,-1,-1,84,189,17,10,31091,30,105,20,1,114,22,0,-1,-1,3,45,22,55,47,20,0,-1,-1,2,26,26,62,33,28,0,-1,-1,79,18,28,4,33,30,0,-1,-1};
			// Each row is 41 ints: 5 header values plus 4 levels × 3 groups × 3. Unused group
			// slots hold 0 blocks with -1 lengths, and rows without structure lines have spacing
			// -1 and count 0.
			int items = data.Length / 41;
			int[][] result = new int[items][];
			for (int i = 0; i < items; i++)
			{
				result[i] = new int[41];
				Array.Copy(data, i * 41, result[i], 0, 41);
			}
			return result;
		}

		/// <summary>
		/// Built once when the type is first used; its rows run in ascending version order, which
		/// automatic selection depends on.
		/// </summary>
		private static readonly int[][] VersionTable = _InitNfcis();
		private static readonly int[][] FinderPattern = new int[][] {
			new[] { 1,1,1,1,1,1,1,0 },
			new[] { 1,0,0,0,0,0,0,0 },
			new[] { 1,0,1,1,1,1,1,0 },
			new[] { 1,0,1,0,0,0,0,0 },
			new[] { 1,0,1,0,1,1,1,0 },
			new[] { 1,0,1,0,1,1,1,0 },
			new[] { 1,0,1,0,1,1,1,0 },
			new int[8] };
		private static readonly int[][] AlternateFinderPattern = new int[][] {
			new[] { 1,1,1,0,1,0,1,0 },
			new[] { 1,1,1,0,1,0,1,0 },
			new[] { 1,1,1,0,1,0,1,0 },
			new[] { 0,0,0,0,1,0,1,0 },
			new[] { 1,1,1,1,1,0,1,0 },
			new[] { 0,0,0,0,0,0,1,0 },
			new[] { 1,1,1,1,1,1,1,0 },
			new int[8] };
		/// <summary>
		/// Gf256 computes the block parity and Gf16 the format-word parity. Each reduction value
		/// includes the field's top bit (355 ≥ 256, 19 ≥ 16), so the XOR after doubling clears the
		/// overflow.
		/// </summary>
		private static readonly GaloisField Gf256 = new GaloisField(256, 355);
		private static readonly GaloisField Gf16 = new GaloisField(16, 19);

		/// <summary>
		/// For each block this takes the next dataLength codewords from DataOffset and adds
		/// eccLength parity symbols over GF(256). With blocks = 0 nothing runs, so the -1 lengths
		/// are never used.
		/// </summary>
		private static void _ExpandData(int blocks, int dataLength, int eccLength, ref BlockState state)
		{
			for (int i = 0; i < blocks; i++)
			{
				var words = new int[dataLength];
				Array.Copy(state.Data, state.DataOffset, words, 0, dataLength);
				state.DataBlocks!.Add(words);
				state.EccBlocks!.Add(_RsBch(words, eccLength, Gf256));
				state.DataOffset += dataLength;
			}
		}

		/// <summary>
		/// Row-major index: y·size + x.
		/// </summary>
		private static int _ImageIndex(int x, int y, ref GridSize grid)
		{
			return (y * grid.Size) + x;
		}

		/// <summary>
		/// Row y, with x counted from the right edge, so x = 0 is the last column.
		/// </summary>
		private static int _MirroredIndex(int x, int y, ref ModuleGrid grid)
		{
			return (y * grid.Size) + (grid.Size - 1 - x);
		}

		/// <summary>
		/// Writes the mirrored-frame module at (y, x) and the one at (x, y), making the pattern
		/// symmetric across the diagonal.
		/// </summary>
		private static void _SetPixel(int x, int y, int value, ref ModuleGrid grid)
		{
			grid.Modules[(x * grid.Size) + (grid.Size - 1 - y)] = value;
			grid.Modules[(y * grid.Size) + (grid.Size - 1 - x)] = value;
		}

		// GF helper
		private sealed class GaloisField
		{
			/// <summary>
			/// FactorLog holds the powers α^i (the antilog table), ReciprocalFactorLog maps a
			/// nonzero value back to its exponent, and State is size - 1, the order of the
			/// multiplicative group.
			/// </summary>
			private readonly int[] FactorLog, ReciprocalFactorLog;
			private readonly int State;

			/// <summary>
			/// Builds the powers by doubling and XORing in poly on overflow. In GF(16) with 19 the
			/// sequence is 1,2,4,8, then 16^19 = 3, then 6,12,11,5,10,7,14,15,13,9, and
			/// FactorLog[15] = 1. That makes ReciprocalFactorLog[1] equal to 15, which the modulo
			/// by State brings back to 0.
			/// </summary>
			public GaloisField(int size, int poly)
			{
				FactorLog = new int[size];
				FactorLog[0] = 1;
				int value = 1;
				for (int i = 1; i <= size - 1; i++)
				{
					value *= 2;
					if (value >= size) { value ^= poly; }

					FactorLog[i] = value;
				}

				ReciprocalFactorLog = new int[size];
				for (int i = 1; i <= size - 1; i++)
				{
					ReciprocalFactorLog[FactorLog[i]] = i;
				}

				State = FactorLog.Length - 1;
			}

			/// <summary>
			/// Adds the two logs modulo State and looks up the power; zero has no log, so it
			/// returns 0 directly. In GF(16), 2 × 8 gives logs 1 + 3 = 4, so the result is 3.
			/// </summary>
			public int Multiply(int idx1, int idx2)
			{
				if (idx1 == 0 || idx2 == 0) { return 0; }
				return FactorLog[(ReciprocalFactorLog[idx1] + ReciprocalFactorLog[idx2]) % State];
			}

			/// <summary>
			/// Multiplies in (x + α^k) for k = 1..n one factor at a time, with p[0] as the constant
			/// term, then returns p[0..n-1] without the leading 1. For n = 1, p is [α, 1] and the
			/// method returns [2].
			/// </summary>
			public int[] GeneratorPolynomial(int n)
			{
				// returns the low-order n coefficients of the degree-n generator polynomial
				var p = new int[n + 1];
				p[0] = 1;
				for (int k = 1; k <= n; k++)
				{
					p[k] = p[k - 1];
					int beta = FactorLog[k];
					for (int i = k - 1; i >= 1; i--)
					{
						int mul = Multiply(p[i], beta);
						p[i] = mul ^ p[i - 1];
					}
					p[0] = Multiply(p[0], beta);
				}
				var result = new int[n];
				Array.Copy(p, 0, result, 0, n);
				return result;
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct GridSize
		{
			/// <summary>
			/// Wraps the grid width so _ImageIndex can take it by ref.
			/// </summary>
			public int Size;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct BlockState
		{
			/// <summary>
			/// Packed data codewords, consumed in order by _ExpandData.
			/// </summary>
			public int[] Data;
			/// <summary>
			/// Index of the next codeword not yet placed in a block.
			/// </summary>
			public int DataOffset;
			/// <summary>
			/// Parallel to EccBlocks: entry b of each list belongs to the same block.
			/// </summary>
			public List<int[]>? DataBlocks;
			public List<int[]>? EccBlocks;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct ModuleGrid
		{
			public int Size;
			/// <summary>
			/// The same array as the _Render image, so _BlockPlacement writes directly into it.
			/// </summary>
			public int[] Modules;
		}
	}
}
