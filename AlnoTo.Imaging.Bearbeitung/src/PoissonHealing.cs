/*
 * Heals or clones per color channel: covered pixels take the patch plus a smooth correction that
 * matches the target where coverage ends. Blend checks the inputs and skips all work when nothing
 * is covered. ComputeSeamlessPatch builds a sparse Laplacian over the covered pixels with a
 * boundary right-hand side, and SolveCorrection solves it by conjugate gradients. The result is
 * then mixed into the target through the mask.
 */
namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Per-channel Poisson healing and cloning.</summary>
public static class PoissonHealing {
   /// <summary>
   /// Blends a patch through a coverage mask, preserving source edge/grain gradients across the boundary.
   /// Pixels with zero coverage are unchanged.
   /// </summary>
   public static RgbaImage Blend(RgbaImage target, RgbaImage patch, IReadOnlyList<double> coverage) {
      ArgumentNullException.ThrowIfNull(target, nameof(target));
      ArgumentNullException.ThrowIfNull(patch, nameof(patch));
      ArgumentNullException.ThrowIfNull(coverage, nameof(coverage));
      if (patch.Width != target.Width || patch.Height != target.Height)
         throw new ArgumentException("Patch dimensions must match the target.", nameof(patch));
      if (coverage.Count != target.Width * target.Height)
         throw new ArgumentException("Coverage must contain one value per pixel.", nameof(coverage));

      var any = false;
      // The whole test is in the loop header, which stops at the first positive coverage.
      for (var i = 0; i < coverage.Count && !any; any = coverage[i] > 0, i++) {
      }
      // All-zero coverage returns the target instance itself.
      if (!any)
         return target;

      return LocalAdjustment.BlendByMask(target, ComputeSeamlessPatch(target, patch, coverage), coverage);
   }

   internal static RgbaImage ComputeSeamlessPatch(RgbaImage target, RgbaImage sourcePatch, IReadOnlyList<double> coverage) {
      var width = target.Width;
      var height = target.Height;
      ReadOnlySpan<byte> destination = target.Pixels;
      ReadOnlySpan<byte> patchPixels = sourcePatch.Pixels;

      // Pixels with positive coverage are the unknowns of the sparse solve. Neighbours with zero
      // coverage form the Dirichlet boundary: their target-minus-patch difference enters the
      // right-hand side. Partial coverage is applied afterwards when blending by mask.
      var unknownIndex = new int[width * height];
      var unknownCount = 0;
      // Numbers covered pixels consecutively in scan order; uncovered pixels get -1.
      for (var index = 0; index < unknownIndex.Length; index++)
         unknownIndex[index] = coverage[index] > 0D ? unknownCount++ : -1;

      var pixelFromUnknown = new int[unknownCount];
      for (var index = 0; index < unknownIndex.Length; index++)
         if (unknownIndex[index] >= 0)
            pixelFromUnknown[unknownIndex[index]] = index;

      var neighborCount = new double[unknownCount];
      // Each row holds up to four unknown neighbours, packed from slot 0 and padded with -1.
      // neighborCount, the diagonal, counts every in-image neighbour.
      var neighbor = new int[unknownCount * 4];
      Array.Fill(neighbor, -1);
      var rhs = new double[3][];
      for (var channel = 0; channel < 3; channel++)
         rhs[channel] = new double[unknownCount];

      for (var u = 0; u < unknownCount; u++) {
         var index = pixelFromUnknown[u];
         var x = index % width;
         var y = index / width;
         var slot = 0;
         foreach (var (sx, sy) in new (int x, int y)[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) }) {
            if (sx < 0 || sy < 0 || sx >= width || sy >= height)
               continue;

            neighborCount[u]++;
            var sourceIndex = sy * width + sx;
            if (unknownIndex[sourceIndex] >= 0) {
               neighbor[u * 4 + slot++] = unknownIndex[sourceIndex];
               continue;
            }

            // An uncovered neighbour is fixed, so its target-minus-patch difference moves to the
            // right-hand side. For one covered pixel with four uncovered neighbours, the
            // correction is the mean of the four differences.
            for (var channel = 0; channel < 3; channel++)
               rhs[channel][u] += BasicAdjustments.ByteToLinear(destination[sourceIndex * 4 + channel]) - BasicAdjustments.ByteToLinear(patchPixels[sourceIndex * 4 + channel]);
         }
      }

      // Copying the target keeps uncovered pixels and all alpha bytes as they were.
      var result = target.ToRgbaBytes().ToArray();
      for (var channel = 0; channel < 3; channel++) {
         var correction = SolveCorrection(neighborCount, neighbor, rhs[channel]);
         for (var u = 0; u < unknownCount; u++) {
            var outputIndex = pixelFromUnknown[u] * 4 + channel;
            // Adding only a smooth offset keeps the patch's own gradients. With no uncovered
            // neighbours, the right-hand side is zero and the patch is used unchanged.
            result[outputIndex] = BasicAdjustments.LinearToByte(BasicAdjustments.ByteToLinear(patchPixels[outputIndex]) + correction[u]);
         }
      }
      return new RgbaImage(width, height, result);
   }

   /// <summary>
   /// Runs conjugate gradients for (diag - adjacency) x = rhs from x = 0, so the residual and the
   /// first search direction both start as rhs.
   /// </summary>
   private static double[] SolveCorrection(double[] diag, int[] neighbor, double[] rhs) {
      var unknownCount = rhs.Length;
      var state = new double[unknownCount];
      var residual = (double[])rhs.Clone();
      var search = (double[])rhs.Clone();
      var next = new double[unknownCount];
      var rho = Dot(residual, residual);
      // The stop is relative: iteration ends once the squared residual drops below 1e-20 of its
      // start.
      var epsilon2 = 1E-20 * rho;
      if (rho == 0D)
         return state;

      // Allows at most 2n + 50 steps, more than the n that exact arithmetic needs.
      for (var iteration = 2 * unknownCount + 50; iteration-- > 0;) {
         for (var row = 0; row < unknownCount; row++) {
            // Computes the matrix-vector product without storing the matrix: neighbour count times
            // the entry, minus each unknown neighbour's entry.
            var value = diag[row] * search[row];
            for (var slot = 0; slot < 4; slot++) {
               var i = neighbor[row * 4 + slot];
               if (i >= 0)
                  value -= search[i];
            }
            next[row] = value;
         }

         var denominator = Dot(search, next);
         // Non-positive curvature ends the loop before alpha could divide by zero or change sign.
         if (denominator <= 0D)
            break;

         var alpha = rho / denominator;
         for (var index = 0; index < unknownCount; index++) {
            state[index] += alpha * search[index];
            residual[index] -= alpha * next[index];
         }

         var next2 = Dot(residual, residual);
         if (next2 <= epsilon2)
            break;

         var beta = next2 / rho;
         rho = next2;
         for (var index = 0; index < unknownCount; index++)
            search[index] = residual[index] + beta * search[index];
      }

      return state;
   }

   private static double Dot(double[] left, double[] right) {
      var result = 0D;
      for (var index = 0; index < left.Length; index++)
         result += left[index] * right[index];
      return result;
   }
}
