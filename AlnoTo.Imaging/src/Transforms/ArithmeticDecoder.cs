using System;
using System.IO;
using Resources;

namespace Transforms;

// Adaptive binary arithmetic decoder for arithmetic-coded entropy data that can
// resynchronise on restart markers (0xFFD0..0xFFD7)
internal sealed class ArithmeticDecoder
{
	/// <summary>
	/// Index into QeTable. Its entry maps both successors back to 113 and has switch flag 0, so a
	/// context in this state never adapts.
	/// </summary>
	internal const byte DefaultState = 113;

	private readonly ReadOnlyMemory<byte> source;
	/// <summary>
	/// Shared by every DecodeBit call. It stays at DefaultState with MPS sense 0, because that
	/// state never changes.
	/// </summary>
	private readonly byte[] defaultContext = [DefaultState];
	private int readPosition;

	// Where reading stopped at a marker or at the end of the data
	private int markerPosition = -1;

	private bool segmentEnded;

	private uint code;
	private uint interval;

	private int bitCounter;

	internal ArithmeticDecoder(ReadOnlyMemory<byte> data, int offset)
	{
		source = data;

		// Ensure at least one byte is available
		if (offset >= data.Length)
		{
			throw new InvalidDataException(Messages.Li());
		}

		readPosition = offset;
		code = 0;
		interval = 0;

		// Will trigger initial byte-in
		bitCounter = -16;
	}

	internal int DecodeBit()
	{
		return DecodeDecision(defaultContext, 0);
	}

	internal void ResyncAtMarker()
	{
		ReadOnlySpan<byte> span = source.Span;

		// Once a marker has ended the segment, the search resumes at the
		// marker's 0xFF byte rather than past it
		int position = segmentEnded && markerPosition >= 0 ? markerPosition : readPosition;

		if (position < 0)
		{
			position = 0;
		}

		while (position + 1 < span.Length)
		{
			if (span[position] != 0xFF)
			{
				position++;

				continue;
			}

			byte nextMarker = span[position + 1];

			// Only RST0..RST7 end the search. Any other marker is stepped over.
			if (nextMarker is >= 0xD0 and <= 0xD7)
			{
				// Restores the constructor's state, so the next decision reloads two fresh bytes.
				readPosition = position + 2;
				segmentEnded = false;
				markerPosition = -1;
				code = 0;
				interval = 0;
				bitCounter = -16;

				return;
			}

			position++;
		}

		// Reached when no restart marker exists past the search start, including after the end of
		// the data.
		throw new InvalidDataException(Messages.LJ());
	}

	// Decodes one binary decision with the adaptive context cx[i]
	internal int DecodeDecision(byte[] cx, int i)
	{
		// Renormalize, reading a new byte whenever the bit counter runs out
		while (interval < 0x8000u)
		{
			if (--bitCounter < 0)
			{
				uint b = ReadByte();
				code = code << 8 | b;

				if ((bitCounter += 8) < 0)
				{
					if (++bitCounter == 0)
					{
						interval = 0x8000u;
					}
				}
			}

			interval <<= 1;
		}

		// Bit 7 holds the MPS sense and the low 7 bits hold the QeTable index.
		int icx = cx[i];
		(ushort qe, byte nmps, byte nlps, byte switchFlag) entry = QeTable[icx & 0x7F];
		uint qeValue = entry.qe;
		uint chigh = interval - qeValue;

		interval = chigh;
		// Aligns chigh with the bits of code that are not yet consumed. bitCounter counts the
		// spare low bits.
		chigh <<= bitCounter;

		if (code >= chigh)
		{
			// LPS path with conditional exchange
			code -= chigh;

			// Conditional exchange: the MPS part is smaller than Qe, so this branch decodes an MPS
			// and steps to nmps.
			if (interval < qeValue)
			{
				interval = qeValue;
				cx[i] = (byte)(icx & 0x80 | entry.nmps);
			}
			else
			{
				interval = qeValue;
				// On a real LPS the sense flips only for states whose switch flag is set.
				cx[i] = (byte)(((icx & 0x80) ^ SwitchMask(entry)) | entry.nlps);
				icx ^= 0x80;
			}
		}
		else if (interval < 0x8000u)
		{
			// MPS path that needs renormalization, with conditional exchange
			if (interval < qeValue)
			{
				cx[i] = (byte)(((icx & 0x80) ^ SwitchMask(entry)) | entry.nlps);
				icx ^= 0x80;
			}
			else
			{
				cx[i] = (byte)(icx & 0x80 | entry.nmps);
			}
		}

		// Bit 7 was toggled when an LPS was decoded, so this returns the decoded decision.
		return icx >> 7;
	}

	private static int SwitchMask((ushort qe, byte nmps, byte nlps, byte switchFlag) entry)
	{
		return entry.switchFlag == 0 ? 0 : 0x80;
	}

	// Reads the next byte of the segment; yields zeros once a marker or the end is reached
	private uint ReadByte()
	{
		if (segmentEnded)
		{
			return 0u;
		}

		ReadOnlySpan<byte> span = source.Span;

		if (readPosition >= span.Length)
		{
			segmentEnded = true;
			markerPosition = span.Length;

			return 0u;
		}

		byte b = span[readPosition++];

		if (b != 0xFF)
		{
			return b;
		}

		// Bit stuffing: skip fill bytes (0xFF) followed by a 0x00 stuff byte
		while (readPosition < span.Length && span[readPosition] == 0xFF)
		{
			readPosition++;
		}

		if (readPosition < span.Length && span[readPosition] == 0x00)
		{
			readPosition++;

			return 0xFF;
		}

		// A marker terminates the arithmetic segment
		segmentEnded = true;
		// Points at the last 0xFF before the marker code, so ResyncAtMarker finds the marker from
		// here.
		markerPosition = readPosition - 1;

		return 0u;
	}

	// Probability estimation states as (Qe, next MPS state, next LPS state, switch flag);
	// the last state keeps a fixed estimate
	internal static readonly (ushort qe, byte nmps, byte nlps, byte switchFlag)[] QeTable =
	[
		(23069, 1, 1, 1),
		(9606, 2, 14, 0),
		(4372, 3, 16, 0),
		(2059, 4, 18, 0),
		(984, 5, 20, 0),
		(474, 6, 23, 0),
		(229, 7, 25, 0),
		(111, 8, 28, 0),
		(54, 9, 30, 0),
		(26, 10, 33, 0),
		(13, 11, 35, 0),
		(6, 12, 9, 0),
		(3, 13, 10, 0),
		(1, 13, 12, 0),
		(23167, 15, 15, 1),
		(16165, 16, 36, 0),
		(11506, 17, 38, 0),
		(8316, 18, 39, 0),
		(6073, 19, 40, 0),
		(4482, 20, 42, 0),
		(3311, 21, 43, 0),
		(2465, 22, 45, 0),
		(1839, 23, 46, 0),
		(1372, 24, 48, 0),
		(1030, 25, 49, 0),
		(771, 26, 51, 0),
		(576, 27, 52, 0),
		(433, 28, 54, 0),
		(324, 29, 56, 0),
		(245, 30, 57, 0),
		(183, 31, 59, 0),
		(138, 32, 60, 0),
		(104, 33, 62, 0),
		(78, 34, 63, 0),
		(59, 35, 32, 0),
		(44, 9, 33, 0),
		(23265, 37, 37, 1),
		(18508, 38, 64, 0),
		(14861, 39, 65, 0),
		(12017, 40, 67, 0),
		(9759, 41, 68, 0),
		(7987, 42, 69, 0),
		(6568, 43, 70, 0),
		(5400, 44, 72, 0),
		(4471, 45, 73, 0),
		(3700, 46, 74, 0),
		(3067, 47, 75, 0),
		(2552, 48, 77, 0),
		(2145, 49, 78, 0),
		(1798, 50, 79, 0),
		(1485, 51, 48, 0),
		(1246, 52, 50, 0),
		(1039, 53, 50, 0),
		(867, 54, 51, 0),
		(724, 55, 52, 0),
		(604, 56, 53, 0),
		(504, 57, 54, 0),
		(420, 58, 55, 0),
		(352, 59, 56, 0),
		(293, 60, 57, 0),
		(246, 61, 58, 0),
		(203, 62, 59, 0),
		(171, 63, 61, 0),
		(143, 32, 61, 0),
		(23314, 65, 65, 1),
		(19716, 66, 80, 0),
		(16684, 67, 81, 0),
		(14296, 68, 82, 0),
		(12264, 69, 83, 0),
		(10556, 70, 84, 0),
		(9081, 71, 86, 0),
		(7903, 72, 87, 0),
		(6825, 73, 87, 0),
		(5966, 74, 72, 0),
		(5156, 75, 72, 0),
		(4508, 76, 74, 0),
		(3947, 77, 74, 0),
		(3409, 78, 75, 0),
		(2998, 79, 77, 0),
		(2624, 48, 77, 0),
		(22578, 81, 80, 1),
		(19740, 82, 88, 0),
		(17294, 83, 89, 0),
		(15325, 84, 90, 0),
		(13550, 85, 91, 0),
		(11950, 86, 92, 0),
		(10650, 87, 93, 0),
		(9494, 71, 86, 0),
		(21872, 89, 88, 1),
		(19625, 90, 95, 0),
		(17625, 91, 96, 0),
		(15906, 92, 97, 0),
		(14372, 93, 99, 0),
		(12980, 94, 99, 0),
		(11799, 86, 93, 0),
		(22184, 96, 95, 1),
		(20294, 97, 101, 0),
		(18405, 98, 102, 0),
		(16847, 99, 103, 0),
		(15421, 100, 104, 0),
		(14174, 93, 99, 0),
		(21041, 102, 105, 0),
		(19471, 103, 106, 0),
		(17977, 104, 107, 0),
		(16734, 99, 103, 0),
		(22055, 106, 105, 1),
		(20711, 107, 108, 0),
		(19333, 103, 109, 0),
		(21911, 109, 110, 0),
		(20559, 107, 111, 0),
		(23056, 111, 110, 1),
		(21794, 109, 112, 0),
		(23019, 111, 112, 1),
		(23069, 113, 113, 0),
	];
}
