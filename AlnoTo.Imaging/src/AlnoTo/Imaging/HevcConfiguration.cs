/*
 * Parses an hvcC configuration record into lists of parameter-set NAL units plus the NAL length
 * field size. After the fixed header, it walks each array, reading big-endian counts and lengths.
 * Any header, length or payload that would run past the input throws InvalidDataException.
 */
namespace AlnoTo.Imaging;
public sealed record class HevcConfiguration(
	IReadOnlyList<byte[]> VideoParameterSets,
	IReadOnlyList<byte[]> SequenceParameterSets,
	IReadOnlyList<byte[]> PictureParameterSets,
	int NalLengthSize)
	{
	public static HevcConfiguration Parse(ReadOnlySpan<byte> hvcC)
		{
		// Fixed 23-byte header, then per-array-group NAL units.
		if (hvcC.Length < 23) throw new InvalidDataException(Resources.Messages.HvcCTooShort());
		// The low two bits hold the size minus one, so 0x03 gives 4-byte lengths.
		int nalLengthSize = (hvcC[21] & 0x03) + 1;
		byte numArrays = hvcC[22];
		List<byte[]> vps = [];
		List<byte[]> sps = [];
		List<byte[]> pps = [];
		int p = 23;
		for (int a = 0; a < numArrays; a++)
			{
			if (p + 3 > hvcC.Length) throw new InvalidDataException(Resources.Messages.HvcCArrayHeaderTruncated());
			// Only the low six bits give the NAL type; the upper bits are ignored.
			int nalType = hvcC[p] & 0x3F;
			int count = (hvcC[p + 1] << 8) | hvcC[p + 2];
			p += 3;
			for (int n = 0; n < count; n++)
				{
				if (p + 2 > hvcC.Length) throw new InvalidDataException(Resources.Messages.HvcCNalUnitLengthTruncated());
				int len = (hvcC[p] << 8) | hvcC[p + 1];
				p += 2;
				if (len < 0 || p + len > hvcC.Length) throw new InvalidDataException(Resources.Messages.HvcCNalPayloadOutside());
				// Copied out because the span cannot be kept in the returned record.
				byte[] nal = hvcC.Slice(p, len).ToArray();
				p += len;
				// Units of any other type are dropped, but p has already moved past them.
				switch (nalType)
					{
					case 32: vps.Add(nal); break; // video parameter set
					case 33: sps.Add(nal); break; // sequence parameter set
					case 34: pps.Add(nal); break; // picture parameter set
					}
				}
			}
		return new HevcConfiguration(vps, sps, pps, nalLengthSize);
		}
	}
