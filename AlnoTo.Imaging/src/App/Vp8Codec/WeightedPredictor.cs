/*
 * Predicts each sample by blending four sub-predictions, each weighted by its errors at nearby
 * slots of the row above. Inputs are scaled by 8 through ShiftLeft, and results are rounded back
 * with (p + 3) >> 3. Errors live in two-row buffers of width + 2 entries, with the parity of y
 * choosing the current row. UpdateErrors scores the _latestPrediction and _subPredictions that
 * Predict leaves behind, so each Predict must be followed by UpdateErrors for the same x and y.
 */
using System;

namespace App.Vp8Codec
{
    internal sealed class WeightedPredictor
    {
        private static readonly uint[] WeightedDivide =
        [
            16777216, 8388608, 5592405, 4194304, 3355443, 2796202, 2396745, 2097152,
            1864135, 1677721, 1525201, 1398101, 1290555, 1198372, 1118481, 1048576,
             986895,  932067,  883011,  838860,  798915,  762600,  729444,  699050,
             671088,  645277,  621378,  599186,  578524,  559240,  541200,  524288,
             508400,  493447,  479349,  466033,  453438,  441505,  430185,  419430,
             409200,  399457,  390167,  381300,  372827,  364722,  356962,  349525,
             342392,  335544,  328965,  322638,  316551,  310689,  305040,  299593,
             294337,  289262,  284359,  279620,  275036,  270600,  266305,  262144,
        ];

        private readonly PredictorParameters _parameters;
        private readonly int _stride;
        /// <summary>
        /// _errorStorage holds the signed error of the final prediction, and each _predictionErrors
        /// array holds the rounded error of one sub-prediction, both as two rows of _stride
        /// entries.
        /// </summary>
        private readonly int[] _errorStorage;
        private long _latestPrediction;
        private readonly uint[][] _predictionErrors = new uint[4][];
        private readonly long[] _subPredictions = new long[4];

        public WeightedPredictor(PredictorParameters parameters, int width)
        {
            _parameters = parameters;
            this._stride = width + 2;

            for (int i = 0; i < 4; i++)
            {
                _predictionErrors[i] = new uint[this._stride * 2];
            }

            _errorStorage = new int[this._stride * 2];
        }

        // Combines four sub-predictions, weighted by their past errors, and stores the largest neighbouring error.
        public long Predict(int x, int y, int wx, long n, long w, long ne, long nw, long nn, int[] error, int currentIndex)
        {
            // For odd y the current row is the first half and the previous row the second, and
            // this swaps every row. m is the north slot; u and t are the north-east and north-west
            // slots, clamped to m at x = wx - 1 and at x = 0.
            int currentRow = ((y & 1) != 0) ? 0 : this._stride;
            int m = (((y & 1) != 0) ? this._stride : 0) + x;
            int u = (x < (wx - 1)) ? (m + 1) : m;
            int t = (x > 0) ? (m - 1) : m;

            Span<uint> predictionWeights = stackalloc uint[4];
            // Each weight comes from that sub-prediction's errors summed over the north,
            // north-east and north-west slots, together with its entry in Weights.
            for (int i = 0; i < 4; i++)
            {
                var errorSum = (ulong)_predictionErrors[i][m];
                errorSum += _predictionErrors[i][u];
                errorSum += _predictionErrors[i][t];
                predictionWeights[i] = CalculateDivideWeight(errorSum, _parameters.Weights[i]);
            }

            n = ShiftLeft(n);
            w = ShiftLeft(w);
            ne = ShiftLeft(ne);
            nw = ShiftLeft(nw);
            nn = ShiftLeft(nn);
            long errorW = (x == 0) ? 0 : _errorStorage[currentRow + x - 1];
            long errorN = _errorStorage[m];
            long errorNW = _errorStorage[t];
            long errorNE = _errorStorage[u];
            long errorNPlusW = errorN + errorW;
            // Ties keep the earlier value, so W wins when magnitudes are equal.
            long errorMax = errorW;
            if (Math.Abs(errorN) > Math.Abs(errorMax))
            {
                errorMax = errorN;
            }

            if (Math.Abs(errorNW) > Math.Abs(errorMax))
            {
                errorMax = errorNW;
            }

            if (Math.Abs(errorNE) > Math.Abs(errorMax))
            {
                errorMax = errorNE;
            }

            error[currentIndex] = (int)errorMax;

            _subPredictions[0] = w + ne - n;
            // The multiply happens before >> 5, so strengths act in 32nds: with strength 16 and an
            // error sum of 64, the correction is 1024 >> 5 = 32.
            _subPredictions[1] = n - ((errorNPlusW + errorNE) * _parameters.Predictor1Strength >> 5);
            _subPredictions[2] = w - ((errorNPlusW + errorNW) * _parameters.Predictor2Strength >> 5);
            _subPredictions[3] = n -
                ((errorNW * _parameters.Predictor3AStrength +
                 errorN * _parameters.Predictor3BStrength +
                 errorNE * _parameters.Predictor3CStrength +
                 (nn - n) * _parameters.Predictor3DStrength +
                 (nw - w) * _parameters.Predictor3EStrength) >> 5);

            _latestPrediction = CoreProcess(predictionWeights);

            // ^ binds tighter than |, so this test is positive only when errorN, errorW and
            // errorNW share a sign bit and are not all equal; in that case the blend is returned
            // unclamped. Otherwise it is clamped between the smallest and largest of w, ne and n.
            if ((errorN ^ errorW | errorN ^ errorNW) > 0L)
            {
                return (_latestPrediction + 3) >> 3;
            }

            long pixelMax = Math.Max(w, Math.Max(ne, n));
            long pixelMin = Math.Min(w, Math.Min(ne, n));
            _latestPrediction = Math.Max(pixelMin, Math.Min(pixelMax, _latestPrediction));

            // (p + 3) >> 3 undoes the scaling, so a scaled prediction of 83 returns 86 >> 3 = 10.
            return (_latestPrediction + 3) >> 3;
        }

        // Records the errors of the last prediction against the actual value.
        public void UpdateErrors(long value, int x, int y)
        {
            // Each sub-error is rounded back with (|d| + 3) >> 3, written at x in the current row
            // and added into the other row at x + 1.
            int currentRow = ((y & 1) != 0) ? 0 : this._stride;
            int previousRow = ((y & 1) != 0) ? this._stride : 0;
            value = ShiftLeft(value);
            _errorStorage[currentRow + x] = (int)(_latestPrediction - value);
            for (int i = 0; i < 4; i++)
            {
                uint subError = (uint)((Math.Abs(_subPredictions[i] - value) + 3) >> 3);
                _predictionErrors[i][currentRow + x] = subError;
                _predictionErrors[i][previousRow + x + 1] += subError;
            }
        }

        private static long ShiftLeft(long value)
        {
            return value << 3;
        }

        // Fixed Point Equivalent Divide Result by Precomputation
        private static uint CalculateDivideWeight(ulong targetFixed, uint weight)
        {
            // The argument is capped at int.MaxValue so the cast cannot wrap; round is kept
            // non-negative, and the shifted sum is capped at 63 so it stays inside the 64-entry
            // WeightedDivide.
            int round = global::Transforms.u.A((int)Math.Min(targetFixed + 1, 2147483647)) - 5;
            if (round < 0)
            {
                round = 0;
            }

            int value = (int)(targetFixed >> round);
            if (value > 63)
            {
                value = 63;
            }

            var results = 4 + (uint)(((ulong)weight * WeightedDivide[value]) >> round);
            return results;
        }

        // Calculate wp prediction value.
        private long CoreProcess(Span<uint> predictionWeights)
        {
            ulong totalPredictCalculate = 0ul;
            for (var i = 0; i < 4; i++)
            {
                totalPredictCalculate += predictionWeights[i];
            }

            int calculateRound = global::Transforms.u.A((int)Math.Min(totalPredictCalculate, 2147483647));
            totalPredictCalculate = 0ul;
            for (var i = 0; i < 4; i++)
            {
                // Each weight is shifted right by calculateRound - 4 and the weights are summed
                // again. Half of that total, minus 1, starts the accumulator. The total minus 1,
                // clamped to 0..63, picks the WeightedDivide entry that the weighted sum is
                // multiplied by before the >> 24.
                predictionWeights[i] = predictionWeights[i] >> (calculateRound - 4);
                totalPredictCalculate += predictionWeights[i];
            }

            long predictionCalculate = ((long)totalPredictCalculate >>> 1) - 1;
            for (var i = 0; i < 4; i++)
            {
                predictionCalculate += _subPredictions[i] * predictionWeights[i];
            }

            var index = (int)totalPredictCalculate - 1;
            if (index < 0)
            {
                index = 0;
            }

            if (index > 63)
            {
                index = 63;
            }

            return (predictionCalculate * WeightedDivide[index]) >> 24;
        }
    }
}
