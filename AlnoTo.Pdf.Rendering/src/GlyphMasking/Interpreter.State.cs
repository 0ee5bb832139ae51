/*
 * Holds the interpreter's changeable graphics and text fields and its record numbering. State is a
 * struct, so saving, restoring and passing it to nested runs all work on copies. OrderCounter is a
 * class, so one instance is shared by every nested run and gives a single increasing sequence.
 */
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Rendering;
using System.Collections.Generic;

namespace GlyphMasking
{
    internal static partial class Interpreter
    {
        private sealed class OrderCounter
        {
            private int value;

            /// <summary>
            /// Returns the current value and then increments it: the first call gives 0, then 1, 2
            /// and so on.
            /// </summary>
            public int Next() => value++;
        }

        private struct State
        {
            public TextMatrix Ctm;

            public DisplayColor Fill;

            public DisplayColor Stroke;

            public double LineWidth;

            public DisplayLineCap LineCap;

            public DisplayLineJoin LineJoin;

            public IReadOnlyList<double> DashArray;

            public double DashPhase;

            public double FillAlpha;

            public double StrokeAlpha;

            public double CharSpacing;

            public double WordSpacing;

            public double HorizontalScale;

            public double Leading;

            public string FontResource;

            public double FontSize;

            public double Rise;

            public int RenderingMode;

            public IReadOnlyList<DisplayClipPath> Clip;

            public bool StrokeOverprint;

            public bool FillOverprint;

            public int OverprintMode;

            public string BlendMode;

            public DisplaySoftMask Mask;

            /// <summary>
            /// Defaults are an identity CTM, black fill and stroke, width 1, butt caps, miter
            /// joins, no dash, alpha 1, scale 1, no font, no clip and no mask. Every other field is
            /// zero or false, and each get builds a new value.
            /// </summary>
            public static State Initial
            {
                get
                {
                    State state;
                    state = default(State);
                    state.Ctm = TextMatrix.Identity;
                    state.Fill = DisplayColor.Black;
                    state.Stroke = DisplayColor.Black;
                    state.LineWidth = 1;
                    state.LineCap = DisplayLineCap.Butt;
                    state.LineJoin = DisplayLineJoin.Miter;
                    state.DashArray = global::System.Array.Empty<double>();
                    state.DashPhase = 0;
                    state.FillAlpha = 1;
                    state.StrokeAlpha = 1;
                    state.CharSpacing = 0;
                    state.WordSpacing = 0;
                    state.HorizontalScale = 1;
                    state.Leading = 0;
                    state.FontResource = null;
                    state.FontSize = 0;
                    state.Rise = 0;
                    state.RenderingMode = 0;
                    state.Clip = global::System.Array.Empty<DisplayClipPath>();
                    state.StrokeOverprint = false;
                    state.FillOverprint = false;
                    state.OverprintMode = 0;
                    state.BlendMode = null;
                    state.Mask = null;
                    return state;
                }
            }
        }
    }
}
