/*
 * Reads bits most-significant first from a byte array, keeping a single bit cursor that every read
 * advances. ReadBits, ReadFlag and the Exp-Golomb decoders all pull bits through ReadBit, which
 * throws once the cursor passes the last byte.
 */
namespace AlnoTo.Imaging;
public sealed class HevcBitReader
	{
	readonly byte[] _rbsp;
	int _pos;

	public HevcBitReader(byte[] rbsp)
		{
		ArgumentNullException.ThrowIfNull(rbsp);
		_rbsp = rbsp;
		}

	public int BitPosition => _pos;

	public uint ReadBits(int count)
		{
		if (count < 0 || count > 32) throw new InvalidDataException(Resources.Messages.BitCountOutOfRange());
		uint value = 0;
		// Each new bit shifts in at the bottom, so the first bit read ends up most significant; a
		// count of zero returns 0.
		for (int i = 0; i < count; i++) value = (value << 1) | ReadBit();
		return value;
		}

	public bool ReadFlag() => ReadBit() != 0;

	/// <summary>Exp-Golomb unsigned ue(v).</summary>
	public uint ReadUe()
		{
		int zeros = 0;
		while (ReadBit() == 0)
			{
			zeros++;
			if (zeros > 31) throw new InvalidDataException(Resources.Messages.ExpGolombLeadingZerosOutOfRange());
			}
		if (zeros == 0) return 0;
		uint extra = ReadBits(zeros);
		// Bits 00101 give zeros = 2 (the 1 is consumed), extra = 01, so (4 - 1) + 1 = 4.
		return (1u << zeros) - 1 + extra;
		}

	/// <summary>Exp-Golomb signed se(v).</summary>
	public int ReadSe()
		{
		uint code = ReadUe();
		int magnitude = (int)((code + 1) / 2);
		// Odd codes map to positive values and even codes to negative ones: code 3 gives +2, code
		// 4 gives -2.
		return (code & 1) == 1 ? magnitude : -magnitude;
		}

	uint ReadBit()
		{
		int byteIndex = _pos >> 3;
		if (byteIndex >= _rbsp.Length) throw new InvalidDataException(Resources.Messages.BitReaderPastEnd());
		// Bit offset 0 within a byte is its top bit.
		int bit = (_rbsp[byteIndex] >> (7 - (_pos & 7))) & 1;
		_pos++;
		return (uint)bit;
		}
	}
