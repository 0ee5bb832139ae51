using System;

namespace AlnoTo.Barcode
{
	/// <summary>
	/// Scores a QR symbol against the four penalty rules from the specification so the encoder
	/// can pick the lowest-scoring mask. The constants are taken from the standard.
	/// </summary>
	internal static class QrPenaltyScore
	{
		// Rule values lifted straight from the standard.
		private const int Rule1BasePenalty = 3;   // a run of 5+ same-colour modules earns 3, plus 1 per extra
		private const int Rule2BlockPenalty = 3;  // each 2x2 block of the same colour
		private const int Rule3PatternPenalty = 40; // a finder-like pattern preceded/followed by light
		private const int Rule4StepPenalty = 10;  // ten points per whole 5% step away from half dark

		/// <summary>
		/// Counts long runs along each row and column (rule 1, weight 3).
		/// </summary>
		internal static int EvaluateAdjacentRuns(bool[,] modules)
		{
			ArgumentNullException.ThrowIfNull(modules);

			// The first dimension is x (width) and the second is y (height), as in the other
			// rules.
			int width = modules.GetLength(0);
			int height = modules.GetLength(1);
			int penalty = 0;

			for (int y = 0; y < height; y++)
			{
				penalty += ScoreLine(width, x => modules[x, y]);
			}
			for (int x = 0; x < width; x++)
			{
				penalty += ScoreLine(height, y => modules[x, y]);
			}

			return penalty;
		}

		/// <summary>
		/// Counts 2x2 blocks of uniform colour (rule 2, weight 3 each).
		/// </summary>
		internal static int EvaluateBlocks(bool[,] modules)
		{
			ArgumentNullException.ThrowIfNull(modules);

			int width = modules.GetLength(0);
			int height = modules.GetLength(1);
			int penalty = 0;

			for (int x = 0; x + 1 < width; x++)
			{
				for (int y = 0; y + 1 < height; y++)
				{
					bool c = modules[x, y];
					// Blocks overlap, so a uniform 3x3 area holds four 2x2 blocks and scores 12.
					if (modules[x + 1, y] == c && modules[x, y + 1] == c && modules[x + 1, y + 1] == c)
					{
						penalty += Rule2BlockPenalty;
					}
				}
			}

			return penalty;
		}

		/// <summary>
		/// Counts finder-like 1011101 patterns bounded by four light modules (rule 3, weight 40).
		/// </summary>
		internal static int EvaluateFinderLikePatterns(bool[,] modules)
		{
			ArgumentNullException.ThrowIfNull(modules);

			int width = modules.GetLength(0);
			int height = modules.GetLength(1);
			int penalty = 0;

			for (int y = 0; y < height; y++)
			{
				penalty += ScanForFinderPattern(width, x => modules[x, y]);
			}
			for (int x = 0; x < width; x++)
			{
				penalty += ScanForFinderPattern(height, y => modules[x, y]);
			}

			return penalty;
		}

		/// <summary>
		/// Penalises how far the dark-module proportion sits from neutral (rule 4, 10 points per 5% away).
		/// </summary>
		internal static int EvaluateDarkProportion(bool[,] modules)
		{
			ArgumentNullException.ThrowIfNull(modules);

			int width = modules.GetLength(0);
			int height = modules.GetLength(1);
			int total = width * height;
			// An empty array would divide by zero below, so it scores nothing.
			if (total == 0)
			{
				return 0;
			}

			int dark = 0;
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					if (modules[x, y])
					{
						dark++;
					}
				}
			}

			// Deviation from the ideal 50%, expressed in whole 5% steps.
			int deviationSteps = Math.Abs(dark * 100 - total * 50) / (total * 5);
			// Division truncates, so only whole steps count. For 441 modules with 250 dark: |25000
			// - 22050| / 2205 = 1 step, or 10 points.
			return deviationSteps * Rule4StepPenalty;
		}

		/// <summary>
		/// Sums the four penalty rules for a candidate symbol; lower scores are more scannable.
		/// </summary>
		internal static int Evaluate(bool[,] modules)
		{
			// A null array throws from the first rule before any other runs.
			return EvaluateAdjacentRuns(modules)
				+ EvaluateBlocks(modules)
				+ EvaluateFinderLikePatterns(modules)
				+ EvaluateDarkProportion(modules);
		}

		/// <summary>
		/// Walks one row or column, scoring every run of length five or more.
		/// </summary>
		private static int ScoreLine(int length, Func<int, bool> get)
		{
			int penalty = 0;
			// A line of length zero or one leaves this at 1, which scores nothing.
			int run = 1;

			for (int i = 1; i < length; i++)
			{
				if (get(i) == get(i - 1))
				{
					run++;
					continue;
				}

				penalty += RunPenalty(run);
				run = 1;
			}

			// The run still open at the end of the line is scored here; without this, a run
			// reaching the edge would go unpunished. A line of seven same-colour modules scores 3
			// + 2 = 5.
			return penalty + RunPenalty(run);
		}

		/// <summary>
		/// Rule 1: three points for a run of exactly five, one more for each extra module.
		/// </summary>
		private static int RunPenalty(int runLength)
		{
			return runLength >= 5
				? Rule1BasePenalty + (runLength - 5)
				: 0;
		}

		/// <summary>
		/// Looks for 1 0 1 1 1 0 1 sandwiched by four light modules on either side.
		/// </summary>
		private static int ScanForFinderPattern(int length, Func<int, bool> get)
		{
			// The basic 1011101 sequence, checked with the four light modules after it and before it.
			bool[] basePattern = [true, false, true, true, true, false, true];

			int penalty = 0;

			// Each position needs a full eleven-module window, so lines shorter than eleven score
			// nothing, and a pattern with fewer than four modules on a side is never matched for
			// that side.
			for (int i = 0; i + 7 + 4 <= length; i++)
			{
				// A 1011101 with four light modules on both sides matches twice, light-after at
				// its own start and light-before four positions earlier, so it scores 80.
				if (MatchesAt(i, basePattern, lightBefore: false))
				{
					penalty += Rule3PatternPenalty;
				}

				if (MatchesAt(i, basePattern, lightBefore: true))
				{
					penalty += Rule3PatternPenalty;
				}
			}

			return penalty;

			// Checks whether the pattern at a position is bounded by four light modules on one side.
			bool MatchesAt(int start, bool[] pattern, bool lightBefore)
			{
				int patternStart = lightBefore ? start + 4 : start;
				int lightStart = lightBefore ? start : start + 7;

				for (int i = 0; i < pattern.Length; i++)
				{
					if (get(patternStart + i) != pattern[i])
					{
						return false;
					}
				}

				for (int i = 0; i < 4; i++)
				{
					if (get(lightStart + i))
					{
						return false;
					}
				}

				return true;
			}
		}
	}
}
