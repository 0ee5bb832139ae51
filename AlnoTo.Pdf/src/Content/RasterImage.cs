using System;
using AlnoTo.Imaging;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Einstiegspunkt: Erkennt das Rasterformat und liefert dem PDF einbettbare Bilder. JPEG wird
/// <b>nicht</b> dekodiert, sondern unverändert übernommen; Formate ohne eigenen Pfad werden zu
/// Pixelfeldern dekodiert.
/// </summary>
public static class RasterImage
{
	/// <summary>Erkennt das Format aus dem Inhalt und liefert das passende einbettbare Bild.</summary>
	public static IRasterImage Parse(ReadOnlyMemory<byte> data)
	{
		var format = Rasterbild.Erkenne(data.Span);
		return format switch
		{
			Rasterformat.Jpeg => JpegImage.Parse(data),
			Rasterformat.Png => PngImage.Parse(data),
			Rasterformat.Tiff => TiffImage.Parse(data),
			_ => FlattenRaster(Rasterbild.Dekodiere(format, data))
		};
	}

	/// <summary>
	/// Zerlegt ein <see cref="RgbaImage"/> in Farb- und Alphaebene und bettet es über den PNG-Pfad
	/// ein. Die Alphaebene wird nur mitgegeben, wenn nicht alle Pixel deckend sind.
	/// </summary>
	private static IRasterImage FlattenRaster(RgbaImage image)
	{
		// Pixels holds four bytes per pixel in R, G, B, A order; a 2×3 image gives n = 6, 18 color
		// bytes and 6 alpha bytes.
		var n = image.Width * image.Height;
		var rgba = image.Pixels;
		var color = new byte[n * 3];
		var alpha = new byte[n];
		var anyAlpha = false;
		for (var i = 0; i < n; i++)
		{
			color[i * 3] = rgba[i * 4];
			color[i * 3 + 1] = rgba[i * 4 + 1];
			color[i * 3 + 2] = rgba[i * 4 + 2];
			var a = rgba[i * 4 + 3];
			alpha[i] = a;
			// Only a value below 255 counts as transparency. A fully opaque image passes null
			// alpha, so no SMask is written.
			anyAlpha |= a != 255;
		}

		return PngImage.FromSamples(new PngDecodedSamples(
			image.Width, image.Height, PngColorSpace.Rgb, color, anyAlpha ? alpha : null, null));
	}
}
