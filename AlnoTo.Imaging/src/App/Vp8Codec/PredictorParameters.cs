/*
 * Holds the strengths and weights that WeightedPredictor uses, and reads them with ReadParameters.
 * In Predict, each strength multiplies neighbour errors before a >> 5, and each of the four
 * Weights scales one sub-prediction's weight. Every instance starts from the defaults and gets its
 * own Weights array, so reading values into one instance leaves the others unchanged.
 */
using AlnoTo.Imaging;

namespace App.Vp8Codec
{
    /// <summary>
    /// Represents the parameters of the weighted predictor.
    /// </summary>
    internal sealed class PredictorParameters
    {
        public int Predictor1Strength { get; set; } = 16;

        public int Predictor2Strength { get; set; } = 10;

        public int Predictor3AStrength { get; set; } = 7;

        public int Predictor3BStrength { get; set; } = 7;

        public int Predictor3CStrength { get; set; } = 7;

        public int Predictor3DStrength { get; set; }

        public int Predictor3EStrength { get; set; }

        /// <summary>
        /// Gets the weights of the weighted predictor.
        /// </summary>
        public uint[] Weights { get; } = [13, 12, 12, 12];

        public static PredictorParameters ReadParameters(JpegXlBitReader bitReader)
        {
            PredictorParameters res = new();
            // A true flag keeps all the defaults and reads nothing further.
            if (bitReader.ReadBool())
            {
                return res;
            }

            res.Predictor1Strength = (int)bitReader.Read(5);
            res.Predictor2Strength = (int)bitReader.Read(5);
            res.Predictor3AStrength = (int)bitReader.Read(5);
            res.Predictor3BStrength = (int)bitReader.Read(5);
            res.Predictor3CStrength = (int)bitReader.Read(5);
            res.Predictor3DStrength = (int)bitReader.Read(5);
            res.Predictor3EStrength = (int)bitReader.Read(5);
            for (int i = 0; i < 4; i++)
            {
                // Weights has no setter, but its elements are overwritten in place.
                res.Weights[i] = bitReader.Read(4);
            }
            return res;
        }
    }
}
