namespace AlnoTo.Imaging;

/// <summary>
/// The code-block coder of JPEG 2000 (ITU-T T.800 Annex D) in its default mode: bit planes from the
/// most significant down, each coded in the significance propagation, magnitude refinement and
/// cleanup passes (the first plane in the cleanup pass only), stripes of four rows, one MQ codeword
/// terminated at the end. Coefficients are signed integers in row order.
/// </summary>
internal static class Jpeg2000Ebcot
{
    // Context numbers: 0..8 zero coding, 9..13 sign coding, 14..16 magnitude refinement, 17 run length, 18 uniform.
    private const int ContextRunLength = 17;
    private const int ContextUniform = 18;
    private const int ContextCount = 19;

    /// <summary>Codes all bit planes, or only the first <paramref name="maxPasses"/> passes; returns the data and the number of coded planes.</summary>
    public static (byte[] Data, int Planes) Encode(int[] coefficients, int width, int height, Jpeg2000Subband orientation, int maxPasses)
    {
        var coder = new Coder(width, height, orientation);
        int planes = PlaneCount(coefficients);
        if (planes == 0 || maxPasses <= 0)
            return ([], planes);
        var encoder = new MqEncoder();
        coder.Run(planes, Math.Min(maxPasses, 3 * planes - 2), (context, bit) => { encoder.Encode(coder.Contexts, context, bit); return bit; }, coefficients, null);
        return (encoder.Finish(), planes);
    }

    /// <summary>Codes all passes and records after each one the coded length and the remaining squared error.</summary>
    public static (byte[] Data, int Planes, IReadOnlyList<Jpeg2000TruncationPoint> Points) EncodeWithPasses(
        int[] coefficients, int width, int height, Jpeg2000Subband orientation)
    {
        var coder = new Coder(width, height, orientation);
        int planes = PlaneCount(coefficients);
        if (planes == 0)
            return ([], 0, []);
        var encoder = new MqEncoder();
        var points = new List<Jpeg2000TruncationPoint>();
        coder.Run(planes, 3 * planes - 2, (context, bit) => { encoder.Encode(coder.Contexts, context, bit); return bit; }, coefficients,
            passes => points.Add(new Jpeg2000TruncationPoint(passes, encoder.Snapshot().Finish().Length, coder.Distortion(coefficients))));
        return (encoder.Finish(), planes, points);
    }

    /// <summary>Decodes the first <paramref name="passes"/> passes of a code-block whose magnitudes have <paramref name="planes"/> bit planes.</summary>
    public static int[] Decode(byte[] data, int width, int height, int planes, Jpeg2000Subband orientation, int passes)
    {
        var coder = new Coder(width, height, orientation);
        var result = new int[width * height];
        if (planes <= 0 || passes <= 0)
            return result;
        var decoder = new MqDecoder(data);
        coder.Run(planes, Math.Min(passes, 3 * planes - 2), (context, _) => decoder.Decode(coder.Contexts, context), null, null);
        coder.CopyValues(result);
        return result;
    }

    private static int PlaneCount(int[] coefficients)
    {
        int max = 0;
        foreach (int c in coefficients) max = Math.Max(max, Math.Abs(c));
        int planes = 0;
        while (max >> planes != 0) planes++;
        return planes;
    }

    /// <summary>
    /// The pass logic shared by encoder and decoder. A coding step is a function that codes (or
    /// decodes) one decision in a context and returns the decision.
    /// </summary>
    private sealed class Coder
    {
        private readonly int _width;
        private readonly int _height;
        private readonly int _stride;
        private readonly Jpeg2000Subband _orientation;
        private readonly bool[] _significant;
        private readonly bool[] _negative;
        private readonly bool[] _visited;
        private readonly bool[] _refined;
        private readonly int[] _magnitude;

        public readonly int[] Contexts = new int[ContextCount];

        public Coder(int width, int height, Jpeg2000Subband orientation)
        {
            _width = width;
            _height = height;
            _stride = width + 2;
            _orientation = orientation;
            int size = (width + 2) * (height + 2);
            _significant = new bool[size];
            _negative = new bool[size];
            _visited = new bool[size];
            _refined = new bool[size];
            _magnitude = new int[size];
            // Initial states (T.800 Table D.7): all contexts at state 0 except zero coding
            // context 0 (state 4), run length (state 3) and uniform (state 46); value = 2*state + MPS.
            Contexts[0] = 2 * 4;
            Contexts[ContextRunLength] = 2 * 3;
            Contexts[ContextUniform] = 2 * 46;
        }

        private int At(int x, int y) => (y + 1) * _stride + x + 1;

        /// <summary>
        /// Runs the passes from the top plane down. With <paramref name="source"/> the decisions come
        /// from the coefficients (encoding); without it they come from the coding step (decoding).
        /// </summary>
        public void Run(int planes, int passes, Func<int, int, int> code, int[]? source, Action<int>? afterPass)
        {
            int done = 0;
            for (int plane = planes - 1; plane >= 0 && done < passes; plane--)
            {
                Array.Clear(_visited);
                if (plane != planes - 1)
                {
                    SignificancePass(plane, code, source);
                    afterPass?.Invoke(++done);
                    if (done >= passes) break;
                    RefinementPass(plane, code, source);
                    afterPass?.Invoke(++done);
                    if (done >= passes) break;
                }

                CleanupPass(plane, code, source);
                afterPass?.Invoke(++done);
            }
        }

        private int Bit(int[]? source, int x, int y, int plane) => (Math.Abs(source![y * _width + x]) >> plane) & 1;

        private void SignificancePass(int plane, Func<int, int, int> code, int[]? source)
        {
            for (int y0 = 0; y0 < _height; y0 += 4)
                for (int x = 0; x < _width; x++)
                    for (int y = y0; y < Math.Min(y0 + 4, _height); y++)
                    {
                        int i = At(x, y);
                        if (_significant[i]) continue;
                        int context = ZeroContext(i);
                        if (context == 0) continue;
                        _visited[i] = true;
                        int bit = code(context, source is null ? 0 : Bit(source, x, y, plane));
                        if (bit != 0)
                            BecomeSignificant(i, x, y, plane, code, source);
                    }
        }

        private void RefinementPass(int plane, Func<int, int, int> code, int[]? source)
        {
            for (int y0 = 0; y0 < _height; y0 += 4)
                for (int x = 0; x < _width; x++)
                    for (int y = y0; y < Math.Min(y0 + 4, _height); y++)
                    {
                        int i = At(x, y);
                        if (!_significant[i] || _visited[i]) continue;
                        int context = _refined[i] ? 16 : (HasSignificantNeighbour(i) ? 15 : 14);
                        int bit = code(context, source is null ? 0 : Bit(source, x, y, plane));
                        _magnitude[i] |= bit << plane;
                        _refined[i] = true;
                    }
        }

        private void CleanupPass(int plane, Func<int, int, int> code, int[]? source)
        {
            for (int y0 = 0; y0 < _height; y0 += 4)
                for (int x = 0; x < _width; x++)
                {
                    int y = y0;
                    int end = Math.Min(y0 + 4, _height);
                    if (end - y0 == 4 && RunLengthPossible(x, y0))
                    {
                        int first = 4;
                        if (source is not null)
                            for (int k = 0; k < 4; k++)
                                if (Bit(source, x, y0 + k, plane) != 0) { first = k; break; }
                        if (code(ContextRunLength, first < 4 ? 1 : 0) == 0)
                            continue;
                        int high = code(ContextUniform, (first >> 1) & 1);
                        int low = code(ContextUniform, first & 1);
                        first = (high << 1) | low;
                        y = y0 + first;
                        BecomeSignificant(At(x, y), x, y, plane, code, source);
                        y++;
                    }

                    for (; y < end; y++)
                    {
                        int i = At(x, y);
                        if (_significant[i] || _visited[i]) continue;
                        int bit = code(ZeroContext(i), source is null ? 0 : Bit(source, x, y, plane));
                        if (bit != 0)
                            BecomeSignificant(i, x, y, plane, code, source);
                    }
                }
        }

        private bool RunLengthPossible(int x, int y0)
        {
            for (int k = 0; k < 4; k++)
            {
                int i = At(x, y0 + k);
                if (_significant[i] || _visited[i] || HasSignificantNeighbour(i)) return false;
            }

            return true;
        }

        private void BecomeSignificant(int i, int x, int y, int plane, Func<int, int, int> code, int[]? source)
        {
            var (context, flip) = SignContext(i);
            int sign = source is null ? 0 : (source[y * _width + x] < 0 ? 1 : 0);
            int decided = code(context, sign ^ flip) ^ flip;
            _negative[i] = decided != 0;
            _significant[i] = true;
            _magnitude[i] = 1 << plane;
        }

        private bool HasSignificantNeighbour(int i) =>
            _significant[i - 1] || _significant[i + 1] || _significant[i - _stride] || _significant[i + _stride] ||
            _significant[i - _stride - 1] || _significant[i - _stride + 1] || _significant[i + _stride - 1] || _significant[i + _stride + 1];

        /// <summary>Zero coding context (T.800 Table D.1).</summary>
        private int ZeroContext(int i)
        {
            int h = (_significant[i - 1] ? 1 : 0) + (_significant[i + 1] ? 1 : 0);
            int v = (_significant[i - _stride] ? 1 : 0) + (_significant[i + _stride] ? 1 : 0);
            int d = (_significant[i - _stride - 1] ? 1 : 0) + (_significant[i - _stride + 1] ? 1 : 0) +
                    (_significant[i + _stride - 1] ? 1 : 0) + (_significant[i + _stride + 1] ? 1 : 0);
            if (_orientation == Jpeg2000Subband.HH)
            {
                int hv = h + v;
                return d switch
                {
                    >= 3 => 8,
                    2 => hv >= 1 ? 7 : 6,
                    1 => hv >= 2 ? 5 : hv == 1 ? 4 : 3,
                    _ => hv >= 2 ? 2 : hv,
                };
            }

            // The HL band (horizontally high-pass) uses the table with H and V exchanged.
            if (_orientation == Jpeg2000Subband.HL)
                (h, v) = (v, h);
            if (h == 2) return 8;
            if (h == 1) return v >= 1 ? 7 : d >= 1 ? 6 : 5;
            if (v == 2) return 4;
            if (v == 1) return 3;
            return d >= 2 ? 2 : d;
        }

        /// <summary>Sign coding context and XOR bit (T.800 Tables D.2 and D.3).</summary>
        private (int Context, int Flip) SignContext(int i)
        {
            int h = Math.Clamp(Contribution(i - 1) + Contribution(i + 1), -1, 1);
            int v = Math.Clamp(Contribution(i - _stride) + Contribution(i + _stride), -1, 1);
            return (h, v) switch
            {
                (1, 1) => (13, 0),
                (1, 0) => (12, 0),
                (1, -1) => (11, 0),
                (0, 1) => (10, 0),
                (0, 0) => (9, 0),
                (0, -1) => (10, 1),
                (-1, 1) => (11, 1),
                (-1, 0) => (12, 1),
                _ => (13, 1),
            };
        }

        private int Contribution(int i) => !_significant[i] ? 0 : _negative[i] ? -1 : 1;

        public void CopyValues(int[] result)
        {
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                {
                    int i = At(x, y);
                    result[y * _width + x] = _negative[i] ? -_magnitude[i] : _magnitude[i];
                }
        }

        /// <summary>Squared error between the coefficients and what the passes so far convey.</summary>
        public double Distortion(int[] coefficients)
        {
            double sum = 0;
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                {
                    int i = At(x, y);
                    double difference = Math.Abs(coefficients[y * _width + x]) - _magnitude[i];
                    sum += difference * difference;
                }

            return sum;
        }
    }
}
