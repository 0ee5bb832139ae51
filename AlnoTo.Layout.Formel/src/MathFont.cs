/*
 * Wraps a parsed TrueType font that must carry an OpenType MATH table, plus a glyph bounds reader
 * built from it, and converts design units to points as design × size ÷ units-per-em. Instances
 * come only from Load or FromFont, which reject fonts without the table, so every instance has a
 * MATH table. GlyphBox combines advance width, outline bounds and the MATH italic correction into
 * a box that the layout code then positions.
 */
using AlnoTo.Fonts;
using System;
using System.IO;

namespace AlnoTo.Layout.Formel {
    /// <summary>A math font with its MATH table, converting design units to points.</summary>
    public sealed class MathFont {
        private readonly MathTable math;
        private readonly GlyphBoundsReader bounds;

        private MathFont(TrueTypeFont font, MathTable math, GlyphBoundsReader bounds) {
            Font = font;
            this.math = math;
            this.bounds = bounds;
        }

        public TrueTypeFont Font { get; }

        public MathTable Math => math;

        public int UnitsPerEm => Font.UnitsPerEm;

        public static MathFont Load(ReadOnlyMemory<byte> fontBytes) => FromFont(TrueTypeFont.Parse(fontBytes));

        public static MathFont FromFont(TrueTypeFont font) {
            ArgumentNullException.ThrowIfNull(font);
            // Both a false TryRead and a null table end in InvalidDataException, which
            // MathFormula.IsUsableMathFont relies on to answer false.
            if (!MathTable.TryRead(font, out MathTable? math) || math is null) {
                throw new InvalidDataException("The font carries no OpenType MATH table; formula rendering needs a Math-capable font.");
            }
            return new MathFont(font, math, GlyphBoundsReader.Create(font));
        }

        /// <summary>Convert design units to points at the size.</summary>
        public double ToPoints(double designUnits, double sizePt) => designUnits * sizePt / UnitsPerEm;

        /// <summary>
        /// A zero size yields 0 instead of dividing by zero; e.g. 5 pt at a 10 pt size with 1000
        /// units per em gives 500 design units.
        /// </summary>
        public double ToDesign(double points, double sizePt) => sizePt != 0 ? points * UnitsPerEm / sizePt : 0;

        /// <summary>The size of a script level (0 display, 1 script, 2 scriptscript) at the base size.</summary>
        public double SizeForLevel(double baseSizePt, int sizeLevel) => sizeLevel switch {
            0 => baseSizePt,
            1 => baseSizePt * Math.Constants.ScriptPercentScaleDown / 100,
            _ => baseSizePt * Math.Constants.ScriptScriptPercentScaleDown / 100,
        };

        public int GlyphForCodepoint(int codepoint) => Font.GidForCodepoint(codepoint);

        public int ItalicCorrectionDesign(int glyphId) => Math.GlyphInfo.ItalicsCorrection(glyphId)?.Value ?? 0;

        /// <summary>The glyph's unstretched box at the size, with its italic correction.</summary>
        public GlyphBox GlyphBox(int glyphId, double sizePt) {
            int advance = Font.AdvanceWidth(glyphId);
            double height = 0;
            double depth = 0;
            // A glyph without bounds keeps zero height and depth but still gets its advance width
            // and italic correction.
            if (bounds.TryGetBounds(glyphId, out GlyphBounds gb)) {
                height = ToPoints(gb.YMax, sizePt);
                depth = ToPoints(-gb.YMin, sizePt);
            }
            double italic = ToPoints(ItalicCorrectionDesign(glyphId), sizePt);
            return new GlyphBox(this, glyphId, sizePt, ToPoints(advance, sizePt), height, depth, italic);
        }
    }
}
