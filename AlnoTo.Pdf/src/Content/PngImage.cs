using System;
using System.IO.Compression;
using AlnoTo.Imaging;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Ein PNG als einzubettendes PDF-Bild.
/// <list type="bullet">
///   <item><b>direkt</b>: ohne Alpha, ohne tRNS und ohne Interlacing werden die IDAT-Bytes
///         unverändert mit <c>/FlateDecode</c> (Predictor 15) übernommen</item>
///   <item><b>dekodiert</b>: sonst wird das Bild mit <see cref="Imaging.PngDecoder"/> zu
///         Abtastwerten dekodiert und neu komprimiert</item>
///   <item>ein Alpha-Kanal ⇒ PDF-<c>/SMask</c> von derselben Größe</item>
/// </list>
/// </summary>
public sealed class PngImage : IRasterImage
{
	/// <summary>Höchstzahl an Pixeln eines Bildes.</summary>
	public const int MaxPixels = 64_000_000;

	/// <summary>Breite in Pixel.</summary>
	public int Width { get; }
	/// <summary>Höhe in Pixel.</summary>
	public int Height { get; }
	/// <summary>Bittiefe je Abtastwert (meist 8).</summary>
	public int BitDepth { get; }
	/// <summary>Farbtyp (0 Grau, 2 Farbe, 3 Palette, 4 Grau+Alpha, 6 Farbe+Alpha).</summary>
	public int ColorType { get; }
	/// <summary>Gibt an, ob das Bild als dekodierte Abtastwerte vorliegt.</summary>
	public bool IsDecoded => _decoded is not null;

	/// <summary>Roh-IDAT, für die direkte (<c>FlateDecode</c>-)Übernahme.</summary>
	private readonly byte[] _idat;
	/// <summary>Palette (3 Bytes/Eintrag) bzw. null.</summary>
	private readonly byte[] _palette;
	/// <summary>Vollständig dekodierte Abtastwerte, wenn die direkte Übernahme nicht möglich ist; sonst null.</summary>
	private readonly PngDecodedSamples _decoded;

	private PngImage(int width, int height, int bitDepth, int colorType, byte[] idat, byte[] palette, PngDecodedSamples decoded)
	{
		Width = width;
		Height = height;
		BitDepth = bitDepth;
		ColorType = colorType;
		_idat = idat;
		_palette = palette;
		_decoded = decoded;
	}

	/// <summary>
	/// Liest ein PNG und übernimmt die IDAT-Bytes direkt oder dekodiert das Bild, wenn Alpha,
	/// tRNS oder Interlacing vorliegen.
	/// </summary>
	public static PngImage Parse(ReadOnlyMemory<byte> data)
	{
		var chunks = PngDecoder.ReadChunks(data.Span);

		// Alpha, tRNS oder Interlacing lassen sich nicht direkt übernehmen: dekodieren.
		if (chunks.ColorType is 4 or 6 || chunks.Transparency != null || chunks.Interlaced)
		{
			var samples = ConvertSamples(chunks.Idat, chunks.Width, chunks.Height, chunks.BitDepth,
				chunks.ColorType, chunks.Interlaced, chunks.Palette, chunks.Transparency);
			// The decoded samples replace the IDAT, so an empty array is stored. BitDepth keeps
			// the header value, although the decoded stream is written with 8 bits.
			return new PngImage(chunks.Width, chunks.Height, chunks.BitDepth, chunks.ColorType, [],
				chunks.Palette, samples);
		}

		return new PngImage(chunks.Width, chunks.Height, chunks.BitDepth, chunks.ColorType, chunks.Idat, chunks.Palette, null);
	}

	/// <summary>
	/// Liefert die dekodierten Abtastwerte; dekodiert bei Bedarf das Roh-IDAT.
	/// </summary>
	public PngDecodedSamples DecodeSamples()
	{
		if (_decoded is not null) return _decoded;
		// The direct path only exists when Parse saw no interlacing and no tRNS, so passing false
		// and null here matches the stored IDAT.
		return ConvertSamples(_idat, Width, Height, BitDepth, ColorType, false, _palette, null);
	}

	/// <summary>
	/// Erstellt ein Bild aus bereits dekodierten Abtastwerten; <see cref="PngImage.BuildXObject"/>
	/// und <see cref="PngImage.Embed"/> verwenden sie direkt.
	/// </summary>
	public static PngImage FromSamples(PngDecodedSamples samples)
	{
		ArgumentNullException.ThrowIfNull(samples);

		// Farb-, Alpha- und Palettendaten müssen zur Bildgröße passen.
		long expected = (long)samples.Width * samples.Height * samples.ComponentCount;
		// Color needs ComponentCount bytes per pixel: 100×50 RGB needs 15000, gray or indexed
		// needs 5000. The product is taken in long so large sizes do not wrap.
		if (samples.Color.Length != expected)
			throw new ArgumentException(
				$"Die Farbkomponenten erwarten {expected} Bytes, geliefert: {samples.Color.Length} Bytes.",
				nameof(samples));
		if (samples.Alpha is not null && samples.Alpha.Length != (long)samples.Width * samples.Height)
			throw new ArgumentException("Die Alpha-Abtastwerten passen nicht zur Bildgröße.", nameof(samples));
		// An indexed image needs at least one complete RGB triple, because Palette derives the
		// highest index from Length / 3.
		if (samples.ColorSpace == PngColorSpace.Indexed
			&& (samples.Palette is null || samples.Palette.Length == 0
				|| samples.Palette.Length % 3 != 0))
			throw new ArgumentException("Die Paletten-Abtastwerten enthalten keine RGB-Tripel.", nameof(samples));

		// PNG color type numbers are reused. Alpha travels in the samples, not in the type, so 4
		// and 6 never appear here.
		int colorType = samples.ColorSpace switch
		{
			PngColorSpace.Rgb => 2,
			PngColorSpace.Indexed => 3,
			_ => 0
		};

		return new PngImage(samples.Width, samples.Height, 8, colorType, [],
			samples.Palette, samples);
	}

	/// <summary>
	/// Baut den Image-XObject-Stream: aus den dekodierten Abtastwerten oder direkt aus dem Roh-IDAT.
	/// </summary>
	public PdfStream BuildXObject()
	{
		if (_decoded is not null)
			return BuildColoredXObject(_decoded, null);

		// Only color type 2 carries three samples per pixel; palette indices and gray carry one.
		// Types 4 and 6 never reach this path, because Parse decodes them.
		int nc = ColorType == 2 ? 3 : 1;

		PdfObject colorSpace = ColorType switch
		{
			2 => new PdfName("DeviceRGB"),
			3 => Palette(_palette),
			_ => new PdfName("DeviceGray")
		};

		// Predictor 15 tells the reader that each row starts with a PNG filter-type byte. Colors,
		// BitsPerComponent and Columns must match the IDAT row layout.
		return new PdfStream(new PdfDictionary {
				[ "Type"  ] = new PdfName("XObject"),
				[ "Subtype"  ] = new PdfName("Image"),
				[ "Width"  ] = new PdfInteger(Width),
				[ "Height"  ] = new PdfInteger(Height),
				[ "ColorSpace"  ] = colorSpace,
				[ "BitsPerComponent"  ] = new PdfInteger(BitDepth),
				[ "Filter"  ] = new PdfName("FlateDecode"),
				[ "DecodeParms"  ] = new PdfDictionary {
					[ "Predictor"] = new PdfInteger(15),
					[ "Colors"] = new PdfInteger(nc),
					[ "BitsPerComponent"] = new PdfInteger(BitDepth),
					[ "Columns" ] = new PdfInteger(Width)
				}
			}, _idat);
	}

	/// <summary>
	/// Erstellt die Image-XObjects (Bild + ggf. eigenes SMask) auf fortlaufenden Objektnummern.
	/// </summary>
	public EmbeddedImage Embed(int firstObjectNumber)
	{
		// Kein Alpha ⇒ nur ein Objekt.
		if (_decoded is null || _decoded.Alpha is null)
		{
			var solo = new PdfObjectId(firstObjectNumber, 0);
			return new EmbeddedImage(new PdfReference(solo.Number, 0),
				[(solo, (PdfObject)BuildXObject())], firstObjectNumber + 1);
		}

		// The image takes the first number and its mask the next one. The image dictionary refers
		// to the mask by that number, so two numbers are consumed.
		var imageId = new PdfObjectId(firstObjectNumber, 0);
		var maskId = new PdfObjectId(firstObjectNumber + 1, 0);

		// Alpha als SMask-Stream im Graustufen-Farbraum.
		var mask = new PdfStream(new PdfDictionary
		{
			["Type"] = new PdfName("XObject"),
			["Subtype"] = new PdfName("Image"),
			["Width"] = new PdfInteger(Width),
			["Height"] = new PdfInteger(Height),
			["ColorSpace"] = new PdfName("DeviceGray"),
			["BitsPerComponent"] = new PdfInteger(8),
			["Filter"] = new PdfName("FlateDecode")
		}, Deflate(_decoded.Alpha));

		var image = BuildColoredXObject(_decoded, new PdfReference(maskId.Number, 0));
		return new EmbeddedImage(new PdfReference(imageId.Number, 0),
			[(imageId, image), (maskId, mask)], firstObjectNumber + 2);
	}

	/// <summary>Baut das (farbige) Image-XObject aus dekodierten Abtastwerten (optional mit SMask).</summary>
	private static PdfStream BuildColoredXObject(PngDecodedSamples s, PdfReference smask)
	{
		PdfObject colorSpace = s.ColorSpace switch
		{
			PngColorSpace.Rgb => new PdfName("DeviceRGB"),
			PngColorSpace.Indexed => Palette(s.Palette),
			_ => new PdfName("DeviceGray")
		};

		var dict = new PdfDictionary {
			[ "Type" ] = new PdfName("XObject"),
			[ "Subtype" ] = new PdfName("Image"),
			[ "Width" ] = new PdfInteger(s.Width),
			[ "Height" ] = new PdfInteger(s.Height),
			[ "ColorSpace" ] = colorSpace,
			[ "BitsPerComponent" ] = new PdfInteger(8),
			[ "Filter" ] = new PdfName("FlateDecode")
		};
		// BuildXObject always passes null, so a mask is only linked through Embed.
		if (smask is not null)
			dict["SMask"] = smask;

		return new PdfStream(dict, Deflate(s.Color));
	}

	/// <summary>Indexed-Farbraum über DeviceRGB mit der Palette als Lookup-String.</summary>
	private static PdfArray Palette(byte[] palette)
	{
		// The third entry is the highest valid index: a 12-byte palette has 4 entries, giving 3.
		return new PdfArray {
			new PdfName ("Indexed"),
			new PdfName ("DeviceRGB"),
			new PdfInteger (palette.Length / 3 - 1),
			new PdfString (palette, false)
		};
	}

	/// <summary>Dekodiert das IDAT zu Abtastwerten und ordnet den Farbraum zu.</summary>
	private static PngDecodedSamples ConvertSamples(byte[] idat, int width, int height,
		int bitDepth, int colorType, bool interlaced, byte[] palette, byte[] transparency)
	{
		var s = PngDecoder.DecodeSamples(new PngChunks(width, height, bitDepth, colorType,
			interlaced, palette, transparency, idat));
		// Types 0 and 4 map to gray, and 2 and 6 map to RGB; the type's alpha is not part of the
		// color space.
		var color = colorType switch
		{
			2 or 6 => PngColorSpace.Rgb,
			3 => PngColorSpace.Indexed,
			_ => PngColorSpace.Gray
		};
		return new PngDecodedSamples(s.Width, s.Height, color, s.Color, s.Alpha, s.Palette);
	}

	/// <summary>Komprimiert Abtastwerte mit Zlib/Deflate.</summary>
	private static byte[] Deflate(byte[] raw)
	{
		using var outStream = new System.IO.MemoryStream();
		// leaveOpen keeps outStream usable after the zlib stream closes. The zlib stream must be
		// disposed before ToArray so the final block and checksum are written. ZLibStream emits
		// the zlib header that FlateDecode expects.
		using (var zlib = new ZLibStream(outStream, CompressionLevel.Optimal, true)) zlib.Write(raw, 0, raw.Length);
		return outStream.ToArray();
	}
}
