/*
 * Converts between monochrome bitmaps and generic-region data, either MQ-coded with a
 * pixel-context model or as T.6/MMR via the fax codec. The MQ paths build a context mask with
 * BuildTemplate, then walk pixels in raster order, packing the already-known neighbours into a
 * context index for a shared adaptive stats array. Encode and Decode must agree on the template
 * point order, the stats size and the typical-row signalling, or the decoder rebuilds different
 * pixels. DecodeBitmap and EncodeBitmap take a caller-owned mask and stats array, so one adaptive
 * state can span several bitmaps.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// MQ-kodierte JBIG2 Generic Region (T.88 § 6.2.5.7) mit optionaler typical prediction.
/// Die Kontextbildung und Zeiger-Reihenfolge folgen T.88 und pdf.js; der Codec kann dieselbe
/// Rekonstruktion verlustfrei schreiben und lesen.
/// </summary>
public static class Jbig2GenericRegion
{
  /// <summary>
  /// Einschränkung: pro Segment ein Template und ein TPGDON-Setting. Decoder und Encoder
  /// teilen dieselbe Kontextbildung.
  /// </summary>
  public static Jbig2Bitmap Decode(MqDecoder decoder, Jbig2GenericRegionParameters p)
  {
    ArgumentNullException.ThrowIfNull(decoder);
    ArgumentNullException.ThrowIfNull(p);

    var tpl = Tpl(p);
    // One slot per possible context: 16 points for template 0 give 65536 slots; 10 points for
    // templates 2 and 3 give 1024. The typical-row context shares this array and fits inside it
    // for each template.
    var stats = new int[1 << tpl.Length];
    var bitmap = new Jbig2Bitmap(p.Width, p.Height);
    int tpgdCx = TypicalContext(p.Template);
    // The coded bit marks a change in the typical-row state, not the state itself, so decoding
    // starts from "not typical".
    bool ltp = false;

    for (var y = 0; y < p.Height; y++)
    {
      // Once decoder.LiestNurNochErfundeneDaten is set, decoding stops with an exception instead
      // of filling the remaining rows.
      if (decoder.LiestNurNochErfundeneDaten)
        throw new System.IO.InvalidDataException($"JBIG2-Generic-Region: Bitstream erschöpft bei Zeile {y} von {p.Height}.");
      if (p.Tpgdon)
      {
        // Mirrors the encoder's row ^ previous: typical flags F,T,T,F are sent as 0,1,0,1.
        ltp ^= decoder.Decode(stats, tpgdCx) == 1;
        if (ltp)
        {
          // T.88 § 6.2.5.7 (3a): copy row y-1; rows outside the page read as white.
          for (var x = 0; x < p.Width; x++) bitmap.Set(x, y, bitmap.Get(x, y - 1));
          // A typical row codes no pixels, so the encoder must skip the same rows or the streams
          // fall out of step.
          continue;
        }
      }

      for (var x = 0; x < p.Width; x++)
      {
        int cx = 0;
        // The first template point lands in the highest bit; with template 2, if only the last
        // point (2,-1) is black, cx is 1.
        foreach (var (dx, dy) in tpl) cx = (cx << 1) | bitmap.Get(x + dx, y + dy);
        bitmap.Set(x, y, decoder.Decode(stats, cx));
      }
    }

    return bitmap;
  }

  /// <summary>Dekodiert die T.6-Variante (MMR), wie sie im PDF-Stream liegt.</summary>
  public static Jbig2Bitmap DecodeMmr(ReadOnlySpan<byte> data, int width, int height)
  {
    ArgumentOutOfRangeException.ThrowIfNegative(width);
    ArgumentOutOfRangeException.ThrowIfNegative(height);
    // Rows are packed MSB-first and padded to whole bytes, so width 10 gives a stride of 2.
    var stride = (width + 7) / 8;
    var options = new CcittFaxOptions(K: -1, Columns: width, Rows: height, EndOfBlock: true, EncodedByteAlign: false);
    var decoded = CcittFaxDecoder.DecodeGroup4(data, options, (long)height * stride + 16);
    var bitmap = new Jbig2Bitmap(width, height);
    for (var y = 0; y < height; y++)
    {
      var row = y * stride;
      for (var x = 0; x < width; x++)
      {
        var index = row + (x >> 3);
        // If the decoded data ends early, the rest of the row stays white.
        if (index >= decoded.Length) break;
        bitmap.Set(x, y, (decoded[index] >> (7 - (x & 7))) & 1);
      }
    }
    return bitmap;
  }

  /// <summary>Encodes a bitmap as T.6/MMR generic-region data.</summary>
  public static byte[] EncodeMmr(Jbig2Bitmap bitmap)
  {
    ArgumentNullException.ThrowIfNull(bitmap);
    // Row-major flags, true where the pixel value is 1.
    var pixels = new bool[bitmap.Width * bitmap.Height];
    var i = 0;
    for (var y = 0; y < bitmap.Height; y++)
      for (var x = 0; x < bitmap.Width; x++) pixels[i++] = bitmap.Get(x, y) != 0;
    return CcittFaxEncoder.EncodeGroup4(bitmap.Width, bitmap.Height, pixels);
  }

  /// <summary>
  /// Feste Kontextpixel pro Generic-Template (pdf.js <c>CodingTemplates</c>), ohne die
  /// Adaptive-Template-Pixel.
  /// </summary>
  private static readonly (sbyte X, sbyte Y)[][] CodingTemplates =
  [
    [(-1, -2), (0, -2), (1, -2), (-2, -1), (-1, -1), (0, -1), (1, -1), (2, -1),
     (-4, 0), (-3, 0), (-2, 0), (-1, 0)],
    [(-1, -2), (0, -2), (1, -2), (2, -2), (-2, -1), (-1, -1), (0, -1), (1, -1),
     (2, -1), (-3, 0), (-2, 0), (-1, 0)],
    [(-1, -2), (0, -2), (1, -2), (-2, -1), (-1, -1), (0, -1), (1, -1), (-2, 0), (-1, 0)],
    [(-3, -1), (-2, -1), (-1, -1), (0, -1), (1, -1), (-4, 0), (-3, 0), (-2, 0), (-1, 0)],
  ];

  private static (int X, int Y)[] Tpl(Jbig2GenericRegionParameters p)
  {
    return BuildTemplate(p.Template, p.AtX, p.AtY);
  }

  private static int TypicalContext(int template) => template switch
  {
    0 => 0x9B25, // Vorlage 0, TPGDON-Kontext
    1 => 0x0795, // Vorlage 1, TPGDON-Kontext
    2 => 0x00E5, // Vorlage 2, TPGDON-Kontext
    _ => 0x0195, // Vorlage 3, TPGDON-Kontext
  };

  private static bool IsTypicalRow(Jbig2Bitmap bitmap, int y, int width)
  {
    // Row 0 is never reported as typical here, so the encoder always codes its pixels.
    if (y == 0) return false;
    for (var x = 0; x < width; x++)
      if (bitmap.Get(x, y) != bitmap.Get(x, y - 1)) return false;
    return true;
  }

  /// <summary>Baut die Kontextmaske: Standardtemplate plus Adaptive-Template-Pixel.</summary>
  internal static (int X, int Y)[] BuildTemplate(int template, sbyte[] atX, sbyte[] atY)
  {
    if (template is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(template), template, "JBIG2 generic template must be 0..3.");
    // Template 0 has four adaptive pixels and the others have one, matching Nominal's arrays.
    var atCount = template == 0 ? 4 : 1;
    if (atX.Length != atCount || atY.Length != atCount)
      throw new ArgumentException($"JBIG2 generic template {template} requires {atCount} adaptive-template pixel(s).", "AtX/AtY");

    var fixedTemplate = CodingTemplates[template];
    var points = new (int X, int Y)[fixedTemplate.Length + atCount];
    var index = 0;
    // Fixed points come before the adaptive ones, which fixes their bit positions in the context
    // index.
    foreach (var (x, y) in fixedTemplate) points[index++] = (x, y);
    for (var i = 0; i < atCount; i++) points[index++] = (atX[i], atY[i]);
    return points;
  }

  /// <summary>
  /// Has no typical-row prediction; the caller supplies the mask and stats, and reusing one stats
  /// array carries its adaptive state over into this bitmap.
  /// </summary>
  internal static Jbig2Bitmap DecodeBitmap(MqDecoder decoder, int width, int height, (int X, int Y)[] tpl, int[] stats)
  {
    var bitmap = new Jbig2Bitmap(width, height);
    for (var y = 0; y < height; y++)
    {
      if (decoder.LiestNurNochErfundeneDaten)
        throw new System.IO.InvalidDataException($"JBIG2-Generic-Region: Bitstream erschöpft bei Zeile {y} von {height}.");
      for (var x = 0; x < width; x++)
      {
        int cx = 0;
        foreach (var (dx, dy) in tpl) cx = cx << 1 | bitmap.Get(x + dx, y + dy);
        bitmap.Set(x, y, decoder.Decode(stats, cx));
      }
    }
    return bitmap;
  }

  /// <summary>
  /// Writes every pixel, with no typical-row prediction, and is the counterpart of DecodeBitmap
  /// when both use the same mask and an identical stats array.
  /// </summary>
  internal static void EncodeBitmap(MqEncoder encoder, Jbig2Bitmap bitmap, (int X, int Y)[] tpl, int[] stats)
  {
    for (var y = 0; y < bitmap.Height; y++)
    {
      for (var x = 0; x < bitmap.Width; x++)
      {
        int cx = 0;
        foreach (var (dx, dy) in tpl) cx = cx << 1 | bitmap.Get(x + dx, y + dy);
        encoder.Encode(stats, cx, bitmap.Get(x, y));
      }
    }
  }

  /// <summary>T.88 § 6.2.5.7: ohne TPGDON kodiert der Encoder alle Pixel explizit.</summary>
  public static void Encode(MqEncoder encoder, Jbig2Bitmap bitmap, Jbig2GenericRegionParameters p)
  {
    ArgumentNullException.ThrowIfNull(encoder);
    ArgumentNullException.ThrowIfNull(bitmap);
    ArgumentNullException.ThrowIfNull(p);

    var tpl = Tpl(p);
    var stats = new int[1 << tpl.Length];
    var tpgdCx = TypicalContext(p.Template);
    bool previous = false;

    for (var y = 0; y < p.Height; y++)
    {
      if (p.Tpgdon)
      {
        // Compares the row with the one above; the bit sent is whether this result differs from
        // the previous row's.
        var row = IsTypicalRow(bitmap, y, p.Width);
        encoder.Encode(stats, tpgdCx, row ^ previous ? 1 : 0);
        previous = row;
        if (row) continue;
      }

      for (var x = 0; x < p.Width; x++)
      {
        int cx = 0;
        foreach (var (dx, dy) in tpl) cx = (cx << 1) | bitmap.Get(x + dx, y + dy);
        encoder.Encode(stats, cx, bitmap.Get(x, y));
      }
    }
  }
}
