/*
 * Parses JPEG XL codestream headers bit by bit to build a JpegXlImageInfo without touching pixel
 * data. Read takes a whole file, lets JpegXlContainer extract the codestream, checks the two
 * signature bytes, and then reads the size header and the image metadata. ParseHeader does the
 * same on a bare codestream but also consumes the tone-mapping fields, rejects ICC profiles and
 * aligns to a byte. It returns the reader so later parsing can continue where the header ends.
 * Every helper advances one shared JpegXlBitReader, so fields must be read in exactly this order
 * even when their values are discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlnoTo.Imaging
{
	/// <summary>
	/// Reads the metadata of a JPEG XL image directly from its codestream header, without decoding the pixel data.
	/// </summary>
	public static class JpegXlImageHeader
	{
		/// <summary>
		/// Indexed by the 3-bit ratio field minus one, so ratios 1 to 7 map to these width:height
		/// fractions and ratio 0 means the width is coded explicitly.
		/// </summary>
		static readonly (uint Numerator, uint Denominator)[] AspectRatioTable =
		[
			(1, 1), (12, 10), (4, 3), (3, 2), (16, 9), (5, 4), (2, 1)
		];
		/// <summary>Reads the image metadata from a JPEG XL file, which may be either a bare codestream or an ISO BMFF container.</summary>
		/// <param name="daten">The entire contents of a JPEG XL (.jxl) file.</param>
		public static JpegXlImageInfo Read(ReadOnlySpan<byte> daten)
		{
			byte[] codestream = JpegXlContainer.ExtractCodestream(daten);
			if (codestream.Length < 2 || codestream[0] != 0xFF || codestream[1] != 0x0A)
				throw new InvalidDataException("Diese Datei ist kein JPEG XL.");

			// The reader starts after the two signature bytes, which is why no Skip(16) is needed
			// here, unlike in ParseHeader.
			JpegXlBitReader leser = new JpegXlBitReader(codestream.AsSpan(2));
			var (weite, hoehe3) = LeseSizeHeader(leser);
			return LeseImageMetadata(leser, weite, hoehe3);
		}

		/// <summary>
		/// Reads the file signature, the size header and the fixed-size portion of the image metadata of a codestream.
		/// </summary>
		internal static (JpegXlImageInfo Info, JpegXlBitReader Reader) ParseHeader(byte[] codestream)
		{
			if (codestream.Length < 2 || codestream[0] != 0xFF || codestream[1] != 0x0A)
				throw new InvalidDataException("Diese Datei ist kein JPEG XL.");

			JpegXlBitReader leser = new JpegXlBitReader(codestream);
			// The reader covers the whole array here, so the 16 signature bits are skipped before
			// the size header.
			leser.Skip(16);
			var (weite, hoehe3) = LeseSizeHeader(leser);
			JpegXlImageInfo info = LeseImageMetadata(leser, weite, hoehe3);
			SkipToneMappingInfo(leser, info.XybEncoded);
			if (info.WantsIccProfile)
				throw new NotSupportedException("Eingebettete ICC-Farbprofile werden nicht unterstützt.");
			// Aligning leaves the returned reader on a byte boundary for whoever continues parsing
			// after the header.
			leser.AlignToByte();
			return (info, leser);
		}

		static void SkipToneMappingInfo(JpegXlBitReader leser, bool xybEncoded)
		{
			// A leading true flag means nothing else is coded. Otherwise, for XYB images a false
			// flag introduces 16 F16 values. Each bit of the 3-bit mask then adds a block of 15,
			// 55 or 210 F16 values; for example, mask 5 skips 15 + 210 = 225 values.
			if (leser.ReadBool())
				return;
			if (xybEncoded && !leser.ReadBool())
			{
				for (int i = 0; i < 16; i++) leser.ReadF16();
			}
			uint luminances = leser.Read(3);
			if ((luminances & 1u) != 0)
				for (int i = 0; i < 15; i++) leser.ReadF16();
			if ((luminances & 2u) != 0)
				for (int i = 0; i < 55; i++) leser.ReadF16();
			if ((luminances & 4u) != 0)
				for (int i = 0; i < 210; i++) leser.ReadF16();
		}

		static (int Width, int Height) LeseSizeHeader(JpegXlBitReader leser)
		{
			bool smallHeight = leser.ReadBool();
			// Small heights are multiples of 8 from 8 to 256: a 5-bit value of 9 gives (9 + 1) * 8
			// = 80.
			uint heightValue = smallHeight ? (leser.Read(5) + 1) * 8u : LeseLockDimension(leser);
			uint ratio = leser.Read(3);
			uint width;
			// Ratio 0 means an explicit width, coded the same way as the height, small or full.
			if (ratio == 0)
				width = smallHeight ? (leser.Read(5) + 1) * 8u : LeseLockDimension(leser);
			else
			{
				(uint number, uint denominator) = AspectRatioTable[ratio - 1];
				// The product is taken in 64 bits so large heights cannot overflow; for example,
				// ratio 5 with height 576 gives 576 * 16 / 9 = 1024.
				width = (uint)((ulong)heightValue * number / denominator);
			}
			if (width == 0 || heightValue == 0)
				throw new InvalidDataException("Die JPEG XL-Datei hat eine ungültige Größe.");
			// Values above int.MaxValue are rejected so the casts to int below keep their sign.
			if (width > int.MaxValue || heightValue > int.MaxValue)
				throw new InvalidDataException("Zu große JPEG XL-Bilder werden nicht unterstützt.");
			return ((int)width, (int)heightValue);
		}

		/// <summary>
		/// Each of the four distributions adds 1 to the bits read, so dimensions range from 1 up to
		/// 2^30.
		/// </summary>
		static uint LeseLockDimension(JpegXlBitReader leser)
			=> leser.ReadU32(
				JpegXlU32Distribution.BitsWithOffset(9, 1),
				JpegXlU32Distribution.BitsWithOffset(13, 1),
				JpegXlU32Distribution.BitsWithOffset(18, 1),
				JpegXlU32Distribution.BitsWithOffset(30, 1));

		static JpegXlImageInfo LeseImageMetadata(JpegXlBitReader leser, int width, int height)
		{
			bool allDefault = leser.ReadBool();
			// All-default metadata means 8-bit, three-channel RGB with orientation 1, XYB
			// encoding, and no extra channels, preview or animation.
			if (allDefault)
				return new JpegXlImageInfo(width, height, 3, 8, 0, JpegXlColourSpace.Rgb, 1, true, false, false, false, []);

			int orientation = 1;
			bool xybEncoded = false;
			bool hasPreview = false, hasAnimation = false, hasTimecodes = false;
			bool hasExtrinsicSize = leser.ReadBool();
			if (hasExtrinsicSize)
			{
				// The 3-bit field plus one yields orientations 1 to 8.
				orientation = (int)leser.Read(3) + 1;
				if (leser.ReadBool())
					LeseSizeHeader(leser);
				hasPreview = leser.ReadBool();
				if (hasPreview)
					LeseUpsamplingMode(leser);
				hasAnimation = leser.ReadBool();
				if (hasAnimation)
					hasTimecodes = LeseAnimationHeader(leser);
			}
			(int bitsPerSample, int exponentBitsPerSample) = LeseColourEncoding(leser);
			// This flag is consumed only to keep the following fields in position; its value is
			// not used.
			leser.ReadBool();
			uint extraChannelCount = leser.ReadU32(
				JpegXlU32Distribution.Value(0),
				JpegXlU32Distribution.Value(1),
				JpegXlU32Distribution.BitsWithOffset(4, 2),
				JpegXlU32Distribution.BitsWithOffset(12, 1));
			// Capping the count at 256 bounds the list capacity and the loop before any
			// per-channel parsing.
			if (extraChannelCount > 256)
				throw new InvalidDataException($"Die JPEG XL-Datei hat mit {extraChannelCount} Zusatzkanälen zu viele Zusatzkanäle.");
			List<JpegXlExtraChannel> extraChannels = new List<JpegXlExtraChannel>((int)extraChannelCount);
			for (int i = 0; i < extraChannelCount; i++)
				extraChannels.Add(LeseExtraChannelInfo(leser));
			xybEncoded = leser.ReadBool();
			(JpegXlColourSpace colourSpace, bool wantsIccProfile) = LesePrimaries(leser);
			if (hasExtrinsicSize)
				SkipPreviewImageHeader(leser);
			SkipTocPadding(leser);
			// The Grey colour space yields one colour channel and any other value yields three.
			JpegXlImageInfo info = new JpegXlImageInfo(width, height, colourSpace == JpegXlColourSpace.Grey ? 1 : 3, bitsPerSample, exponentBitsPerSample, colourSpace, orientation, xybEncoded, wantsIccProfile, hasPreview, hasAnimation, extraChannels) { HasTimecodes = hasTimecodes };
			return info;
		}

		static void SkipPreviewImageHeader(JpegXlBitReader leser)
		{
			if (leser.ReadBool())
				return;
			leser.ReadF16();
			leser.ReadF16();
			leser.ReadBool();
			leser.ReadF16();
		}

		static bool LeseAnimationHeader(JpegXlBitReader leser)
		{
			_ = leser.ReadU32(                              //	tps_numerator
				JpegXlU32Distribution.Value(100),
				JpegXlU32Distribution.Value(1000),
				JpegXlU32Distribution.BitsWithOffset(10, 1),
				JpegXlU32Distribution.BitsWithOffset(30, 1));
			_ = leser.ReadU32(                              //	tps_denominator
				JpegXlU32Distribution.Value(1),
				JpegXlU32Distribution.Value(1001),
				JpegXlU32Distribution.BitsWithOffset(8, 1),
				JpegXlU32Distribution.BitsWithOffset(10, 1));
			_ = leser.ReadU32(                              //	num_loops
				JpegXlU32Distribution.Value(0),
				JpegXlU32Distribution.Bits(3),
				JpegXlU32Distribution.Bits(16),
				JpegXlU32Distribution.Bits(32));
			return leser.ReadBool();                        //	have_timecodes
		}

		internal static void SkipTocPadding(JpegXlBitReader leser)
		{
			ulong boxCount = leser.ReadU64();
			if (boxCount == 0)
				return;
			ulong remainingBits = 0;
			// The counter clears its lowest set bit on each pass, so one size is read per set bit
			// of boxCount; for example, boxCount 6 (binary 110) reads two sizes.
			for (ulong remaining = boxCount; remaining != 0; remaining &= remaining - 1)
			{
				ulong boxSizeMinusOne = leser.ReadU64();
				remainingBits += boxSizeMinusOne;
				// The running total is checked against the reader's bit length on every pass, so
				// corrupt sizes fail early and the cast to long in Skip stays in range.
				if (remainingBits > (ulong)leser.BitLength)
					throw new InvalidDataException("Die JPEG XL-Datei ist beschädigt.");
			}
			leser.Skip((long)remainingBits);
		}

		static (int Width, int Height) LeseColourEncoding(JpegXlBitReader leser)
		{
			// The first element is bits per sample and the second is exponent bits, as the callers
			// deconstruct it. A false flag means an integer format of 8, 10, 12 or 1 to 64 bits,
			// with no exponent bits.
			if (!leser.ReadBool())
				return ((int)leser.ReadU32(JpegXlU32Distribution.Value(8),
					JpegXlU32Distribution.Value(10),
					JpegXlU32Distribution.Value(12),
					JpegXlU32Distribution.BitsWithOffset(6, 1)), 0);

			// Floating-point formats use 32, 16, 24 or 1 to 64 bits per sample.
			uint width = leser.ReadU32(
				JpegXlU32Distribution.Value(32),
				JpegXlU32Distribution.Value(16),
				JpegXlU32Distribution.Value(24),
				JpegXlU32Distribution.BitsWithOffset(6, 1));
			int bits = (int)leser.Read(4) + 1;
			// The 4-bit exponent field gives 1 to 16, but only 2 to 8 exponent bits are accepted.
			if (bits < 2 || bits > 8)
				throw new InvalidDataException($"Die JPEG XL-Datei verwendet die nicht unterstützten {bits} Bit pro Farbwert.");
			return ((int)width, bits);
		}

		static JpegXlExtraChannel LeseExtraChannelInfo(JpegXlBitReader leser)
		{
			if (leser.ReadBool())                           //	all_default: alpha, 8 bit
				return new JpegXlExtraChannel(JpegXlExtraChannelType.Alpha, 8, 0, string.Empty, false);
			var type = (JpegXlExtraChannelType)leser.ReadEnum();
			// Only the bits per sample are kept; any exponent bits are dropped.
			var (bits, _) = LeseColourEncoding(leser);
			uint dimShift = leser.ReadU32(
				JpegXlU32Distribution.Value(0),
				JpegXlU32Distribution.Value(3),
				JpegXlU32Distribution.Value(4),
				JpegXlU32Distribution.BitsWithOffset(3, 1));
			string name = LeseString(leser);
			bool alphaAssociated = false;
			// The type-specific tail is read even when unused so the next channel starts at the
			// right bit: a flag for alpha, four F16 values for spot colour, or one U32 for a
			// colour filter array.
			if (type == JpegXlExtraChannelType.Alpha)
				alphaAssociated = leser.ReadBool();
			else if (type == JpegXlExtraChannelType.SpotColour)
			{
				for (int i = 0; i < 4; i++)
					leser.ReadF16();
			}
			else if (type == JpegXlExtraChannelType.ColourFilterArray)
				leser.ReadU32(
					JpegXlU32Distribution.Value(1),
					JpegXlU32Distribution.Bits(2),
					JpegXlU32Distribution.BitsWithOffset(4, 3),
					JpegXlU32Distribution.BitsWithOffset(8, 19));
			return new JpegXlExtraChannel(type, bits, (int)dimShift, name, alphaAssociated);
		}

		static string LeseString(JpegXlBitReader leser)
		{
			uint length = leser.ReadU32(
				JpegXlU32Distribution.Value(0),
				JpegXlU32Distribution.Bits(4),
				JpegXlU32Distribution.BitsWithOffset(5, 16),
				JpegXlU32Distribution.BitsWithOffset(10, 48));
			// 1071 is the largest length the encoding can express, 48 plus the 10-bit maximum of
			// 1023, so any larger value is rejected before allocating.
			if (length > 1071)
				throw new InvalidDataException($"Die JPEG XL-Datei hat einen {length} Zeichen langen Namen, das ist mehr als vorgesehen.");
			byte[] chars = new byte[(int)length];
			for (int i = 0; i < length; i++)
				chars[i] = (byte)leser.Read(8);
			// The bytes are decoded as UTF-8, so the resulting string can have fewer characters
			// than the byte count.
			return Encoding.UTF8.GetString(chars);
		}

		static (JpegXlColourSpace ColourSpace, bool WantsIccProfile) LesePrimaries(JpegXlBitReader leser)
		{
			if (leser.ReadBool())                           //	all_default: sRGB
				return (JpegXlColourSpace.Rgb, false);

			bool wantsIccProfile = leser.ReadBool();
			var colourSpace = (JpegXlColourSpace)leser.ReadEnum();
			// When an ICC profile is requested, only the colour space enum is read here and the
			// detailed fields below are skipped.
			if (!wantsIccProfile)
			{
				// A white point enum of 2 means a custom white point follows as one coordinate
				// pair; XYB never carries one.
				if (colourSpace != JpegXlColourSpace.Xyb && leser.ReadEnum() == 2)   //	white_point custom
					LeseCoordinates(leser);
				if (colourSpace is JpegXlColourSpace.Rgb or JpegXlColourSpace.Unknown
					&& leser.ReadEnum() == 2)               //	primaries custom
				{
					LeseCoordinates(leser);
					LeseCoordinates(leser);
					LeseCoordinates(leser);
				}
				if (colourSpace != JpegXlColourSpace.Xyb)
				{
					// An explicit gamma is a 24-bit value; otherwise a transfer-function enum is
					// read instead.
					if (leser.ReadBool())                   //	have_gamma
						leser.Read(24);
					else
						leser.ReadEnum();                   //	transfer_function
				}
				_ = leser.ReadEnum();                       //	rendering_intent
			}
			return (colourSpace, wantsIccProfile);
		}

		static void LeseCoordinates(JpegXlBitReader leser)
		{
			// Each coordinate pair is two U32 values of 19 to 21 bits with growing offsets, read
			// only to advance the reader.
			for (int i = 0; i < 2; i++)
				leser.ReadU32(
					JpegXlU32Distribution.Bits(19),
					JpegXlU32Distribution.BitsWithOffset(19, 1 << 19),
					JpegXlU32Distribution.BitsWithOffset(20, 1 << 20),
					JpegXlU32Distribution.BitsWithOffset(21, 1 << 21));
		}

		static void LeseUpsamplingMode(JpegXlBitReader leser)
		{
			// The flag selects between a U32 dimension and a LeseRect value for both reads below.
			bool customSize = leser.ReadBool();
			if (customSize)
				leser.ReadU32(
				JpegXlU32Distribution.Value(16),
				JpegXlU32Distribution.Value(32),
				JpegXlU32Distribution.BitsWithOffset(5, 1),
				JpegXlU32Distribution.BitsWithOffset(9, 33));
			else
				LeseRect(leser);
			// A non-zero 3-bit value ends the read after the first dimension; only zero adds a
			// second one coded the same way.
			if (leser.Read(3) != 0)
				return;
			if (customSize)
				leser.ReadU32(
				JpegXlU32Distribution.Value(16),
				JpegXlU32Distribution.Value(32),
				JpegXlU32Distribution.BitsWithOffset(5, 1),
				JpegXlU32Distribution.BitsWithOffset(9, 33));
			else
				LeseRect(leser);
		}

		static void LeseRect(JpegXlBitReader leser)
		{
			// Values range over 1 to 64, 65 to 320, 321 to 1344 or 1345 to 5440, depending on the
			// selector.
			leser.ReadU32(
				JpegXlU32Distribution.BitsWithOffset(6, 1),
				JpegXlU32Distribution.BitsWithOffset(8, 65),
				JpegXlU32Distribution.BitsWithOffset(10, 321),
				JpegXlU32Distribution.BitsWithOffset(12, 1345));
		}
	}
}
