/*
 * Reads an OpenType item variation store and blends its deltas at a normalized axis location.
 * Parse decodes the region list, every variation data record and an optional delta-set index map
 * into arrays once. Evaluate then turns a varIdx into an (outer, inner) pair, takes that row of
 * deltas and sums each delta times the factor Scalar gives for its region.
 */
namespace Cff2Charstrings;

using AlnoTo.Fonts;

internal sealed class ItemVariationStore
{
	private readonly (double Start, double Peak, double End)[][] regions;
	private readonly VariationData[] records;
	private readonly (int Outer, int Inner)[]? map;

	/// <summary>
	/// Evaluate returns 0 for this varIdx before it looks at the map or the records.
	/// </summary>
	public const long NoMapping = 0xFFFFFFFFL;

	/// <remarks>
	/// The variation region list and the item variation data copied out of
	/// the store. A delta-set index map resolves varIdx when one is given;
	/// without it the outer index is the high 16 bits of varIdx and the
	/// inner index the low 16 bits.
	/// </remarks>
	private ItemVariationStore(
		(double Start, double Peak, double End)[][] regions,
		VariationData[] records,
		(int Outer, int Inner)[]? map
	)
	{
		this.regions = regions;
		this.records = records;
		this.map = map;
	}

	public static ItemVariationStore Parse(ReadOnlySpan<byte> d, int at, int mapOffset)
	{
		ushort format = Cff2Instancer.ReadUInt16(d, at);
		if (format != 1)
		{
			throw new InvalidDataException($"Unsupported CFF2 table version {format}.");
		}

		// Offset32 values in the store are relative to its start, so each one is added to at.
		var regionList = at + (int)Cff2Instancer.ReadUInt32(d, at + 2);
		var datas = new int[Cff2Instancer.ReadUInt16(d, at + 6)];
		for (var i = 0; i < datas.Length; i++)
		{
			datas[i] = at + (int)Cff2Instancer.ReadUInt32(d, at + 8 + (i * 4));
		}

		var axisCount = Cff2Instancer.ReadUInt16(d, regionList);
		var regionCount = Cff2Instancer.ReadUInt16(d, regionList + 2);
		var regions = new (double, double, double)[regionCount][];
		// Regions are packed back to back, with 6 bytes per axis, so loc moves through the whole
		// list without offsets.
		var loc = regionList + 4;
		for (var i = 0; i < regionCount; i++)
		{
			var axes = new (double, double, double)[axisCount];
			for (var a = 0; a < axisCount; a++)
			{
				axes[a] = (Cff2Instancer.ReadF2Dot14(d, loc), Cff2Instancer.ReadF2Dot14(d, loc + 2), Cff2Instancer.ReadF2Dot14(d, loc + 4));
				loc += 6;
			}
			regions[i] = axes;
		}

		var records = new VariationData[datas.Length];
		for (var i = 0; i < datas.Length; i++)
		{
			records[i] = ReadRecord(d, datas[i]);
		}

		// mapOffset is used as a position in d and is not relative to at; zero means no map, and
		// Evaluate then splits varIdx into 16-bit halves.
		var map = mapOffset > 0 ? ReadMap(d, mapOffset) : null;

		return new ItemVariationStore(regions, records, map);
	}

	/// <summary>
	/// The blended value of a ( outer, inner ) item at the normalized location.
	/// </summary>
	public double Evaluate(long varIdx, double[] normalized)
	{
		if (varIdx == NoMapping)
		{
			return 0;
		}

		int outer;
		int inner;
		if (map is not null)
		{
			// An index past the map reuses its last entry, so a 3-entry map sends varIdx 10 to
			// entry 2; an empty map gives -1 and yields 0.
			var i = varIdx < map.Length ? (int)varIdx : map.Length - 1;
			if (i < 0)
			{
				return 0;
			}

			( outer, inner ) = map[i];
		}
		else
		{
			// For example, varIdx 0x00020005 gives outer 2 and inner 5.
			outer = (int)(varIdx >> 16);
			inner = (int)(varIdx & 0xFFFF);
		}

		if (outer < 0 || outer >= records.Length)
		{
			return 0;
		}

		var record = records[outer];
		if (inner < 0 || inner >= record.Deltas.Length)
		{
			return 0;
		}

		var item = record.Deltas[inner];
		double result = 0;
		// Deltas and region indices match by position, and a region index past the region list is
		// skipped.
		for (var i = 0; i < item.Length; i++)
		{
			var region = record.Indices[i];
			if (region < regions.Length)
			{
				result += item[i] * Scalar(regions[region], normalized);
			}
		}

		return result;
	}

	private static double Scalar(
		(double Start, double Peak, double End)[] region,
		double[] normalized
	)
	{
		double s = 1;
		for (var a = 0; a < region.Length; a++)
		{
			var (start, peak, end) = region[a];
			// An axis with a zero peak, or with start, peak and end out of order, does not limit
			// the region, so its factor stays 1.
			if (peak == 0 || start > peak || peak > end)
			{
				continue;
			}

			if (start < 0 && end > 0)
			{
				continue;
			}

			var v = a < normalized.Length ? normalized[a] : 0;
			if (v == peak)
			{
				continue;
			}

			// Outside the open range (start, end) the region adds nothing, so the whole product is
			// 0.
			if (v <= start || end <= v)
			{
				return 0;
			}

			// With start 0, peak 0.5, end 1 and v 0.75, the factor is (1 - 0.75) / (1 - 0.5) =
			// 0.5.
			s *= v < peak ? (v - start) / (peak - start) : (end - v) / (end - peak);
		}

		return s;
	}

	private static VariationData ReadRecord(ReadOnlySpan<byte> d, int at)
	{
		var itemCount = Cff2Instancer.ReadUInt16(d, at);
		var shortDelta = Cff2Instancer.ReadUInt16(d, at + 2);
		var regionIndexCount = Cff2Instancer.ReadUInt16(d, at + 4);
		var regionIndices = new int[regionIndexCount];
		var loc = at + 6;
		for (var i = 0; i < regionIndexCount; i++)
		{
			regionIndices[i] = Cff2Instancer.ReadUInt16(d, loc);
			loc += 2;
		}

		// The top bit selects 32/16-bit deltas instead of 16/8-bit ones, and the low 15 bits count
		// the leading regions that use the wider size.
		var longWords = ( shortDelta & 0x8000 ) != 0;
		var shortCount = shortDelta & 0x7FFF;
		var wordSize = longWords ? 4 : 2;
		var byteSize = longWords ? 2 : 1;
		var items = new long[itemCount][];
		for (var i = 0; i < itemCount; i++)
		{
			var values = new long[regionIndexCount];
			for (var r = 0; r < regionIndexCount; r++)
			{
				// For example, shortDelta 0x0002 with three regions reads two int16 values and
				// then one int8, which is 5 bytes per row.
				if (r < shortCount)
				{
					values[r] = longWords
						? (int)Cff2Instancer.ReadUInt32(d, loc)
						: (short)Cff2Instancer.ReadUInt16(d, loc);
					loc += wordSize;
				}
				else
				{
					values[r] = longWords
						? (short)Cff2Instancer.ReadUInt16(d, loc)
						: (sbyte)d[loc];
					loc += byteSize;
				}
			}

			items[i] = values;
		}

		return new VariationData(regionIndices, items);
	}

	private static (int Outer, int Inner)[] ReadMap(ReadOnlySpan<byte> d, int at)
	{
		var format = d[at];
		var flags = d[at + 1];
		long count;
		int loc;
		if (format == 0)
		{
			count = Cff2Instancer.ReadUInt16(d, at + 2);
			loc = at + 4;
		}
		else
		{
			count = Cff2Instancer.ReadUInt32(d, at + 2);
			loc = at + 6;
		}

		// flags 0x13 gives 4 inner bits and 2-byte entries.
		var innerBits = ( flags & 0x0F ) + 1;
		var entryBytes = ( ( flags & 0x30 ) >> 4 ) + 1;
		var innerMask = ( 1 << innerBits ) - 1;
		// A count that the remaining bytes cannot hold throws here, before the array is allocated.
		if (loc > d.Length || count < 0 || count > ( d.Length - loc ) / entryBytes)
		{
			throw new InvalidDataException("Delta-set index map extends past the end of the table.");
		}

		var mapCount = (int)count;
		var result = new (int, int)[mapCount];
		for (var i = 0; i < mapCount; i++)
		{
			var value = 0;
			for (var b = 0; b < entryBytes; b++)
			{
				// Entries are big-endian; value 0x0123 with 4 inner bits gives outer 0x12 and
				// inner 3.
				value = ( value << 8 ) | d[loc + b];
			}

			loc += entryBytes;
			result[i] = ( value >> innerBits, value & innerMask );
		}

		return result;
	}

	private sealed record VariationData(int[] Indices, long[][] Deltas);
}
