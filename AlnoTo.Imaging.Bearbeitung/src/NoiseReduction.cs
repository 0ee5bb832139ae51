using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Edge-preserving noise reduction for value planes and images: luminance,
/// color and moire correction built on a bilateral filter.
/// </summary>
public static class NoiseReduction
{
	/// <summary>
	/// Smooths a value plane by a bilateral filter - a regular 2D convolution
	/// weighted by contrast between the sampled values.
	/// </summary>
	/// <param name="plane"> Row-major <paramref name="width"/> * <paramref name="height"/> values. </param>
	/// <param name="width"> Plane width in pixels. </param>
	/// <param name="height"> Plane height in pixels. </param>
	/// <param name="sigmaColor"> Sigma of the similarity weight exp(-d^2/(2 * sigmaColor^2)) in value units. </param>
	/// <param name="sigmaSpatial"> Sigma of the distance weight exp(-(dx^2 + dy^2)/(2 * sigmaSpatial^2)) in pixels. </param>
	/// <param name="radius"> Window radius in pixels; <see cref="Math.Ceiling(Double)"/>(3 * <paramref name="sigmaSpatial"/>) when <see langword="null"/>. </param>
	/// <returns> The filtered plane. </returns>
	/// <exception cref="ArgumentException"> The dimensions are not positive or the plane is shorter than width * height. </exception>
	/// <exception cref="ArgumentOutOfRangeException"> A sigma is not positive and finite. </exception>
	public static double[] Bilateral(double[] plane, int width, int height, double sigmaColor, double sigmaSpatial, int? radius = null)
	{
		ArgumentNullException.ThrowIfNull(plane);
		// The long product keeps a very large width * height from overflowing int and passing the
		// length check.
		if (width <= 0 || height <= 0 || (long)plane.Length < (long)width * height)
		{
			throw new ArgumentException(Localization.ExceptionMessages.InvalidPlaneSize(), nameof(plane));
		}

		// NaN and infinity have to be tested separately because comparisons with NaN are false.
		if (sigmaColor <= 0 || double.IsNaN(sigmaColor) || double.IsInfinity(sigmaColor))
		{
			throw new ArgumentOutOfRangeException(nameof(sigmaColor), sigmaColor, Localization.ExceptionMessages.InvalidSigma());
		}

		if (sigmaSpatial <= 0 || double.IsNaN(sigmaSpatial) || double.IsInfinity(sigmaSpatial))
		{
			throw new ArgumentOutOfRangeException(nameof(sigmaSpatial), sigmaSpatial, Localization.ExceptionMessages.InvalidSigma());
		}

		// With sigmaSpatial 1.5 the default radius is 5, which gives an 11 x 11 window of 121
		// weights per pixel.
		int r = radius ?? (int)Math.Ceiling(3 * sigmaSpatial);
		int side = 2 * r + 1;
		// The distance weight depends only on the offset, so it is computed once for the window
		// rather than once per pixel.
		double[] spatial = new double[side * side];
		for (int dy = -r; dy <= r; dy++)
		{
			for (int dx = -r; dx <= r; dx++)
			{
				spatial[((dy + r) * side) + dx + r] = Math.Exp(-((dx * (double)dx) + (dy * (double)dy)) / (2 * sigmaSpatial * sigmaSpatial));
			}
		}

		var result = new double[width * height];
		double colorDenominator = 2 * sigmaColor * sigmaColor;
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				// Reads come only from the input plane and writes go to result, so pixels already
				// filtered never feed their neighbours.
				double center = plane[(y * width) + x];
				double weightedSum = 0;
				double weightSum = 0;
				for (int dy = -r; dy <= r; dy++)
				{
					for (int dx = -r; dx <= r; dx++)
					{
						// Near the border, offsets that fall outside the plane are reflected back
						// inside by Mirror instead of being dropped.
						double sample = plane[(Mirror(y + dy, height) * width) + Mirror(x + dx, width)];
						double weight = spatial[((dy + r) * side) + dx + r] * Math.Exp(-((sample - center) * (sample - center)) / colorDenominator);
						weightedSum += weight * sample;
						weightSum += weight;
					}
				}

				// The centre tap alone adds weight 1 * 1, so the fallback to center is reached
				// only when the sum is NaN.
				result[(y * width) + x] = weightSum > 0 ? weightedSum / weightSum : center;
			}
		}

		return result;
	}

	/// <summary>
	/// Reduces luminance noise by blending the luma plane with its bilateral
	/// smoothing.
	/// </summary>
	/// <param name="image"> The source image. </param>
	/// <param name="amount"> Correction percentage, 0 to 100; sets the blend and a spatial sigma from 0.5 pixel at 0 to 3 pixels at 100. </param>
	/// <param name="detail"> Detail percentage, 0 to 100; the value sigma runs from 0.3 at 0 to 0.02 at 100. </param>
	/// <returns> The reduced image, <paramref name="image"/> when <paramref name="amount"/> is 0. </returns>
	/// <exception cref="ArgumentNullException"> The image is null. </exception>
	/// <exception cref="ArgumentOutOfRangeException"> <paramref name="amount"/> or <paramref name="detail"/> is NaN, or outside the percent range. </exception>
	public static RgbaImage Luminance(RgbaImage image, double amount, double detail = 50)
	{
		ArgumentNullException.ThrowIfNull(image);
		ValidatePercent(amount, nameof(amount));
		ValidatePercent(detail, nameof(detail));
		// At amount 0 the caller gets back the same instance, not a copy.
		if (amount == 0)
		{
			return image;
		}

		int pixels = image.Width * image.Height;
		double[] luma = new double[pixels];
		double[] chromaB = new double[pixels];
		double[] chromaR = new double[pixels];
		for (int i = 0; i < pixels; i++)
		{
			double red = image.Pixels[(i * 4)] / 255.0;
			double green = image.Pixels[(i * 4) + 1] / 255.0;
			double blue = image.Pixels[(i * 4) + 2] / 255.0;
			// These are BT.601 luma weights. Red and blue are stored as differences from luma, so
			// adding luma back restores them and green is solved from the luma equation.
			luma[i] = (0.299 * red) + (0.587 * green) + (0.114 * blue);
			chromaB[i] = blue - luma[i];
			chromaR[i] = red - luma[i];
		}

		// At detail 50 and amount 100 the value sigma is 0.16, the spatial sigma is 3 and the
		// radius is 9.
		double[] blurredLuma = NoiseReduction.Bilateral(luma, image.Width, image.Height, SigmaFromDetail(detail), SigmaFromAmount(amount));
		double fraction = amount / 100;
		var pixelData = new byte[pixels * 4];
		for (int i = 0; i < pixels; i++)
		{
			// At amount 40 this is 60 % of the original luma plus 40 % of the filtered luma.
			double l = (luma[i] * (1 - fraction)) + (blurredLuma[i] * fraction);
			pixelData[i * 4] = Clamp255(l + chromaR[i]);
			pixelData[(i * 4) + 1] = Clamp255(DeriveGreen(l, chromaB[i], chromaR[i]));
			pixelData[(i * 4) + 2] = Clamp255(l + chromaB[i]);
			pixelData[(i * 4) + 3] = image.Pixels[(i * 4) + 3];
		}

		return new RgbaImage(image.Width, image.Height, pixelData);
	}

	/// <summary>
	/// Reduces color noise by blending the chroma planes with their bilateral
	/// smoothing.
	/// </summary>
	/// <param name="image"> The source image. </param>
	/// <param name="amount"> Correction percentage, 0 to 100; sets the blend and a spatial sigma from 1 pixel at 0 to 6 pixels at 100. </param>
	/// <param name="detail"> Detail percentage, 0 to 100; the value sigma runs from 0.3 at 0 to 0.02 at 100. </param>
	/// <returns> The reduced image, <paramref name="image"/> when <paramref name="amount"/> is 0. </returns>
	/// <exception cref="ArgumentNullException"> The image is null. </exception>
	/// <exception cref="ArgumentOutOfRangeException"> <paramref name="amount"/> or <paramref name="detail"/> is NaN, or outside the percent range. </exception>
	public static RgbaImage Color(RgbaImage image, double amount, double detail = 50)
	{
		ArgumentNullException.ThrowIfNull(image);
		ValidatePercent(amount, nameof(amount));
		ValidatePercent(detail, nameof(detail));
		if (amount == 0)
		{
			return image;
		}

		// BilateralReduction passes its detailSigma as the value sigma and colorSigma as the
		// spatial sigma. Doubling gives 1 at amount 0 and 6 at amount 100; at amount 50 it is 3.5,
		// with radius 11.
		return BilateralReduction(image, amount, SigmaFromDetail(detail), 2 * SigmaFromAmount(amount));
	}

	private static RgbaImage BilateralReduction(RgbaImage image, double amount, double detailSigma, double colorSigma)
	{
		int pixels = image.Width * image.Height;
		double[] luma = new double[pixels];
		double[] chromaB = new double[pixels];
		double[] chromaR = new double[pixels];
		for (int i = 0; i < pixels; i++)
		{
			double red = image.Pixels[(i * 4)] / 255.0;
			double green = image.Pixels[(i * 4) + 1] / 255.0;
			double blue = image.Pixels[(i * 4) + 2] / 255.0;
			luma[i] = (0.299 * red) + (0.587 * green) + (0.114 * blue);
			chromaB[i] = blue - luma[i];
			chromaR[i] = red - luma[i];
		}

		// Only the chroma planes are filtered, and luma is carried over unchanged.
		double[] blurredChromaB = NoiseReduction.Bilateral(chromaB, image.Width, image.Height, detailSigma, colorSigma);
		double[] blurredChromaR = NoiseReduction.Bilateral(chromaR, image.Width, image.Height, detailSigma, colorSigma);
		double fraction = amount / 100;
		var pixelData = new byte[pixels * 4];
		for (int i = 0; i < pixels; i++)
		{
			double b = (chromaB[i] * (1 - fraction)) + (blurredChromaB[i] * fraction);
			double r = (chromaR[i] * (1 - fraction)) + (blurredChromaR[i] * fraction);
			double l = luma[i];
			pixelData[i * 4] = Clamp255(l + r);
			pixelData[(i * 4) + 1] = Clamp255(DeriveGreen(l, b, r));
			pixelData[(i * 4) + 2] = Clamp255(l + b);
			pixelData[(i * 4) + 3] = image.Pixels[(i * 4) + 3];
		}

		return new RgbaImage(image.Width, image.Height, pixelData);
	}

	/// <summary>
	/// Suppresses moire fringes by blending the chroma planes with their
	/// bilateral smoothing.
	/// </summary>
	/// <param name="image"> The source image. </param>
	/// <param name="amount"> Correction percentage, 0 to 100; sets the blend and a spatial sigma from 1 pixel at 0 to 4 pixels at 100. </param>
	/// <returns> The smoothed image, <paramref name="image"/> when <paramref name="amount"/> is 0. </returns>
	/// <exception cref="ArgumentNullException"> The image is null. </exception>
	/// <exception cref="ArgumentOutOfRangeException"> <paramref name="amount"/> is NaN or outside 0 through 100. </exception>
	public static RgbaImage Moire(RgbaImage image, double amount)
	{
		ArgumentNullException.ThrowIfNull(image);
		ValidatePercent(amount, nameof(amount));
		if (amount == 0)
		{
			return image;
		}

		// Chroma differences stay within about ±1, so a value sigma of 10 keeps every similarity
		// weight above about 0.98 and the filter acts almost as a plain Gaussian blur. The spatial
		// sigma runs from 1 at 0 to 4 at 100.
		return BilateralReduction(image, amount, 10, 1 + (3 * (amount / 100)));
	}

	private static double SigmaFromDetail(double detail)
	{
		// Detail 0 gives 0.30, 50 gives 0.16 and 100 gives 0.02. A smaller value sigma leaves more
		// edges untouched.
		return 0.02 + (0.28 * (1 - (detail / 100)));
	}

	private static double SigmaFromAmount(double amount)
	{
		// Amount 0 gives 0.5 pixel and amount 100 gives 3 pixels.
		return 0.5 + (2.5 * (amount / 100));
	}

	private static void ValidatePercent(double value, string parameterName)
	{
		if (double.IsNaN(value) || value < 0 || value > 100)
		{
			throw new ArgumentOutOfRangeException(parameterName, value, Localization.ExceptionMessages.PercentOutOfRange());
		}
	}

	private static byte Clamp255(double value)
	{
		// Input is on a 0 to 1 scale, so 0.5 becomes 127.5 and rounds to 128. The clamp keeps the
		// byte cast in range.
		double clamped = Math.Clamp(Math.Round(value * 255, MidpointRounding.AwayFromZero), 0, 255);
		return (byte)clamped;
	}

	// Mirror indexing: out-of-image neighbours reflect about the border.
	private static int Mirror(int index, int size)
	{
		if (size == 1)
		{
			return 0;
		}

		// The outer modulo fixes C#'s negative remainders. The edge pixel is repeated: with size
		// 5, -1 maps to 0, -2 to 1 and 5 to 4.
		int period = 2 * size;
		int wrapped = ((index % period) + period) % period;
		return wrapped < size ? wrapped : period - wrapped - 1;
	}

	internal static double DeriveGreen(double luma, double chromaB, double chromaR)
	{
		// This solves luma = 0.299R + 0.587G + 0.114B for G, with R = luma + chromaR and B = luma
		// + chromaB. Grey 0.5 with zero chroma gives back 0.5.
		return (luma - (0.299 * (luma + chromaR)) - (0.114 * (luma + chromaB))) / 0.587;
	}
}
