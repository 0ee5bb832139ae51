/*
 * Packs bits into bytes, most significant bit first; BitCount counts the bits written, and the
 * last byte stays zero in its unwritten low bits.
 */
using System;
using System.Collections.Generic;

namespace CharsetSupport;

internal sealed class BitBuffer
{
	private readonly List<byte> bytes = [];

	internal int BitCount { get; private set; }

	internal void WriteBits(int value, int count)
	{
		if (count < 0 || count > 31)
		{
			throw new ArgumentOutOfRangeException("count", count, "must be 0-31");
		}

		// At count 31 no range check runs and only bits 30 to 0 are written.
		if (count < 31 && (uint)value >> count != 0)
		{
			throw new ArgumentOutOfRangeException("value", value, $"Value doesn't fit in {count} bits");
		}
		int index = count - 1;
		while (index >= 0)
		{
			WriteBit((value >>> index & 1) != 0);
			index--;
		}
	}

	internal void WriteBit(bool bit)
	{
		if (BitCount % 8 == 0)
		{
			bytes.Add(0);
		}
		if (bit)
		{
			int last = bytes.Count - 1;
			// For BitCount 2 the mask is 1 << 5, or 0x20.
			bytes[last] |= (byte)(1 << 7 - BitCount % 8);
		}
		BitCount++;
	}

	internal byte[] ToBytes()
	{
		return bytes.ToArray();
	}
}
