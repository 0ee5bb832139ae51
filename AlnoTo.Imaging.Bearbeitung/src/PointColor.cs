/*
 * Adjusts hue, saturation and brightness of pixels that resemble a color sampled from one pixel,
 * weighting each pixel by how close its HSV values lie to that sample. Sample sets the source
 * color and centers the saturation and luminance bands on it. The static Apply validates the
 * corrections in list order, skips neutral ones, and feeds each result into the next. Hue is
 * measured in sextants, so [0, 6) is one full turn and 1 equals 60 degrees.
 */
namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// One Lightroom-style adaptive point-color correction sampled from a selected pixel.
/// </summary>
/// <remarks>
/// <para>Shift values use a -1..+1 scale. Hue is compared by its wrapped offset from the sampled hue;
/// saturation and luminance bands are bounded by their extremes rather than wrapped.</para>
/// </remarks>
public sealed record PointColor {
   /// <summary>Saturation below which the correction fades out toward neutral pixels.</summary>
   public const double NeutralSaturation = .058;

   /// <summary>Source HSV hue in [0, 6).</summary>
   public double SourceHue { get; init; }

   /// <summary>Source HSV saturation in [0, 1].</summary>
   public double SourceSaturation { get; init; }

   /// <summary>Source HSV value in [0, 1].</summary>
   public double SourceValue { get; init; }

   /// <summary>Hue shift in [-1, 1].</summary>
   public double HueShift { get; init; }

   /// <summary>Signed saturation shift in [-1, 1].</summary>
   public double SaturationShift { get; init; }

   /// <summary>Signed value-luminance shift in [-1, 1].</summary>
   public double LuminanceShift { get; init; }

   /// <summary>Selection breadth in [0, 1]; larger values smoothly admit more adjacent hues.</summary>
   public double Range { get; init; } = .5;

   /// <summary>Spread of hue, saturation and lightness around the source color in [-1, 1].</summary>
   public double Variance { get; init; }

   /// <summary>Independently adjustable hue band.</summary>
   public PointColorRange HueRange { get; init; } = new(0D, 1D / 3D, 2D / 3D, 1D);

   /// <summary>Independently adjustable saturation band.</summary>
   public PointColorRange SaturationRange { get; init; } = PointColorRange.All;

   /// <summary>Independently adjustable value-luminance band.</summary>
   public PointColorRange LuminanceRange { get; init; } = PointColorRange.All;

   /// <summary>Whether no correction axis is active.</summary>
   public bool IsNeutral => HueShift == 0D && SaturationShift == 0D && LuminanceShift == 0D && Variance == 0D;


   /// <summary>Samples a point color from an sRGB color.</summary>
   public static PointColor Sample(byte red, byte green, byte blue) {
      // SourceValue stays on the ByteToLinear scale, while the luminance band is centered on its
      // gamma-encoded form, the same form Apply compares each pixel against.
      var (hue, saturation, value) = RgbToHsv(BasicAdjustments.ByteToLinear(red), BasicAdjustments.ByteToLinear(green), BasicAdjustments.ByteToLinear(blue));
      return new PointColor {
         SourceHue = hue,
         SourceSaturation = saturation,
         SourceValue = value,
         SaturationRange = RangeAround(saturation),
         LuminanceRange = RangeAround(EncodeGamma(value))
      };
   }

   /// <summary>Applies a sequence of independent point colors.</summary>
   public static RgbaImage Apply(RgbaImage image, IReadOnlyList<PointColor> colors) {
      ArgumentNullException.ThrowIfNull(image, nameof(image));
      ArgumentNullException.ThrowIfNull(colors, nameof(colors));

      var result = image;
      foreach (var color in colors) {
         // A null or invalid element throws partway through the loop, so no partially corrected
         // image is returned; a null is reported under the list's parameter name.
         ArgumentNullException.ThrowIfNull(color, nameof(colors));
         color.Validate();
         if (!color.IsNeutral)
            result = color.Apply(result);
      }
      return result;
   }

   /// <summary>Validates every persisted value before processing.</summary>
   public void Validate() {
      // Only hue is upper-exclusive, since a hue of 6 wraps to 0.
      ValidateValue(SourceHue, 0D, 6D, nameof(SourceHue), true);
      ValidateValue(SourceSaturation, 0D, 1D, nameof(SourceSaturation));
      ValidateValue(SourceValue, 0D, 1D, nameof(SourceValue));
      ValidateValue(HueShift, -1D, 1D, nameof(HueShift));
      ValidateValue(SaturationShift, -1D, 1D, nameof(SaturationShift));
      ValidateValue(LuminanceShift, -1D, 1D, nameof(LuminanceShift));
      ValidateValue(Range, 0D, 1D, nameof(Range));
      ValidateValue(Variance, -1D, 1D, nameof(Variance));
      HueRange.ValidateRange(nameof(HueRange));
      SaturationRange.ValidateRange(nameof(SaturationRange));
      LuminanceRange.ValidateRange(nameof(LuminanceRange));
   }

   private RgbaImage Apply(RgbaImage image) {
      // Range widens the hue window exponentially: 0 gives radius 0.36, 0.5 gives 0.72, and 1
      // gives 1.44.
      var radius = .72D * Math.Pow(2D, 2D * (Range - .5D));
      var sourceLightness = EncodeGamma(SourceValue);
      ReadOnlySpan<byte> source = image.Pixels;
      var pixels = new byte[source.Length];

      for (var offset = 0; offset < source.Length; offset += 4) {
         pixels[offset + 3] = source[offset + 3];
         var (hue, sat, val) = RgbToHsv(BasicAdjustments.ByteToLinear(source[offset]), BasicAdjustments.ByteToLinear(source[offset + 1]), BasicAdjustments.ByteToLinear(source[offset + 2]));

         // This is the signed shortest hue distance in [-3, 3). A pixel at 5.5 against a source at
         // 0.5 gives Wrap(8) - 3 = -1.
         var offsetHue = Wrap(hue - SourceHue + 3D) - 3D;
         // Maps the offset onto HueRange around 0.5, with pi/3 converting sextants to radians.
         // With radius 0.72 and the default band, full weight reaches about 14 degrees either
         // side, and the weight falls to zero at about 41 degrees.
         var hueWeight = .5D + offsetHue * Math.PI / 3D / (2D * radius);
         var lightness = EncodeGamma(val);
         // The last factor fades grays: saturation 0.029 halves the weight, and saturation 0
         // removes it.
         double weight = HueRange.Weight(hueWeight) * SaturationRange.Weight(sat) * LuminanceRange.Weight(lightness)
            * Math.Min(1D, sat / NeutralSaturation);
         // Unmatched pixels keep their original bytes exactly.
         if (weight <= 0D) {
            pixels[offset] = source[offset];
            pixels[offset + 1] = source[offset + 1];
            pixels[offset + 2] = source[offset + 2];
            continue;
         }

         // Positive Variance pushes the hue away from the source, and negative pulls it toward the
         // source. A full HueShift of 1 turns the hue by 35/60 sextant, which is 35 degrees,
         // scaled by weight.
         var effectiveHue = hue + weight * (offsetHue * Variance + HueShift * 35D / 60D);
         // At full weight, SaturationShift 1 multiplies saturation by 1.9 and -1 divides it by
         // 1.9; 0 gives a factor of 1.
         var satPower = 1D + .9D * Math.Abs(SaturationShift);
         // Variance scales the distance from the source saturation, so Variance 1 at full weight
         // stretches it by 2^0.79, about 1.73.
         var targetSat = SourceSaturation + (sat - SourceSaturation) * Math.Pow(2D, .79D * Variance * weight);
         targetSat *= Math.Pow(satPower, weight * (SaturationShift >= 0D ? 1D : -1D));
         targetSat = Math.Clamp(targetSat, 0D, 1D);
         // This is the same spread applied to gamma-encoded lightness but weaker: Variance 1 at
         // full weight stretches the distance by 2^0.21, about 1.16.
         var targetBrightness = sourceLightness + (lightness - sourceLightness) * Math.Pow(2D, .21D * Variance * weight);
         var valuePower = LuminanceShift;
         // The shift works in stops on the decoded value. LuminanceShift 1 gives 1.39 - 0.24 =
         // 1.15 stops, about 2.2 times brighter, and -1 darkens by the same amount; the squared
         // term flattens the curve toward the ends.
         var targetValue = DecodeGamma(targetBrightness) * Math.Pow(2D, weight * (valuePower >= 0D ? 1D : -1D) * (1.39D * Math.Abs(valuePower) - .24D * valuePower * valuePower));
         var (r, g, b) = HsvToRgb(effectiveHue, targetSat, targetValue);
         pixels[offset] = BasicAdjustments.LinearToByte(r);
         pixels[offset + 1] = BasicAdjustments.LinearToByte(g);
         pixels[offset + 2] = BasicAdjustments.LinearToByte(b);
      }
      return new RgbaImage(image.Width, image.Height, pixels);
   }

   /// <summary>
   /// Taking the remainder and then adding 6 keeps negatives in range: -1 becomes 5, and 7 becomes
   /// 1.
   /// </summary>
   private static double Wrap(double value) => (value % 6D + 6D) % 6D;

   private static (double Hue, double Saturation, double Value) RgbToHsv(double red, double green, double blue) {
      var max = Math.Max(red, Math.Max(green, blue));
      var min = Math.Min(red, Math.Min(green, blue));
      // Black gets saturation 0 instead of dividing by zero.
      var saturation = max <= 0D ? 0D : (max - min) / max;
      double hue;
      // Grays get hue 0. The red branch wraps because a negative (green - blue) would otherwise
      // give a hue below 0.
      if (max == min)
         hue = 0D;
      else if (max == red)
         hue = Wrap((green - blue) / (max - min));
      else if (max == green)
         hue = (blue - red) / (max - min) + 2D;
      else
         hue = (red - green) / (max - min) + 4D;
      return (hue, saturation, max);
   }

   private static (double Red, double Green, double Blue) HsvToRgb(double hue, double saturation, double value) {
      // Shifted hues can leave [0, 6), so they are wrapped first; sector 5 is handled by the
      // default arm.
      hue = Wrap(hue);
      var sector = (int)Math.Floor(hue);
      var fraction = hue - sector;
      var low = value * (1D - saturation);
      var falling = value * (1D - saturation * fraction);
      var rising = value * (1D - saturation * (1D - fraction));
      return sector switch {
         0 => (value, rising, low),
         1 => (falling, value, low),
         2 => (low, value, rising),
         3 => (low, falling, value),
         4 => (rising, low, value),
         _ => (value, low, falling)
      };
   }

   /// <summary>
   /// This is the sRGB transfer curve with input clamped to [0, 1].
   /// </summary>
   private static double EncodeGamma(double linear) {
      var clamped = Math.Clamp(linear, 0D, 1D);
      return clamped <= .0031308 ? clamped * 12.92 : 1.055 * Math.Pow(clamped, 1D / 2.4) - .055;
   }

   private static double DecodeGamma(double encoded) {
      var clamped = Math.Clamp(encoded, 0D, 1D);
      return clamped <= .04045 ? clamped / 12.92 : Math.Pow((clamped + .055) / 1.055, 2.4);
   }

   /// <summary>
   /// Gives full effect within 0.18 of the center and fades out by 0.73, clipped to [0, 1]. A
   /// center of 0.1 gives (0, 0, 0.28, 0.83), still ordered as ValidateRange requires.
   /// </summary>
   internal static PointColorRange RangeAround(double center)
      => new(Math.Max(0D, center - .73D),
             Math.Max(0D, center - .18D),
             Math.Min(1D, center + .18D),
             Math.Min(1D, center + .73D));

   internal static void ValidateValue(double value, double minimum, double maximum, string name, bool upperExclusive = false) {
      // NaN and infinities fail the IsFinite test before any comparison.
      if (!double.IsFinite(value) || value < minimum || value > maximum || (upperExclusive && value >= maximum))
         throw new ArgumentOutOfRangeException(name, value, $"{name} must be finite and within [{minimum}, {maximum}).");
   }
}
