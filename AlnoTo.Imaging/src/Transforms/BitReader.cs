/*
 * Reads entropy-coded bits most significant first, loading one byte at a time into a buffer from a
 * starting offset. A 0xFF byte must be followed by 0x00, which is dropped; any other following
 * byte throws. At a restart boundary, callers discard leftover bits with ResetBitBuffer and then
 * step over the marker with SkipRestartMarker.
 */
using System;
using System.IO;
using Resources;

namespace Transforms;

// MSB-first bit reader over entropy-coded data that removes stuffed 0x00 bytes
internal sealed class BitReader
{
	private readonly ReadOnlyMemory<byte> data;

	private int position;

	private int bitBuffer;

	private int bitCount;

	internal BitReader(ReadOnlyMemory<byte> data, int offset)
	{
		this.data = data;
		position = offset;
	}

	/// <summary>
	/// The index of the next unread byte; bits still held in the buffer are not counted.
	/// </summary>
	internal int Position => position;

	internal int ReadBit()
	{
		if (bitCount == 0)
		{
			FillBitBuffer();
		}

		bitCount--;

		return bitBuffer >> bitCount & 1;
	}

	internal int ReadBits(int count)
	{
		int value = 0;

		for (int i = 0; i < count; i++)
		{
			value = value << 1 | ReadBit();
		}

		return value;
	}

	internal static int SignExtend(int value, int bitLength)
	{
		if (bitLength == 0)
		{
			return 0;
		}

		// Values in the upper half keep their sign; lower ones map to negatives, e.g. bitLength 3,
		// value 2 gives 2 - 8 + 1 = -5.
		if (value >= 1 << (bitLength - 1))
		{
			return value;
		}

		return value - (1 << bitLength) + 1;
	}

	internal void ResetBitBuffer()
	{
		bitCount = 0;
	}

	internal void SkipRestartMarker()
	{
		ReadOnlySpan<byte> span = data.Span;

		// Skip fill bytes in front of the marker
		while (position + 1 < span.Length && span[position] == 0xFF && span[position + 1] == 0xFF)
		{
			position++;
		}

		// The position must sit exactly on 0xFF followed by 0xD0..0xD7, otherwise decoding throws.
		if (position + 1 >= span.Length || span[position] != 0xFF || span[position + 1] < 0xD0 || span[position + 1] > 0xD7)
		{
			throw new InvalidDataException(Messages.Lj());
		}

		position += 2;
	}

	private void FillBitBuffer()
	{
		ReadOnlySpan<byte> span = data.Span;

		if (position >= span.Length)
		{
			throw new InvalidDataException(Messages.LK());
		}

		byte b = span[position++];

		if (b == 0xFF)
		{
			if (position >= span.Length)
			{
				throw new InvalidDataException(Messages.LK());
			}

			byte next = span[position];

			if (next == 0)
			{
				position++;
			}
			else
			{
				throw new InvalidDataException(Messages.Lk() + next.ToString(Messages.en()) + Messages.LL());
			}
		}

		bitBuffer = b;
		bitCount = 8;
	}
}
