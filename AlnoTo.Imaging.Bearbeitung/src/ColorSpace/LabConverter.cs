/*
 * Converts 8-bit RGB to L*a*b* by linearizing each channel, mixing to XYZ, dividing by the white
 * point, applying the Lab curve and scaling. ToLabArray walks the RGBA buffer four bytes per
 * pixel, skips alpha, and writes three doubles per pixel.
 */
using AlnoTo.Imaging;
using AlnoTo.Imaging.Bearbeitung;

namespace ColorSpace;

/// <summary>
/// Converts 8-bit RGB pixels to CIE L*a*b* values relative to the D65 white point.
/// </summary>
internal static class LabConverter
{
	private const double WhiteX = 0.95047;

	private const double WhiteZ = 1.08883;

	internal static (double, double, double) ToLab(byte red, byte green, byte blue)
	{
		double r = BasicAdjustments.ByteToLinear(red);
		double g = BasicAdjustments.ByteToLinear(green);
		double b = BasicAdjustments.ByteToLinear(blue);
		double x = (0.4124564 * r) + (0.3575761 * g) + (0.1804375 * b);
		double y = (0.2126729 * r) + (0.7151522 * g) + (0.072175 * b);
		double z = (0.0193339 * r) + (0.119192 * g) + (0.9503041 * b);
		double fx = LabCurve(x / WhiteX);
		// Y is not divided because the white point's Y is taken as 1.
		double fy = LabCurve(y);
		double fz = LabCurve(z / WhiteZ);
		return ((116 * fy) - 16, 500 * (fx - fy), 200 * (fy - fz));
	}

	internal static double[] ToLabArray(RgbaImage image)
	{
		ReadOnlySpan<byte> pixels = image.Pixels;
		// checked makes an oversized image throw OverflowException instead of allocating a wrong
		// length.
		double[] lab = new double[checked(image.Width * image.Height * 3)];
		int source = 0;
		int target = 0;
		while (source < pixels.Length)
		{
			(double l, double a, double b) = ToLab(pixels[source], pixels[source + 1], pixels[source + 2]);
			lab[target] = l;
			lab[target + 1] = a;
			lab[target + 2] = b;
			source += 4;
			target += 3;
		}

		return lab;
	}

	private static double LabCurve(double t)
	{
		// The negated test also sends NaN, zero and negative t through the linear branch.
		if (!(t > 0.008856451679035631))
		{
			return (t / 0.12841854934601665) + 0.13793103448275862;
		}

		return Math.Cbrt(t);
	}
}
