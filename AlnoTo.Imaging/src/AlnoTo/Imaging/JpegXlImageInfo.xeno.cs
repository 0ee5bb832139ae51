using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging
{
	/// <summary>
	/// Metadata of a JPEG XL image, parsed from the codestream size header and image-header bundle.
	/// </summary>
	/// <param name="Width">Canvas width in pixels.</param>
	/// <param name="Height">Canvas height in pixels.</param>
	/// <param name="ColourChannels">Number of colour channels (1 or 3).</param>
	/// <param name="BitsPerSample">Bits per colour sample when an integer sample format is used.</param>
	/// <param name="ExponentBitsPerSample">Exponent bits per colour sample; greater than zero for floating-point formats.</param>
	/// <param name="ColourSpace">The image's native colour encoding.</param>
	/// <param name="Orientation">EXIF-style orientation, 1 (normal) through 8 (rotate 270° with flip).</param>
	/// <param name="XybEncoded">Whether pixel data is in the XYB colour model rather than directly as colour channels.</param>
	/// <param name="WantsIccProfile">Indicates that the bitstream carries (or requests) an ICC profile describing the colour encoding.</param>
	/// <param name="HasPreview">Indicates that the image bit stream starts any content frames with a small (e.g. reduced resolution) preview frame.</param>
	/// <param name="HasAnimation">Indicates that the image bit stream has animation.</param>
	/// <param name="ExtraChannelList">Extra (non-colour) channels, such as alpha or depth, in order.</param>
	public sealed record JpegXlImageInfo(int Width, int Height, int ColourChannels, int BitsPerSample, int ExponentBitsPerSample, JpegXlColourSpace ColourSpace, int Orientation, bool XybEncoded, bool WantsIccProfile, bool HasPreview, bool HasAnimation, IReadOnlyList<JpegXlExtraChannel> ExtraChannelList)
	{
		/// <summary>Number of extra (non-colour) channels.</summary>
		public int ExtraChannels => ExtraChannelList.Count;
		/// <summary>Whether any extra channel is an alpha channel.</summary>
		public bool HasAlpha => ExtraChannelList.Any((JpegXlExtraChannel channel) => channel.Type == JpegXlExtraChannelType.Alpha);
		/// <summary>Total number of pixel channels, colour plus extra.</summary>
		public int TotalChannels => ColourChannels + ExtraChannels;
		/// <summary>Whether the image carries per-frame timecode data.</summary>
		public bool HasTimecodes { get; init; }
	}
}
