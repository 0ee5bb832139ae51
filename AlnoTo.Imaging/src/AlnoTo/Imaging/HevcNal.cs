namespace AlnoTo.Imaging;
public static class HevcNal
	{
	public static byte[] RemoveEmulationPrevention(ReadOnlySpan<byte> bytes, List<int>? removed = null)
		{
		// 0x03 following two consecutive zero bytes is an escape for 00 00 0x (x <= 3).
		byte[] dst = new byte[bytes.Length];
		int di = 0, zeros = 0;
		for (int i = 0; i < bytes.Length; i++)
			{
			byte b = bytes[i];
			// For example, 00 00 03 01 becomes 00 00 01.
			if (zeros >= 2 && b == 0x03 && i + 1 < bytes.Length && bytes[i + 1] <= 0x03)
				{
				removed?.Add(i);
				// Resetting the count means zeros after the escape start a new run.
				zeros = 0; // strip the prevention byte
				continue;
				}
			dst[di++] = b;
			zeros = b == 0x00 ? zeros + 1 : 0;
			}
		return dst[..di];
		}

	public static int UnitType(ReadOnlySpan<byte> nal)
		{
		if (nal.Length < 2) throw new InvalidDataException(Resources.Messages.NalUnitHeaderTruncated());
		// For example, 0x40 gives 32.
		return (nal[0] >> 1) & 0x3F; // forbidden_zero_bit(1) | nal_unit_type(6) | ...
		}
	}
