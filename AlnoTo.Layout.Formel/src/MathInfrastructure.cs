/*
 * Defines the box tree the typesetter builds and how it is flattened into positioned output. Every
 * box reports its width, its height above its reference point and its depth below it. Emit walks
 * the tree, adding each glyph box as a PlacedGlyph and each rule box as a PlacedRule at absolute
 * coordinates, while kerns contribute only width. CompositeBox holds children at offsets, with a
 * positive Dy raising a child, and Place starts the walk and bundles the lists with the root's
 * extents into a MathPlacement.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout;
using System;
using System.Collections;
using System.Collections.Generic;

namespace AlnoTo.Layout.Formel {
    /// <summary>
    /// X is the glyph's left reference point and Baseline the absolute y of its baseline, in the
    /// same units as the box widths.
    /// </summary>
    public readonly record struct PlacedGlyph(MathFont Font, int GlyphId, double SizePt, double X, double Baseline) {
        public MathFont Font { get; init; } = Font;
        public int GlyphId { get; init; } = GlyphId;
        public double SizePt { get; init; } = SizePt;
        public double X { get; init; } = X;
        public double Baseline { get; init; } = Baseline;
    }

    /// <summary>
    /// Bottom and Height describe the rule's full vertical span, so the rule box's depth is already
    /// included.
    /// </summary>
    public readonly record struct PlacedRule(double X, double Bottom, double Width, double Height) {
        public double X { get; init; } = X;
        public double Bottom { get; init; } = Bottom;
        public double Width { get; init; } = Width;
        public double Height { get; init; } = Height;
    }

    public sealed class MathPlacement(
        IReadOnlyList<PlacedGlyph> glyphs,
        IReadOnlyList<PlacedRule> rules,
        double width,
        double height,
        double depth
    ) {
        public IReadOnlyList<PlacedGlyph> Glyphs { get; } = glyphs;

        public IReadOnlyList<PlacedRule> Rules { get; } = rules;

        public double Width { get; } = width;

        public double Height { get; } = height;

        public double Depth { get; } = depth;
    }

    public abstract class MathBox {
        public abstract double Width { get; }

        public abstract double Height { get; }

        public abstract double Depth { get; }

        /// <summary>Emit this box's members with its reference point at (x, baseline).</summary>
        public abstract void Emit(double x, double baseline, List<PlacedGlyph> glyphs, List<PlacedRule> rules);

        /// <summary>
        /// Fresh lists are made on each call, so each placement is independent; the root sits at x
        /// 0 on baseline 0.
        /// </summary>
        public MathPlacement Place() {
            List<PlacedGlyph> glyphs = [];
            List<PlacedRule> rules = [];
            Emit(0, 0, glyphs, rules);
            return new MathPlacement(glyphs, rules, Width, Height, Depth);
        }

        /// <summary>
        /// Glyph and rule coordinates shift by the origin, but the reported width, height and depth
        /// stay the box's own sizes.
        /// </summary>
        public MathPlacement Place(double originX, double baseline) {
            List<PlacedGlyph> glyphs = [];
            List<PlacedRule> rules = [];
            Emit(originX, baseline, glyphs, rules);
            return new MathPlacement(glyphs, rules, Width, Height, Depth);
        }
    }

    public sealed class GlyphBox(MathFont font, int glyphId, double sizePt,
        double width, double height, double depth, double italicCorrection) : MathBox {
        public MathFont Font { get; } = font;

        public int GlyphId { get; } = glyphId;

        public double SizePt { get; } = sizePt;

        public override double Width { get; } = width;

        public override double Height { get; } = height;

        public override double Depth { get; } = depth;

        public double ItalicCorrection { get; } = italicCorrection;

        public override void Emit(double x, double baseline, List<PlacedGlyph> glyphs, List<PlacedRule> rules) =>
            glyphs.Add(new PlacedGlyph(Font, GlyphId, SizePt, x, baseline));
    }

    public sealed class RuleBox(double width, double height, double depth) : MathBox {
        public override double Width { get; } = width;

        public override double Height { get; } = height;

        public override double Depth { get; } = depth;

        /// <summary>
        /// The rule runs from baseline − depth up to baseline + height; e.g. a height of 0.4 and a
        /// depth of 0.1 on baseline 10 give bottom 9.9 and height 0.5.
        /// </summary>
        public override void Emit(double x, double baseline, List<PlacedGlyph> glyphs, List<PlacedRule> rules) =>
            rules.Add(new PlacedRule(x, baseline - Depth, Width, Height + Depth));
    }

    public sealed class KernBox(double width) : MathBox {
        public override double Width { get; } = width;

        public override double Height => 0;

        public override double Depth => 0;

        /// <summary>
        /// Emits nothing: a kern only shifts later siblings through its width in Row.
        /// </summary>
        public override void Emit(double x, double baseline, List<PlacedGlyph> glyphs, List<PlacedRule> rules) {
        }
    }

    public sealed class CompositeBox : MathBox {
        private readonly double width;
        private readonly double height;
        private readonly double depth;
        private readonly IReadOnlyList<(MathBox Box, double X, double Dy)> children;

        public CompositeBox(IReadOnlyList<(MathBox Box, double X, double Dy)> children) {
            this.children = children;
            // The maxima start at zero, so extents never go negative and an empty child list
            // yields a 0 × 0 × 0 box. E.g. a child at Dy 3 with height 2 and depth 1 gives a
            // height of 5 and a depth of 0, since 1 − 3 is below zero.
            double maxWidth = 0;
            double maxHeight = 0;
            double maxDepth = 0;
            foreach ((MathBox child, double cx, double dy) in children) {
                maxWidth = System.Math.Max(maxWidth, cx + child.Width);
                maxHeight = System.Math.Max(maxHeight, dy + child.Height);
                maxDepth = System.Math.Max(maxDepth, child.Depth - dy);
            }
            width = maxWidth;
            height = maxHeight;
            depth = maxDepth;
        }

        public override double Width => width;

        public override double Height => height;

        public override double Depth => depth;

        public override void Emit(double x, double baseline, List<PlacedGlyph> glyphs, List<PlacedRule> rules) {
            // Each child's reference point is at its (X, baseline + Dy) in the parent frame; Dy is zero for row children.
            foreach ((MathBox child, double cx, double dy) in this.children) {
                child.Emit(x + cx, baseline + dy, glyphs, rules);
            }
        }

        public static CompositeBox Row(IEnumerable<MathBox> boxes) {
            List<(MathBox Box, double X, double Dy)> children = [];
            double x = 0;
            // Each child's x is the sum of the preceding widths; only Width advances x, so a glyph
            // box's ItalicCorrection is not added here.
            foreach (MathBox box in boxes) {
                children.Add((box, x, 0));
                x += box.Width;
            }
            return new CompositeBox(children);
        }
    }
}
