/*
 * Repairs a region by pasting a patch and solving for a smooth linear-light correction. Blend
 * checks sizes and coverage, returns the target when nothing is covered, and otherwise blends in
 * Heal's result by coverage. Heal numbers the covered pixels and builds a sparse Laplace system
 * for each colour channel, taking target minus patch at uncovered neighbours as boundary values.
 * Solve finds the correction by conjugate gradients, so the patch keeps its gradients while its
 * edges meet the target.
 */
namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Berechnet Gradientenerhalt im linearen Licht und blendet das Ergebnis über die Deckung ein.</summary>
public static class PoissonHealing
{
    const double Tolerance = 1e-10;

    public static RgbaImage Blend(RgbaImage target, RgbaImage patch, IReadOnlyList<double> coverage)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(patch);
        ArgumentNullException.ThrowIfNull(coverage);
        if (patch.Width != target.Width || patch.Height != target.Height)
            throw new ArgumentException("Der Flicken muss so gross sein wie das Ziel.", nameof(patch));
        if (coverage.Count != target.Width * target.Height)
            throw new ArgumentException("Die Deckung braucht genau einen Wert je Bildpunkt.", nameof(coverage));
        var covered = false;
        // The loop stops at the first positive coverage value.
        for (var index = 0; index < coverage.Count && !(covered = coverage[index] > 0); index++) { }
        if (!covered)
            return target;
        return LocalAdjustment.Blend(target, Heal(target, patch, coverage), coverage);
    }

    internal static RgbaImage Heal(RgbaImage target, RgbaImage patch, IReadOnlyList<double> coverage)
    {
        var width = target.Width;
        var height = target.Height;
        var source = target.Pixels;
        var transferred = patch.Pixels;
        var map = new int[width * height];
        var masked = 0;
        // Covered pixels get compact indices in scan order, and all other pixels get −1; the
        // pixels array is the inverse map.
        for (var i = 0; i < map.Length; i++)
            map[i] = coverage[i] > 0 ? masked++ : -1;
        var pixels = new int[masked];
        for (var i = 0; i < map.Length; i++)
            if (map[i] >= 0) pixels[map[i]] = i;
        var degree = new double[masked];
        var neighbours = new int[masked * 4];
        Array.Fill(neighbours, -1);
        var rhs = new double[3][];
        for (var channel = 0; channel < 3; channel++)
            rhs[channel] = new double[masked];

        for (var n = 0; n < masked; n++)
        {
            var pixel = pixels[n];
            var x = pixel % width;
            var y = pixel / width;
            var count = 0;
            foreach (var next in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
            {
                var nx = next.Item1;
                var ny = next.Item2;
                if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                    continue;
                // Degree counts every in-image neighbour, covered or not, so uncovered ones act as
                // fixed boundary values; neighbours outside the image are left out entirely.
                degree[n]++;
                var q = ny * width + nx;
                // A covered neighbour becomes a matrix entry, while an uncovered one adds target
                // minus patch to the right-hand side. With full coverage the right-hand side is
                // zero, so the patch is copied unchanged.
                if (map[q] >= 0)
                    neighbours[n * 4 + count++] = map[q];
                else
                    for (var channel = 0; channel < 3; channel++)
                        rhs[channel][n] += BasicAdjustments.ByteToLinear(source[q * 4 + channel]) -
                                           BasicAdjustments.ByteToLinear(transferred[q * 4 + channel]);
            }
        }

        // Starting from the target's bytes keeps alpha and every uncovered pixel; only the RGB of
        // covered pixels is replaced by patch plus correction.
        var output = target.ToRgbaBytes().ToArray();
        for (var channel = 0; channel < 3; channel++)
        {
            var solved = Solve(degree, neighbours, rhs[channel]);
            for (var n = 0; n < masked; n++)
            {
                var output_index = pixels[n] * 4 + channel;
                output[output_index] = BasicAdjustments.LinearToByte(
                    BasicAdjustments.ByteToLinear(transferred[output_index]) + solved[n]);
            }
        }

        return new RgbaImage(width, height, output);
    }

    /// <summary>
    /// Runs conjugate gradients on diag(degree) minus the covered adjacency, starting from zero; a
    /// zero right-hand side returns zeros at once.
    /// </summary>
    static double[] Solve(double[] degree, int[] neighbours, double[] b)
    {
        var n = b.Length;
        var x = new double[n];
        var r = (double[])b.Clone();
        var direction = (double[])b.Clone();
        var product = new double[n];
        var rr = Dot(r, r);
        // The solver stops once the residual norm falls to 1e-10 of its starting value, when
        // curvature is no longer positive, or after 2n + 50 steps, which is 250 steps for 100
        // pixels.
        var tiny = Tolerance * Tolerance * rr;
        if (rr == 0) return x;
        var limit = 2 * n + 50;
        for (var iteration = 0; iteration < limit; iteration++)
        {
            for (var i = 0; i < n; i++)
            {
                var sum = degree[i] * direction[i];
                for (var j = 0; j < 4; j++)
                {
                    var neighbour = neighbours[i * 4 + j];
                    if (neighbour >= 0)
                        sum -= direction[neighbour];
                }
                product[i] = sum;
            }
            var curvature = Dot(direction, product);
            if (curvature <= 0) break;
            var alpha = rr / curvature;
            for (var i = 0; i < n; i++)
            {
                x[i] += alpha * direction[i];
                r[i] -= alpha * product[i];
            }
            var nextRr = Dot(r, r);
            if (nextRr <= tiny) break;
            var beta = nextRr / rr;
            rr = nextRr;
            for (var i = 0; i < n; i++)
                direction[i] = r[i] + beta * direction[i];
        }
        return x;
    }

    static double Dot(double[] a, double[] b)
    {
        var sum = 0.0;
        for (var i = 0; i < a.Length; i++)
            sum += a[i] * b[i];
        return sum;
    }
}
