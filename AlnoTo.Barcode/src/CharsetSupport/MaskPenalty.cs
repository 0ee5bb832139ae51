/*
 * Scores a two-dimensional grid of dark (true) and light (false) modules with four penalties, and
 * ScoreTotal adds them together. The first penalty is for long runs of one colour in each column
 * and row. The second is for every 2x2 block of a single colour. The third is for each 1:1:3:1:1
 * dark-light pattern that has four light modules on one side. The fourth is for how far the dark
 * share is from half. Each scorer reads the grid only.
 */
using App.Text;

using System;

namespace CharsetSupport;

internal static class MaskPenalty
{
    private const int RunBasePenalty = 3;

    private const int BlockPenalty = 3;

    private const int FinderPenalty = 40;

    private const int BalancePenalty = 10;

    internal static int ScoreRuns(bool[,] modules)
    {
        var grid = modules;
        ArgumentNullException.ThrowIfNull(grid, StringTable.GetString56());
        int rows = grid.GetLength(0);
        int columns = grid.GetLength(1);
        int score = 0;
        for (int column = 0; column < columns; column += 1)
        {
            score += ScoreLineRuns(rows, (int index) => grid[index, column]);
        }

        for (int row = 0; row < rows; row += 1)
        {
            score += ScoreLineRuns(columns, (int index) => grid[row, index]);
        }

        return score;
    }

    internal static int ScoreBlocks(bool[,] modules)
    {
        ArgumentNullException.ThrowIfNull(modules, StringTable.GetString56());
        int rows = modules.GetLength(0);
        int columns = modules.GetLength(1);
        int score = 0;
        // Windows overlap, so a 3x3 grid of one colour has four matching 2x2 windows and scores
        // 12.
        for (int row = 0; row + 1 < rows; row += 1)
        {
            for (int column = 0; column + 1 < columns; column += 1)
            {
                bool value = modules[row, column];
                if (modules[row + 1, column] == value && modules[row, column + 1] == value && modules[row + 1, column + 1] == value)
                {
                    score += 3;
                }
            }
        }

        return score;
    }

    /// <summary>
    /// Walks the grid the same way as ScoreRuns but scores finder-like patterns with
    /// ScoreLineFinders.
    /// </summary>
    internal static int ScoreRunsCopy(bool[,] modules)
    {
        var grid = modules;
        ArgumentNullException.ThrowIfNull(grid, StringTable.GetString56());
        int rows = grid.GetLength(0);
        int columns = grid.GetLength(1);
        int score = 0;
        for (int column = 0; column < columns; column += 1)
        {
            score += ScoreLineFinders(rows, (int index) => grid[index, column]);
        }

        for (int row = 0; row < rows; row += 1)
        {
            score += ScoreLineFinders(columns, (int index) => grid[row, index]);
        }

        return score;
    }

    internal static int ScoreBalance(bool[,] modules)
    {
        ArgumentNullException.ThrowIfNull(modules, StringTable.GetString56());
        int rows = modules.GetLength(0);
        int columns = modules.GetLength(1);
        int total = rows * columns;
        // Returning here on an empty grid avoids dividing by zero below.
        if (total == 0)
        {
            return 0;
        }

        int dark = 0;
        for (int row = 0; row < rows; row += 1)
        {
            for (int column = 0; column < columns; column += 1)
            {
                if (modules[row, column])
                {
                    dark += 1;
                }
            }
        }

        // This counts whole 5-percent steps away from 50% dark, truncated by integer division, at
        // 10 points per step. For example, 60 dark out of 100 gives |6000-5000| / 500 = 2, which
        // scores 20.
        return Math.Abs(dark * 100 - total * 50) / (total * 5) * 10;
    }

    internal static int ScoreTotal(bool[,] modules)
    {
        return ScoreRuns(modules) + ScoreBlocks(modules) + ScoreRunsCopy(modules) + ScoreBalance(modules);
    }

    private static int ScoreLineRuns(int length, Func<int, bool> isDark)
    {
        int score = 0;
        // A line of length 0 or 1 skips the loop and scores RunScore(1), which is 0. The final run
        // is scored after the loop.
        int run = 1;
        for (int index = 1; index < length; index += 1)
        {
            if (isDark(index) == isDark(index - 1))
            {
                run += 1;
            }
            else
            {
                score += RunScore(run);
                run = 1;
            }
        }

        return score + RunScore(run);
    }

    private static int RunScore(int run)
    {
        if (run < 5)
        {
            return 0;
        }

        // Runs shorter than 5 score nothing. A run of 5 scores 3, and each extra module adds 1, so
        // a run of 7 scores 5.
        return 3 + (run - 5);
    }

    private static int ScoreLineFinders(int length, Func<int, bool> isDark)
    {
        bool[] pattern = new bool[]
        {
            true, false, true, true, true, false, true
        };
        int score = 0;
        // Each 11-module window is tested twice: the pattern followed by four light modules, and
        // four light modules followed by the pattern. A pattern with light on both sides can
        // therefore score at two starts.
        for (int start = 0; start + 11 <= length; start += 1)
        {
            if (MatchesFinder(start, pattern, false, isDark))
            {
                score += 40;
            }

            if (MatchesFinder(start, pattern, true, isDark))
            {
                score += 40;
            }
        }

        return score;
    }

    private static bool MatchesFinder(int start, bool[] pattern, bool lightFirst, Func<int, bool> isDark)
    {
        // With lightFirst, the light modules take positions start to start+3 and the pattern takes
        // start+4 to start+10. Otherwise the pattern comes first.
        int patternStart = lightFirst ? start + 4 : start;
        int lightStart = lightFirst ? start : start + 7;
        for (int index = 0; index < pattern.Length; index += 1)
        {
            if (isDark(patternStart + index) != pattern[index])
            {
                return false;
            }
        }

        for (int index = 0; index < 4; index += 1)
        {
            if (isDark(lightStart + index))
            {
                return false;
            }
        }

        return true;
    }
}
