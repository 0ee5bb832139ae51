using System.Runtime.CompilerServices;

namespace AlnoTo.Layout.Svg;

/// <summary>Straight-alpha RGBA float buffer, row-major.</summary>
public sealed class RgbaBitmap(int width, int height)
{
	/// <summary>The bitmap's width in pixels.</summary>
	public int Width { get; } = width;

	/// <summary>The bitmap's height in pixels.</summary>
	public int Height { get; } = height;

	/// <summary>
	/// Pixel storage, row-major, RGBA interleaved. Components are straight
	/// (unassociated) alpha.
	/// </summary>
	public float[] Pixels { get; } = new float[Math.Max(0, width) * Math.Max(0, height) * 4];

	/// <summary>The alpha component of one pixel, zero outside the bounds.</summary>
	public float AlphaAt(int x, int y)
	{
		if (x < 0 || y < 0 || x >= Width || y >= Height)
		{
			return 0;
		}

		// Each pixel takes four floats. With Width 10, pixel (2, 1) has its alpha at
		// ((1*10)+2)*4+3 = 51.
		return Pixels[((y * Width) + x) * 4 + 3];
	}

	/// <summary>Reads a single pixel's full RGBA.</summary>
	public (float R, float G, float B, float A) At(int x, int y)
	{
		if (x < 0 || y < 0 || x >= Width || y >= Height)
		{
			return (0, 0, 0, 0);
		}

		var i = ((y * Width) + x) * 4;
		return (Pixels[i], Pixels[i + 1], Pixels[i + 2], Pixels[i + 3]);
	}

	/// <summary>
	/// Serializes this buffer as an RGB PNG plus a separate alpha channel,
	/// with every pixel's alpha multiplied by <paramref name="groupAlpha"/>.
	/// </summary>
	public byte[] AlsPng(float groupAlpha)
	{
		var pixels = Width * Height;
		var rgb = new byte[pixels * 3];
		var alpha = new byte[pixels];
		for (var i = 0; i < pixels; i++)
		{
			var source = i * 4;
			rgb[(i * 3) + 0] = ToByteChannel(Pixels[source + 0]);
			rgb[(i * 3) + 1] = ToByteChannel(Pixels[source + 1]);
			rgb[(i * 3) + 2] = ToByteChannel(Pixels[source + 2]);
			// groupAlpha scales only the alpha byte. Because the alpha is straight, the color
			// bytes stay as they are.
			alpha[i] = ToByteChannel(Pixels[source + 3] * groupAlpha);
		}

		return AlnoTo.Imaging.PngEncoder.WriteTrueColor(Width, Height, rgb, 3, alpha);
	}

	/// <summary>
	/// Math.Round rounds to even, so 0.5*255 = 127.5 becomes 128. The clamp keeps out-of-range
	/// values at 0 or 255.
	/// </summary>
	internal static byte ToByteChannel(float v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);
}
