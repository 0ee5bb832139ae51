/*
 * Precomputes the constants for an 8x8 block transform: an 8x8 cosine table and one scale factor
 * per frequency.
 */
namespace Transforms;

internal static partial class Dct
{
	private static double[] CreateCosineTable()
	{
		var result = new double[64];
		for (int sample = 0; sample < 8; sample++)
		{
			for (int frequency = 0; frequency < 8; frequency++)
			{
				// Entry [sample * 8 + frequency] holds cos((2·sample + 1)·frequency·π/16).
				result[(sample * 8) + frequency] =
					Math.Cos(((2 * sample) + 1) * frequency * Math.PI / 16);
			}
		}
		return result;
	}

	private static double CreateScale(int frequency)
	{
		// Frequency 0 gets 1/(2√2); every other frequency gets 1/2.
		return frequency == 0 ? 0.5 / Math.Sqrt(2) : 0.5;
	}

	private readonly static double[] CosineTable = CreateCosineTable();

	private readonly static double[] BasisScales = [.. Enumerable.Range(0, 8).Select(CreateScale)];
}
