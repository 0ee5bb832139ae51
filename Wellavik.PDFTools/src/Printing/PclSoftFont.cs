using System.Text;

namespace Wellavik.PDFTools.Printing;

/// <summary>Eine geladene Bitmap-Ladeschrift: die Zeichen je Zeichencode.</summary>
internal sealed class PclSoftFont
{
    public Dictionary<int, PclSoftGlyph> Glyphs { get; } = new();
}

/// <summary>
/// Ein Bitmap-Zeichen einer Ladeschrift; Masse in Pixeln bei 300 dpi, Rows zeilenweise 1 Bit je
/// Pixel, jede Zeile auf ganze Bytes aufgefuellt.
/// </summary>
internal sealed record PclSoftGlyph(int LeftOffsetPx, int TopOffsetPx, int WidthPx, int HeightPx, double DeltaXPx, byte[] Rows);

/// <summary>Liest Schrift-Deskriptoren und Zeichendaten von PCL-5-Ladeschriften.</summary>
internal static class PclSoftFontReader
{
    /// <summary>Das Kopf-Format (Byte 2 des Deskriptors); null, wenn der Deskriptor zu kurz ist.</summary>
    public static int? HeaderFormat(ReadOnlySpan<byte> descriptor)
        => descriptor.Length > 2 ? descriptor[2] : null;

    /// <summary>Kopf-Format 0 (Bitmap) oder 20 (Bitmap mit Aufloesung).</summary>
    public static bool IsBitmapFontDescriptor(ReadOnlySpan<byte> descriptor)
        => HeaderFormat(descriptor) is 0 or 20;

    /// <summary>
    /// Liest einen unkomprimierten LaserJet-Bitmap-Zeichendeskriptor (Format 4, Klasse 1, ohne
    /// Fortsetzung); alles andere gibt null. Delta-X steht in Viertelpixeln.
    /// </summary>
    public static PclSoftGlyph? TryReadCharacterData(ReadOnlySpan<byte> data)
    {
        if (data.Length < 16 || data[0] != 4 || data[1] != 0 || data[3] != 1)
        {
            return null;
        }

        int descriptorEnd = 2 + data[2];
        int left = (short)(data[6] << 8 | data[7]);
        int top = (short)(data[8] << 8 | data[9]);
        int width = data[10] << 8 | data[11];
        int height = data[12] << 8 | data[13];
        int deltaX = (short)(data[14] << 8 | data[15]);
        if (width == 0 || height == 0 || descriptorEnd < 16 || descriptorEnd > data.Length)
        {
            return null;
        }

        return new PclSoftGlyph(left, top, width, height, deltaX / 4.0, data[descriptorEnd..].ToArray());
    }
}

/// <summary>
/// PCL-Symbolsaetze fuer die hohen Bytes 0x80-0xFF, gebildet aus den Zeichensaetzen der
/// Laufzeitumgebung.
/// </summary>
internal static class PclSymbolSets
{
    /// <summary>Die Zuordnung der hohen Bytes zu einem Symbolsatz-Kennzeichen wie "0N"; null, wenn unbekannt.</summary>
    public static IReadOnlyDictionary<byte, char>? Resolve(string code)
    {
        int? codePage = code switch
        {
            "0N" => 28591,  // ISO 8859-1 Latin 1
            "2N" => 28592,  // ISO 8859-2 Latin 2
            "9N" => 28605,  // ISO 8859-15 Latin 9
            "10U" => 437,   // PC-8
            "19U" => 1252,  // Windows 3.1 Latin 1
            _ => null,
        };
        if (codePage is null)
        {
            return null;
        }

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding encoding = Encoding.GetEncoding(codePage.Value, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
        var map = new Dictionary<byte, char>();
        for (int b = 0x80; b <= 0xFF; b++)
        {
            string text = encoding.GetString([(byte)b]);
            if (text.Length == 1 && text[0] != '\uFFFD' && !char.IsControl(text[0]))
            {
                map[(byte)b] = text[0];
            }
        }
        return map;
    }
}
