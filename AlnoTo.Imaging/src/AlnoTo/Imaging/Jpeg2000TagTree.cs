namespace AlnoTo.Imaging;

/// <summary>
/// Tag-Baum nach T.800, B.10.2: kodiert die Werte eines Blattrasters
/// über die Minima gröberer Ebenen bis zur Wurzel.
/// </summary>
public sealed class Jpeg2000TagTree
{
    private readonly int _width;
    private readonly int _height;
    private readonly int[][] _value;   // Knotenwert (Min über alle Blätter unterhalb)
    private readonly int[][] _low;     // bisher übertragene untere Grenze
    private readonly bool[][] _known;  // dieser Knoten ist bereits vollständig übertragen
    /// <summary>
    /// Only widths are kept because indexing a node needs only the row width.
    /// </summary>
    private readonly int[] _levelWidth;

    private Jpeg2000TagTree(int width, int height, int[][] value, int[][] low, bool[][] known,
                            int[] levelWidth)
    {
        _width = width;
        _height = height;
        _value = value;
        _low = low;
        _known = known;
        _levelWidth = levelWidth;
    }

    /// <summary>
    /// Erstellt den Baum aus den Blattwerten (zeilenweise, width × height) und
    /// berechnet die Minima bis hinauf zur Wurzel.
    /// </summary>
    public static Jpeg2000TagTree Build(int[] leafValues, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(leafValues);
        // A zero dimension would stay 0 under (n + 1) / 2 and never reach 1×1 in the loop below.
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (leafValues.Length != width * height)
            throw new ArgumentException("Blattzahl passt nicht.", nameof(leafValues));

        // Ebenenmaße vom Blattniveau zur Wurzel — jede Ebene halbiert die Maße
        // (aufgerundet).
        var levelWidths = new List<int>();
        var levelHeights = new List<int>();
        int lw = width, lh = height;
        while (true)
        {
            levelWidths.Add(lw);
            levelHeights.Add(lh);
            // Example: 5×3 leaves give levels 5×3, 3×2, 2×1 and 1×1, so four levels in all.
            if (lw == 1 && lh == 1) break;
            lw = (lw + 1) / 2;
            lh = (lh + 1) / 2;
        }

        int levels = levelWidths.Count;
        var value = new int[levels][];
        var low = new int[levels][];
        var known = new bool[levels][];
        for (int l = 0; l < levels; l++)
        {
            int len = levelWidths[l] * levelHeights[l];
            value[l] = new int[len];
            low[l] = new int[len];
            known[l] = new bool[len];
        }

        // Blattebene = Werte selbst; jede Ebene darüber das Minimum des
        // zugehörigen 2×2-Quadrats der Ebene darunter.
        for (int i = 0; i < leafValues.Length; i++) value[0][i] = leafValues[i];
        for (int l = 1; l < levels; l++)
        {
            int w = levelWidths[l], h = levelHeights[l];
            int cw = levelWidths[l - 1], ch = levelHeights[l - 1];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Every parent has at least the child (2x, 2y), so int.MaxValue never
                    // survives.
                    int m = int.MaxValue;
                    for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            int xc = x * 2 + dx, yc = y * 2 + dy;
                            // At odd edges the 2×2 block is partial, and missing children are
                            // skipped.
                            if (xc < cw && yc < ch) m = Math.Min(m, value[l - 1][yc * cw + xc]);
                        }
                    value[l][y * w + x] = m;
                }
        }
        return new Jpeg2000TagTree(width, height, value, low, known, levelWidths.ToArray());
    }

    /// <summary>
    /// Kodiert den Wert des Blatts (x, y) bis zur Schwelle <paramref name="threshold"/>.
    /// Die Bits gehen an <paramref name="writeBit"/> (Paketkopf, B.10.2).
    /// </summary>
    public void EncodeValue(int x, int y, int threshold, Action<int> writeBit)
    {
        ArgumentNullException.ThrowIfNull(writeBit);
        int levels = _levelWidth.Length;
        // `_low` and `_known` persist across calls, so each later call continues where earlier
        // ones stopped. Keep encoder and decoder trees apart.
        int bound = 0;
        for (int level = levels - 1; level >= 0; level--)
        {
            int w = _levelWidth[level];
            // Each level halves both dimensions, so the ancestor of leaf (x, y) at level l is (x
            // >> l, y >> l). Example: leaf (5, 2) at level 2 is node (1, 0).
            int idx = (y >> level) * w + (x >> level);
            // A parent's minimum is a lower bound for its children, so values below it are never
            // signalled again.
            if (_low[level][idx] < bound) _low[level][idx] = bound;

            if (!_known[level][idx])
            {
                // If the value reaches the threshold, coding stops with low = threshold and no
                // terminating 1. The node stays unknown until a higher threshold is used.
                while (_low[level][idx] < threshold && _low[level][idx] < _value[level][idx])
                {
                    writeBit(0);
                    _low[level][idx]++;
                }
                // After the loop, low < threshold implies low == value, so the 1 marks the exact
                // value.
                if (_low[level][idx] < threshold)
                {
                    writeBit(1);
                    _known[level][idx] = true;
                }
            }
            bound = _low[level][idx];
        }
    }

    /// <summary>
    /// Dekodiert einen Blattwert (T.800, B.10.2) bis zur Schwelle <paramref name="threshold"/>.
    /// Die Bits liefert <paramref name="readBit"/> aus dem Paketkopf.
    /// </summary>
    public int DecodeValue(int x, int y, int threshold, Func<int> readBit)
    {
        ArgumentNullException.ThrowIfNull(readBit);
        int levels = _levelWidth.Length;
        int bound = 0;
        for (int level = levels - 1; level >= 0; level--)
        {
            int w = _levelWidth[level];
            int idx = (y >> level) * w + (x >> level);
            if (_low[level][idx] < bound) _low[level][idx] = bound;

            if (!_known[level][idx])
            {
                // This mirrors EncodeValue: each 0 raises the bound, and a 1 fixes it as the node
                // value.
                while (_low[level][idx] < threshold)
                {
                    if (readBit() == 0) _low[level][idx]++;
                    else { _known[level][idx] = true; break; }
                }
            }
            bound = _low[level][idx];
        }
        // For a leaf still unknown, the result is only a lower bound of at least the threshold,
        // not its value.
        return bound;
    }
}
