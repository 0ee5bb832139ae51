namespace AlnoTo.Imaging;

public static partial class JpegDecoder
{
    private sealed partial class JpegFrame
    {
        private static readonly double[] IdctCosines = BuildIdctCosines();

        /// <summary>
        /// Turns the coefficients of all scans into samples: dequantization with the tables as
        /// they stand at the end of the file, the inverse DCT of ITU-T T.81 A.3.3, the level shift
        /// by half the sample range and, for 12-bit frames, the reduction to 8 bits.
        /// </summary>
        internal void Finish(int[][] quantTables)
        {
            // A frame whose components no scan named still gets its buffers.
            PrepareComponents();
            int levelShift = 1 << (Precision - 1);
            int maxSample = (1 << Precision) - 1;
            int reduce = Math.Max(0, Precision - 8);
            Span<double> natural = stackalloc double[64];
            Span<byte> samples = stackalloc byte[64];
            foreach (JpegComponent component in _components)
            {
                int[] table = quantTables[component.QuantizationTable]
                    ?? throw new InvalidDataException($"Die Quantisierungstabelle {component.QuantizationTable} fehlt.");
                for (int blockRow = 0; blockRow < component.BlockRows; blockRow++)
                {
                    for (int blockColumn = 0; blockColumn < component.BlockStride; blockColumn++)
                    {
                        int offset = (blockRow * component.BlockStride + blockColumn) * 64;
                        ReadOnlySpan<int> coefficients = component.Coefficients.AsSpan(offset, 64);
                        // Coefficients and table are in zigzag order; ZigZag gives the natural position.
                        for (int k = 0; k < 64; k++)
                            natural[ZigZag[k]] = coefficients[k] * (double)table[k];
                        InverseDct(natural);
                        for (int i = 0; i < 64; i++)
                        {
                            int value = (int)Math.Round(natural[i]) + levelShift;
                            samples[i] = (byte)(Math.Clamp(value, 0, maxSample) >> reduce);
                        }

                        WriteBlock(component, blockColumn, blockRow, samples);
                    }
                }
            }
        }

        /// <summary>In place: s(y,x) = 1/4 sum over v, u of C(u) C(v) F(v,u) cos((2x+1)u pi/16) cos((2y+1)v pi/16).</summary>
        private static void InverseDct(Span<double> block)
        {
            Span<double> rows = stackalloc double[64];
            for (int v = 0; v < 8; v++)
            {
                for (int x = 0; x < 8; x++)
                {
                    double sum = 0;
                    for (int u = 0; u < 8; u++)
                        sum += block[v * 8 + u] * IdctCosines[x * 8 + u];
                    rows[v * 8 + x] = sum;
                }
            }

            for (int x = 0; x < 8; x++)
            {
                for (int y = 0; y < 8; y++)
                {
                    double sum = 0;
                    for (int v = 0; v < 8; v++)
                        sum += rows[v * 8 + x] * IdctCosines[y * 8 + v];
                    block[y * 8 + x] = sum;
                }
            }
        }

        /// <summary>C(u)/2 * cos((2x+1)u pi/16) at x*8+u, with C(0) = 1/sqrt(2) and C(u) = 1 otherwise.</summary>
        private static double[] BuildIdctCosines()
        {
            var table = new double[64];
            for (int x = 0; x < 8; x++)
            {
                for (int u = 0; u < 8; u++)
                    table[x * 8 + u] = (u == 0 ? 1 / Math.Sqrt(2) : 1.0) / 2 * Math.Cos((2 * x + 1) * u * Math.PI / 16);
            }

            return table;
        }
    }
}
