/*
 * Converts between a PfmFont record and the bytes of an Adobe PFM font-metrics file. PfmWriter
 * lays out a fixed 117-byte header, a 30-byte extension header, the zero-terminated device and
 * face names, and a table of 16-bit character widths. It then stores the offsets of those blocks
 * in the headers. PfmReader walks the same offsets back, checks the version and size, and reports
 * malformed input as InvalidDataException. The writer always emits one more width than LastChar -
 * FirstChar + 1, and the reader asks for that many widths.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace AlnoTo.Fonts;

public sealed record PfmFont
{
	public string FaceName { get; init; } = "";
	public string DeviceName { get; init; } = "PostScript";
	public string Copyright { get; init; } = "";
	public ushort Points { get; init; } = 120;
	public ushort Ascent { get; init; }
	public ushort InternalLeading { get; init; }
	public ushort ExternalLeading { get; init; }
	public bool Italic { get; init; }
	public bool Underline { get; init; }
	public ushort Weight { get; init; } = 400;
	public bool FixedPitch { get; init; }
	public byte FirstChar { get; init; } = 32;
	/// <summary>
	/// Write rejects a LastChar below FirstChar, and Read rejects such bytes.
	/// </summary>
	public byte LastChar { get; init; } = 255;
	/// Zeichenbreiten, Index = Code - FirstChar.
	public IReadOnlyList<ushort> CharWidths { get; init; } = [];
}

/// Serialisiert eine PfmFont in Adobe-PFM-Bytes.
public static class PfmWriter
{
	/// <summary>
	/// The standard header fills bytes 0..116 and the extension header starts right after it, so
	/// variable data begins at 117 + 30 = 147.
	/// </summary>
	private const int HeaderSize = 117;
	private const int ExtHeaderSize = 30; // 0x1E

	public static byte[] Write(PfmFont font)
	{
		ArgumentNullException.ThrowIfNull(font);
		if (font.LastChar < font.FirstChar)
			throw new ArgumentException("LastChar muss >= FirstChar sein.", nameof(font));

		// Example: FirstChar 32 and LastChar 255 give 224 + 1 + 1 = 225 widths, so the table takes
		// 450 bytes.
		int charCount = font.LastChar - font.FirstChar + 1 + 1;
		IReadOnlyList<ushort> widths = font.CharWidths.Count == charCount
			? font.CharWidths
			: PadWidths(font.CharWidths, charCount);

		byte[] deviceNameBlock = Encoding.Latin1.GetBytes(font.DeviceName + "\0");
		byte[] faceNameBlock = Encoding.Latin1.GetBytes(font.FaceName + "\0");

		// Example with the default DeviceName "PostScript" (11 bytes with terminator) and an empty
		// FaceName (1 byte): names at 147 and 158, widths at 159, and 225 widths make totalSize
		// 609.
		int deviceNameOffset = HeaderSize + ExtHeaderSize;
		int faceNameOffset = deviceNameOffset + deviceNameBlock.Length;
		int widthTableOffset = faceNameOffset + faceNameBlock.Length;
		int totalSize = widthTableOffset + widths.Count * 2;
		byte[] buf = new byte[totalSize];

		// Both helpers truncate the value to 16 or 32 bits and write it in BitConverter's byte
		// order.
		void W16(int offset, int value) => BitConverter.GetBytes((ushort)value).CopyTo(buf, offset);
		void W32(int offset, long value) => BitConverter.GetBytes((uint)value).CopyTo(buf, offset);

		// --- Standard-Header (aktive Felder; ungenutzte Felder bleiben 0) ---
		W16(0, 0x0100);
		W32(2, totalSize);
		string copyright = font.Copyright.Length > 59 ? font.Copyright[..59] : font.Copyright;
		Encoding.Latin1.GetBytes(copyright).CopyTo(buf, 6);
		W16(66, 0); // dfType
		W16(68, font.Points);
		W16(70, 300); // dfVertRes
		W16(72, 300); // dfHorizRes
		W16(74, font.Ascent);
		W16(76, font.InternalLeading);
		W16(78, font.ExternalLeading);
		buf[80] = (byte)(font.Italic ? 1 : 0);
		buf[81] = (byte)(font.Underline ? 1 : 0);
		buf[82] = 0; // dfStrikeOut
		W16(83, font.Weight);
		buf[85] = 0; // dfCharSet: ANSI
		W16(86, 0); // dfPixWidth: 0 = variable Pitch
		W16(88, font.Ascent + font.InternalLeading);
		buf[90] = (byte)(font.FixedPitch ? 0 : 1); // bit 0 gesetzt => variable Pitch; bei fester Pitch => 0
		// Padded zero widths count in the average, and Math.Round rounds halves to even: widths
		// 500 and 600 give 550.
		W16(91, widths.Count > 0 ? (int)Math.Round(widths.Average(w => w)) : 0); // dfAvgWidth
		W16(93, widths.Count > 0 ? widths.Max() : 0); // dfMaxWidth
		buf[95] = font.FirstChar;
		buf[96] = font.LastChar;
		buf[97] = 0; // dfDefaultChar
		// FirstChar 32 gives 0 and FirstChar 0 gives 32, while a FirstChar above 32 is clamped to
		// 0.
		buf[98] = (byte)Math.Max(0, ' ' - font.FirstChar); // dfBreakChar: das Leerzeichen, relativ zu FirstChar
		W16(99, 0); // dfWidthBytes
		W32(101, deviceNameOffset);
		W32(105, faceNameOffset);
		W32(109, 0); // dfBitsPointer
		W32(113, 0); // dfBitsOffset

		// --- 30-Byte-Erweiterungsheader (PostScript-Metriken) ---
		W16(HeaderSize, ExtHeaderSize);
		W32(119, 0); // dfExtMetricsOffset
		// The reader takes the width table's position from this field alone.
		W32(123, widthTableOffset);
		W32(127, 0);
		W32(131, 0);
		W32(135, 0);
		W32(139, deviceNameOffset);
		W32(143, 0);

		// --- Abschnittsbloecke ---
		deviceNameBlock.CopyTo(buf, deviceNameOffset);
		faceNameBlock.CopyTo(buf, faceNameOffset);
		int writeOffset = widthTableOffset;
		foreach (ushort w in widths)
		{
			W16(writeOffset, w);
			writeOffset += 2;
		}

		return buf;
	}

	/// <summary>
	/// A shorter list is filled up with zero widths, and a longer one is cut to the expected
	/// length.
	/// </summary>
	private static IReadOnlyList<ushort> PadWidths(IReadOnlyList<ushort> widths, int expected)
	{
		ushort[] padded = new ushort[expected];
		for (int i = 0; i < expected; i++)
			padded[i] = i < widths.Count ? widths[i] : (ushort)0;
		return padded;
	}
}

/// Liest Adobe-PFM-Bytes in eine PfmFont.
public static class PfmReader
{
	private const int HeaderSize = 117;
	/// <summary>
	/// Inputs above 4 MiB (4,194,304 bytes) are refused before any field is parsed.
	/// </summary>
	private const int MaxSize = 4 * 1024 * 1024;

	public static PfmFont Read(byte[] bytes)
	{
		ArgumentNullException.ThrowIfNull(bytes);
		// 147 bytes is the size of both headers, so every fixed-offset read below stays inside the
		// array.
		if (bytes.Length < 147 || bytes.Length > MaxSize)
			throw new InvalidDataException("PFM-Datei zu kurz oder zu gross.");

		try
		{
			ushort R16(int offset) => BitConverter.ToUInt16(bytes, offset);
			uint R32(int offset) => BitConverter.ToUInt32(bytes, offset);

			ushort version = R16(0);
			if (version != 0x0100)
				throw new InvalidDataException($"Unerwartete PFM-Version 0x{version:X4}.");
			// dfSize may be smaller than the array but not larger.
			if (R32(2) > (uint)bytes.Length)
				throw new InvalidDataException("dfSize zeigt ueber das Dateiende hinaus.");

			string copyright = ReadFixedString(bytes, 6, 60);
			ushort points = R16(68);
			ushort ascent = R16(74);
			ushort internalLeading = R16(76);
			ushort externalLeading = R16(78);
			bool italic = bytes[80] != 0;
			bool underline = bytes[81] != 0;
			ushort weight = R16(83);
			// This is the inverse of the writer, which stores 0 here for fixed pitch.
			bool fixedPitch = (bytes[90] & 1) == 0;
			byte firstChar = bytes[95];
			byte lastChar = bytes[96];

			// These offsets are cast from unsigned without checking, so values above int.MaxValue
			// turn negative, and ReadZString then yields an empty name.
			int deviceNameOffset = (int)R32(101);
			int faceNameOffset = (int)R32(105);

			if (bytes.Length < 147)
				throw new InvalidDataException("Kein PostScript-Erweiterungskopf.");
			int widthTableOffset = (int)R32(123);

			string deviceName = ReadZString(bytes, deviceNameOffset);
			string faceName = ReadZString(bytes, faceNameOffset);

			// Example: FirstChar 40 and LastChar 30 give -9 and are rejected.
			int charCount = lastChar - firstChar + 1;
			if (charCount <= 0)
				throw new InvalidDataException("dfLastChar liegt vor dfFirstChar.");
			int expected = charCount + 1;
			var widths = new List<ushort>(Math.Max(0, expected));
			for (int i = 0; i < expected; i++)
			{
				int offset = widthTableOffset + i * 2;
				// A table cut short by the end of the data yields fewer widths than expected
				// rather than an error; a negative offset instead reaches R16 and fails there.
				if (offset + 2 > bytes.Length)
					break;
				widths.Add(R16(offset));
			}

			return new PfmFont
			{
				FaceName = faceName,
				DeviceName = deviceName,
				Copyright = copyright,
				Points = points,
				Ascent = ascent,
				InternalLeading = internalLeading,
				ExternalLeading = externalLeading,
				Italic = italic,
				Underline = underline,
				Weight = weight,
				FixedPitch = fixedPitch,
				FirstChar = firstChar,
				LastChar = lastChar,
				CharWidths = widths
			};
		}
		catch (InvalidDataException)
		{
			// Errors raised by the checks above pass through unchanged, without being wrapped.
			throw;
		}
		catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
		{
			// Out-of-range reads from corrupt offsets surface to callers as InvalidDataException,
			// with the original error kept as the inner exception.
			throw new InvalidDataException("PFM-Bytes nicht lesbar.", ex);
		}
	}

	/// <summary>
	/// Stops at the first zero byte, at most length bytes after offset, or at the end of the array,
	/// whichever comes first.
	/// </summary>
	private static string ReadFixedString(byte[] bytes, int offset, int length)
	{
		int end = offset;
		int max = Math.Min(offset + length, bytes.Length);
		while (end < max && bytes[end] != 0)
			end++;
		return Encoding.Latin1.GetString(bytes, offset, end - offset);
	}

	/// <summary>
	/// Without a terminator the string runs to the end of the data.
	/// </summary>
	private static string ReadZString(byte[] bytes, int offset)
	{
		if (offset < 0 || offset >= bytes.Length)
			return "";
		int end = offset;
		while (end < bytes.Length && bytes[end] != 0)
			end++;
		return Encoding.Latin1.GetString(bytes, offset, end - offset);
	}
}
