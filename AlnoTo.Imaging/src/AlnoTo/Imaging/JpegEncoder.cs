/*
 * Turns a decoded image into a complete JPEG byte stream, either baseline or progressive. Encode
 * checks the options and hands the image to a writer whose constructor turns the pixels into
 * per-component planes (YCbCr, inverted CMYK or gray) and downsamples each plane to its
 * component's sampling factors. WriteJpeg then appends markers and tables to a shared output list
 * and writes the entropy-coded scans. In each scan, every 8x8 block is read from a plane,
 * transformed, quantized and Huffman coded in the scan order given by NaturalOrder. Output bytes
 * and DC prediction state build up in writer fields, so each writer serves one WriteJpeg call.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Transforms;

namespace AlnoTo.Imaging;

/// <summary>
/// Represents JPEG output color handling.
/// </summary>
public sealed class JpegEncoderOptions
{
	/// <summary>
	/// JPEG encoding quality, from 1 through 100.
	/// </summary>
	public int Quality { get; init; } = 80;

	/// <summary>
	/// JPEG chroma subsampling.
	/// </summary>
	public JpegSubsampling Subsampling { get; init; }

	/// <summary>
	/// Encode as a progressive JPEG.
	/// </summary>
	public bool Progressive { get; init; }
}

/// <summary>
/// Encodes decoded JPEG scanlines as a JPEG bitstream.
/// </summary>
public static class JpegEncoder
{
	/// <summary>
	/// Encodes a <see cref="DecodedImage"/> with the supplied options.
	/// </summary>
	/// <param name="image">Decoded source image.</param>
	/// <param name="options">JPEG encoding options.</param>
	public static byte[] Encode(DecodedImage image, JpegEncoderOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(image);
		// A null options argument falls back to the defaults: quality 80, progressive off, and the
		// enum's default subsampling.
		options ??= new JpegEncoderOptions();
		// Quality is checked here because the writer's constructor scales both quantization tables
		// with it right away.
		if (options.Quality is < 1 or > 100)
		{
			throw new ArgumentOutOfRangeException(nameof(options.Quality), options.Quality, "Expected a value from 1 through 100.");
		}

		// A fresh writer is built for each call, and its constructor does all the pixel conversion
		// before any byte is written.
		return new JpegStreamWriter(image, options).WriteJpeg();
	}

	/// <summary>
	/// Maps scan position k (0..63) to the row-major index of a coefficient in an 8x8 block.
	/// Quantization tables and AC coefficients are both written through it, so they stay in the
	/// same order.
	/// </summary>
	private static readonly int[] NaturalOrder =
	[
		0, 1, 8, 16, 9, 2, 3, 10,
		17, 24, 32, 25, 18, 11, 4, 5, 12, 19,
		26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14,
		21, 28, 35, 42, 49, 56, 57, 50, 43, 36, 29, 22,
		15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31,
		39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
	];

	/// <summary>
	/// Id goes into the frame and scan headers, and the sampling factors set how many 8x8 blocks
	/// the component has per MCU. QuantTableIndex picks an entry of _quantizationTables, and
	/// ChromaTables selects Huffman slot 1 instead of 0.
	/// </summary>
	private sealed record JpegComponent(byte Id, int HorizontalSampling, int VerticalSampling, int QuantTableIndex, bool ChromaTables);

	/// <summary>
	/// Every field is filled in the constructor; WriteJpeg only appends to _output and updates
	/// _previousDc.
	/// </summary>
	private sealed class JpegStreamWriter
	{
		private readonly DecodedImage _image;
		private readonly JpegEncoderOptions _options;
		private readonly JpegComponent[] _components;
		private readonly byte[][] _planes;
		private readonly int[] _planeWidths;
		private readonly int[] _planeHeights;
		private readonly int[][] _quantizationTables;
		/// <summary>
		/// Holds the last DC value per component for differential coding. Baseline starts from the
		/// zero-filled array, and each progressive DC scan clears it first.
		/// </summary>
		private readonly int[] _previousDc;
		/// <summary>
		/// The largest sampling factors across components set the MCU size in pixels (8 times each)
		/// and the downsampling ratio of every plane.
		/// </summary>
		private readonly int _maximumHorizontalSampling;
		private readonly int _maximumVerticalSampling;
		/// <summary>
		/// True only for CMYK input; it swaps the JFIF segment for an Adobe segment.
		/// </summary>
		private readonly bool _adobeTransform;
		private readonly List<byte> _output = [];

		internal JpegStreamWriter(DecodedImage image, JpegEncoderOptions options)
		{
			_image = image;
			_options = options;
			_adobeTransform = image.ColorSpace == JpegColorSpace.Cmyk;
			_components = CreateComponents();
			_maximumHorizontalSampling = _components.Max(component => component.HorizontalSampling);
			_maximumVerticalSampling = _components.Max(component => component.VerticalSampling);
			// Index 0 is the luminance table and index 1 the chrominance table, both scaled by
			// quality; components refer to them through QuantTableIndex.
			_quantizationTables =
			[
				QuantizationTables.Scale(QuantizationTables.LuminanceQuantizationTable, options.Quality),
				QuantizationTables.Scale(QuantizationTables.ChrominanceQuantizationTable, options.Quality),
			];
			_previousDc = new int[_components.Length];
			_planes = new byte[_components.Length][];
			_planeWidths = new int[_components.Length];
			_planeHeights = new int[_components.Length];
			// Runs last because it reads _components and the maximum sampling factors set above.
			BuildSampledPlanes();
		}

		private JpegComponent[] CreateComponents()
		{
			// Luma sampling follows the option: Yuv444 gives 1x1, Yuv422 gives 2x1, and any other
			// value gives 2x2. Both chroma components stay 1x1 and share quant table 1. Grayscale
			// and CMYK components all use table 0 and the luminance Huffman tables.
			return _image.ColorSpace switch
			{
				JpegColorSpace.Grayscale => [new(1, 1, 1, 0, ChromaTables: false)],
				JpegColorSpace.Cmyk =>
				[
					new(1, 1, 1, 0, false),
					new(2, 1, 1, 0, false),
					new(3, 1, 1, 0, false),
					new(4, 1, 1, 0, false),
				],
				_ =>
				[
					new(
						1,
						_options.Subsampling == JpegSubsampling.Yuv444 ? 1 : 2,
						_options.Subsampling is JpegSubsampling.Yuv422 or JpegSubsampling.Yuv444 ? 1 : 2,
						QuantTableIndex: 0,
						ChromaTables: false),
					new(2, 1, 1, QuantTableIndex: 1, ChromaTables: true),
					new(3, 1, 1, QuantTableIndex: 1, ChromaTables: true),
				],
			};
		}

		private void BuildSampledPlanes()
		{
			int width = _image.Width;
			int height = _image.Height;
			var source = _image.Pixels;
			int channels = _image.ComponentCount;
			// These are full-resolution planes with one byte per pixel for each component, before
			// any downsampling.
			var full = new byte[_components.Length][];
			for (int index = 0; index < _components.Length; index++)
			{
				full[index] = new byte[width * height];
			}

			for (int pixel = 0; pixel < width * height; pixel++)
			{
				// Pixels are interleaved with ComponentCount bytes each; the default branch reads
				// only the first three.
				int offset = pixel * channels;
				switch (_image.ColorSpace)
				{
					case JpegColorSpace.Grayscale:
						full[0][pixel] = source[offset];
						break;

					case JpegColorSpace.Cmyk:
						for (int channel = 0; channel < 4; channel++)
						{
							// CMYK channels are stored inverted, so a source 0 becomes 255.
							full[channel][pixel] = (byte)(255 - source[offset + channel]);
						}
						break;

					default:
						(byte red, byte green, byte blue) = ConvertToYcbcr(source[offset], source[offset + 1], source[offset + 2]);
						full[0][pixel] = red;
						full[1][pixel] = green;
						full[2][pixel] = blue;
						break;
				}
			}

			for (int index = 0; index < _components.Length; index++)
			{
				// Scale is how many source pixels feed one sample along each axis. For 2x2 luma,
				// chroma gets 2 / 1 = 2 in both directions, while luma and every 1x1 layout get 1.
				int horizontalScale = _maximumHorizontalSampling / _components[index].HorizontalSampling;
				int verticalScale = _maximumVerticalSampling / _components[index].VerticalSampling;
				// Rounding up keeps a partial edge: width 5 at scale 2 gives 3 samples, and the
				// last one covers only column 4.
				int sampledWidth = CeilingDivision(width, horizontalScale);
				int sampledHeight = CeilingDivision(height, verticalScale);
				_planeWidths[index] = sampledWidth;
				_planeHeights[index] = sampledHeight;
				if (horizontalScale == 1 && verticalScale == 1)
				{
					// At scale 1 the full plane array is used as the sampled plane without
					// copying.
					_planes[index] = full[index];
					continue;
				}

				var sampled = new byte[sampledWidth * sampledHeight];
				for (int y = 0; y < sampledHeight; y++)
				{
					for (int x = 0; x < sampledWidth; x++)
					{
						int sum = 0;
						int count = 0;
						// Box bounds are clipped to the image, so edge boxes average fewer pixels
						// and count shrinks with them.
						for (int sourceY = y * verticalScale; sourceY < Math.Min((y + 1) * verticalScale, height); sourceY++)
						{
							for (int sourceX = x * horizontalScale; sourceX < Math.Min((x + 1) * horizontalScale, width); sourceX++)
							{
								sum += full[index][(sourceY * width) + sourceX];
								count++;
							}
						}

						// Adding half the count rounds to the nearest value: 10, 11, 11, 11 sum to
						// 43, giving (43 + 2) / 4 = 11.
						sampled[(y * sampledWidth) + x] = (byte)((sum + (count / 2)) / count);
					}
				}
				_planes[index] = sampled;
			}
		}

		internal byte[] WriteJpeg()
		{
			// Segments go in order: start of image, application segment, quantization tables,
			// frame header, Huffman tables, scans, end of image. This puts every table before the
			// frame and scans that refer to it.
			Marker(0xD8);
			if (_adobeTransform)
			{
				WriteAdobeSegment();
			}
			else
			{
				WriteJfifSegment();
			}
			WriteQuantizationTables();
			WriteFrame();
			WriteHuffmanTables();
			if (_options.Progressive)
			{
				WriteProgressiveScans();
			}
			else
			{
				WriteBaselineScanHeader();
				WriteBaselineScan();
			}
			Marker(0xD9);
			return _output.ToArray();
		}

		private void Marker(byte marker)
		{
			_output.Add(0xFF);
			_output.Add(marker);
		}

		private void Marker(byte marker, int payloadLength)
		{
			Marker(marker);
			// The length field counts its own two bytes but not the marker, so a 14-byte payload
			// is written as 0x00 0x10, big-endian.
			int length = payloadLength + 2;
			_output.Add((byte)(length >> 8));
			_output.Add((byte)(length & 0xff));
		}

		private void WriteJfifSegment()
		{
			// The JFIF payload is the identifier with a null terminator, version 1.1, density
			// units 0 with a 1:1 density, and no thumbnail: 5 + 2 + 1 + 4 + 2 = 14 bytes.
			Marker(0xE0, 14);
			_output.AddRange("JFIF"u8);
			_output.Add(0);
			_output.AddRange([1, 1]);
			_output.Add(0);
			_output.AddRange([0, 1, 0, 1]);
			_output.AddRange([0, 0]);
		}

		private void WriteAdobeSegment()
		{
			// The Adobe payload is a 5-byte identifier plus seven bytes of fields, the last one
			// zero: 5 + 2 + 2 + 2 + 1 = 12.
			Marker(0xEE, 12);
			_output.AddRange("Adobe"u8);
			_output.AddRange([0, 100]);
			_output.AddRange([0, 0]);
			_output.AddRange([0, 0]);
			_output.Add(0);
		}

		private void WriteQuantizationTables()
		{
			// Only referenced tables are written, in ascending order, so grayscale and CMYK output
			// contain table 0 alone.
			foreach (int table in _components.Select(static component => component.QuantTableIndex).Distinct().Order())
			{
				// The 65-byte payload is one precision/destination byte plus 64 eight-bit entries.
				// Since table is 0 or 1, the high nibble is zero, which means 8-bit precision.
				Marker(0xDB, 65);
				_output.Add((byte)table);
				for (int index = 0; index < 64; index++)
				{
					// Entries are written in scan order, not row-major order.
					_output.Add((byte)_quantizationTables[table][NaturalOrder[index]]);
				}
			}
		}

		private void WriteFrame()
		{
			// Progressive output uses marker 0xC2 and baseline uses 0xC0. The payload is 6 header
			// bytes plus 3 per component, so 15 for three components.
			Marker(_options.Progressive ? (byte)0xC2 : (byte)0xC0, 6 + (3 * _components.Length));
			// Sample precision is 8 bits, followed by height and then width as 16-bit big-endian
			// values.
			_output.Add(8);
			_output.Add((byte)(_image.Height >> 8));
			_output.Add((byte)(_image.Height & 0xff));
			_output.Add((byte)(_image.Width >> 8));
			_output.Add((byte)(_image.Width & 0xff));
			_output.Add((byte)_components.Length);
			foreach (var component in _components)
			{
				_output.Add(component.Id);
				// The horizontal factor goes in the high nibble and the vertical one in the low
				// nibble, so 2x2 luma gives 0x22.
				_output.Add((byte)((component.HorizontalSampling << 4) | component.VerticalSampling));
				_output.Add((byte)component.QuantTableIndex);
			}
		}

		private void WriteHuffmanTables()
		{
			// Chroma Huffman tables are written only when some component selects them, which never
			// happens for grayscale or CMYK.
			bool needsAcChroma = _components.Any(static component => component.ChromaTables);
			// The class/destination byte has 0 (DC) or 1 (AC) in its high nibble and the slot
			// number, 0 or 1, in its low nibble; scan headers select by slot.
			WriteHuffmanTable(0x00, HuffmanTable.DcLuminance());
			WriteHuffmanTable(0x10, HuffmanTable.AcLuminance());
			if (needsAcChroma)
			{
				WriteHuffmanTable(0x01, HuffmanTable.DcChrominance());
				WriteHuffmanTable(0x11, HuffmanTable.AcChrominance());
			}
		}

		private void WriteHuffmanTable(byte tableClassAndDestination, HuffmanTable table)
		{
			// 17 covers the class byte plus the 16 code-length counts in Bits; the symbol values
			// follow.
			Marker(0xC4, 17 + table.Values.Length);
			_output.Add(tableClassAndDestination);
			_output.AddRange(table.Bits);
			_output.AddRange(table.Values);
		}

		private void WriteBaselineScanHeader()
		{
			Marker(0xDA, 4 + (2 * _components.Length));
			_output.Add((byte)_components.Length);
			foreach (var component in _components)
			{
				_output.Add(component.Id);
				int tableSelector = component.ChromaTables ? 1 : 0;
				// Each component uses the same slot for its DC and AC tables: 0x00 for luminance
				// components and 0x11 for chroma.
				_output.Add((byte)((tableSelector << 4) | tableSelector));
			}
			// Spectral range 0..63 with no successive approximation: the single baseline scan
			// carries every coefficient.
			_output.Add(0);
			_output.Add(63);
			_output.Add(0);
		}

		private void WriteProgressiveScans()
		{
			// The MCU grid is padded to whole MCUs, and each component owns HorizontalSampling x
			// VerticalSampling blocks per MCU.
			int mcuWidth = CeilingDivision(_image.Width, 8 * _maximumHorizontalSampling);
			int mcuHeight = CeilingDivision(_image.Height, 8 * _maximumVerticalSampling);
			int[] blocksWide = new int[_components.Length];
			int[] blocksHigh = new int[_components.Length];
			// Every block is quantized once up front because several scans revisit each
			// coefficient.
			var quantizedBlocks = new int[_components.Length][][];
			Span<byte> block = stackalloc byte[64];
			Span<double> transformed = stackalloc double[64];
			Span<int> quantized = stackalloc int[64];
			for (int index = 0; index < _components.Length; index++)
			{
				blocksWide[index] = mcuWidth * _components[index].HorizontalSampling;
				blocksHigh[index] = mcuHeight * _components[index].VerticalSampling;
				quantizedBlocks[index] = new int[blocksWide[index] * blocksHigh[index]][];

				for (int blockY = 0; blockY < blocksHigh[index]; blockY++)
				{
					for (int blockX = 0; blockX < blocksWide[index]; blockX++)
					{
						ReadBlock(index, blockX * 8, blockY * 8, block);
						Dct.Transform(block, transformed);
						Quantize(transformed, _quantizationTables[_components[index].QuantTableIndex], quantized);
						// ToArray copies the block because the quantized buffer is reused for the
						// next one.
						quantizedBlocks[index][(blockY * blocksWide[index]) + blockX] = quantized.ToArray();
					}
				}
			}

			// Scan script: a DC first scan drops one bit (Al=1), and AC first scans per component
			// drop two bits (Al=2). A DC refinement then sends bit 0, and AC refinements send bit
			// 1 (Ah=2, Al=1) and then bit 0 (Ah=1, Al=0).
			WriteProgressiveDcScan(mcuWidth, mcuHeight, blocksWide, quantizedBlocks, 0, 1);
			for (int index = 0; index < _components.Length; index++)
			{
				WriteProgressiveAcScan(index, blocksWide, quantizedBlocks, 0, 2);
			}

			WriteProgressiveDcScan(mcuWidth, mcuHeight, blocksWide, quantizedBlocks, 1, 0);
			// successiveLow 1 gives Ah=2, Al=1; then successiveLow 0 gives Ah=1, Al=0.
			for (int successiveLow = 1; successiveLow >= 0; successiveLow--)
			{
				for (int index = 0; index < _components.Length; index++)
				{
					WriteProgressiveAcScan(index, blocksWide, quantizedBlocks, successiveLow + 1, successiveLow);
				}
			}
		}

		private void WriteProgressiveDcScan(
			int mcuWidth,
			int mcuHeight,
			int[] blocksWide,
			int[][][] quantizedBlocks,
			int successiveHigh,
			int successiveLow)
		{
			// DC scans interleave all components and cover only coefficient 0.
			WriteScanHeader(true, 0, 0, 0, successiveHigh, successiveLow);
			// DC prediction restarts from zero at the start of each scan.
			Array.Clear(_previousDc);
			var writer = new BitWriter(_output);
			for (int mcuY = 0; mcuY < mcuHeight; mcuY++)
			{
				for (int mcuX = 0; mcuX < mcuWidth; mcuX++)
				{
					for (int index = 0; index < _components.Length; index++)
					{
						var component = _components[index];
						for (int verticalSample = 0; verticalSample < component.VerticalSampling; verticalSample++)
						{
							for (int horizontalSample = 0; horizontalSample < component.HorizontalSampling; horizontalSample++)
							{
								int blockX = (mcuX * component.HorizontalSampling) + horizontalSample;
								int blockY = (mcuY * component.VerticalSampling) + verticalSample;
								// Blocks are found in the padded grid using the component's own
								// row stride, blocksWide.
								var blockQuantized = quantizedBlocks[index][(blockY * blocksWide[index]) + blockX];
								if (successiveHigh == 0)
								{
									WriteProgressiveDcBlock(writer, index, component, blockQuantized, successiveLow);
								}
								else
								{
									// A refinement sends one raw bit per block, bit successiveLow
									// of the DC coefficient, with no Huffman code.
									writer.WriteBits((blockQuantized[0] >> successiveLow) & 1, 1);
								}
							}
						}
					}
				}
			}

			writer.Flush();
		}

		private void WriteProgressiveAcScan(
			int componentIndex,
			int[] blocksWide,
			int[][][] quantizedBlocks,
			int successiveHigh,
			int successiveLow)
		{
			var component = _components[componentIndex];
			// Each AC scan carries one component and coefficients 1..63.
			WriteScanHeader(false, componentIndex, 1, 63, successiveHigh, successiveLow);
			// A single-component scan walks only the blocks that touch the component's sample
			// area, not the padded grid. For width 17 with 2x2 luma, chroma gives
			// ceil(ceil(17/2)/8) = 2 columns and luma gives ceil(ceil(34/2)/8) = 3, while the
			// stored luma grid is 4 blocks wide.
			int columns = CeilingDivision(CeilingDivision(_image.Width * component.HorizontalSampling, _maximumHorizontalSampling), 8);
			int rows = CeilingDivision(CeilingDivision(_image.Height * component.VerticalSampling, _maximumVerticalSampling), 8);
			var writer = new BitWriter(_output);
			for (int row = 0; row < rows; row++)
			{
				for (int column = 0; column < columns; column++)
				{
					var blockQuantized = quantizedBlocks[componentIndex][(row * blocksWide[componentIndex]) + column];
					if (successiveHigh == 0)
					{
						WriteProgressiveAcFirstScanBlock(writer, component, blockQuantized, successiveLow);
					}
					else
					{
						WriteProgressiveAcRefinementScanBlock(writer, component, blockQuantized, successiveLow);
					}
				}
			}

			writer.Flush();
		}

		private void WriteScanHeader(bool interleaved, int componentIndex, int scanStart, int scanEnd, int successiveHigh, int successiveLow)
		{
			// When interleaved, every component is listed and componentIndex is ignored.
			var scanComponents = interleaved ? _components : [_components[componentIndex]];
			Marker(0xDA, 4 + (2 * scanComponents.Length));
			_output.Add((byte)scanComponents.Length);
			foreach (var component in scanComponents)
			{
				_output.Add(component.Id);
				int tableSelector = component.ChromaTables ? 1 : 0;
				_output.Add((byte)((tableSelector << 4) | tableSelector));
			}
			_output.Add((byte)scanStart);
			_output.Add((byte)scanEnd);
			// Ah goes in the high nibble and Al in the low nibble.
			_output.Add((byte)((successiveHigh << 4) | successiveLow));
		}

		private void WriteProgressiveDcBlock(
			BitWriter writer,
			int componentIndex,
			JpegComponent component,
			ReadOnlySpan<int> quantized,
			int successiveLow)
		{
			var dc = component.ChromaTables ? HuffmanTable.DcChrominance() : HuffmanTable.DcLuminance();
			// The DC point transform is an arithmetic shift; the bits it drops are sent later by
			// the DC refinement scan.
			int value = quantized[0] >> successiveLow;
			int diff = value - _previousDc[componentIndex];
			_previousDc[componentIndex] = value;
			int category = MagnitudeCategory(diff);
			var (code, length) = dc[category];

			writer.WriteBits(code, length);
			if (category > 0)
			{
				writer.WriteBits(EncodeMagnitude(diff, category), category);
			}
		}

		private static void WriteProgressiveAcFirstScanBlock(
			BitWriter writer,
			JpegComponent component,
			ReadOnlySpan<int> quantized,
			int successiveLow)
		{
			var ac = component.ChromaTables ? HuffmanTable.AcChrominance() : HuffmanTable.AcLuminance();
			int zeroRun = 0;

			for (int index = 1; index < 64; index++)
			{
				// Shift divides the magnitude and keeps the sign, unlike >>: with Al=2, -5 becomes
				// -1 rather than -2.
				int value = Shift(quantized[NaturalOrder[index]], successiveLow);
				if (value == 0)
				{
					zeroRun++;
					continue;
				}

				// Runs longer than 15 are sent as 0xF0 symbols, each one standing for 16 zeros.
				while (zeroRun > 15)
				{
					var (zeroRunCode, zeroRunLength) = ac[0xf0];
					writer.WriteBits(zeroRunCode, zeroRunLength);
					zeroRun -= 16;
				}

				int size = MagnitudeCategory(value);
				// The run goes in the high nibble and the size in the low nibble: 3 zeros followed
				// by -5 (size 3) give symbol 0x33.
				var (symbolCode, symbolLength) = ac[(zeroRun << 4) | size];
				writer.WriteBits(symbolCode, symbolLength);
				writer.WriteBits(EncodeMagnitude(value, size), size);
				zeroRun = 0;
			}

			// End-of-block (symbol 0x00) is written only when trailing zeros remain. Each block
			// gets its own EOB, and no EOB runs are used.
			if (zeroRun > 0)
			{
				var (endCode, endLength) = ac[0x00];
				writer.WriteBits(endCode, endLength);
			}
		}

		private static void WriteProgressiveAcRefinementScanBlock(
			BitWriter writer,
			JpegComponent component,
			ReadOnlySpan<int> quantized,
			int successiveLow)
		{
			var ac = component.ChromaTables ? HuffmanTable.AcChrominance() : HuffmanTable.AcLuminance();
			int zeroRun = 0;
			// At most 63 coefficients can be buffered, so 64 bytes are enough.
			Span<byte> correctionBits = stackalloc byte[64];
			int correctionBitCount = 0;
			for (int index = 1; index < 64; index++)
			{
				int value = quantized[NaturalOrder[index]];
				// The magnitude left after dropping Al bits picks the case: 0 means still zero, 1
				// means newly nonzero in this scan, and above 1 means already sent by an earlier
				// scan.
				int magnitude = Math.Abs(value) >> successiveLow;
				if (magnitude == 0)
				{
					zeroRun++;
					continue;
				}

				// Coefficients that were already nonzero don't break the zero run; their next bit
				// is buffered and sent after the next symbol.
				if (magnitude > 1)
				{
					correctionBits[correctionBitCount] = (byte)(magnitude & 1);
					correctionBitCount++;
					continue;
				}

				while (zeroRun > 15)
				{
					var (zeroRunCode, zeroRunLength) = ac[0xf0];
					writer.WriteBits(zeroRunCode, zeroRunLength);
					WriteCorrectionBits(writer, correctionBits, correctionBitCount);
					correctionBits.Clear();
					correctionBitCount = 0;
					zeroRun -= 16;
				}

				var (symbolCode, symbolLength) = ac[(zeroRun << 4) | 1];
				writer.WriteBits(symbolCode, symbolLength);
				// The sign bit of a newly nonzero coefficient is 1 for positive and 0 for
				// negative.
				writer.WriteBits(value >= 0 ? 1 : 0, 1);
				WriteCorrectionBits(writer, correctionBits, correctionBitCount);
				correctionBits.Clear();
				correctionBitCount = 0;
				zeroRun = 0;
			}

			// Trailing zeros or pending correction bits force an EOB, and the buffered bits follow
			// it.
			if (zeroRun > 0 || correctionBitCount > 0)
			{
				var (endCode, endLength) = ac[0x00];
				writer.WriteBits(endCode, endLength);
				WriteCorrectionBits(writer, correctionBits, correctionBitCount);
			}
		}

		private static void WriteCorrectionBits(BitWriter writer, ReadOnlySpan<byte> bits, int count)
		{
			for (int index = 0; index < count; index++)
			{
				writer.WriteBits(bits[index], 1);
			}
		}

		private static int Shift(int value, int shift)
		{
			// Rounds toward zero for both signs: Shift(-5, 1) is -2, whereas -5 >> 1 is -3.
			return value >= 0 ? value >> shift : -((-value) >> shift);
		}

		/// <summary>
		/// Unlike the progressive path, each block is transformed and coded as soon as it is read,
		/// in MCU order, without being stored.
		/// </summary>
		private void WriteBaselineScan()
		{
			var writer = new BitWriter(_output);
			int mcuPixelWidth = 8 * _maximumHorizontalSampling;
			int mcuPixelHeight = 8 * _maximumVerticalSampling;
			int mcuWidth = CeilingDivision(_image.Width, mcuPixelWidth);
			int mcuHeight = CeilingDivision(_image.Height, mcuPixelHeight);
			Span<byte> block = stackalloc byte[64];
			Span<double> transformed = stackalloc double[64];
			Span<int> quantized = stackalloc int[64];

			for (int mcuY = 0; mcuY < mcuHeight; mcuY++)
			{
				for (int mcuX = 0; mcuX < mcuWidth; mcuX++)
				{
					for (int index = 0; index < _components.Length; index++)
					{
						var component = _components[index];
						for (int verticalSample = 0; verticalSample < component.VerticalSampling; verticalSample++)
						{
							for (int horizontalSample = 0; horizontalSample < component.HorizontalSampling; horizontalSample++)
							{
								// Origins are in plane samples: with 2x2 luma, MCU (1, 0) holds
								// luma block columns 2 and 3, at x = 16 and x = 24.
								int originX = ((mcuX * component.HorizontalSampling) + horizontalSample) * 8;
								int originY = ((mcuY * component.VerticalSampling) + verticalSample) * 8;
								ReadBlock(index, originX, originY, block);
								Dct.Transform(block, transformed);
								Quantize(transformed, _quantizationTables[component.QuantTableIndex], quantized);
								WriteBaselineBlock(writer, index, component, quantized);
							}
						}
					}
				}
			}

			writer.Flush();
		}

		private void ReadBlock(int componentIndex, int originX, int originY, Span<byte> block)
		{
			var plane = _planes[componentIndex];
			int width = _planeWidths[componentIndex];
			int height = _planeHeights[componentIndex];
			for (int row = 0; row < 8; row++)
			{
				// Reads past the plane's right or bottom edge repeat the last column or row. With
				// plane width 9 and origin 8, the block gets eight copies of column 8.
				int sourceY = Math.Min(originY + row, height - 1);
				for (int column = 0; column < 8; column++)
				{
					int sourceX = Math.Min(originX + column, width - 1);
					block[(row * 8) + column] = plane[(sourceY * width) + sourceX];
				}
			}
		}

		private static void Quantize(ReadOnlySpan<double> transformed, int[] table, Span<int> quantized)
		{
			for (int index = 0; index < 64; index++)
			{
				// Each coefficient is divided by the table entry at the same index and rounded
				// half away from zero: 12.5 / 5 = 2.5 becomes 3, and -2.5 becomes -3.
				quantized[index] = (int)Math.Round(transformed[index] / table[index], MidpointRounding.AwayFromZero);
			}
		}

		private void WriteBaselineBlock(
			BitWriter writer,
			int componentIndex,
			JpegComponent component,
			ReadOnlySpan<int> quantized)
		{
			var dc = component.ChromaTables ? HuffmanTable.DcChrominance() : HuffmanTable.DcLuminance();
			var ac = component.ChromaTables ? HuffmanTable.AcChrominance() : HuffmanTable.AcLuminance();

			// The baseline DC difference chains across every block of the component in coding
			// order, starting from zero.
			int diff = quantized[0] - _previousDc[componentIndex];
			_previousDc[componentIndex] = quantized[0];
			int category = MagnitudeCategory(diff);
			var (dcCode, dcLength) = dc[category];
			writer.WriteBits(dcCode, dcLength);
			if (category > 0)
			{
				writer.WriteBits(EncodeMagnitude(diff, category), category);
			}

			int zeroRun = 0;
			for (int index = 1; index < 64; index++)
			{
				int value = quantized[NaturalOrder[index]];
				if (value == 0)
				{
					zeroRun++;
					continue;
				}

				while (zeroRun > 15)
				{
					var (zeroRunCode, zeroRunLength) = ac[0xf0];
					writer.WriteBits(zeroRunCode, zeroRunLength);
					zeroRun -= 16;
				}

				int size = MagnitudeCategory(value);
				var (symbolCode, symbolLength) = ac[(zeroRun << 4) | size];
				writer.WriteBits(symbolCode, symbolLength);
				writer.WriteBits(EncodeMagnitude(value, size), size);
				zeroRun = 0;
			}

			if (zeroRun > 0)
			{
				var (endCode, endLength) = ac[0x00];
				writer.WriteBits(endCode, endLength);
			}
		}

		private static int MagnitudeCategory(int value)
		{
			// This is the bit count of the absolute value, the size category used in symbols: 5
			// gives 3, -1 gives 1, and 0 gives 0.
			return value == 0 ? 0 : 32 - BitOperations.LeadingZeroCount((uint)Math.Abs(value));
		}

		private static int EncodeMagnitude(int value, int size)
		{
			// Negative values are written as value + 2^size - 1: -5 with size 3 gives 2 (010), the
			// bitwise complement of 101.
			return value >= 0 ? value : value - 1 + (1 << size);
		}

		private static (byte Y, byte Cb, byte Cr) ConvertToYcbcr(byte red, byte green, byte blue)
		{
			// The lookup holds eight rows of 256 products, one row per coefficient in
			// CreateYcbcrLookup order. Row 5 (offset 1280, factor 0.5) serves both Cb's blue term
			// and Cr's red term.
			double[] lookup = YcbcrLookup;
			double y = lookup[red] + lookup[256 + green] + lookup[512 + blue];
			// Pure white (255, 255, 255) gives y = 255 and cb = cr = 128, because each chroma
			// row's factors sum to zero.
			double cb = 128 - lookup[768 + red] - lookup[1024 + green] + lookup[1280 + blue];
			double cr = 128 + lookup[1280 + red] - lookup[1536 + green] - lookup[1792 + blue];
			return (Saturate(y), Saturate(cb), Saturate(cr));
		}

		private static double[] CreateYcbcrLookup()
		{
			ReadOnlySpan<double> coefficients =
			[
				0.299, 0.587, 0.114,
				0.168736, 0.331264, 0.5,
				0.418688, 0.081312,
			];
			// 8 coefficients × 256 values gives 2048 entries, each holding coefficient × value.
			var result = new double[coefficients.Length * 256];
			for (int coefficient = 0; coefficient < coefficients.Length; coefficient++)
			{
				for (int value = 0; value < 256; value++)
				{
					result[(coefficient * 256) + value] = coefficients[coefficient] * value;
				}
			}
			return result;
		}

		private static byte Saturate(double value)
		{
			double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
			// The value is rounded half away from zero and then clamped to 0..255.
			return rounded <= 0 ? (byte)0 : rounded >= 255 ? (byte)255 : (byte)rounded;
		}

		private static int CeilingDivision(int value, int divisor)
		{
			// Rounds up for positive inputs: (17 + 16 - 1) / 16 = 2.
			return (value + divisor - 1) / divisor;
		}

		/// <summary>
		/// Built once, when the class is initialized, and shared by every conversion.
		/// </summary>
		private static readonly double[] YcbcrLookup = CreateYcbcrLookup();
	}
}
