using System;
using AlnoTo.Imaging;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Ein JPEG als einzubettendes PDF-Bild: die Rohbytes des Streams (das Dokument speichert sie
/// unverändert mit <c>/Filter /DCTDecode</c>), Breite, Höhe, Komponentenzahl (Grau 1 / Farbe 3 /
/// CMYK 4), Präzision und ggf. festgestellter Adobe-APP14-Marker.
/// </summary>
public sealed class JpegImage : IRasterImage
{
	/// <summary>Breite in Pixel.</summary>
	public int Width { get; }
	/// <summary>Höhe in Pixel.</summary>
	public int Height { get; }
	/// <summary>Komponentenzahl (1 Grau, 3 Farbe, 4 CMYK).</summary>
	public int Components { get; }
	/// <summary>Bittiefe je Komponente.</summary>
	public int BitsPerComponent { get; }
	/// <summary>Adobe-APP14-Marker vorhanden (für die CMYK-Dekodierungsentscheidung relevant).</summary>
	public bool HasAdobeMarker { get; }

	/// <summary>Erzeugt das Bild aus den von <see cref="JpegImage.Parse"/> gelesenen Kopfdaten.</summary>
	private JpegImage(ReadOnlyMemory<byte> bytes, int width, int height, int components, int bitsPerComponent, bool hasAdobeMarker)
	{
		Bytes = bytes;
		Width = width;
		Height = height;
		Components = components;
		BitsPerComponent = bitsPerComponent;
		HasAdobeMarker = hasAdobeMarker;
	}

	/// <summary>Liest den JPEG-Kopf und liefert die Metadaten und (mitgeführten) Bytes.</summary>
	public static JpegImage Parse(ReadOnlyMemory<byte> data)
	{
		// Only the header is read here; the whole input is kept for the stream.
		var header = JpegHeader.Lies(data.Span);
		return new JpegImage(data, header.Breite, header.Hoehe, header.Komponenten,
			header.Bittiefe, header.HatAdobe);
	}

	/// <summary>Rohbytes für den Image-XObject-Stream (Filter <c>/DCTDecode</c>).</summary>
	public ReadOnlyMemory<byte> Bytes { get; }

	/// <summary>
	/// Baut den Image-XObject-Stream mit Filter <c>/DCTDecode</c>, passendem
	/// <c>/ColorSpace</c> und ggf. <c>/Decode</c>-Ergänzung.
	/// </summary>
	public PdfStream BuildXObject()
	{
		string colorSpace;
		switch (Components)
		{
			case 1:
				colorSpace = "DeviceGray";
				break;
			case 4:
				colorSpace = "DeviceCMYK";
				break;
			// Any component count other than 1 or 4 is written as DeviceRGB.
			default:
				colorSpace = "DeviceRGB";
				break;
		}

		// BitsPerComponent comes from the header precision rather than a fixed 8.
		var dict = new PdfDictionary {
			[ "Type"  ] = new PdfName("XObject"),
			[ "Subtype"  ] = new PdfName("Image"),
			[ "Width"  ] = new PdfInteger(Width),
			[ "Height"  ] = new PdfInteger(Height),
			[ "ColorSpace"  ] = new PdfName(colorSpace),
			[ "BitsPerComponent"  ] = new PdfInteger(BitsPerComponent),
			[ "Filter"  ] = new PdfName("DCTDecode")
		};

		// CMYK-JPEGs mit Adobe-Marker speichern invertierte Werte; das Decode-Array kehrt sie um.
		if (Components == 4 && HasAdobeMarker)
			dict ["Decode"] = new PdfArray {
				new PdfInteger(1), new PdfInteger(0), new PdfInteger(1), new PdfInteger(0),
				new PdfInteger(1), new PdfInteger(0), new PdfInteger(1), new PdfInteger(0)
			};

		// The input bytes become the stream data as they are. The reader decodes them through
		// DCTDecode, so nothing is re-encoded here.
		return new PdfStream(dict, Bytes);
	}

	/// <inheritdoc/>
	public EmbeddedImage Embed(int firstObjectNumber)
	{
		// A JPEG always takes exactly one object number, so the next free number is
		// firstObjectNumber + 1, e.g. 7 gives 8.
		var stream = new PdfObjectId(firstObjectNumber, 0);
		var reference = new PdfReference(stream.Number, 0);
		return new EmbeddedImage(reference,
			new[] { (stream, (PdfObject)BuildXObject()) }, firstObjectNumber + 1);
	}
}
