namespace AlnoTo.Imaging.Farbe;

/// <summary>Color space encoded in an ICC header.</summary>
public enum IccColorSpace
{
	/// <summary>CIE XYZ.</summary>
	Xyz,
	/// <summary>CIE Lab.</summary>
	Lab,
	/// <summary>CIE Luv.</summary>
	Luv,
	/// <summary>YCbCr.</summary>
	YCbCr,
	/// <summary>CIE Yxy.</summary>
	Yxy,
	/// <summary>RGB.</summary>
	Rgb,
	/// <summary>Gray.</summary>
	Gray,
	/// <summary>HSV.</summary>
	Hsv,
	/// <summary>HLS.</summary>
	Hls,
	/// <summary>CMYK.</summary>
	Cmyk,
	/// <summary>CMY.</summary>
	Cmy,
	/// <summary>Color space 2.</summary>
	Color2,
	/// <summary>Color space 3.</summary>
	Color3,
	/// <summary>Color space 4.</summary>
	Color4,
	/// <summary>Color space 5.</summary>
	Color5,
	/// <summary>Color space 6.</summary>
	Color6,
	/// <summary>Color space 7.</summary>
	Color7,
	/// <summary>Color space 8.</summary>
	Color8,
	/// <summary>Color space 9.</summary>
	Color9,
	/// <summary>Color space 10.</summary>
	Color10,
	/// <summary>Color space 11.</summary>
	Color11,
	/// <summary>Color space 12.</summary>
	Color12,
	/// <summary>Color space 13.</summary>
	Color13,
	/// <summary>Color space 14.</summary>
	Color14,
	/// <summary>Color space 15.</summary>
	Color15
}

/// <summary>Profile class encoded in an ICC header.</summary>
public enum IccDeviceClass
{
	/// <summary>Input device.</summary>
	Input,
	/// <summary>Display device.</summary>
	Display,
	/// <summary>Output device.</summary>
	Output,
	/// <summary>Device link.</summary>
	DeviceLink,
	/// <summary>Color space conversion.</summary>
	ColorSpace,
	/// <summary>Abstract profile.</summary>
	Abstract,
	/// <summary>Named color.</summary>
	NamedColor
}

/// <summary>Rendering intent encoded in an ICC header.</summary>
public enum IccRenderingIntent
{
	/// <summary>Perceptual rendering.</summary>
	Perceptual,
	/// <summary>Media-relative colorimetric rendering.</summary>
	MediaRelativeColorimetric,
	/// <summary>Saturation rendering.</summary>
	Saturation,
	/// <summary>ICC absolute colorimetric rendering.</summary>
	IccAbsoluteColorimetric
}
