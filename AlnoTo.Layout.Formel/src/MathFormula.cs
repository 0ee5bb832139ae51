/*
 * Composes one LaTeX formula. Compose checks the size, loads the math font from the options'
 * program and parses the source into a math list with a report. The constructor then typesets that
 * list once, in display or text style. The width, height and depth, and the glyph and rule
 * placement at origin (0, 0), are cached, so every later read returns the same layout.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Layout.Formel {
    /// <summary>What one composition needs: font program, size, style, color.</summary>
    public sealed record FormulaOptions(ReadOnlyMemory<byte> MathFontProgram, double SizePt = 11, bool Display = false, IReadOnlyList<double>? Color = null);

    public readonly record struct FormulaMetrics(double Width, double Height, double Depth) {
        public double Width { get; init; } = Width;

        public double Height { get; init; } = Height;

        public double Depth { get; init; } = Depth;

        /// <summary>
        /// E.g. a height of 7.2 and a depth of 2.1 give a total of 9.3.
        /// </summary>
        public double TotalHeight => Height + Depth;
    }

    public sealed class MathFormula {
        private readonly MathList list;
        private readonly MathFont mathFont;
        private readonly string latex;
        private readonly FormulaOptions options;
        private readonly FormulaReport report;
        private readonly FormulaMetrics metrics;
        private readonly MathPlacement placement;

        private MathFormula(string latex, MathList list, MathFont mathFont, FormulaOptions options, FormulaReport report) {
            this.latex = latex;
            this.list = list;
            this.mathFont = mathFont;
            this.options = options;
            this.report = report;
            // The Display option selects display style and anything else text style; the box
            // itself is not stored, only its metrics and its placement.
            MathBox box = MathTypesetter.Typeset(this.list, options.Display ? MathStyle.Display : MathStyle.Text, mathFont, options.SizePt);
            // The layout is fixed per composition; typeset it once.
            metrics = new FormulaMetrics(box.Width, box.Height, box.Depth);
            placement = box.Place();
        }

        public string Latex => latex;

        public FormulaOptions Options => options;

        public FormulaReport Report => report;

        /// <summary>Total width, height above the baseline, depth below it.</summary>
        public FormulaMetrics Metrics => metrics;

        /// <summary>The positioned glyph and rule records, the backend's data.</summary>
        public MathPlacement Placement => placement;

        public MathFont Font => mathFont;

        public static MathFormula Compose(string latex, FormulaOptions options) {
            ArgumentNullException.ThrowIfNull(latex);
            ArgumentNullException.ThrowIfNull(options);
            // NaN, infinities, zero and negative sizes are rejected before the font program is
            // parsed.
            if (!double.IsFinite(options.SizePt) || options.SizePt <= 0) {
                throw new ArgumentException("The size must be a positive finite point size.", nameof(options));
            }
            MathFont mathFont = MathFont.Load(options.MathFontProgram);
            // The parse report is kept as it is and exposed through Report; its contents do not
            // stop composition here.
            MathList list = LatexMathParser.Parse(latex, out FormulaReport report);
            return new MathFormula(latex, list, mathFont, options, report);
        }

        /// <summary>Whether the font program carries the MATH table; callers degrade to upright text when not.</summary>
        public static bool IsUsableMathFont(ReadOnlyMemory<byte> fontProgram) {
            // Only InvalidDataException maps to false; any other exception from parsing the
            // program propagates to the caller.
            try { MathFont.Load(fontProgram); return true; } catch (InvalidDataException) { return false; }
        }
    }
}
