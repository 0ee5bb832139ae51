namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Luminance mask selecting a tonal interval with independently widened edges.</summary>
public sealed record LuminanceRangeMask : PhotoMask {
   /// <summary>Creates a validated, ordered luminance range.</summary>
   public LuminanceRangeMask(double lowerEdge, double lowerFull, double upperFull, double upperEdge) {
      // Edges are validated before assignment, so no instance holds unordered edges.
      ColorSpace.RangeValidation.ValidateEdges(lowerEdge, lowerFull, upperFull, upperEdge);
      LowerEdge = lowerEdge; LowerFull = lowerFull; UpperFull = upperFull; UpperEdge = upperEdge;
   }

   /// <summary>Lower edge of the tonal interval whose lower fade begins.</summary>
   public double LowerEdge { get; }
   /// <summary>Upper bound of the lower fade and lower bound of the full band.</summary>
   public double LowerFull { get; }
   /// <summary>Upper bound of the full band and lower bound of the upper fade.</summary>
   public double UpperFull { get; }
   /// <summary>Upper edge of the tonal interval whose upper fade ends.</summary>
   public double UpperEdge { get; }
   /// <summary>Lightroom adjustment names and values.</summary>
   public System.Collections.Generic.IReadOnlyDictionary<string, string> LightroomFields { get; init; }

   /// <summary>
   /// This mask never computes coverage from a luminance and bounds; that always throws.
   /// </summary>
   private protected override double ComputeCoverage(double luminance, double left, double right) => throw new System.InvalidOperationException(Localization.ExceptionMessages.Hl());
   /// <summary>
   /// Reads the first of three Lab values per pixel as lightness on 0..100, scaled to 0..1 before
   /// the four-edge falloff.
   /// </summary>
   private protected override double SampleCoverage(ColorSpace.LabImage bitmapData, int x, int y)
      => ColorSpace.RangeValidation.ComputeFalloff(bitmapData.GetLabValues(Localization.ExceptionMessages.HM())[(y * bitmapData.Width() + x) * 3] / 100D, LowerEdge, LowerFull, UpperFull, UpperEdge);
}
