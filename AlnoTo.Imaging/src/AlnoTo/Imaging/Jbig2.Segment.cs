using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// JBIG2 symbol dictionary segments (spec 6.5).
/// </summary>
public static class Jbig2SymbolDictionary
{
	/// <summary>
	/// Decodes the new symbols of a symbol dictionary segment.
	/// The <paramref name="decoder"/> must be positioned at the start of the segment data.
	/// </summary>
	/// <param name="decoder">The entropy decoder.</param>
	/// <param name="numNewSymbols">The value of the SDNEWSYMS segment header field.</param>
	/// <param name="template">The generic-template index GB_TEMPLATE in 0 .. 3.</param>
	/// <param name="atX">AT pixel x offsets (4 entries) or null for the nominal template.</param>
	/// <param name="atY">AT pixel y offsets (4 entries) or null for the nominal template.</param>
	/// <returns>The new symbol bitmaps in segment order.</returns>
	/// <exception cref="InvalidDataException">The segment data is truncated.</exception>
	public static IReadOnlyList<Jbig2Bitmap> Decode(MqDecoder decoder, int numNewSymbols, int template, sbyte[] atX, sbyte[] atY)
	{
		ArgumentNullException.ThrowIfNull(decoder);
		ArgumentOutOfRangeException.ThrowIfNegative(numNewSymbols);

		var atPixels = Jbig2GenericRegion.BuildTemplate(template, atX, atY);
		// One context table serves every symbol of the dictionary, so the contexts adapt across
		// symbols; Encode keeps its table the same way.
		var contextTable = new int[1 << atPixels.Length];

		// These decoders persist across height classes, as the encoder's tables do.
		var heightDecoder = new Jbig2ArithIntDecoder();
		var widthDecoder = new Jbig2ArithIntDecoder();

		var symbols = new List<Jbig2Bitmap>(numNewSymbols);
		var symbolHeight = 0;
		while (symbols.Count < numNewSymbols)
		{
			// Checked before each height class; the inner loop checks again before each bitmap.
			if (decoder.LiestNurNochErfundeneDaten)
				throw new InvalidDataException($"The arithmetic data ended before the {numNewSymbols} declared new symbols were complete.");

			var deltaHeight = heightDecoder.Decode(decoder)
				?? throw new InvalidDataException("The OOB value in the new symbol height sequence is not allowed.");
			symbolHeight += deltaHeight;
			// The running height may shrink with a negative delta but must stay in 1 .. 65536.
			if (symbolHeight is <= 0 or > 65_536)
				throw new InvalidDataException($"Implausible new symbol height {symbolHeight}.");

			var symbolWidth = 0;
			while (true)
			{
				var deltaWidth = widthDecoder.Decode(decoder);

				// An out-of-band value ends the height class.
				if (deltaWidth is null)
					break;

				symbolWidth += deltaWidth.Value;
				if (symbolWidth is <= 0 or > 65_536)
					throw new InvalidDataException($"Implausible new symbol width {symbolWidth}.");

				// Checked before decoding so a class cannot add symbols beyond the declared count.
				if (symbols.Count >= numNewSymbols)
					throw new InvalidDataException("The height class delta widths exceed the declared number of new symbols.");

				if (decoder.LiestNurNochErfundeneDaten)
					throw new InvalidDataException($"The arithmetic data ended before the {numNewSymbols} declared new symbols were complete.");

				symbols.Add(Jbig2GenericRegion.DecodeBitmap(decoder, symbolWidth, symbolHeight, atPixels, contextTable));
			}
		}

		return symbols;
	}

	/// <summary>
	/// Parses a complete symbol dictionary segment body (spec 7.4.2): the segment header
	/// flags, the AT pixel positions, the export/new symbol counts and the embedded
	/// arithmetic data. Dictionaries are chained (spec 6.5.10): the new symbols of this
	/// segment are appended behind the symbols imported from the referenced
	/// dictionaries, and the export list may reference both.
	/// </summary>
	/// <param name="data">The segment body.</param>
	/// <param name="inputSymbols">The symbols of all referenced symbol dictionaries in
	/// segment reference order, macro-expanded.</param>
	/// <returns>The exported symbols in segment order.</returns>
	/// <exception cref="InvalidDataException">The segment data is malformed or truncated.</exception>
	/// <exception cref="NotSupportedException">The segment uses a feature beyond the
	/// supported profile.</exception>
	public static IReadOnlyList<Jbig2Bitmap> DecodeSegment(ReadOnlySpan<byte> data, IReadOnlyList<Jbig2Bitmap> inputSymbols)
	{
		ArgumentNullException.ThrowIfNull(inputSymbols);
		if (data.Length < 2)
			throw new InvalidDataException("The symbol dictionary segment is truncated within the segment header flags.");

		var flags = (data[0] << 8) | data[1];
		var offset = 2;

		if ((flags & 1) != 0)
			throw new NotSupportedException("Huffman-encoded symbol dictionaries are not supported.");

		var usesRefinement = (flags & 2) != 0;
		var refinementTemplate = (flags >> 12) & 1;
		if (usesRefinement && refinementTemplate != 1)
			throw new NotSupportedException("Refinement and aggregation symbol dictionaries with refinement template 0 are not supported.");

		var template = (flags >> 10) & 3;
		// Template 0 has four AT pixels and the others one, two bytes each, plus 8 bytes for the
		// two counts: template 0 needs at least 18 bytes, templates 1 to 3 at least 12.
		var atCount = template == 0 ? 4 : 1;
		if ((long)offset + atCount * 2 + 8 > data.Length)
			throw new InvalidDataException("The symbol dictionary segment is truncated within its segment-specific data.");

		var atX = new sbyte[atCount];
		var atY = new sbyte[atCount];
		for (var i = 0; i < atCount; i++)
		{
			atX[i] = (sbyte)data[offset++];
			atY[i] = (sbyte)data[offset++];
		}

		// The exported count precedes the new count; the encoders write them in this order.
		var numExportedSymbols = ReadUInt32BigEndian(data, ref offset);
		var numNewSymbols = ReadUInt32BigEndian(data, ref offset);

		// The cap of 1048576 keeps the int casts below valid and the list capacities bounded.
		if (numNewSymbols > 1 << 20 || numExportedSymbols > 1 << 20)
			throw new InvalidDataException("Implausible exported or new symbol count.");

		// The same decoder goes on past the new symbols into the export run lengths, so both parts
		// share one arithmetic stream in that order.
		var decoder = new MqDecoder(data.Slice(offset).ToArray());
		var newSymbols = usesRefinement
			? DecodeRefined(decoder, (int)numNewSymbols, inputSymbols, refinementTemplate)
			: Decode(decoder, (int)numNewSymbols, template, atX, atY);

		// Export runs index the imported symbols first and the new ones behind them; the encoders
		// write their export flags in that same order.
		var symbols = new List<Jbig2Bitmap>(inputSymbols.Count + newSymbols.Count);
		symbols.AddRange(inputSymbols);
		symbols.AddRange(newSymbols);

		var exportDecoder = new Jbig2ArithIntDecoder();
		var exportedSymbols = new List<Jbig2Bitmap>();
		// The first run counts non-exported symbols and is zero when the first symbol is exported.
		var exportFlag = false;
		var index = 0;
		var runs = 0;
		while (index < symbols.Count)
		{
			// A conforming dictionary has at most one run more than it has symbols.
			if (++runs > symbols.Count + 16)
				throw new InvalidDataException("The symbol export run lengths do not converge.");

			var runLength = exportDecoder.Decode(decoder);
			if (runLength is null or < 0)
				throw new InvalidDataException("Unexpected OOB value in the symbol export run length sequence.");

			// The run stops at the last symbol, so an overlong final run cannot index past the
			// list.
			for (var run = 0; run < runLength.Value && index < symbols.Count; index++, run++)
				if (exportFlag)
					exportedSymbols.Add(symbols[index]);

			exportFlag = !exportFlag;
		}

		if (exportedSymbols.Count != numExportedSymbols)
			throw new InvalidDataException($"The symbol export runs yield {exportedSymbols.Count} symbols, but {numExportedSymbols} were requested.");

		return exportedSymbols;
	}

	/// <summary>
	/// Builds a complete symbol dictionary segment body (spec 6.5, 7.4.2).
	/// </summary>
	/// <param name="newSymbols">The new symbols in segment order with their export flags.</param>
	/// <param name="template">The generic-template index GB_TEMPLATE in 0 .. 3.</param>
	/// <param name="atX">AT pixel x offsets.</param>
	/// <param name="atY">AT pixel y offsets.</param>
	/// <param name="inputExported">The export flag of every imported symbol.</param>
	public static byte[] EncodeSegmentData(IReadOnlyList<(Jbig2Bitmap Pixels, bool Exported)> newSymbols, int template, sbyte[] atX, sbyte[] atY, bool[] inputExported)
	{
		ArgumentNullException.ThrowIfNull(newSymbols);
		ArgumentNullException.ThrowIfNull(inputExported);

		// The decoder expects the symbols grouped by ascending height and, inside a
		// group, by ascending width - regardless of the source order.
		var symbols = newSymbols.OrderBy(static s => s.Pixels.Height).ThenBy(static s => s.Pixels.Width).ToList();
		// The sort keeps each export flag beside its pixels, so the flags follow the written
		// order, not the caller's.
		var exportedSymbolCount = inputExported.Count(static e => e) + symbols.Count(static s => s.Exported);

		var segmentData = new List<byte>();
		// Only bits 10-11 are set; with bits 0 and 1 clear the decoder takes arithmetic coding
		// without refinement.
		var flags = template << 10;
		segmentData.Add((byte)(flags >> 8));
		segmentData.Add((byte)flags);

		// DecodeSegment reads four AT pairs for template 0 and one otherwise, so atX and atY must
		// hold exactly that many entries.
		for (var i = 0; i < atX.Length; i++)
		{
			segmentData.Add((byte)atX[i]);
			segmentData.Add((byte)atY[i]);
		}

		// This count must equal what the export runs yield, or DecodeSegment throws.
		WriteInt32BigEndian(segmentData, (uint)exportedSymbolCount);
		WriteInt32BigEndian(segmentData, (uint)symbols.Count);

		var encoder = new MqEncoder();
		// Symbols first, then export flags, in one encoder, since DecodeSegment reads them in that
		// order from one stream.
		Encode(encoder, symbols.Select(static s => s.Pixels).ToList(), template, atX, atY);
		Encode(encoder, exportedSymbols: inputExported.Concat(symbols.Select(static s => s.Exported)).ToArray());
		segmentData.AddRange(Jbig2Encoder.FinishMqData(encoder));

		return segmentData.ToArray();
	}

	private static long ReadUInt32BigEndian(ReadOnlySpan<byte> bytes, ref int offset)
	{
		if (offset + 4L > bytes.Length)
			throw new InvalidDataException("The JBIG2 segment data is truncated within a 32-bit field.");

		// The shift by 24 can make the int negative; the uint cast restores the unsigned value,
		// e.g. bytes FF 00 00 00 give -16777216 as int and 4278190080 as uint.
		var value = (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
		offset += 4;
		return (uint)value;
	}

	private static void WriteInt32BigEndian(List<byte> target, uint value)
	{
		target.Add((byte)(value >> 24));
		target.Add((byte)(value >> 16));
		target.Add((byte)(value >> 8));
		target.Add((byte)value);
	}

	/// <summary>
	/// Encodes the new symbols of a symbol dictionary segment, the counterpart of
	/// <see cref="Decode"/>. The symbols are written ordered by ascending height and,
	/// inside a height class, by ascending width, which is the order the decoder
	/// enumerates them.
	/// </summary>
	/// <param name="encoder">The entropy encoder. It must not have been flushed yet.</param>
	/// <param name="symbols">The new symbols.</param>
	/// <param name="template">The generic-template index GB_TEMPLATE in 0 .. 3.</param>
	/// <param name="atX">AT pixel x offsets (4 entries) or null for the nominal template.</param>
	/// <param name="atY">AT pixel y offsets (4 entries) or null for the nominal template.</param>
	public static void Encode(MqEncoder encoder, IReadOnlyList<Jbig2Bitmap> symbols, int template, sbyte[] atX, sbyte[] atY)
	{
		ArgumentNullException.ThrowIfNull(encoder);
		ArgumentNullException.ThrowIfNull(symbols);

		var atPixels = Jbig2GenericRegion.BuildTemplate(template, atX, atY);
		var contextTable = new int[1 << atPixels.Length];

		// Each integer sequence keeps its own table, mirroring the separate decoders in Decode.
		var heightTable = new int[512];
		var widthTable = new int[512];

		// Every symbol needs a height and width of at least 1; the decoder rejects a cumulative
		// size of zero.
		var orderedSymbols = symbols.OrderBy(static s => s.Height).ThenBy(static s => s.Width).ToList();

		var symbolHeight = 0;
		var symbolIndex = 0;
		while (symbolIndex < orderedSymbols.Count)
		{
			var height = orderedSymbols[symbolIndex].Height;
			// Heights only grow across classes, so the first delta is the height itself and later
			// ones are positive: heights 7, 7, 9 give deltas 7 and 2.
			Jbig2ArithIntCoder.Encode(encoder, heightTable, height - symbolHeight);
			symbolHeight = height;

			// Widths restart from zero in each class: widths 3, 3, 5 give deltas 3, 0, 2.
			var symbolWidth = 0;
			while (symbolIndex < orderedSymbols.Count && orderedSymbols[symbolIndex].Height == height)
			{
				var symbol = orderedSymbols[symbolIndex++];
				Jbig2ArithIntCoder.Encode(encoder, widthTable, symbol.Width - symbolWidth);
				symbolWidth = symbol.Width;

				Jbig2GenericRegion.EncodeBitmap(encoder, symbol, atPixels, contextTable);
			}

			// End of the height class; thereafter the next height may follow.
			Jbig2ArithIntCoder.Encode(encoder, widthTable, null);
		}
	}

	/// <summary>
	/// The code length SBSYMCODELEN needed to address any of the symbols that
	/// <see cref="DecodeRefined"/> has in scope.
	/// </summary>
	/// <param name="symbolCount">The imported plus the new symbols.</param>
	public static int SymbolCodeLength(int symbolCount)
	{
		var codeLength = 0;

		// Smallest n with 2^n >= symbolCount, at least 1: 5 or 8 symbols give 3, 9 give 4, and 0
		// or 1 give 1.
		while (1 << codeLength < symbolCount)
			codeLength++;

		return Math.Max(1, codeLength);
	}

	/// <summary>
	/// Decodes the new symbols of a refinement/aggregate symbol dictionary: every symbol
	/// is refined from an existing one. Only refinement template 1 is supported.
	/// </summary>
	public static IReadOnlyList<Jbig2Bitmap> DecodeRefined(MqDecoder decoder, int numNewSymbols, IReadOnlyList<Jbig2Bitmap> inputSymbols, int refinementTemplate)
	{
		ArgumentNullException.ThrowIfNull(decoder);
		ArgumentNullException.ThrowIfNull(inputSymbols);
		ArgumentOutOfRangeException.ThrowIfNegative(numNewSymbols);
		if (refinementTemplate != 1)
			throw new NotSupportedException("Refinement symbol dictionaries are only supported with refinement template 1.");

		// New symbols join allSymbols and can be referenced, so the code length covers both;
		// EncodeRefinedSegmentData computes it from the same sum.
		var symbolCodeLength = SymbolCodeLength(inputSymbols.Count + numNewSymbols);
		var heightDecoder = new Jbig2ArithIntDecoder();
		var widthDecoder = new Jbig2ArithIntDecoder();
		var runLengthDecoder = new Jbig2ArithIntDecoder();
		var referenceOffsetXDecoder = new Jbig2ArithIntDecoder();
		var referenceOffsetYDecoder = new Jbig2ArithIntDecoder();
		var iaidDecoder = new Jbig2ArithIaidDecoder(symbolCodeLength);
		var decodingContext = new int[1 << 10];

		var allSymbols = new List<Jbig2Bitmap>(inputSymbols.Count + numNewSymbols);
		allSymbols.AddRange(inputSymbols);
		var newSymbols = new List<Jbig2Bitmap>(numNewSymbols);
		var symbolHeight = 0;

		while (newSymbols.Count < numNewSymbols)
		{
			if (decoder.LiestNurNochErfundeneDaten)
				throw new InvalidDataException($"The arithmetic data ended before the {numNewSymbols} declared new refinement symbols were complete.");

			var deltaHeight = heightDecoder.Decode(decoder)
				?? throw new InvalidDataException("The OOB value in the new symbol height sequence is not allowed.");
			symbolHeight += deltaHeight;
			if (symbolHeight is <= 0 or > 65_536)
				throw new InvalidDataException($"Implausible new symbol height {symbolHeight}.");

			var symbolWidth = 0;
			while (true)
			{
				var deltaWidth = widthDecoder.Decode(decoder);
				if (deltaWidth is null)
					break;

				symbolWidth += deltaWidth.Value;
				if (symbolWidth is <= 0 or > 65_536)
					throw new InvalidDataException($"Implausible new symbol width {symbolWidth}.");
				if (newSymbols.Count >= numNewSymbols)
					throw new InvalidDataException("The height class delta widths exceed the declared number of new symbols.");
				if (decoder.LiestNurNochErfundeneDaten)
					throw new InvalidDataException($"The arithmetic data ended before the {numNewSymbols} declared new refinement symbols were complete.");

				var aggregateInstanceCount = runLengthDecoder.Decode(decoder)
					?? throw new InvalidDataException("The OOB value in the symbol aggregate run length sequence is not allowed.");
				// Only single-instance aggregates are handled, the form EncodeRefinedSegmentData
				// writes.
				if (aggregateInstanceCount != 1)
					throw new NotSupportedException($"Refinement symbol dictionaries with {aggregateInstanceCount} aggregate instances are not supported.");

				var referenceId = iaidDecoder.Decode(decoder);
				// The uint cast rejects negative ids in the same comparison.
				if ((uint)referenceId >= (uint)allSymbols.Count)
					throw new InvalidDataException($"The refinement symbol reference {referenceId} exceeds the available symbols.");

				var referenceOffsetX = referenceOffsetXDecoder.Decode(decoder)
					?? throw new InvalidDataException("The OOB value in the refinement symbol x offset sequence is not allowed.");
				var referenceOffsetY = referenceOffsetYDecoder.Decode(decoder)
					?? throw new InvalidDataException("The OOB value in the refinement symbol y offset sequence is not allowed.");
				var refinement = new Jbig2RefinementRegionParameters(symbolWidth, symbolHeight, refinementTemplate, referenceOffsetX, referenceOffsetY, false);
				// decodingContext is shared by every refinement in the segment, like
				// refinementContextTable when encoding.
				var symbol = Jbig2RefinementRegion.Decode(decoder, refinement, allSymbols[referenceId], decodingContext);

				newSymbols.Add(symbol);
				// Appended so later symbols of this segment may refine earlier new ones.
				allSymbols.Add(symbol);
			}
		}

		return newSymbols;
	}

	/// <summary>
	/// Builds a complete refinement/aggregate symbol dictionary segment body: every new
	/// symbol is encoded as a refinement of a symbol in
	/// <paramref name="inputSymbols"/>.
	/// </summary>
	/// <param name="newSymbols">The new symbols in segment order: the refinement pixels,
	/// the export flag and the index of the symbol to refine.</param>
	/// <param name="refinementTemplate">The refinement template GR_TEMPLATE; must be 1.</param>
	/// <param name="inputExported">The export flag of every imported symbol.</param>
	/// <param name="inputSymbols">The imported symbols that the new symbols refine.</param>
	public static byte[] EncodeRefinedSegmentData(IReadOnlyList<(Jbig2Bitmap Pixels, bool Exported, int ReferenceId)> newSymbols, int refinementTemplate, bool[] inputExported, IReadOnlyList<Jbig2Bitmap> inputSymbols)
	{
		ArgumentNullException.ThrowIfNull(newSymbols);
		ArgumentNullException.ThrowIfNull(inputExported);
		ArgumentNullException.ThrowIfNull(inputSymbols);
		if (refinementTemplate != 1)
			throw new NotSupportedException("Refinement symbol dictionaries are only supported with refinement template 1.");

		// Only imported symbols may be referenced; they come first in the decoder's list, so the
		// same index addresses the same bitmap there.
		foreach (var symbol in newSymbols)
			if ((uint)symbol.ReferenceId >= (uint)inputSymbols.Count)
				throw new ArgumentOutOfRangeException(nameof(newSymbols), symbol.ReferenceId, "The refinement symbol index must address an imported symbol.");

		var symbols = newSymbols.OrderBy(static s => s.Pixels.Height).ThenBy(static s => s.Pixels.Width).ToList();
		var exportedSymbolCount = inputExported.Count(static e => e) + symbols.Count(static s => s.Exported);
		var segmentData = new List<byte>();

		// AT pixels are unused for a refinement template, so the nominal ones are emitted.
		var flags = 0x1002 | ((refinementTemplate & 1) << 12);
		segmentData.Add((byte)(flags >> 8));
		segmentData.Add((byte)flags);

		var nominalAt = Jbig2GenericRegionParameters.Nominal(1, 1, 0);
		for (var i = 0; i < nominalAt.AtX.Length; i++)
		{
			segmentData.Add((byte)nominalAt.AtX[i]);
			segmentData.Add((byte)nominalAt.AtY[i]);
		}

		WriteInt32BigEndian(segmentData, (uint)exportedSymbolCount);
		WriteInt32BigEndian(segmentData, (uint)symbols.Count);

		var encoder = new MqEncoder();
		var heightTable = new int[512];
		var widthTable = new int[512];
		var runLengthTable = new int[512];
		var referenceOffsetXTable = new int[512];
		var referenceOffsetYTable = new int[512];
		var symbolCodeLength = SymbolCodeLength(inputSymbols.Count + symbols.Count);
		var iaidContextTable = new int[1 << (symbolCodeLength + 1)];
		var refinementContextTable = new int[1 << 10];

		var symbolHeight = 0;
		var symbolIndex = 0;
		while (symbolIndex < symbols.Count)
		{
			var height = symbols[symbolIndex].Pixels.Height;
			Jbig2ArithIntCoder.Encode(encoder, heightTable, height - symbolHeight);
			symbolHeight = height;

			var symbolWidth = 0;
			while (symbolIndex < symbols.Count && symbols[symbolIndex].Pixels.Height == height)
			{
				var symbol = symbols[symbolIndex++];
				var pixels = symbol.Pixels;
				Jbig2ArithIntCoder.Encode(encoder, widthTable, pixels.Width - symbolWidth);
				symbolWidth = pixels.Width;

				// One instance, symbol index, position delta and refining template.
				Jbig2ArithIntCoder.Encode(encoder, runLengthTable, 1);
				Jbig2ArithIntCoder.EncodeIaid(encoder, iaidContextTable, symbolCodeLength, symbol.ReferenceId);

				// The centred refinement: the offset is the size difference split in half.
				var referenceBitmap = inputSymbols[symbol.ReferenceId];
				// Integer division truncates toward zero: width 10 over reference 7 gives 1, width
				// 7 over 10 gives -1. The offsets are encoded, so the decoder uses exactly these
				// values.
				var referenceOffsetX = (pixels.Width - referenceBitmap.Width) / 2;
				var referenceOffsetY = (pixels.Height - referenceBitmap.Height) / 2;
				Jbig2ArithIntCoder.Encode(encoder, referenceOffsetXTable, referenceOffsetX);
				Jbig2ArithIntCoder.Encode(encoder, referenceOffsetYTable, referenceOffsetY);

				var refinement = new Jbig2RefinementRegionParameters(pixels.Width, pixels.Height, refinementTemplate, referenceOffsetX, referenceOffsetY, false);
				Jbig2RefinementRegion.Encode(encoder, pixels, refinement, referenceBitmap, refinementContextTable);
			}

			Jbig2ArithIntCoder.Encode(encoder, widthTable, null);
		}

		Encode(encoder, exportedSymbols: inputExported.Concat(symbols.Select(static s => s.Exported)).ToArray());

		segmentData.AddRange(Jbig2Encoder.FinishMqData(encoder));
		return segmentData.ToArray();
	}

	private static void Encode(MqEncoder encoder, bool[] exportedSymbols)
	{
		// The export flags as run lengths, starting with a run of non-exported symbols.
		var table = new int[512];
		var flag = false;
		var index = 0;
		// Example: flags true, true, false give the runs 0, 2, 1. An empty array writes no run,
		// and a decoder with no symbols reads none.
		while (index < exportedSymbols.Length)
		{
			var runLength = 0;
			for (; index < exportedSymbols.Length && exportedSymbols[index] == flag; index++)
				runLength++;

			Jbig2ArithIntCoder.Encode(encoder, table, runLength);
			flag = !flag;
		}
	}
}
