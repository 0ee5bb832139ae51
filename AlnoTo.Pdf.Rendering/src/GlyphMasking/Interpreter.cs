using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Rendering;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GlyphMasking
{
    /// <summary>
    /// Builds a display list from content-stream operations (ISO 32000-2 Annex A).
    /// </summary>
    internal static partial class Interpreter
    {
        /// <summary>Upper bound on emitted display records per interpretation, a robustness cap, not a PDF limit.</summary>
        public const int MaxOperations = 500000;

        /// <summary>
        /// Counted per path across all of its subpaths and reset when the path ends. Further
        /// segments are dropped silently.
        /// </summary>
        public const int MaxPathElements = 100000;

        /// <summary>
        /// Counted per path; moves and rectangles beyond it are ignored.
        /// </summary>
        public const int MaxSubpaths = 50000;

        /// <summary>
        /// Deepest form nesting that is followed. Deeper invocations become image records.
        /// </summary>
        public const int MaxFormDepth = 16;

        [StructLayout(LayoutKind.Auto)]
        private struct Interp
        {
            public State State;

            public IGlyphWidthSource Widths;

            public List<DisplayOp> Ops;

            public OrderCounter Order;

            public string Path;

            public List<SubpathBuilder> Current;

            public bool ClipPending;

            public bool EvenOddPending;

            public SubpathBuilder Subpath;

            public TextMatrix Tm;

            public (double X, double Y) Cur;

            public (double X, double Y) StartPoint;

            public int SourceIndex;

            public int ElementCount;
        }
    }
}
