/*
 * Produces degraded copies of a line image stored as rows of doubles, used for training
 * augmentation. Every filter returns a newly allocated array and leaves its input untouched, so
 * the filters can be chained. Degrade chains them and takes every yes/no decision and every random
 * value from one DeterministicRandom, so the same sequence of draws yields the same image. Most
 * filters clamp their output to [0,1]. Threshold outputs only 0 or 1. Thicken and Smear only pick
 * among existing values. Blur, Thicken and Shear size every output row to the first row's width.
 */
namespace Wellavik.PDFTools.Ocr.Sequence
{
    using System;
    using Wellavik.PDFTools.Ocr.Recognition;
    using Wellavik.PDFTools.Ocr.Sequence;

    /// <summary>
    /// Verschlechtert einen Zeilenbereich zur Augmentierung: Unschaerfe, Rauschen,
    /// Schwellwert, Verdickung, Scherung, Unter-/Mittelstreichung, Verschmieren,
    /// Papiermaser und grobe JPEG-Blockartefakte.
    /// Reine Funktionen plus deterministisches Bildrauschen &#252;ber eine
    /// <see cref="DeterministicRandom"/>.
    /// </summary>
    internal static class LineDegradation
    {
        /// <summary>
        /// Weicher Box-Filter mit Radius <paramref name="radius"/> (Im-Bild-Schnitt im Mittel).
        /// </summary>
        public static double[][] Blur(double[][] line, int radius)
        {
            ArgumentNullException.ThrowIfNull(line);
            ArgumentOutOfRangeException.ThrowIfNegative(radius);
            // A zero radius or an image with no rows still returns a fresh copy. The guard also
            // keeps line[0] below from failing on an empty image.
            if (radius == 0 || line.Length == 0)
            { return Copy(line); }
            // Output width comes from the first row, while reads check each neighbour row's own
            // length, so a shorter row simply contributes fewer neighbours.
            int Rows = line.Length, Cols = line[0].Length;
            double[][] Result = new double[Rows][];
            for (int R = 0; R < Rows; R++)
            {
                Result[R] = new double[Cols];
                for (int C = 0; C < Cols; C++)
                {
                    double Sum = 0;
                    int Count = 0;
                    // The window is (2r+1) by (2r+1). Cells outside the image are skipped and not
                    // counted, so edges average only in-image pixels: with radius 1 a corner
                    // averages 4 values and an interior pixel averages 9.
                    for (int DR = -radius; DR <= radius; DR++)
                    {
                        int RR = R + DR;
                        if (RR < 0 || RR >= Rows)
                        { continue; }
                        for (int DC = -radius; DC <= radius; DC++)
                        {
                            int CC = C + DC;
                            if (CC < 0 || CC >= line[RR].Length)
                            { continue; }
                            Sum += line[RR][CC];
                            Count++;
                        }
                    }
                    // Count stays 0 only when no neighbour lies inside any row, such as a column
                    // beyond the end of every nearby row; that cell becomes 0.
                    Result[R][C] = Count > 0 ? Clamp(Sum / Count) : 0;
                }
            }
            return Result;
        }

        /// <summary>
        /// Additives gleichverteiltes Rauschen in [-<paramref name="amount"/>,
        /// +<paramref name="amount"/>], mit <paramref name="rng"/> gezogen.
        /// </summary>
        public static double[][] AddNoise(double[][] line, double amount, DeterministicRandom rng)
        {
            ArgumentNullException.ThrowIfNull(line);
            ArgumentNullException.ThrowIfNull(rng);
            double[][] Result = new double[line.Length][];
            for (int R = 0; R < line.Length; R++)
            {
                double[] Source = line[R];
                Result[R] = new double[Source.Length];
                for (int C = 0; C < Source.Length; C++)
                {
                    // Each draw d becomes (2d - 1) * amount. One draw is taken per pixel, row by
                    // row, so the number of draws depends on the image size.
                    double Noise = ((rng.NextDouble() * 2.0) - 1.0) * amount;
                    Result[R][C] = Clamp(Source[C] + Noise);
                }
            }
            return Result;
        }

        /// <summary>
        /// Bin&#228;rer Schwellwert: &gt;= <paramref name="level"/> wird 1, sonst 0.
        /// </summary>
        public static double[][] Threshold(double[][] line, double level)
        {
            ArgumentNullException.ThrowIfNull(line);
            double[][] Result = new double[line.Length][];
            for (int R = 0; R < line.Length; R++)
            {
                double[] Source = line[R];
                Result[R] = new double[Source.Length];
                for (int C = 0; C < Source.Length; C++)
                {
                    // A value exactly equal to level counts as 1.
                    Result[R][C] = Source[C] >= level ? 1 : 0;
                }
            }
            return Result;
        }

        /// <summary>
        /// Strichverdickung durch Grauwert-Max-Filter mit Radius
        /// <paramref name="radius"/> (Im-Bild-Schnitt, Maximum).
        /// </summary>
        public static double[][] Thicken(double[][] line, int radius)
        {
            ArgumentNullException.ThrowIfNull(line);
            ArgumentOutOfRangeException.ThrowIfNegative(radius);
            if (radius == 0 || line.Length == 0)
            { return Copy(line); }
            int Rows = line.Length, Cols = line[0].Length;
            double[][] Result = new double[Rows][];
            for (int R = 0; R < Rows; R++)
            {
                Result[R] = new double[Cols];
                for (int C = 0; C < Cols; C++)
                {
                    // Peak starts at 0, so negative values never survive, and a window without
                    // positive values gives 0.
                    double Peak = 0;
                    for (int DR = -radius; DR <= radius; DR++)
                    {
                        int RR = R + DR;
                        if (RR < 0 || RR >= Rows)
                        { continue; }
                        for (int DC = -radius; DC <= radius; DC++)
                        {
                            int CC = C + DC;
                            if (CC < 0 || CC >= line[RR].Length)
                            { continue; }
                            if (line[RR][CC] > Peak)
                            { Peak = line[RR][CC]; }
                        }
                    }
                    Result[R][C] = Peak;
                }
            }
            return Result;
        }

        /// <summary>
        /// Zeilenweise Horizontalscherung: Zeile <c>r</c> wird um
        /// <c>amount * (center - r)</c> Pixel nach rechts verschoben
        /// (gerundet), leere Stellen 0.
        /// </summary>
        public static double[][] Shear(double[][] line, double amount)
        {
            ArgumentNullException.ThrowIfNull(line);
            if (line.Length == 0)
            { return Copy(line); }
            int Rows = line.Length, Cols = line[0].Length;
            // Rows above the centre shift right and rows below shift left. With 9 rows and amount
            // 0.25, Center is 4: row 0 moves Round(1.0) = 1 pixel right, row 8 moves 1 pixel left,
            // and row 4 stays put.
            double Center = (Rows - 1) / 2.0;
            double[][] Result = new double[Rows][];
            for (int R = 0; R < Rows; R++)
            {
                Result[R] = new double[Cols];
                // Math.Round uses round-half-to-even here, so a shift of 0.5 becomes 0 and 1.5
                // becomes 2.
                int Shift = (int)Math.Round(amount * (Center - R));
                for (int C = 0; C < Cols; C++)
                {
                    // Each output pixel pulls from column C - Shift. Columns pulled from outside
                    // the row are 0, and pixels pushed past the edge are lost.
                    int Source = C - Shift;
                    Result[R][C] = Source >= 0 && Source < line[R].Length ? line[R][Source] : 0;
                }
            }
            return Result;
        }

        /// <summary>
        /// Setzt eine <paramref name="thickness"/> Pixel hohe schwarze Linie
        /// unter die Zeile (Unterstreichung am unteren Rand).
        /// </summary>
        public static double[][] AddUnderline(double[][] line, int thickness)
        {
            ArgumentNullException.ThrowIfNull(line);
            double[][] Result = Copy(line);
            int Rows = Result.Length;
            // If thickness is at least the row count, every row is filled. A thickness of 0 or
            // less starts the loop at Rows and changes nothing.
            for (int R = Math.Max(0, Rows - thickness); R < Rows; R++)
            {
                for (int C = 0; C < Result[R].Length; C++)
                { Result[R][C] = 1; }
            }
            return Result;
        }

        /// <summary>
        /// Setzt eine <paramref name="thickness"/> Pixel hohe schwarze Linie auf
        /// die Mittelzeile des Bereichs (Mittelstreichung).
        /// </summary>
        public static double[][] AddStrikethrough(double[][] line, int thickness)
        {
            ArgumentNullException.ThrowIfNull(line);
            double[][] Result = Copy(line);
            int Rows = Result.Length;
            if (Rows == 0)
            { return Result; }
            // The band is centred on Rows / 2. With 20 rows and thickness 2, Start is 9, so rows 9
            // and 10 are filled.
            int Start = Math.Max(0, (Rows / 2) - (thickness / 2));
            for (int R = Start; R < Math.Min(Rows, Start + thickness); R++)
            {
                for (int C = 0; C < Result[R].Length; C++)
                { Result[R][C] = 1; }
            }
            return Result;
        }

        /// <summary>
        /// Blockmittelung auf 8x8-Raster: jeder Block wird auf seinen Mittelwert
        /// gemischt mit Gewicht <paramref name="strength"/>.
        /// </summary>
        public static double[][] JpegBlocks(double[][] line, double strength)
        {
            ArgumentNullException.ThrowIfNull(line);
            int Rows = line.Length;
            double[][] Result = Copy(line);
            // Strength 1 replaces each block by its mean. A strength above 1 overshoots past the
            // mean and is then clamped.
            if (Rows == 0 || strength <= 0)
            { return Result; }
            int Cols = line[0].Length;
            // Blocks start at the top-left corner on an 8-pixel grid. Blocks at the right and
            // bottom edges may be smaller, and their mean covers only their actual cells.
            for (int BlockRow = 0; BlockRow < Rows; BlockRow += 8)
            {
                for (int BlockColumn = 0; BlockColumn < Cols; BlockColumn += 8)
                {
                    double Sum = 0;
                    int Count = 0;
                    for (int R = BlockRow; R < Math.Min(Rows, BlockRow + 8); R++)
                    {
                        for (int C = BlockColumn; C < Math.Min(line[R].Length, BlockColumn + 8); C++)
                        {
                            Sum += line[R][C];
                            Count++;
                        }
                    }
                    double Mean = Count > 0 ? Sum / Count : 0;
                    for (int R = BlockRow; R < Math.Min(Rows, BlockRow + 8); R++)
                    {
                        for (int C = BlockColumn; C < Math.Min(Result[R].Length, BlockColumn + 8); C++)
                        {
                            // Moves each value toward its block mean by the fraction strength. For
                            // example, v = 1, mean = 0.25 and strength 0.5 give 1 + (0.25 - 1) *
                            // 0.5 = 0.625.
                            Result[R][C] = Clamp(line[R][C] + ((Mean - line[R][C]) * strength));
                        }
                    }
                }
            }
            return Result;
        }

        /// <summary>
        /// Waagrechte st&#252;ckweise lineare Helligkeitsmodulation der Zeile;
        /// <paramref name="rng"/> zieht die Breakpoints.
        /// </summary>
        public static double[][] PaperTexture(double[][] line, double amount, DeterministicRandom rng)
        {
            ArgumentNullException.ThrowIfNull(line);
            ArgumentNullException.ThrowIfNull(rng);
            int Rows = line.Length;
            double[][] Result = Copy(line);
            if (Rows == 0 || amount <= 0)
            { return Result; }
            int Cols = line[0].Length;
            // Uses one breakpoint per 16 columns, but never fewer than 2; 100 columns give 6
            // breakpoints.
            int Breakpoints = Math.Max(2, Cols / 16);
            double[] Factors = new double[Breakpoints];
            for (int I = 0; I < Breakpoints; I++)
            { Factors[I] = 1 + (((rng.NextDouble() * 2.0) - 1.0) * amount); }
            for (int R = 0; R < Rows; R++)
            {
                for (int C = 0; C < Result[R].Length; C++)
                {
                    double Position = Breakpoints == 1
                        ? 0
                        : (double)C / Cols * (Breakpoints - 1);
                    // Position runs from 0 toward Breakpoints - 1 across the width. With 100
                    // columns and 6 breakpoints, column 50 gives Position 2.5, so it takes the
                    // average of factors 2 and 3. The Min calls keep both indices inside the
                    // factor array.
                    int Lower = Math.Min(Breakpoints - 1, (int)Position);
                    int Upper = Math.Min(Breakpoints - 1, Lower + 1);
                    double Fraction = Position - Lower;
                    double Factor = (Factors[Lower] * (1 - Fraction)) + (Factors[Upper] * Fraction);
                    Result[R][C] = Clamp(line[R][C] * Factor);
                }
            }
            return Result;
        }

        /// <summary>
        /// Verschmieren: jeder Pixel wird durch den
        /// Maximalwert mit den <paramref name="length"/> links um ihn liegenden
        /// Pixeln ersetzt, sodass Striche wie aufgeschmiert wirken.
        /// </summary>
        public static double[][] Smear(double[][] line, int length)
        {
            ArgumentNullException.ThrowIfNull(line);
            ArgumentOutOfRangeException.ThrowIfNegative(length);
            if (length == 0 || line.Length == 0)
            { return Copy(line); }
            double[][] Result = new double[line.Length][];
            for (int R = 0; R < line.Length; R++)
            {
                double[] Source = line[R];
                Result[R] = new double[Source.Length];
                for (int C = 0; C < Source.Length; C++)
                {
                    double Peak = Source[C];
                    // Looks back at most length pixels and stops at the row start. With length 2,
                    // a high value at column 5 also reaches columns 6 and 7.
                    for (int Repeat = 1; Repeat <= length && C - Repeat >= 0; Repeat++)
                    {
                        Peak = Math.Max(Peak, Source[C - Repeat]);
                    }
                    Result[R][C] = Peak;
                }
            }
            return Result;
        }

        /// <summary>
        /// Wendet die Degradationen zuf&#228;llig an, ausschlie&#223;lich &#252;ber
        /// <paramref name="rng"/>; dieselbe Instanz erzeugt die bitweise gleiche
        /// Augmentierung.
        /// </summary>
        public static double[][] Degrade(double[][] line, DeterministicRandom rng)
        {
            ArgumentNullException.ThrowIfNull(line);
            ArgumentNullException.ThrowIfNull(rng);
            // Copying first means the caller gets a new array even when no optional step fires.
            double[][] Result = Copy(line);
            // Each optional step spends one draw whether or not it fires, and PaperTexture and
            // AddNoise spend further draws from the same rng. The result for a given rng state
            // therefore depends on this exact order of calls and draws.
            if (rng.NextDouble() < 0.3)
            { Result = Thicken(Result, 1); }
            if (rng.NextDouble() < 0.3)
            { Result = Shear(Result, 0.25); }
            if (rng.NextDouble() < 0.15)
            { Result = AddUnderline(Result, 2); }
            if (rng.NextDouble() < 0.15)
            { Result = AddStrikethrough(Result, 2); }
            if (rng.NextDouble() < 0.2)
            { Result = Smear(Result, 2); }
            if (rng.NextDouble() < 0.25)
            { Result = PaperTexture(Result, 0.3, rng); }
            // Blur and noise are applied on every call; all other steps are chosen by probability.
            Result = Blur(Result, 1);
            Result = AddNoise(Result, 0.1, rng);
            if (rng.NextDouble() < 0.25)
            { Result = JpegBlocks(Result, 0.5); }
            return Result;
        }

        /// <summary>
        /// Clones each row so a result never shares row arrays with its input.
        /// </summary>
        private static double[][] Copy(double[][] line)
        {
            double[][] Result = new double[line.Length][];
            for (int R = 0; R < line.Length; R++)
            { Result[R] = (double[])line[R].Clone(); }
            return Result;
        }

        /// <summary>
        /// Pins values to [0,1]; for example, -0.2 becomes 0 and 1.3 becomes 1.
        /// </summary>
        private static double Clamp(double v)
            => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
