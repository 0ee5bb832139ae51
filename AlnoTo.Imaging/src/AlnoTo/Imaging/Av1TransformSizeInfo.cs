namespace AlnoTo.Imaging;

/// <summary>
///     Breite, Höhe und abgeleitete Klassen der AV1-Transformationsgrößen.
/// </summary>
internal static class Av1TransformSizeInfo
{
  /// <summary>Breite einer Transformationsgröße in Pixeln.</summary>
  internal static Int32 Width(Av1TransformSize size) => Av1InverseTransform.Width(size);

  /// <summary>Höhe einer Transformationsgröße in Pixeln.</summary>
  internal static Int32 Height(Av1TransformSize size) => Av1InverseTransform.Height(size);

  /// <summary>Dualer Logarithmus der Breite.</summary>
  internal static Int32 WidthLog2(Av1TransformSize size) => Log2(Width(size));

  /// <summary>Dualer Logarithmus der Höhe.</summary>
  internal static Int32 HeightLog2(Av1TransformSize size) => Log2(Height(size));

  /// <summary>
  ///     Quadratische Größe zur kleineren Seite.
  /// </summary>
  internal static Av1TransformSize Square(Av1TransformSize size) => SquareOfSide(Math.Min(Width(size), Height(size)));

  /// <summary>
  ///     Quadratische Größe zur größeren Seite.
  /// </summary>
  internal static Av1TransformSize SquareUp(Av1TransformSize size) => SquareOfSide(Math.Max(Width(size), Height(size)));

  /// <summary>
  ///     Größenkontext: Mittel aus kleinerer und größerer quadratischer Größe, aufgerundet.
  /// </summary>
  internal static Int32 SizeContext(Av1TransformSize size) => ((Int32)Square(size) + (Int32)SquareUp(size) + 1) >> 1;

  /// <summary>
  ///     Quadratische Transformationsgröße zu einer Seitenlänge.
  /// </summary>
  private static Av1TransformSize SquareOfSide(Int32 side) => (Av1TransformSize)(Log2(side) - 2);

  /// <summary>Ganzzahliger dualer Logarithmus, aufgerundet.</summary>
  private static Int32 Log2(Int32 value)
  {
    // Rounds up: 16 gives 4, 12 gives 4, and 1 or less gives 0. SquareOfSide thus maps side 4 to
    // 0, 8 to 1, up to 64 to 4. SizeContext for 8x32 is (1 + 3 + 1) >> 1 = 2, and a square size
    // yields its own value.
    Int32 result = 0;
    while ((1 << result) < value)
    {
      result++;
    }

    return result;
  }
}
