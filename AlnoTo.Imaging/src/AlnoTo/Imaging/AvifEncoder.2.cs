namespace AlnoTo.Imaging;

/// <summary>
///     Verpackt AV1-Datenströme als AVIF-Bild, bei Bedarf mit einer Deckkraftebene.
/// </summary>
public static class AvifEncoder
{
  /// <summary>Kodiert ein Standbild als AVIF.</summary>
  /// <param name="image">Das Bild.</param>
  /// <param name="options">Die Codieroptionen des Farbbildes.</param>
  /// <param name="alphaQIndex">
  ///     Quantisierer der Deckkraftebene, 0 bis 255; bei <c>0</c> wird die Ebene als
  ///     Standbild mit dem Quantisierer 1 kodiert.
  /// </param>
  /// <returns>Die fertige Datei.</returns>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="alphaQIndex"/> außerhalb von 0 bis 255.</exception>
  public static byte[] Encode(RgbaImage image, Av1EncodeOptions options = null, int alphaQIndex = 0)
  {
    ArgumentNullException.ThrowIfNull(image);
    if (alphaQIndex < 0 || alphaQIndex > 255)
    {
      throw new ArgumentOutOfRangeException(nameof(alphaQIndex), alphaQIndex, "0 bis 255.");
    }

    // Options may be null here and are passed to the colour encoder unchanged.
    HeifWriteItem color = AvifEncoder.AlsItem(Av1Encoder.Encode(image, options));
    // Null means every alpha is 255, which includes an image with no pixels; then only the colour
    // item is written.
    RgbaImage alpha = AvifEncoder.Deckkraft(image);
    if (alpha is null)
    {
      return HeifWriter.WriteCollection(new List<HeifWriteItem> { color });
    }

    // The mask is always monochrome and full range. Its quantiser is never below 1, and an
    // alphaQIndex of 0 selects the lossless path instead.
    Av1EncodeResult alphaStream = Av1Encoder.Encode(
      alpha,
      new Av1EncodeOptions(
        Math.Max(1, alphaQIndex),
        Av1ChromaFormat.Monochrome,
        Lossless: alphaQIndex is 0,
        LoopFilters: true));

    return HeifWriter.WriteWithAlpha(color, AvifEncoder.AlsItem(alphaStream));
  }

  /// <summary>
  ///     Kodiert ein 16-Bit-Standbild als AVIF. Ohne Optionen wird ein 10-Bit-Strom erzeugt;
  ///     die Deckkraftebene erhält die Farbtiefe des Farbbildes.
  /// </summary>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="alphaQIndex"/> außerhalb von 0 bis 255.</exception>
  public static byte[] Encode(Rgba64Image image, Av1EncodeOptions options = null, int alphaQIndex = 0)
  {
    ArgumentNullException.ThrowIfNull(image);
    if (alphaQIndex < 0 || alphaQIndex > 255)
    {
      throw new ArgumentOutOfRangeException(nameof(alphaQIndex), alphaQIndex, "0 bis 255.");
    }

    // Must come before the alpha stream, which reads options.BitDepth.
    options ??= new Av1EncodeOptions(
      96,
      Av1ChromaFormat.Yuv420,
      Lossless: false,
      LoopFilters: true,
      BitDepth: Av1BitDepth.Ten);

    HeifWriteItem color = AvifEncoder.AlsItem(Av1Encoder.Encode(image, options));
    ReadOnlySpan<ushort> samples = image.Samples;
    var alphaSamples = new ushort[samples.Length];
    // Despite its name, this turns true as soon as any alpha is below 65535, and only then is a
    // mask coded; an image with no samples stays colour only.
    Boolean opaque = false;
    for (Int32 offset = 0; offset < samples.Length; offset += 4)
    {
      ushort a = samples[offset + 3];
      opaque |= a != ushort.MaxValue;
      alphaSamples[offset] = a;
      alphaSamples[offset + 1] = a;
      alphaSamples[offset + 2] = a;
      alphaSamples[offset + 3] = ushort.MaxValue;
    }

    if (!opaque)
    {
      return HeifWriter.WriteCollection(new List<HeifWriteItem> { color });
    }

    Av1EncodeResult alphaStream = Av1Encoder.Encode(
      new Rgba64Image(image.Width, image.Height, alphaSamples),
      new Av1EncodeOptions(
        Math.Max(1, alphaQIndex),
        Av1ChromaFormat.Monochrome,
        Lossless: alphaQIndex is 0,
        LoopFilters: true,
        // Die Maske trägt die Farbtiefe des Farbbildes.
        options.BitDepth));

    return HeifWriter.WriteWithAlpha(color, AvifEncoder.AlsItem(alphaStream));
  }

  /// <summary>
  ///     Macht aus einem AV1-Kodierergebnis ein HEIF-Element mit Farbtiefe, Kanalzahl und
  ///     Matrixkoeffizienten.
  /// </summary>
  /// <param name="ergebnis">Datenstrom und Bildangaben.</param>
  /// <exception cref="ArgumentNullException"><paramref name="ergebnis"/> ist <see langword="null"/>.</exception>
  public static HeifWriteItem AlsItem(Av1EncodeResult ergebnis)
  {
    ArgumentNullException.ThrowIfNull(ergebnis);

    // A monochrome stream is written as one channel, every other chroma format as three.
    return new HeifWriteItem(ergebnis.Configuration, ergebnis.Bitstream, ergebnis.Width, ergebnis.Height)
    {
      Codec = HeifCodec.Av1,
      BitDepth = ergebnis.BitDepth,
      Channels = ergebnis.ChromaFormat is Av1ChromaFormat.Monochrome ? 1 : 3,
      MatrixCoefficients = ergebnis.MatrixCoefficients,
    };
  }

  /// <summary>
  ///     Leitet die Deckkraftebene aus dem Alpha-Kanal ab: <c>null</c>, wenn das Bild
  ///     vollständig undurchsichtig ist.
  /// </summary>
  private static RgbaImage Deckkraft(RgbaImage bild)
  {
    // Same layout as the 16-bit path: alpha copied into R, G and B, and the mask's own alpha set
    // to 255.
    byte[] pixels = bild.ToRgbaBytes();
    var opaque = true;
    var gray = new byte[pixels.Length];
    for (var index = 0; index < pixels.Length; index += 4)
    {
      byte alpha = pixels[index + 3];
      opaque &= alpha == byte.MaxValue;
      gray[index] = alpha;
      gray[index + 1] = alpha;
      gray[index + 2] = alpha;
      gray[index + 3] = byte.MaxValue;
    }

    return opaque ? null : new RgbaImage(bild.Width, bild.Height, gray);
  }
}
