namespace AlnoTo.Imaging;

/// <summary>Parameter der generischen JBIG2-Region (ITU-T T.88 § 6.2.5.7).</summary>
public sealed record Jbig2GenericRegionParameters(
  int Width,
  int Height,
  int Template,
  sbyte[] AtX,
  sbyte[] AtY,
  bool Tpgdon)
{
  /// <summary>Normaltemplate mit den Standard-AT-Positionen der Vorlagen 0-3.</summary>
  public static Jbig2GenericRegionParameters Nominal(int width, int height, int template) => template switch
  {
    0 => new(width, height, 0, [3, -3, 2, -2], [-1, -1, -2, -2], false),
    1 => new(width, height, 1, [3], [-1], false),
    2 => new(width, height, 2, [2], [-1], false),
    3 => new(width, height, 3, [2], [-1], false),
    _ => throw new ArgumentOutOfRangeException(nameof(template), template, "JBIG2 generic template must be 0..3."),
  };
}
