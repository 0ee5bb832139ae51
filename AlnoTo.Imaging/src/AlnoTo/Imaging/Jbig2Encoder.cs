namespace AlnoTo.Imaging;

/// <summary>
/// JBIG2-Encoder (ITU-T T.88) für Schwarz/Weiß-Bitmaps.
/// </summary>
/// <remarks>
/// <para>Erzeugt PDF-konforme Einzelseiten-Embedded-Streams aus Page-Information-,
/// Generic-Region- und End-Of-Page-Segmenten. Die Generic Region wird MQ-kodiert oder
/// optional als ITU-T T.6 (MMR) eingebettet; auf Wunsch werden Symbolwörterbuch-Varianten
/// erzeugt und die kleinste Ausgabe gewählt.</para>
/// </remarks>
public static class Jbig2Encoder
{
  /// <summary>Komprimiert eine monochrome Bitmap als JBIG2-Embedded-PDF-Segmentstrom.</summary>
  public static byte[] Encode(Jbig2Bitmap bitmap, Jbig2EncodeOptions? options = null)
  {
    ArgumentNullException.ThrowIfNull(bitmap);

    var o = options ?? new Jbig2EncodeOptions();
    // Template selects the fixed context layout and the number of adaptive pixels, so anything
    // outside 0..3 has no meaning.
    if (o.Template is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(options), o.Template, "JBIG2 generic template must be 0..3.");
    if (bitmap.Width <= 0 || bitmap.Height <= 0) throw new ArgumentOutOfRangeException(nameof(bitmap), $"{bitmap.Width}×{bitmap.Height}", "JBIG2 bitmaps must have positive dimensions.");

    // In segment order: page info, generic region containing the whole page, end-of-page.
    // Except when a symbol dictionary/text pipeline is explicitly requested and yields a
    // smaller conformant segment sequence for pattern-rich pages.
    var bytes = new List<byte>();
    // Segment numbers 0, 1 and 2 are sequential, and the region and end-of-page segments are tied
    // to page 1, the page described by segment 0.
    AppendPageInfoSegment(bytes, bitmap.Width, bitmap.Height, 0);
    AppendGenericRegionSegment(bytes, bitmap, o.Template, o.Tpgdon, 1, mmr: o.Mmr);
    // T.88 type 49 is end-of-page and carries no data.
    AppendSegmentHeader(bytes, number: 2, type: 49, data: [], referredTo: [], 1);

    // Symbol mode is an optional additional candidate because the verbose navigation tables
    // can lose to a single generic region on pages that don't have much pattern repetition.
    if (!o.UseSymbolDictionary || o.Mmr) return bytes.ToArray();

    var symbolOutput = Jbig2SymbolPageEncoder.TryEncode(bitmap, o.Template, o.Tpgdon, o.Components);
    // Null from either candidate means it produced nothing usable and simply drops out of the
    // comparison.
    var refinedOutput = o.RefineSimilarSymbols ? Jbig2SymbolPageEncoder.TryEncodeMitVerfeinerung(bitmap, o.Template, o.Tpgdon, o.Components) : null;

    var best = bytes.ToArray();
    // The comparison is strict, so on a tie the plain generic stream wins.
    if (symbolOutput is not null && symbolOutput.Length < best.Length) best = symbolOutput;
    if (refinedOutput is not null && refinedOutput.Length < best.Length) best = refinedOutput;

    return best;
  }

  internal static void AppendPageInfoSegment(List<byte> target, int width, int height, uint number)
  {
    var data = new List<byte>();
    WriteUInt32(data, (uint)width);
    WriteUInt32(data, (uint)height);
    // Both resolutions are 0, meaning unknown.
    WriteUInt32(data, 0); WriteUInt32(data, 0);
    data.Add(0);                                        // page flags: default pixel value = 0
    // Page striping field is 0, so there is no striping and no maximum stripe size.
    WriteUInt16(data, 0);
    AppendSegmentHeader(target, number, type: 48, data, referredTo: [], 1);
  }

  internal static void AppendGenericRegionSegment(List<byte> target, Jbig2Bitmap bitmap, int template, bool tpgdon, uint number, bool mmr = false)
  {
    var data = new List<byte>();
    WriteUInt32(data, (uint)bitmap.Width);
    WriteUInt32(data, (uint)bitmap.Height);
    // Region sits at offset (0, 0), covering the whole page.
    WriteUInt32(data, 0); WriteUInt32(data, 0);
    data.Add(0);                                                       // combination OR

    if (mmr)
    {
      data.Add(1);                                                     // generic-region flags: MMRENCODE
      data.AddRange(Jbig2GenericRegion.EncodeMmr(bitmap));
      AppendSegmentHeader(target, number, type: 39, data, referredTo: [], page: 1);
      return;
    }

    // Nominal always sets Tpgdon to false, so the caller's setting is copied in here.
    var p = Jbig2GenericRegionParameters.Nominal(bitmap.Width, bitmap.Height, template) with { Tpgdon = tpgdon };
    // Bit 0 is MMR, bits 1-2 hold the template and bit 3 is TPGDON.
    data.Add((byte)((template << 1) | (tpgdon ? 8 : 0)));              // region flags: MMR=0, optional TPGDON, template
    // Each adaptive pixel is written as an X byte then a Y byte in two's complement, in the same
    // order BuildTemplate reads them.
    for (var i = 0; i < p.AtX.Length; i++) { data.Add(unchecked((byte)p.AtX[i])); data.Add(unchecked((byte)p.AtY[i])); }
    var encoder = new MqEncoder();
    Jbig2GenericRegion.Encode(encoder, bitmap, p);
    data.AddRange(FinishMqData(encoder));
    AppendSegmentHeader(target, number, type: 39, data, referredTo: [], page: 1);
  }

  /// <summary>
  /// Finishes the MQ coding sequence and appends the marker <c>0xFF 0xAC</c> that terminates
  /// the generic-region data.
  /// </summary>
  internal static byte[] FinishMqData(MqEncoder encoder)
  {
    ArgumentNullException.ThrowIfNull(encoder);
    var finished = encoder.Finish();
    var terminated = new byte[finished.Length + 2];
    finished.CopyTo(terminated, 0);
    terminated[^2] = 0xFF;
    terminated[^1] = 0xAC;
    return terminated;
  }

  internal static void AppendSegmentHeader(List<byte> target, uint number, int type, IReadOnlyList<byte> data, IReadOnlyList<byte> referredTo, byte page = 1)
  {
    WriteUInt32(target, number);
    target.Add(unchecked((byte)(type & 0x3F)));                         // Typ
    // Each referred-to segment number is written as a single byte.
    target.Add(unchecked((byte)((referredTo.Count & 0x7) << 5)));       // Anzahl referenzierter Segmente (Bits 5-7)
    foreach (var r in referredTo) target.Add(r);
    target.Add(page);
    // Data length is big-endian, like every multi-byte field written here.
    WriteUInt32(target, (uint)data.Count);
    target.AddRange(data);
  }

  private static void WriteUInt32(List<byte> target, uint value)
  {
    Span<byte> buffer = stackalloc byte[4];
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
    target.AddRange(buffer);
  }

  private static void WriteUInt16(List<byte> target, ushort value)
  {
    target.Add(unchecked((byte)(value >> 8)));
    target.Add(unchecked((byte)value));
  }
}
