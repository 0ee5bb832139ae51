using System.Collections.Generic;

namespace Transforms;

// MSB-first bit writer with byte stuffing (every emitted 0xFF is followed by a
// stuffed 0x00 byte)
internal sealed class BitWriter
{
	private readonly List<byte> output;

	private ulong bitBuffer;

	private int bitCount;

	public BitWriter(List<byte> output)
	{
		this.output = output;
	}

	// Emits the low cp bits of bit (MSB first)
	internal void WriteBits(int bit, int cp)
	{
		if (cp <= 0)
		{
			return;
		}

		// Guards cp >= 32 because an int shift count is masked to 5 bits, so 1 << 32 would give 1.
		uint mask = (uint)(cp >= 32 ? -1 : (1 << cp) - 1);

		bitBuffer = bitBuffer << cp | (uint)(bit & (int)mask);
		bitCount += cp;

		while (bitCount >= 8)
		{
			bitCount -= 8;
			WriteByte((byte)(bitBuffer >> bitCount));
		}

		// Keeps only unwritten bits. This stops the 64-bit buffer from overflowing across calls.
		bitBuffer &= (1UL << bitCount) - 1UL;
	}

	// Pads the final partial byte with 1 bits and flushes it
	internal void Flush()
	{
		if (bitCount > 0)
		{
			// Pads with 1 bits, so bitCount 3 writes five 1 bits.
			WriteBits(0xFF, 8 - bitCount);
		}
	}

	private void WriteByte(byte b)
	{
		output.Add(b);

		if (b == 0xFF)
		{
			output.Add(0);
		}
	}
}
