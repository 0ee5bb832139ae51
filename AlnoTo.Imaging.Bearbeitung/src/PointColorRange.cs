namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Monotonic hue/saturation/value interval with independent outer and inner edges.</summary>
/// <remarks>
/// <para>The range is linear rather than wrapping, so it serves both for hue offsets and for
/// saturation and value.</para>
/// </remarks>
public readonly record struct PointColorRange(double OuterLow, double InnerLow, double InnerHigh, double OuterHigh) {
   /// <summary>Lower fading limit.</summary>
   public double OuterLow { get; init; } = OuterLow;

   /// <summary>Lower full-effect limit.</summary>
   public double InnerLow { get; init; } = InnerLow;

   /// <summary>Upper full-effect limit.</summary>
   public double InnerHigh { get; init; } = InnerHigh;

   /// <summary>Upper fading limit.</summary>
   public double OuterHigh { get; init; } = OuterHigh;

   /// <summary>Unlimited range.</summary>
   public static PointColorRange All { get; } = new(0D, 0D, 1D, 1D);

   /// <summary>
   /// Full weight between the inner limits, zero outside the outer ones, smooth fade between. An
   /// edge whose outer and inner limits are equal never reaches its fade branch, so neither
   /// division sees a zero width.
   /// </summary>
   internal double Weight(double value) {
      if (value < OuterLow || value > OuterHigh)
         return 0D;

      if (value >= InnerLow && value <= InnerHigh)
         return 1D;

      return value < InnerLow
         ? Smooth((value - OuterLow) / (InnerLow - OuterLow))
         : Smooth((OuterHigh - value) / (OuterHigh - InnerHigh));
   }

   internal void ValidateRange(string argument) {
      // Finiteness is checked with the ordering so NaN, which fails every comparison, cannot pass.
      if (!double.IsFinite(OuterLow) || !double.IsFinite(OuterHigh) || !double.IsFinite(InnerLow) || !double.IsFinite(InnerHigh) || OuterLow < 0D || OuterLow > InnerLow || InnerLow > InnerHigh || InnerHigh > OuterHigh || OuterHigh > 1D)
         throw new ArgumentOutOfRangeException(argument, this, $"Ranges must be finite, inside [0, 1], and ordered by {argument}.");
   }

   /// <summary>
   /// Smoothstep 3c² − 2c³ on the clamped input, e.g. .25 gives .15625 and .5 gives .5.
   /// </summary>
   private static double Smooth(double value)
      => value = Math.Clamp(value, 0D, 1D) is var c ? c * c * (3D - 2D * c) : 0D;
}
