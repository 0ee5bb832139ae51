/*
 * Reads a cross-reference stream. The stream is decoded up to maxDecodedBytes, /W gives three
 * big-endian field widths per row, and /Index (or else /Size) says which object numbers the rows
 * describe. Rows are consumed in order across all ranges, each becomes a table entry, and the
 * stream dictionary is returned for use as the trailer. Because XRefTable.Add keeps an existing
 * non-free entry, a row for a number that is already known is ignored unless the known entry is
 * free.
 */
using System.Buffers;
using System.IO;

using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Dekodiert einen Querverweis-Stream des PDF-1.5-Standards.
/// </summary>
public static class XRefStreamParser
{
	/// <summary>
	/// Decodiert den Stream, traegt alle Eintraege in die Tabelle ein und liefert das
	/// Dictionary des Querverweis-Streams als Trailer.
	/// </summary>
	public static PdfDictionary Parse(PdfStream stream, XRefTable table, Func<PdfObject, PdfObject> resolve,
		long maxDecodedBytes, FilterRegistry? registry = null)
	{
		ArgumentNullException.ThrowIfNull(stream);
		ArgumentNullException.ThrowIfNull(table);

		PdfDictionary dictionary = stream.Dictionary;
		byte[] data = PdfStreamDecoder.Decode(stream, resolve, registry ?? FilterRegistry.Default, maxDecodedBytes);

		int[] widths = ReadWidths(dictionary, resolve);
		// Each width is between 0 and 8, so a row is at most 24 bytes and the sum cannot overflow.
		// All-zero widths would read no bytes per row, hence the check.
		int lineWidth = widths[0] + widths[1] + widths[2];
		if (lineWidth <= 0)
		{
			throw new InvalidDataException("xref-Stream mit leerer Zeilenbreite.");
		}

		List<(long Start, long Count)> ranges = ReadRanges(resolve(dictionary["Index"]), resolve(dictionary["Size"]), resolve);

		int position = 0;
		foreach ((long start, long count) in ranges)
		{
			for (long index = 0; index < count; index++)
			{
				// Truncated data ends parsing early, and the rows already added stay in the table.
				if (position + lineWidth > data.Length)
				{
					return dictionary;
				}

				// A zero width for the type field means every row is type 1.
				long type = widths[0] == 0 ? 1 : ReadField(data, ref position, widths[0]);
				long field2 = ReadField(data, ref position, widths[1]);
				long field3 = ReadField(data, ref position, widths[2]);
				table.Add((int)(start + index), CreateEntry(type, field2, field3));
			}
		}

		return dictionary;
	}

	/// <summary>
	/// Types 1 and 2 with out-of-range fields throw, while type 0 and any unknown type become free
	/// entries. An 8-byte field with its top bit set shifts into a negative long and is rejected by
	/// the &gt;= 0 checks.
	/// </summary>
	private static XRefEntry CreateEntry(long type, long field2, long field3) => type switch
	{
		1 when field2 >= 0 && field3 >= 0 && field3 <= ushort.MaxValue => XRefEntry.Normal(field2, (int)field3),
		2 when field2 >= 0 && field2 <= int.MaxValue && field3 >= 0 && field3 <= int.MaxValue => XRefEntry.Compressed((int)field2, (int)field3),
		1 or 2 => throw new InvalidDataException("xref-Stream mit unzulaessigen Feldwerten."),
		_ => XRefEntry.Free,
	};

	private static int[] ReadWidths(PdfDictionary dictionary, Func<PdfObject, PdfObject> resolve)
	{
		if (resolve(dictionary["W"]) is not PdfArray arr || arr.Count < 3)
		{
			throw new InvalidDataException("xref-Stream ohne gueltiges /W-Array.");
		}

		int[] widths = new int[3];
		for (int i = 0; i < 3; i++)
		{
			if (resolve(arr[i]) is not PdfInteger number || number.Value is < 0 or > 8)
			{
				throw new InvalidDataException($"xref-Stream: /W-Array Eintrag {i} ist keine gueltige Ganzzahl-Feldbreite (0-8).");
			}
			widths[i] = (int)number.Value;
		}
		return widths;
	}

	/// <summary>
	/// For example, /Index [0 5 10 2] yields ranges (0,5) and (10,2), which cover objects 0-4 and
	/// 10-11. Without /Index there is a single range that starts at 0 and holds /Size rows.
	/// </summary>
	private static List<(long, long)> ReadRanges(PdfObject index, PdfObject size, Func<PdfObject, PdfObject> resolve)
	{
		if (index is PdfArray arr)
		{
			if (arr.Count == 0 || arr.Count % 2 != 0)
			{
				throw new InvalidDataException("xref-Stream mit unpaarigem /Index-Array.");
			}
			var ranges = new List<(long, long)>(arr.Count / 2);
			for (int i = 0; i < arr.Count; i += 2)
			{
				if (resolve(arr[i]) is not PdfInteger start || resolve(arr[i + 1]) is not PdfInteger count)
				{
					throw new InvalidDataException("xref-Stream mit nicht ganzzahligem /Index-Eintrag.");
				}
				// Limiting start + count to int.MaxValue keeps the (int) cast of start + index in
				// Parse from overflowing.
				if (start.Value < 0 || count.Value < 0 || start.Value + count.Value > int.MaxValue)
				{
					throw new InvalidDataException("xref-Stream mit unzulaessigem Bereich in /Index.");
				}
				ranges.Add((start.Value, count.Value));
			}
			return ranges;
		}

		if (size is not PdfInteger total || total.Value is < 0 or > int.MaxValue)
		{
			throw new InvalidDataException("xref-Stream ohne /Index und ohne gueltiges /Size.");
		}
		return [(0, total.Value)];
	}

	/// <summary>
	/// Reads width bytes big-endian and advances position; for example, bytes 0x01 0x2C give 300.
	/// Width 0 returns 0 without reading any bytes.
	/// </summary>
	private static long ReadField(byte[] data, ref int position, int width)
	{
		long value = 0;
		for (int i = 0; i < width; i++)
		{
			value = (value << 8) | data[position++];
		}
		return value;
	}
}
